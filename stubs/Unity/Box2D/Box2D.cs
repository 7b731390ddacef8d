// Stand-in for the native Box2D wrapper (NativeBox2D, B2DWorld, B2DBody, the shapes and joints): bodies keep their
// type, velocities and forces and move by them at each fixed step (gravity for dynamic bodies, their velocities for
// kinematic ones, static ones stay put), with their transform as their position and angle; there is no collision
// solving, and joints keep their settings without enforcing them. Contacts are reported by the host or a test, and the
// world hands them to the game's contact listener.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Hosting;

public static class NativeBox2D
{
	public enum BodyType
	{
		STATIC_BODY,
		KINEMATIC_BODY,
		DYNAMIC_BODY
	}
}

public class B2DWorld : MonoBehaviour
{
	// The game's contact listener: told when two bodies begin touching.
	public Action<B2DBody, B2DBody> beginContact;

	// A contact, as the solver would find it at its step (reported by the host or a test); a body that is off touches
	// nothing. False when there is no contact.
	public static bool BeginContact(B2DBody in_a, B2DBody in_b)
	{
		if (!in_a.IsActive() || !in_b.IsActive())
			return false;
		B2DWorld world = FindObjectOfType<B2DWorld>();
		if (world != null && world.beginContact != null)
			world.beginContact(in_a, in_b);
		return true;
	}
}

public class B2DBody : MonoBehaviour
{
	private static readonly List<B2DBody> bodies = new List<B2DBody>();

	public NativeBox2D.BodyType type = NativeBox2D.BodyType.STATIC_BODY;
	public bool bullet;
	public bool fixedRotation;
	public float gravityScale = 1f;
	public bool overrideCenterOfMass;
	public Vector3 centerOfMassOverride;
	// What the game links to the body, for its contact handling (the game's own types, held as their base types here).
	public MonoBehaviour associatedVehiclePart;
	public MonoBehaviour associatedCollectible;
	public MonoBehaviour associatedBalance;
	public IList associatedLevelScripts;
	public GameObject associatedPassenger;

	private bool active = true;
	private Vector2 linearVelocity;
	// Radians per second.
	private float angularVelocity;
	private Vector2 force;

	public B2DBody()
	{
		bodies.Add(this);
		Player.physicsStep -= Step;
		Player.physicsStep += Step;
	}

	public bool IsActive()
	{
		return active;
	}

	public void SetActive(bool in_active)
	{
		active = in_active;
	}

	public void SetBodyType(NativeBox2D.BodyType in_type)
	{
		type = in_type;
		if (type == NativeBox2D.BodyType.STATIC_BODY)
		{
			linearVelocity = Vector2.zero;
			angularVelocity = 0f;
		}
		force = Vector2.zero;
	}

	public void SetTransform(Vector3 in_position, float in_angleRadians)
	{
		transform.position = new Vector3(in_position.x, in_position.y, transform.position.z);
		Vector3 euler = transform.eulerAngles;
		transform.rotation = Quaternion.Euler(euler.x, euler.y, in_angleRadians * Mathf.Rad2Deg);
	}

	public Vector3 GetLinearVelocity()
	{
		return linearVelocity;
	}

	public void SetLinearVelocity(Vector3 in_velocity)
	{
		if (type != NativeBox2D.BodyType.STATIC_BODY)
			linearVelocity = in_velocity;
	}

	// Degrees per second about z, as the wrapper hands it back.
	public Vector3 GetAngularVelocity()
	{
		return new Vector3(0f, 0f, angularVelocity * Mathf.Rad2Deg);
	}

	public void SetAngularVelocity(float in_velocity)
	{
		if (type != NativeBox2D.BodyType.STATIC_BODY && !fixedRotation)
			angularVelocity = in_velocity;
	}

	public void ApplyForceToCenter(Vector3 in_force)
	{
		if (type == NativeBox2D.BodyType.DYNAMIC_BODY)
			force += (Vector2)in_force;
	}

	// The sum of its shapes' masses (those under it that no other body holds); 1 when it has none, as in Box2D.
	private float GetMass()
	{
		float mass = 0f;
		foreach (B2DShape shape in GetComponentsInChildren<B2DShape>())
		{
			if (shape.GetComponentInParent<B2DBody>() == this)
				mass += shape.GetMass();
		}
		return mass > 0f ? mass : 1f;
	}

	private static void Step()
	{
		bodies.RemoveAll((x) => x.destroyed || (x.gameObjectValue != null && x.gameObjectValue.destroyed));
		foreach (B2DBody body in bodies.ToArray())
		{
			GameObject owner = body.gameObjectValue;
			if (owner != null && body.active && body.enabled && owner.isLive && owner.activeInHierarchy && body.type != NativeBox2D.BodyType.STATIC_BODY)
				body.Integrate(Time.fixedDeltaTime);
		}
	}

	private void Integrate(float in_deltaTime)
	{
		if (type == NativeBox2D.BodyType.DYNAMIC_BODY)
		{
			linearVelocity += ((Vector2)Physics.gravity * gravityScale + force / GetMass()) * in_deltaTime;
			force = Vector2.zero;
		}
		if (fixedRotation)
			angularVelocity = 0f;
		if (linearVelocity != Vector2.zero)
			transform.position += (Vector3)(linearVelocity * in_deltaTime);
		if (angularVelocity != 0f)
			transform.rotation = Quaternion.AngleAxis(angularVelocity * in_deltaTime * Mathf.Rad2Deg, Vector3.forward) * transform.rotation;
	}
}

public class B2DShape : MonoBehaviour
{
	public float friction = 0.2f;
	public int maskBits = 0xFFFF;
	public bool sensor;
	[SerializeField] private float density = 1f;

	public float GetDensity()
	{
		return density;
	}

	public void SetDensity(float in_density)
	{
		density = in_density;
	}

	public float GetMass()
	{
		return density * GetArea();
	}

	// Its extent in the world (x and y; z is the object's).
	public virtual Bounds GetBounds()
	{
		return new Bounds(transform.position, Vector3.zero);
	}

	protected virtual float GetArea()
	{
		return 0f;
	}

	protected Vector2 Scale
	{
		get
		{
			Vector3 scale = transform.lossyScale;
			return new Vector2(Math.Abs(scale.x), Math.Abs(scale.y));
		}
	}
}

public class B2DBoxShape : B2DShape
{
	public Vector3 center;
	// Half extents, in the object's own space.
	public float width = 0.5f;
	public float height = 0.5f;

	public override Bounds GetBounds()
	{
		Bounds bounds = new Bounds(transform.TransformPoint(center + new Vector3(-width, -height, 0f)), Vector3.zero);
		bounds.Encapsulate(transform.TransformPoint(center + new Vector3(width, -height, 0f)));
		bounds.Encapsulate(transform.TransformPoint(center + new Vector3(width, height, 0f)));
		bounds.Encapsulate(transform.TransformPoint(center + new Vector3(-width, height, 0f)));
		return bounds;
	}

	protected override float GetArea()
	{
		Vector2 scale = Scale;
		return 4f * width * scale.x * height * scale.y;
	}
}

public class B2DCircleShape : B2DShape
{
	public Vector3 center;
	public float radius = 0.5f;

	public override Bounds GetBounds()
	{
		float worldRadius = radius * Math.Max(Scale.x, Scale.y);
		return new Bounds(transform.TransformPoint(center), new Vector3(worldRadius * 2f, worldRadius * 2f, 0f));
	}

	protected override float GetArea()
	{
		float worldRadius = radius * Math.Max(Scale.x, Scale.y);
		return Mathf.PI * worldRadius * worldRadius;
	}
}

public class B2DEdgeShape : B2DShape
{
	// The two ends, in the object's own space.
	public Vector3 p0;
	public Vector3 p1;

	public override Bounds GetBounds()
	{
		Bounds bounds = new Bounds(transform.TransformPoint(p0), Vector3.zero);
		bounds.Encapsulate(transform.TransformPoint(p1));
		return bounds;
	}
}

public class B2DRevoluteJoint : MonoBehaviour
{
	public B2DBody other;
	// In world space.
	public Vector3 anchor;

	// The wrapper makes the native joint here; there is none to make.
	public void Start()
	{
	}
}

public class B2DWheelJoint : MonoBehaviour
{
	public B2DBody other;
	// In world space.
	public Vector3 anchor;
	public Vector3 axis = new Vector3(0f, 1f, 0f);
	public float frequencyHz = 2f;
	public float dampingRatio = 0.7f;
	public bool enableMotor;
	public float maxMotorTorque;
	public float motorSpeed;

	// The wrapper makes the native joint here; there is none to make.
	public void Start()
	{
	}
}
