/*
 * Plays a coin-spending effect: a few coin copies fly from a start point to a displayed coin
 * value, then that value pulses and the caller's callback fires. PlayCoinAnim stores the target
 * and callback in fields, spawns and tweens the coins with staggered delays, and schedules a
 * movement sound for each coin. It then uses Invoke to start CoinAnimationStep2 after the coins
 * land. Step 2 scales the value up and back with an elastic ease and then calls EndCoinAnimation.
 * Because the target and callback live in shared fields, a second call before the first ends
 * replaces them. Durations are halved in the Garage and Simulation game states.
 */
using Holoville.HOTween;
using Holoville.HOTween.Core;
using System.Collections;
using UnityEngine;

public class SpendCoinAnimation : MonoBehaviour
{
    #region Public properties
    public GameObject costCoinPrefab;
    /// <summary>
    /// Upper bound on spawned coins; the real count is the smaller of this and the cost. A cost of
    /// 0 spawns no coins, but the pulse still runs after one coin duration.
    /// </summary>
    public int coinAnimationLimit = 1;
    public float animationCoinDuration = 0.5f;
    public float animationCoinDelay = 0.1f;
    #endregion

    #region Private properties
    System.Action onCompleteAnimationCallback;
    GameObject coinValueObject;
    bool removeRefCoinOnEnd;
    #endregion

    #region MonoSingleton
    private static SpendCoinAnimation instance = null;
    /// <summary>
    /// Lookup order: the cached instance, then any loaded SpendCoinAnimation, then a copy of the
    /// prefab from Resources. It returns null if none of these exists.
    /// </summary>
    public static SpendCoinAnimation Instance
    {
        get
        {
            if (instance == null)
            {
                instance = (SpendCoinAnimation)FindObjectOfType(typeof(SpendCoinAnimation));
                if (instance == null)
                {
                    SpendCoinAnimation prefab = (SpendCoinAnimation)Resources.Load("Prefabs/UI/SpendCoinAnimation", typeof(SpendCoinAnimation));
                    if (prefab != null)
                    {
                        instance = (SpendCoinAnimation)Instantiate(prefab);
                    }
                }
            }
            return instance;
        }
    }
    #endregion

    #region Unity cycle
    void Awake()
    {
        // Awake overwrites the cache, so the component that woke most recently becomes the
        // instance.
        instance = this;
    }
    #endregion

    #region Public methods
    public void PlayCoinAnim(int originalCost, GameObject source, GameObject coinValueObject, Transform startObjectCoins, Transform rootCoinsCreated, bool removeRefCoinOnEnd = true, System.Action onCompleteAnimationCallback = null)
    {
        // Nothing happens when source is inactive, and the callback is not called in that case.
        if (!source.activeSelf)
        {
            return;
        }
        this.coinValueObject = coinValueObject;
        this.onCompleteAnimationCallback = onCompleteAnimationCallback;
        this.removeRefCoinOnEnd = removeRefCoinOnEnd;
        int finalCoinAnimationLimit = originalCost;
        finalCoinAnimationLimit = Mathf.Min(finalCoinAnimationLimit, coinAnimationLimit);
        if (coinValueObject.GetComponent<UpdateLabelWithValue>() != null)
        {
            // The label updater is disabled while coins are in flight and re-enabled in
            // EndCoinAnimation.
            coinValueObject.GetComponent<UpdateLabelWithValue>().enabled = false;
        }
        for (int i = 0; i < finalCoinAnimationLimit; i++)
        {
            GameObject coin = (GameObject)Instantiate(costCoinPrefab);
            // Copies the root's layer onto the coin and all its children, including inactive ones,
            // before parenting.
            SetLayerToObject(coin.transform, rootCoinsCreated.gameObject.layer);
            coin.transform.parent = rootCoinsCreated;

            // The start point is converted from the start object's parent space into
            // rootCoinsCreated space, and then z is fixed to a constant depth.
            Vector3 sourceLocal = startObjectCoins.transform.localPosition;
            sourceLocal = startObjectCoins.transform.parent.TransformPoint(sourceLocal);
            sourceLocal = rootCoinsCreated.InverseTransformPoint(sourceLocal);
            sourceLocal.z = -23000f;
            coin.transform.localPosition = sourceLocal;
            coin.transform.localScale = coinValueObject.transform.localScale;
            // Coins start hidden and appear only when their own tween starts, after the staggered
            // delay.
            coin.transform.GetComponentInChildren<UILabel>().gameObject.SetActive(false);
            coin.gameObject.SetActive(false);

            Vector3 destinationLocal = coinValueObject.transform.parent.TransformPoint(coinValueObject.transform.localPosition);
            destinationLocal = rootCoinsCreated.transform.InverseTransformPoint(destinationLocal);

            // Coin i's sound fires one delay step before it lands. With delay 0.1, duration 0.5
            // and multiplier 1, coin 0 sounds at 0.4 s and coin 1 at 0.5 s.
            StartCoroutine(WaitAndExecuteAction(animationCoinDelay * i + animationCoinDuration * GetDurationMultiplier() - animationCoinDelay, PlayCoinMovementSound));
            // Coin i waits delay*i, then flies for duration*multiplier to the value's position and
            // is destroyed on arrival.
            HOTween.To
            (
                coin.transform,
                animationCoinDuration * GetDurationMultiplier(),
                new TweenParms()
                    .Prop("localPosition", destinationLocal)
                    .OnStart(delegate
                    {
                        coin.gameObject.SetActive(true);
                    })
                    .Delay(animationCoinDelay * i)
                    .OnComplete(delegate
                    {
                        GameObject.Destroy(coin);
                    })
            );
        }
        // Fires count*delay + duration after the call, which is one delay step after the last coin
        // lands. E.g. 3 coins with 0.1 and 0.5 land last at 0.7 s, and step 2 starts at 0.8 s.
        Invoke("CoinAnimationStep2", finalCoinAnimationLimit * animationCoinDelay + animationCoinDuration * GetDurationMultiplier());
    }
    #endregion
	
    #region Internal methods
    float GetDurationMultiplier()
    {
        // GameManager state is read on each call, so a state change mid-animation only affects
        // steps timed after it.
        if (GameManager.Instance.gameStatus == GameStatus.Garage || GameManager.Instance.gameStatus == GameStatus.Simulation)
        {
            return 0.5f;
        }
        else
        {
            return 1f;
        }
    }

    /// <summary>
    /// Pulse: the value's scale grows by 0.5 in x and y over 0.15 s, then returns with an elastic
    /// ease over 0.5 s to the scale captured at this step's start. Both times are scaled by the
    /// multiplier.
    /// </summary>
    void CoinAnimationStep2()
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_COINS_SPENDING_ZOOM, this.gameObject);
        }
        Vector3 originalScale = coinValueObject.transform.localScale;
        HOTween.To
        (
            coinValueObject.transform,
            0.15f * GetDurationMultiplier(),
            new TweenParms()
                    .Ease(EaseType.EaseInOutSine)
                    .Prop("localScale", originalScale + Vector3.right * 0.5f + Vector3.up * 0.5f)
                    .OnComplete(delegate
            {
                HOTween.To
                (
                    coinValueObject.transform,
                    0.5f * GetDurationMultiplier(),
                    new TweenParms()
                            .Prop("localScale", originalScale)
                            .Ease(EaseType.EaseOutElastic)
                            .OnComplete(delegate
                    {
                        EndCoinAnimation();
                    })
                );
            })
        );
    }

    /// <summary>
    /// Runs action after delay seconds of scaled game time.
    /// </summary>
    IEnumerator WaitAndExecuteAction(float delay, System.Action action)
    {
        yield return new WaitForSeconds(delay);
        action();
    }

    void PlayCoinMovementSound()
    {
        // The sound is posted only when the Wwise sound engine is initialized.
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_COINS_SPENDING, this.gameObject);
        }
    }

    void EndCoinAnimation()
    {
        // The callback runs before the value object may be hidden and before its label updater is
        // re-enabled.
        if (onCompleteAnimationCallback != null)
        {
            onCompleteAnimationCallback();
        }
        if (removeRefCoinOnEnd)
        {
            coinValueObject.SetActive(false);
        }
        if (coinValueObject.GetComponent<UpdateLabelWithValue>() != null)
        {
            coinValueObject.GetComponent<UpdateLabelWithValue>().enabled = true;
        }
    }

    void SetLayerToObject(Transform obj, int layer)
    {
        // Passing true includes inactive children, so hidden parts of the coin get the layer too.
        Transform[] transforms = obj.GetComponentsInChildren<Transform>(true);

        foreach (Transform t in transforms)
        {
            t.gameObject.layer = layer;
        }
    }
    #endregion
}
