/*
 * Records gameplay events for replay and serializes them to a binary stream. Write puts the event
 * type as an int32, followed by the subclass payload. Read reads that type, creates the matching
 * class through eventMap and lets it read its own payload. Replay applies a recorded event during
 * playback. Reading only works if each subclass reads exactly the fields it writes, in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public abstract class ReplayEvent
{
    protected ReplayEvent()
    {
    }

    public ReplayEventType eventType;

    /// <summary>
    /// Every type that is written must appear here with a class that has a public parameterless
    /// constructor, because Read creates it through Activator; a missing key makes the lookup
    /// throw.
    /// </summary>
    public static Dictionary<ReplayEventType, Type> eventMap = new Dictionary<ReplayEventType, Type>(){{ReplayEventType.CollectibleGrabbed, typeof(ReplayEvent_CollectibleGrabbed)}, 
                                                                                                       {ReplayEventType.EngineStateChanged, typeof(ReplayEvent_EngineStateChanged)}, 
                                                                                                       {ReplayEventType.ActivateTrigger, typeof(ReplayEvent_ActivateTrigger)},
                                                                                                       {ReplayEventType.VehicleImpact, typeof(ReplayEvent_VehicleImpact)},
                                                                                                       {ReplayEventType.EngineSoundEvent, typeof(ReplayEvent_EngineSoundEvent)},
                                                                                                       {ReplayEventType.WheelGroundedChanged, typeof(ReplayEvent_WheelGroundedChanged)},
                                                                                                       {ReplayEventType.VehicleSoundEvent, typeof(ReplayEvent_VehicleSoundEvent)},
                                                                                                       {ReplayEventType.LevelScriptSoundEvent, typeof(ReplayEvent_LevelScriptSoundEvent)}}; 

    public abstract void Replay(TestVehicleInput in_vehicle);

    protected abstract void DoWrite(BinaryWriter in_writer);
    protected abstract void DoRead(BinaryReader in_reader);

    public void Write(BinaryWriter in_writer)
    {
        in_writer.Write((int)eventType);

        DoWrite(in_writer);
    }

    public static ReplayEvent Read(BinaryReader in_reader)
    {
        ReplayEventType type = (ReplayEventType) in_reader.ReadInt32();
        // The parameterless constructor sets eventType, so an event read back carries the right
        // type if it is written again.
        ReplayEvent evt = (ReplayEvent) Activator.CreateInstance(eventMap[type]);
        evt.DoRead(in_reader);

        return (evt);
    }
}

public class ReplayEvent_CollectibleGrabbed : ReplayEvent
{
    public ReplayEvent_CollectibleGrabbed() : base()
    {
        eventType = ReplayEventType.CollectibleGrabbed;
    }

    public ReplayEvent_CollectibleGrabbed(CollectibleType in_collectibleType, CollectibleDifficulty in_collectibleDifficulty) : base()
    {
        eventType = ReplayEventType.CollectibleGrabbed;

        collectibleType = in_collectibleType;
        collectibleDifficulty = in_collectibleDifficulty;
    }

    public override void Replay(TestVehicleInput in_vehicle)
    {
        // Find Collectible
        Collectible collectibleFound = GameManager.Instance.allCollectiblesInLevel.Find(x => (x.collectibleType == collectibleType) && (x.difficulty == collectibleDifficulty));

        // If the level has no such collectible, the event does nothing.
        if(collectibleFound != null)
        {
            collectibleFound.DoGrab();
        }
    }

    public CollectibleType collectibleType;
    public CollectibleDifficulty collectibleDifficulty;

    protected override void DoWrite(BinaryWriter in_writer)
    {
        // For example, the type int plus these two values make twelve bytes for this event.
        in_writer.Write((int)collectibleType);
        in_writer.Write((int)collectibleDifficulty);
    }

    protected override void DoRead(BinaryReader in_reader)
    {
        collectibleType = (CollectibleType)in_reader.ReadInt32();
        collectibleDifficulty = (CollectibleDifficulty)in_reader.ReadInt32();
    }
}

public class ReplayEvent_EngineStateChanged : ReplayEvent
{
    public ReplayEvent_EngineStateChanged()
        : base()
    {
        eventType = ReplayEventType.EngineStateChanged;
    }

    public ReplayEvent_EngineStateChanged(int in_engineIndex, EngineState in_engineState)
        : base()
    {
        eventType = ReplayEventType.EngineStateChanged;

        engineIndex = in_engineIndex;
        engineState = in_engineState;
    }

    public override void Replay(TestVehicleInput in_vehicle)
    {
        // engineIndex is a position in the vehicle's Engine list, so the list must be in the same
        // order during replay as when the event was recorded.
        Engine engine = in_vehicle.parts[typeof(Engine)][engineIndex] as Engine;

        engine.SetEngineState(engineState);
    }

    public int engineIndex;
    public EngineState engineState;

    protected override void DoWrite(BinaryWriter in_writer)
    {
        // Written in the same order that DoRead reads them.
        in_writer.Write(engineIndex);
        in_writer.Write((int)engineState);
    }

    protected override void DoRead(BinaryReader in_reader)
    {
        engineIndex = in_reader.ReadInt32();
        engineState = (EngineState)in_reader.ReadInt32();
    }
}
