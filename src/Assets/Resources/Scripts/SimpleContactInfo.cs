/*
 * Plain holder for one contact point and its normal.
 */
using UnityEngine;

public class SimpleContactInfo {

	public Vector3 point;
	public Vector3 normal;
}
