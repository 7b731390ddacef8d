/*
 * Plays a pop-in for a UI widget. AnimateCollectible enlarges and shifts it, then tweens it back
 * to where it was over animationDuration. When the tween completes, HandleSound posts the sound
 * chosen by endOfAnimSoundType and the optional callback runs.
 */
using UnityEngine;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public class CollectibleAnimation : MonoBehaviour
{
	public UIWidget target;

	public Vector3 offsetPosition;
	public float scaleOffsetOnStartCollectibleAnimation = 10.0f;
	public float animationDuration = 0.5f;

	public Collectible.CollectibleSoundType endOfAnimSoundType = Collectible.CollectibleSoundType.SoundNone;

	public void AnimateCollectible( System.Action onCompleteCallback = null )
	{
		// Falls back to this object's own widget; with none, nothing animates and the callback
		// never runs.
		if( target == null )
			target = GetComponent< UIWidget >();
		if( target == null )
			return ;
		target.gameObject.SetActive( true );
		// The rest pose is read at call time, so a call made mid-tween returns to that in-between
		// pose.
		Vector3 originalLocalPosition = target.transform.localPosition;
		Vector3 originalLocalScale = target.transform.localScale;
		// With scale 1 and the default factor of 10, the widget starts at 10 and shrinks back to
		// 1.
		target.transform.localScale *= scaleOffsetOnStartCollectibleAnimation;
		target.transform.localPosition += offsetPosition;
		HOTween.To( target.transform, animationDuration,
		           new TweenParms().Prop( "localScale", originalLocalScale )
		                           .Prop( "localPosition", originalLocalPosition )
		                           .OnComplete( delegate
		{
			HandleSound();
			if( onCompleteCallback != null )
			{
				onCompleteCallback();
			}
		})
		);
	}

	private void HandleSound()
	{
		// SoundNone or an uninitialized sound engine posts nothing.
		if( endOfAnimSoundType != Collectible.CollectibleSoundType.SoundNone
		    && AkSoundEngine.IsInitialized() )
		{
			switch( endOfAnimSoundType )
			{
				case Collectible.CollectibleSoundType.SoundEasy:
					AkSoundEngine.PostEvent( AK.EVENTS.RESULTS_GEAR_EASY, gameObject );
					break;
				case Collectible.CollectibleSoundType.SoundMedium:
					AkSoundEngine.PostEvent( AK.EVENTS.RESULTS_GEAR_MEDIUM, gameObject );
					break;
				case Collectible.CollectibleSoundType.SoundHard:
					AkSoundEngine.PostEvent( AK.EVENTS.RESULTS_GEAR_HARD, gameObject );
					break;
				case Collectible.CollectibleSoundType.SoundGift:
					AkSoundEngine.PostEvent( AK.EVENTS.RESULTS_GIFT, gameObject );
					break;
			}
		}
	}
}
