/*
 * Holds hint settings for a tutorial overlay: hole size, label offset and circular hole.
 */
using UnityEngine;

public class TutorialOverlayHint : MonoBehaviour {

    public Vector2 size = new Vector2(300, 300);
	public Vector2 labelOffset = new Vector2(0, 0);
    public bool showCircleHole = true;
}
