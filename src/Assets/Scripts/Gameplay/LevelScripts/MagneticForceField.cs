/*
 * Pushes the vehicle's cockpit along this object's right axis on each fixed step while anything
 * other than a carried object overlaps the field. Enter and exit callbacks adjust two touch
 * counts, split by whether the collider is on the CarriedObject layer, and can notify the vehicle
 * for its field sound. Both callbacks are skipped while replay controls the physics.
 */
using UnityEngine;

public class MagneticForceField : LevelScript
{
    private int vehicleTouchCount = 0;
    private int carryTouchCount = 0;
    public  float accelerationValue = 30.0f;
    public bool produceMagFieldSound = true;

    private float lastVehicleTouchTime = -1.0f;
    private float lastCarryTouchTime = -1.0f;

    private int carriedObjectLayer = -1;

    void Awake()
    {
        carriedObjectLayer = LayerMask.NameToLayer("CarriedObject");
    }

    /// <summary>
    /// Counts are cleared at simulation start so overlaps left from an earlier run do not keep the
    /// force on.
    /// </summary>
    public override void OnSimulationStart(TestVehicleInput in_vehicle)
    {
        vehicleTouchCount = 0;
        carryTouchCount = 0;
    }

    private void OnActivate()
    {
    }

    private void OnDeactivate()
    {
    }

    void OnTriggerEnter(Collider other)
    {
        TriggerEnter(other.gameObject);
    }

    void OnTriggerExit(Collider other)
    {
        TriggerExit(other.gameObject);
    }

    public override void TriggerEnter(GameObject in_otherObject)
    {
        if (GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
        {
            return;
        }

        if (produceMagFieldSound)
        {
            GameManager.Instance.vehicle.OnMagneticFieldEnter();
        }

        if (in_otherObject.layer == carriedObjectLayer)
        {
            carryTouchCount++;
        }
        else
        {
            // Any layer other than CarriedObject counts here, so each car collider inside adds
            // one.
            vehicleTouchCount++;
        }
    }

    void FixedUpdate()
    {
        if (carryTouchCount > 0)
        {
            if (lastCarryTouchTime != Time.fixedTime)
            {
                lastCarryTouchTime = Time.fixedTime;
            }
        }

        if (vehicleTouchCount > 0)
        {
            // The time check applies the force at most once per fixed-time value.
            if (lastVehicleTouchTime != Time.fixedTime)
            {
                lastVehicleTouchTime = Time.fixedTime;

                SimpleVehiclePart cockpit = GameManager.Instance.vehicle.GetCockpit();

                // For example, the default acceleration of 30 gives a force of 180 along the
                // field's right direction, applied at the cockpit body's center.
                cockpit.assignedB2DBody.ApplyForceToCenter(transform.right * accelerationValue * 6.0f);
            }
        }
    }

    public override void TriggerExit(GameObject in_otherObject)
    {
        if (GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
        {
            return;
        }

        if (produceMagFieldSound)
        {
            GameManager.Instance.vehicle.OnMagneticFieldExit();
        }

        if (in_otherObject.layer == carriedObjectLayer)
        {
            if (carryTouchCount > 0)
            {
                carryTouchCount--;
            }
        }
        else
        {
            // Counts never drop below zero, even if an exit arrives without a matching enter.
            if (vehicleTouchCount > 0)
            {
                vehicleTouchCount--;
            }
        }
    }
}
