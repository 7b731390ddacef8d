/*
 * Level trigger that, when the car or its wheels first enter it, hides one list of objects, shows
 * another and starts sounds, at most once per simulation run.
 */
using UnityEngine;
using System.Collections.Generic;

public class TestHideTrigger : LevelScript
{
	public List<GameObject> objectsToHide = new List<GameObject>();
	public List<GameObject> objectsToShow = new List<GameObject>();
	public List<WWiseGameplaySoundController> soundsToStart = new List<WWiseGameplaySoundController>();
	
	private bool triggerActivated;
	private int carLayer;
	private int carWheelsLayer;
	
    private void Awake()
	{
		carLayer = LayerMask.NameToLayer("Car");
		carWheelsLayer = LayerMask.NameToLayer("CarWheels");
	}
	
    public override void OnSimulationStart(TestVehicleInput in_vehicle)
    {
		triggerActivated = false;
	}
	
	public override void ActivateTrigger()
	{
		// The activation is recorded for replays unless a replay is being shown.
		if(GameManager.Instance.vehicle.replayManager.showingReplay == false)
		{
			GameManager.Instance.vehicle.replayManager.RegisterEvent(new ReplayEvent_ActivateTrigger(uniqueIndex));
		}
		bool somethingChanged = false;
		
		foreach(GameObject gameObject in objectsToHide)
		{
			if(gameObject.activeSelf)
			{
				somethingChanged=true;
				gameObject.SetActive(false);
			}
		}
		
		foreach(GameObject gameObject in objectsToShow)
		{
			if(gameObject.activeSelf == false)
			{
				somethingChanged=true;
				Collectible collectible = gameObject.GetComponent<Collectible>();
				// A grabbed collectible stays hidden but still counts as a change, so the sounds
				// still play.
				if(collectible == null || collectible.IsGrabbed() == false)
				{
					gameObject.SetActive(true);						
				}
			}
		}
		
		// Sounds start only when at least one object was not already in its goal state.
		if(somethingChanged == true)
		{
			foreach(WWiseGameplaySoundController soundController in soundsToStart)
			{
				soundController.PlaySound();
			}
		}
	}
	
	void OnTriggerEnter(Collider other)
	{
		TriggerEnter(other.gameObject);
	}

	public override void TriggerEnter(GameObject in_otherObject)
	{
		// Entries are ignored while a replay controls physics.
		if(GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
		{
			return;
		}
		
		// triggerActivated is cleared again by OnSimulationStart.
		if(!triggerActivated)
		{
			if(in_otherObject.layer == carLayer || in_otherObject.layer == carWheelsLayer)
			{
				ActivateTrigger();
				triggerActivated = true;
			}
		}
    }
}
