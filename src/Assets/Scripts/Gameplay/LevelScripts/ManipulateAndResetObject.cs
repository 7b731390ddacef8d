/*
 * Starts one or more tweeners and sounds when a car or wheel collider enters this trigger, or when
 * the last one leaves if triggerOnExit is set, and records the activation for replay.
 * ResetPosition puts every tweener back at its start, stops the tweeners and the sounds, and moves
 * each child Box2D body back onto its transform with zero velocity. It runs on simulation start,
 * vehicle launch and OnEnable. Activation happens at most once until the next reset.
 */
using System.Collections.Generic;
using UnityEngine;

public class ManipulateAndResetObject : LevelScript
{
    /// <summary>
    /// Must be assigned, because ActivateTrigger and ResetPosition use it without a null check.
    /// </summary>
    public UITweener objectToManipulate;
	public bool triggerOnExit = false;

	private bool triggerActivated = false;
    private List<GameObject> objectsInTrigger = new List<GameObject>();
    private int carLayer;
    private int carWheelsLayer;

	public List<UITweener> objectsToManipulate = new List<UITweener>();
	public List<WWiseGameplaySoundController> soundsToStart = new List<WWiseGameplaySoundController>();

	void Awake()
	{
        carLayer = LayerMask.NameToLayer("Car");
        carWheelsLayer = LayerMask.NameToLayer("CarWheels");
	}
	
	public override void OnSimulationStart(TestVehicleInput in_vehicle)
	{
		ResetPosition();
	}
	
	public override void OnVehicleLaunch()
	{
		ResetPosition();
	}

	public void OnEnable()
	{
		ResetPosition();
	}
	
	public override void ActivateTrigger()
	{
        if (DeterminismLogger.ShouldLogForDeterminism())
        {
            DeterminismLogger.WriteLine(gameObject.name + " ActivateTrigger()");
        }

		if (GameManager.Instance.vehicle.replayManager.showingReplay == false)
		{
			// The event carries uniqueIndex to identify this script; no event is registered while
			// a replay is showing.
			GameManager.Instance.vehicle.replayManager.RegisterEvent(new ReplayEvent_ActivateTrigger(uniqueIndex));
		}
		
		objectToManipulate.dumpForDeterminism = true;
        objectToManipulate.enabled = true;
		foreach (UITweener tweener in objectsToManipulate)
		{
			if (tweener != null)
			{
				tweener.enabled = true;
			}
		}

		foreach (WWiseGameplaySoundController snd in soundsToStart)
		{
			if (snd != null)
			{
				snd.PlaySound();
			}
		}

		triggerActivated = true;
        objectsInTrigger.Clear();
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

		// Once activated, further enters are ignored until a reset clears triggerActivated.
		if (triggerActivated == false)
		{
			if ((in_otherObject.layer == carLayer) || (in_otherObject.layer == carWheelsLayer))
			{
				if (triggerOnExit == false)
				{
					ActivateTrigger();
				}
				else
				{
					objectsInTrigger.Add(in_otherObject);
				}
			}
		}
	}

    public override void TriggerExit(GameObject in_otherObject)
	{
        if (GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
        {
            return;
        }

		if ((triggerOnExit == true) && (triggerActivated == false))
        {
            if ((in_otherObject.layer == carLayer) || (in_otherObject.layer == carWheelsLayer))
            {
                // For example, if a body and two wheels leave one by one, the third exit empties
                // the list and activates.
                if (objectsInTrigger.Count > 0)
                {
                    objectsInTrigger.Remove(in_otherObject);

                    if (objectsInTrigger.Count == 0)
                    {
                        ActivateTrigger();
                    }
                }
            }
        }
	}
	
	private void TweenFinished()
	{
		ResetPosition();
	}
	
	private void ResetPosition()
	{
        objectToManipulate.Reset();
        objectToManipulate.Sample(0, true);
        objectToManipulate.enabled = false;
		objectToManipulate.mStarted = false;

        // The body list is built without duplicates, so a body under several tweeners is reset
        // once.
        List<B2DBody> b2DBodiesList = new List<B2DBody>(objectToManipulate.GetComponentsInChildren<B2DBody>(true));


        foreach (UITweener tweener in objectsToManipulate)
        {
            if (tweener != null)
            {
                foreach (B2DBody childObject in tweener.GetComponentsInChildren<B2DBody>(true))
                {
                    if (b2DBodiesList.Contains(childObject) == false)
                    {
                        b2DBodiesList.Add(childObject);
                    }
                }

                tweener.Reset();
                tweener.Sample(0, true);
                tweener.enabled = false;
                tweener.mStarted = false;
            }
        }

        foreach (B2DBody childObject in b2DBodiesList)
        {
            childObject.SetLinearVelocity(Vector3.zero);
            childObject.SetAngularVelocity(0);
            // Moves the body to its transform's current position and z rotation, converted to
            // radians; for example, 90 degrees becomes about 1.571.
            childObject.SetTransform(childObject.transform.position, childObject.transform.eulerAngles.z * Mathf.Deg2Rad);
            // Clears the flag that Unity set when sampling moved the transform.
            childObject.transform.hasChanged = false;
        }

		foreach (WWiseGameplaySoundController snd in soundsToStart)
		{
			if (snd != null)
			{
				snd.StopSound();
			}
		}
		
		triggerActivated = false;
        objectsInTrigger.Clear();
	}
}
