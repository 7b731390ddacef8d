/*
 * Spins the object in FixedUpdate by rotationsPerSecond turns per second on each axis, and snaps
 * it back to its starting rotation when the vehicle launches.
 */
using UnityEngine;

public class LevelPhysicsSpin : LevelScript {

    public Vector3 rotationsPerSecond = new Vector3(0.0f, 0.1f, 0.0f);
    
    private Transform mTrans;
    private Quaternion initialRotation;
    
    void Start()
    {
        mTrans = transform;
        initialRotation = transform.rotation;
    }

    public override void OnVehicleLaunch() {
        transform.rotation = initialRotation;
    }

    void FixedUpdate(){
        ApplyDelta(Time.deltaTime);
    }
	
    public void ApplyDelta(float delta) {
	    // Converts turns to degrees. With the default 0.1 turns per second on Y and a delta of
	    // 0.02, the step rotates by 0.72 degrees.
	    delta *= 360;

	    Quaternion rot = Quaternion.Euler(rotationsPerSecond * delta);
        mTrans.rotation = mTrans.rotation * rot;
    }
}
