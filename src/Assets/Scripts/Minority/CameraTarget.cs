/*
 * Picks the world point a camera aims at. CameraTarget prefers the target's rigidbody center of
 * mass and falls back to its transform. CarCameraTarget first defers to the vehicle's first camera
 * trigger. In the intro state it also returns the car's negated height as the offset.
 */
using UnityEngine;

public class CameraTarget : MonoBehaviour
{
    
    public virtual Vector3 GetTargetPosition(GameObject in_target, out Vector3 out_AdditionalOffset)
    {
        out_AdditionalOffset = Vector3.zero;
        GameObject target = in_target ? in_target : gameObject;
        if (target)
        {
            if (target.rigidbody)
            {
                // If the center of mass has a NaN x, the transform position is used instead.
                if ( !float.IsNaN( target.rigidbody.worldCenterOfMass.x ) )
                    return target.rigidbody.worldCenterOfMass;
            }
            return target.transform.position;
        }

        return this.transform.position;
    }
}



public class CarCameraTarget : CameraTarget
{
    public TestVehicleInput vehicle;

    public bool useOverride = false;
    public GameStatus gameStatusOverride = GameStatus.Intro;

    void Awake()
    {
        // Live game status is used from startup whatever the inspector set.
        useOverride = false;
    }

    public override Vector3 GetTargetPosition(GameObject in_target, out Vector3 out_AdditionalOffset)
    {
        out_AdditionalOffset = Vector3.zero;
        if (vehicle.currentCameraTriggers.Count > 0 && vehicle.currentCameraTriggers[0].targetCamera != null)
        {
            return vehicle.currentCameraTriggers[0].targetCamera.transform.position;
        }
        GameStatus status = useOverride ? gameStatusOverride : GameManager.Instance.gameStatus;
        if (status == GameStatus.Intro)
        {
            Vector3 carPosition = base.GetTargetPosition(in_target,out out_AdditionalOffset);
            // With the car at y = 3, the offset comes back as (0, -3, 0).
            out_AdditionalOffset.y -= carPosition.y;
            return carPosition;
        }
        else
        {
            return base.GetTargetPosition(in_target,out out_AdditionalOffset);
        }
    }
}
