/// <summary>
/// Eight kinds of replay event, numbered from 0 in the order declared.
/// </summary>
public enum ReplayEventType
{
    CollectibleGrabbed,
    EngineStateChanged,
    ActivateTrigger,
    VehicleImpact,
    EngineSoundEvent,
    WheelGroundedChanged,
    VehicleSoundEvent,
    LevelScriptSoundEvent
}
