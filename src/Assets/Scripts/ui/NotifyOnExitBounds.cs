/*
 * Watches this widget's bounds against a renderer's bounds and messages objectToNotify when the
 * widget stops being fully inside. The direction is judged from how the widget's offset to the
 * bounds centre changed since the last frame.
 */
using UnityEngine;

public class NotifyOnExitBounds : MonoBehaviour
{
	public Transform boundsToMonitor;
	public GameObject objectToNotify;

	private Bounds workBoundsToMonitor;
	private bool wasInside;
	private Transform myTransform;
	private Vector3 max;
	private Vector3 min;
	private Vector3 previousDiff;
	
	public bool WasInside ()
	{
		return wasInside;
	}
		
	void Start ()
	{
		myTransform = transform;
		
		workBoundsToMonitor = boundsToMonitor.renderer.bounds;
		
		Bounds myBounds = NGUIMath.CalculateAbsoluteWidgetBounds (myTransform);

		max = myBounds.max;
		min = myBounds.min;
		max.z = min.z = 0;
		wasInside = workBoundsToMonitor.Contains (max) && workBoundsToMonitor.Contains (min);
		
		previousDiff = myTransform.position - workBoundsToMonitor.center;
	}
		
	void Update ()
	{
		if (boundsToMonitor == null) {
			return;
		}
		workBoundsToMonitor = boundsToMonitor.renderer.bounds;
		
		Bounds myBounds = NGUIMath.CalculateAbsoluteWidgetBounds (myTransform);
		max = myBounds.max;
		min = myBounds.min;
		// Putting both corners at the monitored centre's z makes the containment test depend on x
		// and y only.
		max.z = min.z= workBoundsToMonitor.center.z;
		
		// Both corners must be contained, so the widget counts as inside only when it lies wholly
		// within the bounds.
		bool isInsideBounds = workBoundsToMonitor.Contains (max) && workBoundsToMonitor.Contains (min);

		if (isInsideBounds && !wasInside) {
			wasInside = true;
		}
		
		Vector3 diff = myTransform.position - workBoundsToMonitor.center;
		// Change since the last frame in the widget's position relative to the bounds centre. It
		// is positive in x when the widget moves right relative to the bounds.
		Vector3 diffDir = diff - previousDiff;
		
		if (!isInsideBounds && wasInside) {
			wasInside = false;
			// x is tested before y, so a diagonal move reports the horizontal message. If the
			// change is zero in both axes, wasInside is cleared but no message is sent.
			if (diffDir.x > 0) {
				objectToNotify.SendMessage ("OnObjectLeftBoundsGoingLeft", gameObject, SendMessageOptions.DontRequireReceiver);
			} else if (diffDir.x < 0) {
				objectToNotify.SendMessage ("OnObjectLeftBoundsGoingRight", gameObject, SendMessageOptions.DontRequireReceiver);
			} else if (diffDir.y > 0) {
				objectToNotify.SendMessage ("OnObjectLeftBoundsGoingUp", gameObject, SendMessageOptions.DontRequireReceiver);
			} else if (diffDir.y < 0) {
				objectToNotify.SendMessage ("OnObjectLeftBoundsGoingDown", gameObject, SendMessageOptions.DontRequireReceiver);
			}
		}
		
		previousDiff = diff;
	}
}
