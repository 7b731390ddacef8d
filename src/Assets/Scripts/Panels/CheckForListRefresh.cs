/*
 * Implements pull-to-refresh for a list scrolled by a draggable camera. A press can trigger a
 * refresh only if it starts within 100 units of the camera's start position. If the list then
 * leaves its bounds downward during that press, the label switches to release-to-refresh, and
 * releasing sends RefreshList to the target. Moving back inside the bounds cancels, and the icons
 * turn toward 180 degrees while a refresh is armed.
 */
using UnityEngine;
using System.Collections.Generic;

public class CheckForListRefresh : MonoBehaviour {

	public List<UISprite> refreshIcon;
    public UILabel refreshText;
	public UIDraggableCamera draggedTargetCamera;
	public GameObject targetForRefresh;
	public NotifyOnExitBounds boundsNotifier;
	public float reverseSpeed = 10.0f;

	private bool targetPressed;
	private bool wasPulledEnough;
	private bool canRefresh;
    private float maxDistanceFromStartAllowedForRefresh = 100;
    private Vector3 initialPos = new Vector3();
	
	private void Start(){
        initialPos = draggedTargetCamera.transform.localPosition;
		refreshText.text = Localization.instance.Get("Label_PullToRefresh");	
	}
	
	private void Update(){
		// Returning inside the bounds after arming disarms the refresh, restores the label and
		// plays the "up" sound.
		if(wasPulledEnough && boundsNotifier.WasInside()){
			wasPulledEnough = false;
			canRefresh = false;
			refreshText.text = Localization.instance.Get("Label_PullToRefresh");
			if (AkSoundEngine.IsInitialized()) {
				AkSoundEngine.PostEvent(AK.EVENTS.UI_REFRESH_UP, gameObject);
			}
		}
		
		if(!targetPressed){
			if(draggedTargetCamera != null && draggedTargetCamera.IsPressed()){
                // For example, if the camera is already 150 units from its start when pressed,
                // this press cannot refresh.
                if ((initialPos - draggedTargetCamera.transform.localPosition).magnitude <= maxDistanceFromStartAllowedForRefresh) {
                    canRefresh = true;
                }

                targetPressed = true;												
			}	
		} else {
			if(draggedTargetCamera != null && !draggedTargetCamera.IsPressed()){
                if (wasPulledEnough) { 
                    wasPulledEnough = false;
                    if (canRefresh) {
                        // DontRequireReceiver means no error is raised when the target has no
                        // RefreshList method.
                        targetForRefresh.SendMessage("RefreshList", SendMessageOptions.DontRequireReceiver);
                    }
                }

                wasPulledEnough = false;
                canRefresh = false;
				refreshText.text = Localization.instance.Get("Label_PullToRefresh");
				targetPressed = false;
			}	
		}

		foreach(UISprite sprite in refreshIcon){
			// Lerping Euler angles eases the Z angle toward 180 or 0 each frame, at a rate scaled
			// by reverseSpeed.
			sprite.transform.localEulerAngles = Vector3.Lerp(sprite.transform.localEulerAngles, Vector3.forward * (wasPulledEnough ? 180.0f : 0.0f), Time.deltaTime * reverseSpeed);
		}
	}

	private void OnObjectLeftBoundsGoingDown(GameObject in_object) {
		// Arming happens only during a press that started close enough to the start position.
		if (targetPressed && canRefresh) {
			wasPulledEnough = true;
			refreshText.text = Localization.instance.Get("Label_ReleaseToRefresh");
			if (AkSoundEngine.IsInitialized()) {
				AkSoundEngine.PostEvent(AK.EVENTS.UI_REFRESH_DOWN, gameObject);
			}
		}
	}
}
