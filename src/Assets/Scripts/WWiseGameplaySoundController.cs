/*
 * Drives one Wwise gameplay sound, chosen in the inspector, through the level lifecycle callbacks.
 * On intro start it loads the sound's bank once if the sound has a bank name, and plays the sound
 * if playOnStart is set; simulation start plays it again under the same flag. PlaySound posts the
 * mapped play event only when not already playing. StopSound posts a stop event only for the sound
 * kinds that have one. Intro end and simulation stop silence the sound, and level destruction
 * stops it and unloads the bank if one was loaded.
 */
using UnityEngine;
using System.Collections.Generic;

public class WWiseGameplaySoundController : LevelScript
{
    public enum GameplaySounds
    {
        PistonActivation,
        CraneMove,
        Propeller,
        SpinningWheel,
        MovingLoop,
        PushButton,
        CrowdWaiting,
		PropellerTrackMove
    }

	public GameplaySounds sound;
    
    public bool playOnStart;
	
	/// <summary>
	/// PlaySound indexes this map directly, so a new enum value without an entry here throws
	/// KeyNotFoundException.
	/// </summary>
	static Dictionary<GameplaySounds, uint> soundMap = new Dictionary<GameplaySounds, uint>()
	{
		{ GameplaySounds.PistonActivation, AK.EVENTS.ACTIVATE_PISTON },
		{ GameplaySounds.CraneMove, AK.EVENTS.PLAY_DOOR_PULLED_BY_CRANE },
		{ GameplaySounds.Propeller, AK.EVENTS.START_PROPELLER },
		{ GameplaySounds.SpinningWheel, AK.EVENTS.START_SPINNING_WHEEL },
		{ GameplaySounds.MovingLoop, AK.EVENTS.PLAY_MOVING_LOOP },
		{ GameplaySounds.PushButton, AK.EVENTS.PLAY_PUSH_BUTTON_SWITCH },
		{ GameplaySounds.CrowdWaiting, AK.EVENTS.START_LEVEL_01_CROWD_WAITING },
		{ GameplaySounds.PropellerTrackMove, AK.EVENTS.PLAY_MONSTER_ONE_TRACK_MOVE },
	};

	/// <summary>
	/// An empty name means no bank is loaded or unloaded for that sound, as for Propeller and
	/// CrowdWaiting.
	/// </summary>
	static Dictionary<GameplaySounds, string> soundbankMap = new Dictionary<GameplaySounds, string>()
	{
		{ GameplaySounds.PistonActivation, "Piston" },
		{ GameplaySounds.CraneMove, "Door_Pulled_By_Crane" },
		{ GameplaySounds.Propeller, string.Empty },
		{ GameplaySounds.SpinningWheel, "Spinning_Wheel" },
		{ GameplaySounds.MovingLoop, "Moving_Loop" },
		{ GameplaySounds.PushButton, "Push_Button" },
		{ GameplaySounds.CrowdWaiting, string.Empty },
		{ GameplaySounds.PropellerTrackMove, "Monster_One" },
	};

	/// <summary>
	/// Set once the load step has run in OnIntroStart, even for sounds with no bank, and gates the
	/// unload in OnWillDestroyLevel.
	/// </summary>
	bool soundbankLoaded;

	/// <summary>
	/// Stops the play event being posted twice, and makes StopSound do nothing unless a play was
	/// posted.
	/// </summary>
	bool playing;
	
    public override void OnWillDestroyLevel()
    {
        base.OnWillDestroyLevel();

		// Stopping first means any stop event is posted before the bank is unloaded.
		StopSound();

        if (soundbankLoaded)
        {
			string bankName = string.Empty;
			if (soundbankMap.TryGetValue(sound, out bankName)
				&& !string.IsNullOrEmpty(bankName)
				&& AkSoundEngine.IsInitialized())
            {
                System.IntPtr bankMemory = System.IntPtr.Zero;
                MinorityWwise.UnloadBank(bankName, bankMemory);
            }
        }
    }

	public override void OnSimulationStart(TestVehicleInput in_vehicle)
	{
		base.OnSimulationStart(in_vehicle);

		if (playOnStart)
		{
			PlaySound();
		}
	}

    public override void OnSimulationStop()
    {
        base.OnSimulationStop();
		StopSound();
    }

    public override void OnIntroStart()
    {
        base.OnIntroStart();

        if (AkSoundEngine.IsInitialized() && !soundbankLoaded)
        {
			string bankName = string.Empty;
			if (soundbankMap.TryGetValue(sound, out bankName)
				&& !string.IsNullOrEmpty(bankName))
            {
				uint bankID;
				MinorityWwise.LoadBank(bankName, -1, out bankID);
            }
            // Marked even when no bank name was found, so the lookup is not repeated on later
            // intros.
            soundbankLoaded = true;
        }
        // With playOnStart the sound runs during the intro; OnIntroDone stops it and
        // OnSimulationStart starts it again.
        if (playOnStart)
        {
            PlaySound();
        }
    }

    public override void OnIntroDone()
    {
        base.OnIntroDone();
		StopSound();
    }

	public void PlaySound()
	{
		if (!playing && AkSoundEngine.IsInitialized())
		{
			playing = true;
			AkSoundEngine.PostEvent(soundMap[sound], gameObject);
		}
	}
	
	public void StopSound()
	{
		if (playing)
		{
			playing = false;
			
			if (AkSoundEngine.IsInitialized())
			{
				// Only Propeller, SpinningWheel and CrowdWaiting have stop events here; for other
				// sounds only the playing flag is cleared.
				switch (sound)
				{
					case GameplaySounds.Propeller: 
	                    AkSoundEngine.PostEvent(AK.EVENTS.STOP_PROPELLER, gameObject);
					    break;
					case GameplaySounds.SpinningWheel:
	                    AkSoundEngine.PostEvent(AK.EVENTS.STOP_SPINNING_WHEEL, gameObject);
					    break;
					case GameplaySounds.CrowdWaiting:
	                    AkSoundEngine.PostEvent(AK.EVENTS.STOP_LEVEL_01_CROWD_WAITING, gameObject);
					    break;
				}
			}
		}
	}
}
