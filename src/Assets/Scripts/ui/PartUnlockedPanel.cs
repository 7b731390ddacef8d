/*
 * Shows a banner for a newly unlocked vehicle part, with its localized text and an image, and
 * animates it with two tweens. Awake sorts the child tweeners by delay. DisplayForPart starts the
 * first tween, TweenInDone starts the second, and TweenOutDone hides the banner.
 */
using UnityEngine;

public class PartUnlockedPanel : BasePanel
{
	public GameObject bannerObject;
	public UILabel bodyLabel;
	
	public UITexture displayTexture;
	
	private UITweener firstTween;
	private UITweener secondTween;
	
	protected override void Awake() {
		base.Awake();
		
		UITweener[] tweeners = GetComponentsInChildren<UITweener>(true);
		foreach(UITweener tweener in tweeners) {
			// A tweener with a delay becomes the second tween and any other becomes the first; if
			// several match, the last one found wins.
			if(tweener.delay > 0) {
				secondTween = tweener;
			}
			else {
				firstTween = tweener;
			}
		}
	}
	
	public void DisplayForPart(PartToUnlock in_partToUnlock) {
		bannerObject.SetActive(true);
		
		bodyLabel.text = Localization.instance.Get(in_partToUnlock.LocalizationKey());
		
		BaseVehiclePart vehiclePart = in_partToUnlock.basePrefab.GetComponent<BaseVehiclePart>();
		
		displayTexture.gameObject.SetActive(true);
		// The texture name joins the part's visual variation name and the variation index as two
		// digits, so index 3 gives "<name>_03".
		displayTexture.mainTexture = (Texture)Resources.Load("Textures/UI/CarParts/" + vehiclePart.visualVariationName + "_" + in_partToUnlock.variationIndex.ToString("00"));
		
		firstTween.Reset();
		firstTween.Play(true);
	}
	
	void TweenInDone() {
		secondTween.Reset();
		secondTween.Play(true);
	}
	
	void TweenOutDone() {
		bannerObject.SetActive(false);
	}
}
