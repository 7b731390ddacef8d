/*
 * Pins the object's world rotation to its rotation at Start, restoring it in LateUpdate after each
 * frame's Update calls.
 */
using UnityEngine;

public class MaintainOrientation : MonoBehaviour {
	private Quaternion rotationToMaintain;
	private Transform myTransform;
	
	void Start () {
		myTransform = transform;
		rotationToMaintain = myTransform.rotation;
	}
	
	void LateUpdate () {
		myTransform.rotation = rotationToMaintain;
	}
}
