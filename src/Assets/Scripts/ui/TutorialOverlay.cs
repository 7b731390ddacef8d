/*
 * Places a tutorial overlay under a hint object and lays out four edge pieces around the hint's
 * rectangle, an optional circular hole and an optional localized label.
 */
using UnityEngine;

public class TutorialOverlay : MonoBehaviour {
	
	public GameObject top;
	public GameObject bottom;
	public GameObject left;
	public GameObject right;
	public GameObject hole;
	public UILabel text;
	
	public void Setup(TutorialOverlayHint in_overlayHint, string in_localizationSuffix, bool in_test = false) {
		transform.parent = in_overlayHint.transform;
		transform.localPosition = new Vector3(0, 0, -1000);
		transform.localScale = Vector3.one;
		transform.localRotation = Quaternion.identity;
		
		// Edge pieces are moved through their parents to half the hint size: a 200 by 100 hint
		// puts the top at y 50 and the left at x -100.
		top.transform.parent.localPosition = new Vector3(0, in_overlayHint.size.y/2, 0);
		bottom.transform.parent.localPosition = new Vector3(0, -in_overlayHint.size.y/2, 0);
		
		left.transform.parent.localPosition = new Vector3(-in_overlayHint.size.x/2, 0, 0);
		right.transform.parent.localPosition = new Vector3(in_overlayHint.size.x/2, 0, 0);
		// Side pieces appear only when the hint has height, and are then stretched to it.
		left.SetActive(in_overlayHint.size.y > 0);
		right.SetActive(in_overlayHint.size.y > 0);
		
		if(in_overlayHint.size.y > 0) {
			left.transform.localScale = new Vector3(left.transform.localScale.x, in_overlayHint.size.y, 1);
			right.transform.localScale = new Vector3(right.transform.localScale.x, in_overlayHint.size.y, 1);
		}
		
		hole.SetActive(in_overlayHint.showCircleHole);
		if(in_overlayHint.showCircleHole) {
			hole.transform.localScale = new Vector3(in_overlayHint.size.x, in_overlayHint.size.y, 1);
		}
		
		// An empty suffix hides the label. In test mode the text is not looked up, but the label
		// is still positioned.
		text.gameObject.SetActive(in_localizationSuffix != string.Empty);
		if(in_localizationSuffix != string.Empty) {
			if(!in_test) {
				text.text = Localization.instance.Get("HandHoldingTutorial_" + in_localizationSuffix);
			}
			text.transform.localPosition = in_overlayHint.labelOffset;
		}
	}
}
