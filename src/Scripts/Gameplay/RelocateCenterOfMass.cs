/*
 * Makes the same object's B2DBody use offsetFromPivot as its centre of mass, setting it again on
 * vehicle placement and on stabilization.
 */
using UnityEngine;

public class RelocateCenterOfMass : LevelScript {
	
	public Vector3 offsetFromPivot;
	
	public override void OnVehiclePlaced() {
		B2DBody body = GetComponent<B2DBody>();
		body.overrideCenterOfMass = true;
		body.centerOfMassOverride = offsetFromPivot;
	}
	
	public override void OnVehicleStabilized() {
		B2DBody body = GetComponent<B2DBody>();
		body.overrideCenterOfMass = true;
		body.centerOfMassOverride = offsetFromPivot;
	}
}
