/*
 * Switches a list of other triggers on or off as car or wheel colliders enter and leave this one,
 * and restores them when a simulation starts. SetTriggerState records each target's state the
 * first time it changes it, so triggerRestoreStates keeps the state from before any change, and
 * OnSimulationStart applies those records. The enabled flag lives on a Box2D body or on the Unity
 * collider, depending on the vehicle's physics mode. objectsInTrigger counts colliders rather than
 * cars, so the exit action waits until the last one leaves.
 */
using System.Collections.Generic;
using UnityEngine;

public class ControlOtherTrigger : LevelScript
{
    public enum ControlTriggerAction
    {
        None,
        EnableTrigger,
        DisableTrigger
    }

    private struct TriggerRestoreState
    {
        public TriggerRestoreState(GameObject in_trigger, bool in_enabled)
        {
            trigger = in_trigger;
            enabled = in_enabled;
        }

        public GameObject trigger;
        public bool enabled;
    }

    public List<GameObject> triggersToControl = new List<GameObject>();
    /// <summary>
    /// Holds one entry per trigger ever changed, kept for the object's lifetime.
    /// </summary>
    private List<TriggerRestoreState> triggerRestoreStates = new List<TriggerRestoreState>();
    public ControlTriggerAction enterAction = ControlTriggerAction.DisableTrigger;
    public ControlTriggerAction exitAction = ControlTriggerAction.EnableTrigger;
    /// <summary>
    /// When false, the enter and exit actions each run at most once until the next
    /// OnSimulationStart clears the flags.
    /// </summary>
    public bool allowMultipleActivations = true;

    private bool enterActionExecuted = false;
    private bool exitActionExecuted = false;
    
    private List<GameObject> objectsInTrigger = new List<GameObject>();
    private int carLayer;
    private int carWheelsLayer;

    void Awake()
    {
        carLayer = LayerMask.NameToLayer("Car");
        carWheelsLayer = LayerMask.NameToLayer("CarWheels");
    }

    public override void OnSimulationStart(TestVehicleInput in_vehicle)
    {
        enterActionExecuted = false;
        exitActionExecuted = false;
        objectsInTrigger.Clear();

        // Every trigger here already has an entry, so SetTriggerState adds nothing while this list
        // is being enumerated.
        foreach (TriggerRestoreState restoreState in triggerRestoreStates)
        {
            SetTriggerState(restoreState.trigger, restoreState.enabled);
        }
    }

    private bool GetTriggerState(GameObject in_trigger)
    {
        // Reads whichever component the vehicle's current physics mode uses.
        if (GameManager.Instance.vehicle.useNativeBox2DPhysics)
        {
            B2DBody bodyToControl = in_trigger.GetComponent<B2DBody>();
            return bodyToControl.IsActive();
        }
        else
        {
            return in_trigger.collider.enabled;
        }
    }

    private void SetTriggerState(GameObject in_trigger, bool in_enabled)
    {
        // Only the first change to a trigger is recorded, which keeps its original state.
        if (triggerRestoreStates.Exists(r => r.trigger == in_trigger) == false)
        {
            triggerRestoreStates.Add(new TriggerRestoreState(in_trigger, GetTriggerState(in_trigger)));
        }

        if (GameManager.Instance.vehicle.useNativeBox2DPhysics)
        {
            B2DBody bodyToControl = in_trigger.GetComponent<B2DBody>();
            bodyToControl.SetActive(in_enabled);
        }
        else
        {
            in_trigger.collider.enabled = in_enabled;            
        }
    }

    void ExecuteTriggerAction(ControlTriggerAction in_action)
    {
        switch (in_action)
        {
            case ControlTriggerAction.DisableTrigger:
                foreach (GameObject otherTrigger in triggersToControl)
                {
                    SetTriggerState(otherTrigger, false);
                }
                break;
            case ControlTriggerAction.EnableTrigger:
                foreach (GameObject otherTrigger in triggersToControl)
                {
                    SetTriggerState(otherTrigger, true);
                }
                break;
        }
    }

    void ProcessTriggerEnter(GameObject in_otherObject)
    {
        // Each collider is added separately, so a body and two wheels make three entries.
        objectsInTrigger.Add(in_otherObject);

        // With multiple activations allowed, the action runs again on every qualifying enter;
        // setting the same state again changes nothing.
        if (!enterActionExecuted || allowMultipleActivations)
        {
            enterActionExecuted = true;
            ExecuteTriggerAction(enterAction);
        }
    }

    void ProcessTriggerExit(GameObject in_otherObject)
    {
        // For example, with three entries the exits bring the count to 2, 1, then 0, and only the
        // last one runs exitAction; an exit with an empty list does nothing.
        if (objectsInTrigger.Count > 0)
        {
            objectsInTrigger.Remove(in_otherObject);

            if (objectsInTrigger.Count == 0)
            {
                if (!exitActionExecuted || allowMultipleActivations)
                {
                    exitActionExecuted = true;
                    ExecuteTriggerAction(exitAction);
                }
            }
        }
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
        if ((in_otherObject.layer == carLayer) || (in_otherObject.layer == carWheelsLayer))
        {
            ProcessTriggerEnter(in_otherObject);
        }
    }

    public override void TriggerExit(GameObject in_otherObject)
    {
        if ((in_otherObject.layer == carLayer) || (in_otherObject.layer == carWheelsLayer))
        {
            ProcessTriggerExit(in_otherObject);
        }
    }
}
