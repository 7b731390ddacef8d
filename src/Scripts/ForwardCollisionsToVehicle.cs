/*
 * Relays Unity collision and trigger callbacks from a part's collider to GameManager's vehicle.
 * Each call is tagged with the part and its assigned rigidbody, so one handler can tell which part
 * was hit.
 */
using UnityEngine;

public class ForwardCollisionsToVehicle : MonoBehaviour {
	private BaseVehiclePart vehiclePart;
	
	// call right after adding this component to the part
	public void Initialize( BaseVehiclePart in_vehiclePart )
	{
		// Must be set before any physics callback arrives, since every callback dereferences
		// vehiclePart.
		vehiclePart = in_vehiclePart;
	}
	
	private void OnCollisionEnter( Collision collisionInfo ) {
		GameManager.Instance.vehicle.CollisionEnter( vehiclePart.assignedRigidbody, collisionInfo , vehiclePart );
	}
	
	private void OnCollisionExit( Collision collisionInfo ) {
		GameManager.Instance.vehicle.CollisionExit( vehiclePart.assignedRigidbody, collisionInfo, vehiclePart );
	}

	private void OnCollisionStay( Collision collisionInfo ) {
		GameManager.Instance.vehicle.CollisionStay( vehiclePart.assignedRigidbody, collisionInfo, vehiclePart );
	}

	private void OnTriggerEnter( Collider other ) {
		GameManager.Instance.vehicle.TriggerEnter( vehiclePart.assignedRigidbody.gameObject, other.gameObject , vehiclePart );
	}
}
