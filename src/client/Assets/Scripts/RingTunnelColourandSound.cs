/*
 * Switches a ring tunnel to the collected material and posts the ring-touched Wwise event the
 * first time a car body or wheel enters its trigger. Live hits are recorded as replay events, and
 * trigger entries are ignored while the replay manager reports that physics are replay-controlled.
 * Each simulation start loads the Ring_Boost bank once, re-registers the sound object if the ring
 * had been collected, and restores the original material. Level destruction unloads the bank.
 */
using UnityEngine;

public class RingTunnelColourandSound : LevelScript
{
    public Material collectedMaterial;
    
    Material originalMaterial;
    
    MeshRenderer myRenderer;

	public GameObject parentForSound;
	
    bool ringsColourActivated = false;
	
	int carLayer;
	int carWheelsLayer;

	bool soundbankLoaded;
	
    void Awake()
    {
        myRenderer= GetComponentInChildren<MeshRenderer>();
        // Kept so ResetColors can restore the ring after it was switched to collectedMaterial.
        originalMaterial = myRenderer.sharedMaterial;
		carLayer = LayerMask.NameToLayer("Car");
		carWheelsLayer = LayerMask.NameToLayer("CarWheels");
    }

    
    public override void OnSimulationStart(TestVehicleInput in_vehicle)
    {
		if(AkSoundEngine.IsInitialized() && !soundbankLoaded)
		{
			uint bankID;
			MinorityWwise.LoadBank("Ring_Boost", -1, out bankID);
			soundbankLoaded = true;
		}

		if(ringsColourActivated && parentForSound != null && AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.UnregisterGameObj(parentForSound);
			AkSoundEngine.RegisterGameObj(parentForSound);
		}
		ResetColors();
    }

	public override void OnWillDestroyLevel()
	{
		base.OnWillDestroyLevel();
		if(soundbankLoaded)
		{
			soundbankLoaded = false;
			if(AkSoundEngine.IsInitialized())
			{
				System.IntPtr bankMemory = System.IntPtr.Zero;
				MinorityWwise.UnloadBank("Ring_Boost", bankMemory);
			}
		}
	}

	public override void ActivateTrigger()
    {
		// Events are recorded only during live play, so showing a replay does not record the
		// activation again.
		if(!GameManager.Instance.vehicle.replayManager.showingReplay)
		{
			GameManager.Instance.vehicle.replayManager.RegisterEvent(new ReplayEvent_ActivateTrigger(uniqueIndex));
		}

        if(AkSoundEngine.IsInitialized() && parentForSound != null)
		{
			AkSoundEngine.PostEvent(AK.EVENTS.RING_TOUCHED, parentForSound);
		}

		myRenderer.sharedMaterial = collectedMaterial;
        
        ringsColourActivated = true;
    }


	void OnTriggerEnter(Collider other)
	{
		TriggerEnter(other.gameObject);
	}

	public override void TriggerEnter(GameObject in_otherObject)
	{
		if (GameManager.Instance.vehicle.replayManager.ArePhysicsControlledByReplay())
		{
			return;
		}

		if(in_otherObject.layer == carLayer || in_otherObject.layer == carWheelsLayer)
		{
			// Activation happens once per run, until ResetColors clears the flag on the next
			// simulation start.
			if(!ringsColourActivated)
			{
				ActivateTrigger();
			}
		}
	}
    
    void ResetColors()
    {        
        myRenderer.sharedMaterial = originalMaterial;

        ringsColourActivated = false;
    }

}
