/*
 * Saves world position, rotation and scale at Awake. When the simulation stops, it restores them
 * along with the configured active state, and stops and wakes a non-kinematic rigidbody.
 */
using UnityEngine;

public class TestInitialState : LevelScript
{
	private Vector3 initialPosition;
	private Quaternion initialRotation;
	private Vector3 initialScale;
	public bool initialActive = true;
	
	void Awake()
	{
		initialPosition = transform.position;
		initialRotation = transform.rotation;
		initialScale = transform.localScale;
	}
	
	public override void OnSimulationStop()
	{
		transform.position = initialPosition;
		transform.rotation = initialRotation;
		transform.localScale = initialScale;
		gameObject.SetActive(initialActive);
		if(rigidbody && !rigidbody.isKinematic)
		{
			rigidbody.velocity = Vector3.zero;
			rigidbody.angularVelocity = Vector3.zero;
			rigidbody.WakeUp();
		}
	}
}
