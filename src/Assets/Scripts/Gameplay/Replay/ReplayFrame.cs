/*
 * Plain data for one recorded replay frame, stamped with its simulation time: transforms, wheel
 * rotation speeds, the events that occurred, contact data and an average velocity magnitude.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A position and rotation pair, stored for each entry of a frame's transforms list.
/// </summary>
public class ReplayTransform
{
    public ReplayTransform(Vector3 in_position, Quaternion in_rotation)
    {
        position = in_position;
        rotation = in_rotation;
    }

	public Vector3 position;
	public Quaternion rotation;
}

public class ReplayPhysics
{
    public ReplayPhysics(Vector3 in_velocity, Vector3 in_angularVelocity)
    {
        velocity = in_velocity; 
        angularVelocity = in_angularVelocity;
    }

    public Vector3 velocity;
    public Vector3 angularVelocity;
}

public class ReplayFrame
{
    public ReplayFrame(float in_simulationTime)
    {
        simulationTime = in_simulationTime;
    }

    public float simulationTime;

    public float averageVelocityMagnitude = 0f;

    public List<ReplayTransform> transforms = new List<ReplayTransform>();
	public List<float> wheelRotationSpeed = new List<float>();
    public List<ReplayEvent> events = new List<ReplayEvent>();

    public List<ContactData> contacts = new List<ContactData>();
}
