/*
 * Pins the local x and/or y recorded at Start by rewriting them in each LateUpdate, after other
 * scripts have moved the object; z and unforced axes pass through.
 */
using UnityEngine;

public class LateUpdateForcePosition : MonoBehaviour {
	
	public bool forceX = false;
	public bool forceY = false;
	float originX;
	float originY;
	
	// Use this for initialization
	void Start () 
	{
		if( forceX )
			originX = transform.localPosition.x;
		if( forceY )
			originY = transform.localPosition.y;
	}
	
	void LateUpdate()
	{
		transform.localPosition = new Vector3( ( forceX ) ? originX : transform.localPosition.x, ( forceY ) ? originY : transform.localPosition.y, transform.localPosition.z );
	}
}
