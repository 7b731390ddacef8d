using UnityEngine;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Records the vehicle every LateUpdate during a live run, then plays the run back by moving the
/// bodies kinematically between stored frames.
/// </summary>
public class ReplayManager : MonoBehaviour 
{
    float startTime;
    [HideInInspector] public ReplayData replayData;
    int replayIndex;
    [HideInInspector] public bool showingReplay;
    [HideInInspector] public bool showingReplayStarted;
    [HideInInspector] public bool recordingReplay;
    List<ReplayEvent> currentFrameEvents = new List<ReplayEvent>();

    /// <summary>
    /// Contacts of the frame being shown and of the next frame, blended by
    /// replayContactsBlendRatio.
    /// </summary>
    [HideInInspector] List<ContactData> activeReplayContacts = new List<ContactData>();
    [HideInInspector] List<ContactData> nextReplayContacts = new List<ContactData>();

    /// <summary>
    /// A touch must be released once after playback starts before a new one skips it, so the touch
    /// that started the replay cannot skip it at once.
    /// </summary>
    bool touchesReleasedSinceStarted;
    bool startedRecordingReplay;

    public bool challengeReplayWasInGame;

    float replayContactsBlendRatio;

    TestVehicleInput vehicle;

    public bool wheelGrounded;
    
    public void Start()
    {
        vehicle = GetComponent<TestVehicleInput>();
    }
    
    /// <summary>
    /// Clears the stream and records frame zero at time 0, so playback always has a first frame.
    /// </summary>
    public void InitializeReplay()
    {
        ReplayData.ResetInternalBuffer();

        startTime = Time.fixedTime;
        replayData = new ReplayData();
        replayData.rigidBodyCount = vehicle.rigidbodies.Count;
        replayData.wheelCount = vehicle.parts[typeof(Wheel)].Count;
        replayData.initialWheelGrounded = vehicle.wasWheelGrounded;

        currentFrameEvents.Clear();
        activeReplayContacts.Clear();
        nextReplayContacts.Clear();

        RecordFrame();
    }

    public void Reset()
    {  
        showingReplay = false;
    }

    public void RecordFrame()
    {
        float currentTime = Time.fixedTime - startTime;
        // Stores at most one frame per fixed time value, since LateUpdate can run more than once
        // between fixed steps.
        if (replayData.frames.Count > 0 && replayData.frames[replayData.frames.Count - 1].simulationTime == currentTime)
        {
            return;
        }

        ReplayFrame frame = new ReplayFrame(currentTime);
        frame.averageVelocityMagnitude = vehicle.averageVelocityMagnitude;
        
        // One transform per body, in vehicle.rigidbodies order; playback writes them back by the
        // same index.
        foreach (RigidbodyInfo rigidbodyInfo in vehicle.rigidbodies)
        {
            if (vehicle.useNativeBox2DPhysics)
            {
                frame.transforms.Add(new ReplayTransform(rigidbodyInfo.b2dBody.transform.position, rigidbodyInfo.b2dBody.transform.rotation));
            }
            else
            {
                frame.transforms.Add(new ReplayTransform(rigidbodyInfo.rigidbody.position, rigidbodyInfo.rigidbody.rotation));
            }
        }

        foreach (Wheel wheel in vehicle.parts[typeof(Wheel)])
        {
            frame.wheelRotationSpeed.Add(wheel.rotationSpeed);
        }
        
        // Copied, because currentFrameEvents is cleared once the frame is stored.
        frame.events = new List<ReplayEvent>(currentFrameEvents.ToArray());

        for (int i = 0; i < vehicle.grindingData.Count; i++)
        {
            TestVehicleInput.GrindingData data = vehicle.grindingData[i];
            if (!data.emitterActive)
            {
                continue;
            }

            ContactData contactData = new ContactData();
            contactData.contactType = ContactType.Grinding;
            // Playback matches contacts between frames by type plus this index (position in
            // grindingData or in the wheel list).
            contactData.uniqueIndex = i;
            contactData.position = data.lastInterpolatedPosition;
            contactData.rotation = data.lastInterpolatedRotation;
            frame.contacts.Add(contactData);
        }

        List<BaseVehiclePart> wheels = vehicle.parts[typeof(Wheel)];
        for (int i = 0; i < wheels.Count; i++)
        {
            Wheel wheel = (Wheel)(wheels[i]);
            if (!wheel.isSquealing)
            {
                continue;
            }

            ContactData contactData = new ContactData();
            contactData.contactType = ContactType.Squealing;
            contactData.uniqueIndex = i;
            contactData.position = wheel.lastSquealingPosition;
            contactData.rotation = wheel.lastSquealingRotation;
            frame.contacts.Add(contactData);
        }
        
        replayData.frames.Add(frame);
        currentFrameEvents.Clear();
        
        replayData.WriteFrameToInternalBuffer(frame);
    }

    void OnSuccess()
    {
        vehicle.OnSuccess();
    }

    void OnFailure()
    {
        vehicle.OnFailure(false);
    }

    /// <summary>
    /// Jumps straight to the last recorded pose and wheel speeds, then fires the recorded outcome.
    /// </summary>
    void SkipReplay()
    {
        ReplayFrame lastReplayFrame = replayData.frames[replayData.frames.Count - 1];
        
        for (int i = 0; i < vehicle.rigidbodies.Count; i++)
        {
            Vector3 position = lastReplayFrame.transforms[i].position;
            Quaternion rotation = lastReplayFrame.transforms[i].rotation;

            if (vehicle.useNativeBox2DPhysics)
            {
                B2DBody body = vehicle.rigidbodies[i].b2dBody;
                if (i < lastReplayFrame.transforms.Count)
                {
                    body.transform.position = position;
                    body.transform.rotation = rotation;
                    body.SetTransform(position, rotation.eulerAngles.z * Mathf.Deg2Rad);
                    body.transform.hasChanged = false;
                }
            }
            else
            {
                Rigidbody body = vehicle.rigidbodies[i].rigidbody;
                if (i < lastReplayFrame.transforms.Count)
                {
                    body.position = position;
                    body.rotation = rotation;
                }
            }
        }

        List<BaseVehiclePart> wheels = vehicle.parts[typeof(Wheel)];
        for (int i = 0; i < wheels.Count; i++)
        {
            Wheel wheel = (Wheel)(wheels[i]);
            if (i < lastReplayFrame.wheelRotationSpeed.Count)
            {
                wheel.rotationSpeed = lastReplayFrame.wheelRotationSpeed[i];
            }
        }


        if (replayData.isSuccess)
        {
            OnSuccess();
        }
        else
        {
            OnFailure();
        }
        vehicle.cameraFollower.NoApproachNextFrame = true;
    }

    /// <summary>
    /// Returns -1 when no active contact has this type.
    /// </summary>
    public int GetHighestContactUniqueIndex(ContactType in_contactTypeFilter)
    {
        int bestIndex = -1;
        for (int i = 0; i < activeReplayContacts.Count; ++i)
        {
            if (activeReplayContacts[i].contactType != in_contactTypeFilter)
            {
                continue;
            }

            if (activeReplayContacts[i].uniqueIndex > bestIndex)
            {
                bestIndex = activeReplayContacts[i].uniqueIndex;
            }
        }
        
        return bestIndex;
    }

    /// <summary>
    /// Returns false with zero position and identity rotation when the contact is not active. If
    /// the next frame has the same contact, the result is blended toward it; otherwise the current
    /// frame's value is held.
    /// </summary>
    public bool GetContactPositionRotation(ContactType in_contactTypeFilter, int in_uniqueIndex, out Vector3 out_position, out Quaternion out_rotation)
    {
        int activeIndex = -1;
        for (int i = 0; i < activeReplayContacts.Count; ++i)
        {
            if (activeReplayContacts[i].contactType != in_contactTypeFilter)
            {
                continue;
            }

            if (activeReplayContacts[i].uniqueIndex == in_uniqueIndex)
            {
                activeIndex = i;
                break;
            }
        }

        if (activeIndex >= 0)
        {
            out_position = activeReplayContacts[activeIndex].position;
            out_rotation = activeReplayContacts[activeIndex].rotation;

            // lerp with resulting position and rotation, if we can find it
            for (int i = 0; i < nextReplayContacts.Count; ++i)
            {
                if (nextReplayContacts[i].contactType != in_contactTypeFilter)
                {
                    continue;
                }

                if (nextReplayContacts[i].uniqueIndex == in_uniqueIndex)
                {
                    out_position = Vector3.Lerp(out_position, nextReplayContacts[i].position, replayContactsBlendRatio);
                    out_rotation = Quaternion.Lerp(out_rotation, nextReplayContacts[i].rotation, replayContactsBlendRatio);
                    break;
                }
            }
            
            return true;
        }
        else
        {
            out_position = Vector3.zero;
            out_rotation = Quaternion.identity;
            return false;
        }
    }

    /// <summary>
    /// Example: frames at 0.00, 0.02 and 0.04 with currentTime 0.03 give replayIndex 1 and
    /// lerpRatio (0.03 - 0.02) / (0.04 - 0.02) = 0.5.
    /// </summary>
    void ApplyReplayFrame()
    {
        int prevReplayIndex = replayIndex;

        float currentTime = Time.time - startTime;
        // Stops at Count - 2 so replayIndex + 1 is always a valid frame; playback needs at least
        // two frames.
        while (replayIndex < replayData.frames.Count - 2 && currentTime > replayData.frames[replayIndex + 1].simulationTime)
        {
            replayIndex++;
        }
        // ShowReplay sets the index to -1, and the loop does not move it on the first call, so it
        // is raised to 0 here.
        if (replayIndex < 0)
        {
            replayIndex = 0;
        }
        ReplayFrame replayFrame0 = replayData.frames[replayIndex];
        
        // handle events between current frame and last frame (if any)
        for (int i = prevReplayIndex + 1; i <= replayIndex; ++i)
        {
            ReplayFrame eventsFrame = replayData.frames[i];
            foreach (ReplayEvent replayEvent in eventsFrame.events)
            {
                replayEvent.Replay(vehicle);
            }
        }
        
        // next frame used for blending
        ReplayFrame replayFrame1 = replayData.frames[replayIndex + 1];

        // calculate lerp ratio
        float lerpRatio = 1.0f;
        // Equal times would divide by zero; a ratio of 1 then shows frame 1.
        if (replayFrame1.simulationTime != replayFrame0.simulationTime)
        {
            lerpRatio = (currentTime - replayFrame0.simulationTime) / (replayFrame1.simulationTime - replayFrame0.simulationTime);
        }

        // lerpRatio is not clamped and can go past 1. Unity's Lerp functions clamp t to [0,1], so
        // the final pose holds until playback ends here.
        if (replayIndex == replayData.frames.Count - 2 && lerpRatio >= 1.0f)
        {
            // pushed last key (lerp to show last key), end replay
            if (replayData.isSuccess)
            {
                OnSuccess();
            }
            else
            {
                OnFailure();
            }
            
            activeReplayContacts.Clear();
            nextReplayContacts.Clear();
            replayContactsBlendRatio = 0.0f;
        }
        else
        {
            // The contact lists are rebuilt only when the frame index changes; the blend ratio is
            // updated every call.
            if (prevReplayIndex != replayIndex)
            {
                // new frame encountered
                activeReplayContacts = new List<ContactData>(replayFrame0.contacts.ToArray());
                nextReplayContacts = new List<ContactData>(replayFrame1.contacts.ToArray());
            }
            replayContactsBlendRatio = lerpRatio;

            // set car state
            vehicle.averageVelocityMagnitude = Mathf.Lerp(replayFrame0.averageVelocityMagnitude, replayFrame1.averageVelocityMagnitude, lerpRatio);
            if(AkSoundEngine.IsInitialized()) {
                // wheelGrounded picks the parameter; ShowReplay seeds it from the recording.
                AkSoundEngine.SetRTPCValue(wheelGrounded ? AK.GAME_PARAMETERS.WHEEL_VELOCITY : AK.GAME_PARAMETERS.AIR_VELOCITY, vehicle.averageVelocityMagnitude, vehicle.gameObject);
            }

            for (int i = 0; i < vehicle.rigidbodies.Count; i++)
            {
                Vector3 position = Vector3.Lerp(replayFrame0.transforms[i].position, replayFrame1.transforms[i].position, lerpRatio);
                Quaternion rotation = Quaternion.Lerp(replayFrame0.transforms[i].rotation, replayFrame1.transforms[i].rotation, lerpRatio);

                if (vehicle.useNativeBox2DPhysics)
                {
                    B2DBody body = vehicle.rigidbodies[i].b2dBody;
                    if (i < replayFrame0.transforms.Count)
                    {
                        body.transform.position = position;
                        body.transform.rotation = rotation;
                        // Box2D takes the z rotation in radians; the Unity transform is written as
                        // well.
                        body.SetTransform(position, rotation.eulerAngles.z * Mathf.Deg2Rad);
                        body.transform.hasChanged = false;
                    }
                }
                else
                {
                    Rigidbody body = vehicle.rigidbodies[i].rigidbody;
                    if (i < replayFrame0.transforms.Count)
                    {
                        body.position = position;
                        body.rotation = rotation;
                    }
                }
            }

            List<BaseVehiclePart> wheels = vehicle.parts[typeof(Wheel)];
            for (int i = 0; i < wheels.Count; i++)
            {
                Wheel wheel = (Wheel)(wheels[i]);
                if (i < replayFrame0.wheelRotationSpeed.Count)
                {
                    wheel.rotationSpeed = Mathf.Lerp(replayFrame0.wheelRotationSpeed[i], replayFrame1.wheelRotationSpeed[i], lerpRatio);
                }
            }
        }
    }

    void Update()
    {
        if (ArePhysicsControlledByReplay())
        {
            // Counts the left mouse button as a touch.
            bool arePeopleTouching = Input.touchCount > 0 || Input.GetMouseButton(0);

            if (!touchesReleasedSinceStarted)
            {
                if (!arePeopleTouching)
                {
                    touchesReleasedSinceStarted = true;
                }
            }
            else
            {
                if (arePeopleTouching)
                {
                    SkipReplay();
                }
            }
        }
    }

    /// <summary>
    /// Must run before each Box2D fixed step. The first call freezes every body so physics does not
    /// fight playback. It also sets startTime so the clock starts at frame 0's time.
    /// </summary>
    public void PreBox2dFixedUpdate()
    {
        if (ArePhysicsControlledByReplay())
        {
            if (!showingReplayStarted)
            {
                foreach (RigidbodyInfo rigidbodyInfo in vehicle.rigidbodies)
                {
                    if (vehicle.useNativeBox2DPhysics)
                    {
                        rigidbodyInfo.b2dBody.SetBodyType(NativeBox2D.BodyType.STATIC_BODY);
                    }
                    else
                    {
                        rigidbodyInfo.rigidbody.isKinematic = true;
                        rigidbodyInfo.rigidbody.constraints = rigidbodyInfo.initialConstraints;
                    }
                }
                // Example: if frame 0 is at 0.0 and Time.time is 12.5, startTime becomes 12.5 and
                // currentTime starts at 0.
                startTime = Time.time - replayData.frames[0].simulationTime;
                ApplyReplayFrame();
                showingReplayStarted = true;
            }
            else 
            {
                if (recordingReplay && !startedRecordingReplay)
                {
                    startedRecordingReplay = true;
                    // Video capture starts on the second fixed step, after the first frame has
                    // been applied.
                    Everyplay.SharedInstance.StartRecording();
                }
                ApplyReplayFrame();
            }
        }
    }
    
    /// <summary>
    /// Records only during a live run, never while a replay is shown.
    /// </summary>
    void LateUpdate()
    {
        if (GameManager.Instance.gameStatus == GameStatus.Simulation && !showingReplay)
        {
            RecordFrame();
        }
    }

    public void CompleteReplay()
    {
        if (Everyplay.SharedInstance.IsRecording())
        {
            Everyplay.SharedInstance.StopRecording();
        }
        
        // Save last replay as video
        if (recordingReplay)
        {
            // English is used only while the metadata is set, then the previous language is
            // restored.
            string oldLanguage = Localization.instance.currentLanguage;
            Localization.instance.currentLanguage = "English"; // Save with English language (important to not confuse youtube)
            Everyplay.SharedInstance.SetMetadata("level_name", LevelsManager.Instance.LocalizedLevelName(vehicle.levelName));
            
	        if (GameManager.Instance.gameType == GameType.Story)
	        {
                Everyplay.SharedInstance.SetMetadata("success", replayData.isSuccess ? "1" : "0");
                Everyplay.SharedInstance.SetMetadata("mode", "Story");
                Everyplay.SharedInstance.SetMetadata("gears", GameManager.Instance.reachTheEndGrabbedInCurrentLevel.ToString());
	        }
	        else
	        {
                // Don't show success/failure for challenges
                Everyplay.SharedInstance.SetMetadata("mode", "Challenge");
                // Uses only the first objective; currentObjectives must not be empty in challenge
                // mode.
                Everyplay.SharedInstance.SetMetadata("objective", ObjectiveManager.Instance.currentObjectives[0].GetObjectiveTitle());
                int localPlayerIndex = GameManager.Instance.currentChallenge.GetLocalPlayerIndex();
                string score = ObjectiveManager.Instance.currentObjectives[0].GetFormattedValue(localPlayerIndex, true);
                Everyplay.SharedInstance.SetMetadata("score", score);
	        }
            if (replayData.isSuccess)
            {
		        Everyplay.SharedInstance.SetMetadata("time", replayData.finishTime.ToString("0.000"));
            }
            Localization.instance.currentLanguage = oldLanguage;

            // The handler removes itself in EveryplayWasClosed, and the master bus stays paused
            // until then.
            Everyplay.SharedInstance.WasClosed += EveryplayWasClosed;
            if(AkSoundEngine.IsInitialized())  AkSoundEngine.PostEvent("PAUSE_MASTER_AUDIO_BUS", null);
			Everyplay.SharedInstance.PlayLastRecording();
			recordingReplay = false;
        }

        if (GameManager.Instance.gameType == GameType.Challenge)
        {
            MainMenuManager.instance.roundResultsPanel.wasInGame = challengeReplayWasInGame;
            MainMenuManager.instance.roundResultsPanel.fromReplay = true;
            MainMenuManager.instance.ShowPanel(MainMenuManager.instance.roundResultsPanel);
        }
        else
        {
            if (GameManager.Instance.vehicle.requestReplayReturnToMenu)
            {
                string currentLevel = GameManager.Instance.vehicle.levelName;
                MainMenuManager.instance.ShowPanel(MainMenuManager.instance.levelSelectionPanel);
                PopupManager.instance.InsertStoryLevelPopup(currentLevel);
            }
            else
            {
                MainMenuManager.instance.ShowEndOfStoryLevelPanel(true);
            }
        }
    }
	
	public void EveryplayWasClosed()
    {
		Everyplay.SharedInstance.WasClosed -= EveryplayWasClosed;
        if(AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent("RESUME_MASTER_AUDIO_BUS", null);
	}
    
    /// <summary>
    /// After playback, restores each body's original type and the velocities saved at the end of
    /// the live run. After a live run, saves those velocities and the outcome into replayData.
    /// </summary>
    public void OnSimulationEnd(bool in_bSuccess)
    {
        if (showingReplay)
        {
            // Restore physics
	        for (int i = 0; i < vehicle.rigidbodies.Count; i++)
	        {
                if (vehicle.useNativeBox2DPhysics)
                {
                    B2DBody body = vehicle.rigidbodies[i].b2dBody;
                    body.SetBodyType(vehicle.rigidbodies[i].initialBodyType);
	                if (i < replayData.lastPhysics.Count)
	                {
                        // Only bodies that come back dynamic get the saved velocities.
                        if (body.type == NativeBox2D.BodyType.DYNAMIC_BODY)
                        {
                            body.SetLinearVelocity(replayData.lastPhysics[i].velocity);
                            body.SetAngularVelocity(replayData.lastPhysics[i].angularVelocity.z * Mathf.Deg2Rad);
                        }
                    }
                }
                else
                {
                    Rigidbody body = vehicle.rigidbodies[i].rigidbody;
                    body.isKinematic = vehicle.rigidbodies[i].initialIsKinematic;
                    if (i < replayData.lastPhysics.Count)
                    {
			            if (!body.isKinematic)
                        {
                            body.velocity = replayData.lastPhysics[i].velocity;
                            body.angularVelocity = replayData.lastPhysics[i].angularVelocity;
                        }
                    }
                }
            }
        }
        else
        {
	        foreach (RigidbodyInfo rigidbodyInfo in vehicle.rigidbodies)
	        {
                if (vehicle.useNativeBox2DPhysics)
                {
                    // One entry per body, in the same order the restore loop reads them by index.
                    replayData.lastPhysics.Add(new ReplayPhysics(rigidbodyInfo.b2dBody.GetLinearVelocity(), rigidbodyInfo.b2dBody.GetAngularVelocity()));
                }
                else
                {
                    replayData.lastPhysics.Add(new ReplayPhysics(rigidbodyInfo.rigidbody.velocity, rigidbodyInfo.rigidbody.angularVelocity));
                }
	        }
            replayData.isSuccess = in_bSuccess;
            replayData.finishTime = vehicle.finishTime;
        }
    }

	public bool ArePhysicsControlledByReplay()
	{
		return showingReplay && GameManager.Instance.gameStatus == GameStatus.Simulation;
	}

    public void ShowReplay(bool in_record)
    {
        recordingReplay = in_record;
        startedRecordingReplay = false;
        vehicle.SetGameStatus(GameStatus.Simulation);
        showingReplay = true;
        showingReplayStarted = false;
        // -1 so the first ApplyReplayFrame fires frame 0's events.
        replayIndex = -1;
        wheelGrounded = replayData.initialWheelGrounded;
		foreach (Engine engine in vehicle.parts[typeof(Engine)])
		{
			engine.SetEngineState(EngineState.Propulsion);
		}
		vehicle.CallEngineSoundEvent(TestVehicleInput.EngineSoundEvents.Start, false);
		vehicle.CallEngineSoundEvent(TestVehicleInput.EngineSoundEvents.Throttle, false);
		vehicle.PlayLaunchEffects();
		vehicle.SetCockpitAnimationState(PartAnimationState.Driving);

        touchesReleasedSinceStarted = false;

        // Level scripts get the same start calls as in a live run, so level state is reset before
        // playback.
        foreach (LevelScript script in vehicle.levelScripts)
        {
            script.OnSimulationStart(vehicle);
            script.OnVehiclePlaced();
            script.OnVehicleStabilized();
        }
    }

    /// <summary>
    /// On a null result replayData is left unchanged and false is returned.
    /// </summary>
    public bool LoadReplayFromInternal()
    {
        ReplayData loadedReplay = ReplayData.ReplayFromInternalStream();
        if (loadedReplay != null)
        {
            replayData = loadedReplay;
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// replayData is replaced even when the bytes fail to read.
    /// </summary>
    public bool LoadReplay(byte[] in_replayBytes)
    {
        replayData = new ReplayData();
        MemoryStream stream = new MemoryStream(in_replayBytes);
        bool isReplayDataValid = replayData.ReadFromStream(stream);
        stream.Close();
        return isReplayDataValid;
    }

    /// <summary>
    /// The event is attached to the next frame that RecordFrame stores.
    /// </summary>
    public void RegisterEvent(ReplayEvent in_event)
    {
        currentFrameEvents.Add(in_event);
    }

}
