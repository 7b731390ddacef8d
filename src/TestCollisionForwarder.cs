/*
 * Relays trigger entries by broadcasting a configured method name, with the entering collider, to
 * the target and its children.
 */
using UnityEngine;

public class TestCollisionForwarder : MonoBehaviour
{
	public GameObject target;
	public string OnTriggerEnterFunction;
	
	void OnTriggerEnter(Collider other)
	{
		if(target && OnTriggerEnterFunction != string.Empty)
		{
			target.BroadcastMessage(OnTriggerEnterFunction, other);
		}
	}
}
