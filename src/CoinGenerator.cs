/*
 * Shows the player's coin balance as a row of coin sprites plus text labels. Once doCoinsUpdate is
 * set, Update works out each frame how many coins one sprite stands for and how far apart sprites
 * sit, and it refreshes the labels. UpdateCoinSprites then compares the sprite count with the
 * previous frame's and animates only the difference. New sprites grow in one by one, each with a
 * sound, while removed sprites float up and shrink before being destroyed. currentCoinsList and
 * previousCoinNumber carry the shown row from one frame to the next.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;

public class CoinGenerator : MonoBehaviour {
	public UISprite coinPrefab;
	public Vector3 offsetLocalStartPosition;
	public float maxXRange = 370.0f;
	public int coinValue = 4;
	private bool isDebug = false;
	public UILabel coinValueLabel;
	public UILabel nextCoinLabel;
	public UILabel nextCoinTitle;
	public Vector2 offsetCoinValueLabelPosition;
	private int CoinAvailable
	{
		// Rounds up. With availableCoins 10 and coinValue 4 this gives (10+3)/4 = 3 sprites,
		// capped at MaximumCoins/coinValue, so a maximum of 100 at value 4 allows at most 25. In
		// debug mode the fake balance is divided down instead.
		get{ return  isDebug ? fakeCoinAvailable / coinValue : Mathf.Min( ( GameServer.Instance.availableCoins + ( coinValue - 1 ) ) / coinValue, GameServer.Instance.MaximumCoins / coinValue ); }
		// Only debug mode stores the value; outside it, assignments are dropped.
		set
		{
			if( isDebug )
				fakeCoinAvailable = value;
		}
	}
	public Transform rootCoins;
	[HideInInspector]
	public bool doCoinsUpdate = false;
	/* Debug */
	public GameObject exampleCoinObject; // some coins were already placed
	private List< UISprite > currentCoinsList;
	private int previousCoinNumber = 0;
	private float offsetBetweenCoins; // The space between coins, that should be calculated with the maximum value available.
	private int fakeCoinAvailable = 0;
	private float ratioCoinDisplayed;
	/* Debug */

	// Use this for initialization
	void Start () 
	{
		nextCoinLabel.text = string.Empty;
		nextCoinTitle.text = string.Empty;
		currentCoinsList = new List< UISprite >();
		if( isDebug )
			InvokeRepeating( "ChangeFakeCoinValue", 3, 3 );
	}

	private void ChangeFakeCoinValue()
	{
		// The integer Random.Range excludes its upper bound, so the fake balance stays below
		// MaximumCoins.
		CoinAvailable = Random.Range( 0, GameServer.Instance.MaximumCoins );
	}
	
	private void PlayPlusCoinSound()
	{
		if (AkSoundEngine.IsInitialized ())
		{
			AkSoundEngine.PostEvent (AK.EVENTS.UI_COINS_IN_GAUGE, gameObject);
		}
	}

	private void PlayFinalCoinSound()
	{
		if (AkSoundEngine.IsInitialized ())
		{
			AkSoundEngine.PostEvent (AK.EVENTS.UI_COINS_IN_GAUGE_LAST, gameObject);
		}
	}

	private void UpdateCoinSprites()
	{
		int currentCoinAvailable = CoinAvailable;
		int diff = currentCoinAvailable - previousCoinNumber;
		if( diff > 0 ) // we add coins
		{
			UISprite instantiatedCoin;
			Vector3 coinTargetScale;

			// Only indices from the previous count up to the new count get sprites, so coins
			// already shown are left alone.
			for( int index = previousCoinNumber;
			    index < currentCoinAvailable;
			    ++index )
			{
				instantiatedCoin = ( UISprite )GameObject.Instantiate( coinPrefab );
				instantiatedCoin.transform.parent = rootCoins.transform;
				// Coins run leftward from the start offset, one spacing per index.
				instantiatedCoin.transform.localPosition = offsetLocalStartPosition - Vector3.right * offsetBetweenCoins * index;
				coinTargetScale = coinPrefab.transform.localScale;
				// Starts near zero rather than at zero; the tween below grows it to the prefab's
				// scale.
				instantiatedCoin.transform.localScale = Vector3.one * 0.001f;

				// The delay grows with the absolute index, matching the tween delay below, so a
				// coin at index 20 waits 1.0 s even when it is the only one added.
				float waitSoundPlayTime = index * 0.05f;

				// The last coin of this batch plays a distinct closing sound.
				if (index < currentCoinAvailable - 1)
				{
					StartCoroutine (WaitAndExecuteAction (waitSoundPlayTime, PlayPlusCoinSound));
				}
				else
				{
					StartCoroutine (WaitAndExecuteAction (waitSoundPlayTime, PlayFinalCoinSound));
				}

				HOTween.To( instantiatedCoin.transform, .5f,
				           new TweenParms().Prop( "localScale", coinTargetScale )
				                           .Ease( EaseType.EaseOutElastic )
				                           .Delay( index * 0.05f )
				          );
				currentCoinsList.Add( instantiatedCoin );
			}
			UpdateCoinValueLabelPosition( diff );
		}
		else if( diff < 0 ) // we lose coins
		{
			diff = Mathf.Abs( diff ); // avoid a lot of "-" sign
			for( int index = 0;
			    index < diff;
			    ++index )
			{
				if( currentCoinsList.Count > 0 )
				{
					// Always takes the newest, leftmost sprite. It leaves the list at once so the
					// label moves to the new last coin, while the sprite itself lives until its
					// tween ends.
					UISprite coin = currentCoinsList[ currentCoinsList.Count - 1 ];
					Vector3 targetScale = Vector3.zero;
					HOTween.To( coin.transform, .5f,
					           new TweenParms().Prop( "localPosition", coin.transform.localPosition + Vector3.up * 100.0f )
					                           .Prop( "localScale", targetScale )
					                           .Delay( index * 0.05f )
					                           .OnComplete( delegate{ DestroyCoin( coin ); } )
					          );
					currentCoinsList.RemoveAt( currentCoinsList.Count - 1 );
				}
			}
			UpdateCoinValueLabelPosition( diff );
		}
		// Stored even when nothing changed, so the next frame compares against this count.
		previousCoinNumber = currentCoinAvailable;
	}

	private IEnumerator WaitAndExecuteAction(float delay, System.Action action)
	{
		yield return new WaitForSeconds (delay);
		action();
	}

	private void DestroyCoin( UISprite coin )
	{
		GameObject.Destroy( coin.gameObject );
	}

	private void UpdateCoinValueLabelPosition( int diff )
	{
		if (diff > 0)
		{
			// On a gain the label hides until roughly when the grow animations end: a diff of 3
			// gives 3*0.05+0.5 = 0.65 s.
			coinValueLabel.gameObject.SetActive(false);
			StartCoroutine(WaitAndExecuteAction(diff * 0.05f + 0.5f, delegate {
				coinValueLabel.gameObject.SetActive(true);
			}));
		}

		// With no sprites left, the label keeps its last position.
		if( currentCoinsList.Count > 0 )
		{
			coinValueLabel.transform.localPosition = currentCoinsList[ currentCoinsList.Count - 1 ].transform.localPosition
				+ ( Vector3 )offsetCoinValueLabelPosition;
		}
	}

	void Update()
	{
		if( !doCoinsUpdate )
			return ;
		
		// The placed example coin is removed on the first active frame.
		if( exampleCoinObject != null )
		{
			Destroy( exampleCoinObject );
			exampleCoinObject = null;
		}
		
		// With MaximumCoins 100 this gives a coinValue of 4, 100/4 = 25 slots and a spacing of
		// 370/25 = 14.8.
		coinValue = GameServer.Instance.MaximumCoins/25;
		offsetBetweenCoins = maxXRange / ( GameServer.Instance.MaximumCoins / coinValue );
		coinValueLabel.text = Mathf.Min( GameServer.Instance.availableCoins, GameServer.Instance.MaximumCoins ).ToString();
		// Above the cap the next-coin label shows the surplus, so 130 against 100 gives "+ 30". At
		// the cap it is blank, and below it the UpdateLabelWithValue component and the title are
		// enabled again.
		if( GameServer.Instance.availableCoins > GameServer.Instance.MaximumCoins )
		{
			nextCoinLabel.GetComponent<UpdateLabelWithValue>().enabled = false;
			nextCoinTitle.enabled = false;
			nextCoinLabel.text = "+ " + ( GameServer.Instance.availableCoins - GameServer.Instance.MaximumCoins ).ToString();
		}
		else if( GameServer.Instance.availableCoins == GameServer.Instance.MaximumCoins )
		{
			nextCoinLabel.GetComponent<UpdateLabelWithValue>().enabled = false;
			nextCoinTitle.enabled = false;
			nextCoinLabel.text = string.Empty;
		}
		else
		{
			nextCoinLabel.GetComponent<UpdateLabelWithValue>().enabled = true;
			nextCoinTitle.enabled = true;
		}
		UpdateCoinSprites();
	}
}
