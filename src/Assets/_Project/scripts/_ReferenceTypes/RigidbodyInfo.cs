/*
 * Serializable record that groups a body's Rigidbody, B2DBody and GameObject with its starting
 * position and angle, rotation data, and initial constraint, kinematic and body-type settings.
 */
using UnityEngine;
using System;
using Minority;

[Serializable]
public class RigidbodyInfo
{
    public Rigidbody rigidbody;
    public B2DBody b2dBody;
    public Vector2 startingPosition;
    public float startingAngle;
    public Quaternion previousRotation;
    public GameObject gameObject;

    public float totalRotation;

    public bool levelBody;

    public RigidbodyConstraints initialConstraints;

    public bool initialIsKinematic;
    public NativeBox2D.BodyType initialBodyType;
}
