using UnityEngine;

/// <summary>
/// Trigger holding a camera, an audio clip and a camera context; notifies the vehicle when an object enters or exits it
/// </summary>
public class CameraTrigger : LevelScript
{
    public Camera targetCamera;
    public ConditionSet context;
    public AudioClip audioClip;

    /// <summary>
    /// The overrides report only this trigger, so the vehicle is told about enter and exit for any
    /// collider, whatever object it is.
    /// </summary>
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
        GameManager.Instance.vehicle.OnCameraTriggerEnter(this);
    }

    public override void TriggerExit(GameObject in_otherObject)
    {
        GameManager.Instance.vehicle.OnCameraTriggerExit(this);
    }
}
