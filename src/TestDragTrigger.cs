/*
 * Holds a drag value and can hide its renderer at start.
 */
using UnityEngine;

public class TestDragTrigger : MonoBehaviour
{
	public bool disableRenderer;
	
	public float drag;	
	
	void Start()
	{
		if(disableRenderer && renderer)
		{
			renderer.enabled = false;
		}
	}
}
