// Stand-in for Unity's physics (colliders, rigid bodies, joints, Physics queries, meshes): bounds-based queries, bodies moved by gravity and velocity each fixed step, trigger messages from overlapping bounds, no collision solving.
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public enum RigidbodyConstraints
	{
		None = 0,
		FreezePositionX = 2,
		FreezePositionY = 4,
		FreezePositionZ = 8,
		FreezeRotationX = 16,
		FreezeRotationY = 32,
		FreezeRotationZ = 64,
		FreezePosition = 14,
		FreezeRotation = 112,
		FreezeAll = 126
	}

	public enum ConfigurableJointMotion
	{
		Locked = 0,
		Limited = 1,
		Free = 2
	}

	public partial class Component
	{
		public Collider collider
		{
			get { return GetComponent<Collider>(); }
		}

		public Rigidbody rigidbody
		{
			get { return GetComponent<Rigidbody>(); }
		}
	}

	public sealed partial class GameObject
	{
		public Collider collider
		{
			get { return GetComponent<Collider>(); }
		}

		public Rigidbody rigidbody
		{
			get { return GetComponent<Rigidbody>(); }
		}
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

		private static readonly HashSet<long> ignoredPairs = new HashSet<long>();

		internal static long PairKey(Collider in_a, Collider in_b)
		{
			return ((long)in_a.GetInstanceID() << 32) | (uint)in_b.GetInstanceID();
		}

		public static void IgnoreCollision(Collider collider1, Collider collider2)
		{
			ignoredPairs.Add(PairKey(collider1, collider2));
		}

		internal static bool IsIgnored(Collider in_a, Collider in_b)
		{
			return ignoredPairs.Contains(PairKey(in_a, in_b)) || ignoredPairs.Contains(PairKey(in_b, in_a));
		}

		// The project's layer collision matrix: the UI layers touch nothing, the editor's collision helpers only the car's
		// parts.
		internal static bool LayersCollide(int in_a, int in_b)
		{
			if (IsUILayer(in_a) || IsUILayer(in_b))
				return false;
			int helper = LayerMask.NameToLayer("CollisionHelper");
			if (in_a == helper || in_b == helper)
			{
				int other = in_a == helper ? in_b : in_a;
				return other == LayerMask.NameToLayer("Car") || other == LayerMask.NameToLayer("CarWheels");
			}
			return true;
		}

		internal static bool IsUILayer(int in_layer)
		{
			return in_layer == LayerMask.NameToLayer("UI") || in_layer == LayerMask.NameToLayer("UI Limited") || in_layer == LayerMask.NameToLayer("UI PopUp") || in_layer == LayerMask.NameToLayer("UIPopUpInactive") || in_layer == LayerMask.NameToLayer("UI Credits");
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask)
		{
			return Sweep(ray.origin, ray.direction, Vector3.zero, distance, layerMask, out hitInfo);
		}

		// The capsule's bounds swept along the direction.
		public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float distance, int layerMask)
		{
			Bounds capsule = new Bounds(point1, Vector3.zero);
			capsule.Encapsulate(point2);
			Vector3 extents = capsule.extents + Vector3.one * radius;
			return Sweep(capsule.center, direction.normalized, extents, distance, layerMask, out hitInfo);
		}

		// The nearest enabled, active collider on the mask whose bounds (grown by the moving box's extents) the ray enters
		// within the distance; colliders that already hold the start are not hit, as in Unity.
		private static bool Sweep(Vector3 in_origin, Vector3 in_direction, Vector3 in_extents, float in_distance, int in_layerMask, out RaycastHit out_hit)
		{
			out_hit = new RaycastHit();
			float nearest = float.PositiveInfinity;
			foreach (Object found in Player.FindLive(typeof(Collider), false))
			{
				Collider collider = (Collider)found;
				if (!collider.enabled || (in_layerMask & (1 << collider.gameObject.layer)) == 0)
					continue;
				Bounds bounds = collider.bounds;
				bounds.extents += in_extents;
				float enter;
				if (!IntersectRay(bounds, in_origin, in_direction, out enter) || enter > in_distance || enter >= nearest)
					continue;
				nearest = enter;
				out_hit.colliderValue = collider;
				out_hit.distanceValue = enter;
				out_hit.pointValue = in_origin + in_direction * enter;
			}
			return out_hit.colliderValue != null;
		}

		// Slab test: the distance at which the ray enters the box; false when it misses or starts inside.
		private static bool IntersectRay(Bounds in_bounds, Vector3 in_origin, Vector3 in_direction, out float out_enter)
		{
			Vector3 min = in_bounds.min;
			Vector3 max = in_bounds.max;
			float enter = float.NegativeInfinity;
			float exit = float.PositiveInfinity;
			for (int axis = 0; axis < 3; axis++)
			{
				float origin = axis == 0 ? in_origin.x : axis == 1 ? in_origin.y : in_origin.z;
				float direction = axis == 0 ? in_direction.x : axis == 1 ? in_direction.y : in_direction.z;
				float low = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
				float high = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
				if (Math.Abs(direction) < 1e-8f)
				{
					if (origin < low || origin > high)
					{
						out_enter = 0f;
						return false;
					}
					continue;
				}
				float t1 = (low - origin) / direction;
				float t2 = (high - origin) / direction;
				enter = Math.Max(enter, Math.Min(t1, t2));
				exit = Math.Min(exit, Math.Max(t1, t2));
			}
			out_enter = enter;
			return enter <= exit && enter >= 0f;
		}
	}

	public struct RaycastHit
	{
		internal Collider colliderValue;
		internal Vector3 pointValue;
		internal float distanceValue;

		public Collider collider
		{
			get { return colliderValue; }
		}

		public Vector3 point
		{
			get { return pointValue; }
		}

		public float distance
		{
			get { return distanceValue; }
		}
	}

	// A contact as reported to OnCollisionEnter/Exit: the other collider.
	public class Collision
	{
		private readonly Collider other;

		public Collision(Collider in_other)
		{
			other = in_other;
		}

		public Collider collider
		{
			get { return other; }
		}
	}

	public class PhysicMaterial : Object
	{
		public float staticFriction = 0.6f;

		public PhysicMaterial()
		{
		}

		public PhysicMaterial(string in_name)
		{
			name = in_name;
		}
	}

	public class Mesh : Object
	{
		private Vector3[] vertexList = new Vector3[0];
		private int[] triangleList = new int[0];
		private Bounds meshBounds;

		// Setting the vertices recomputes the bounds.
		public Vector3[] vertices
		{
			get { return vertexList; }
			set
			{
				vertexList = value ?? new Vector3[0];
				meshBounds = vertexList.Length > 0 ? new Bounds(vertexList[0], Vector3.zero) : new Bounds();
				foreach (Vector3 vertex in vertexList)
					meshBounds.Encapsulate(vertex);
			}
		}

		public int[] triangles
		{
			get { return triangleList; }
			set { triangleList = value ?? new int[0]; }
		}

		public Bounds bounds
		{
			get { return meshBounds; }
			set { meshBounds = value; }
		}
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
		[SerializeField]
		private PhysicMaterial sharedMaterialValue;
		[SerializeField]
		private bool materialInstanced;

		public PhysicMaterial sharedMaterial
		{
			get { return sharedMaterialValue; }
			set
			{
				sharedMaterialValue = value;
				materialInstanced = false;
			}
		}

		// The collider's own copy of its shared material, made on first use.
		public PhysicMaterial material
		{
			get
			{
				if (sharedMaterialValue == null || materialInstanced)
					return sharedMaterialValue;
				PhysicMaterial copy = new PhysicMaterial(sharedMaterialValue.name + " (Instance)");
				copy.staticFriction = sharedMaterialValue.staticFriction;
				sharedMaterialValue = copy;
				materialInstanced = true;
				return copy;
			}
			set
			{
				sharedMaterialValue = value;
				materialInstanced = true;
			}
		}

		public Rigidbody attachedRigidbody
		{
			get { return GetComponentInParent<Rigidbody>(); }
		}

		// World-space bounds from the transform (position, rotation, lossy scale) and the collider's own shape.
		public Bounds bounds
		{
			get { return ComputeBounds(); }
		}

		internal virtual Bounds ComputeBounds()
		{
			return BoundsMath.OrientedBox(transform, Vector3.zero, Vector3.one);
		}

		// The collider's own box in the world, rotated with it: its centre, then its three half-axes.
		internal virtual Vector3[] ComputeBox()
		{
			return BoundsMath.Box(transform, Vector3.zero, Vector3.one);
		}
	}

	internal static class BoundsMath
	{
		// A box of this local centre and size under the transform: its world centre, then its three half-axes.
		internal static Vector3[] Box(Transform in_transform, Vector3 in_center, Vector3 in_size)
		{
			Vector3 scale = in_transform.lossyScale;
			Quaternion rotation = in_transform.rotation;
			return new Vector3[] {
				in_transform.TransformPoint(in_center),
				rotation * new Vector3(Math.Abs(in_size.x * scale.x) * 0.5f, 0f, 0f),
				rotation * new Vector3(0f, Math.Abs(in_size.y * scale.y) * 0.5f, 0f),
				rotation * new Vector3(0f, 0f, Math.Abs(in_size.z * scale.z) * 0.5f) };
		}

		// The axis-aligned box around a box of this local centre and size under the transform.
		internal static Bounds OrientedBox(Transform in_transform, Vector3 in_center, Vector3 in_size)
		{
			Vector3[] box = Box(in_transform, in_center, in_size);
			Vector3 extents = Vector3.zero;
			for (int i = 1; i < 4; i++)
				extents += new Vector3(Math.Abs(box[i].x), Math.Abs(box[i].y), Math.Abs(box[i].z));
			return new Bounds(box[0], extents * 2f);
		}

		// Whether two such boxes overlap: no axis among their own and the cross products of theirs separates them.
		internal static bool BoxesOverlap(Vector3[] in_a, Vector3[] in_b)
		{
			for (int i = 1; i < 4; i++)
			{
				if (Separates(in_a, in_b, in_a[i]) || Separates(in_a, in_b, in_b[i]))
					return false;
				for (int j = 1; j < 4; j++)
				{
					if (Separates(in_a, in_b, Vector3.Cross(in_a[i], in_b[j])))
						return false;
				}
			}
			return true;
		}

		// Whether the boxes' shadows on the axis are apart (an axis of no length separates nothing).
		private static bool Separates(Vector3[] in_a, Vector3[] in_b, Vector3 in_axis)
		{
			if (in_axis.sqrMagnitude < 1e-12f)
				return false;
			float reach = 0f;
			for (int i = 1; i < 4; i++)
				reach += Math.Abs(Vector3.Dot(in_a[i], in_axis)) + Math.Abs(Vector3.Dot(in_b[i], in_axis));
			return Math.Abs(Vector3.Dot(in_b[0] - in_a[0], in_axis)) >= reach;
		}

		internal static float MaxAbs(float in_a, float in_b)
		{
			return Math.Max(Math.Abs(in_a), Math.Abs(in_b));
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;

		public Vector3 extents
		{
			get { return size * 0.5f; }
			set { size = value * 2f; }
		}

		internal override Bounds ComputeBounds()
		{
			return BoundsMath.OrientedBox(transform, center, size);
		}

		internal override Vector3[] ComputeBox()
		{
			return BoundsMath.Box(transform, center, size);
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public float radius = 0.5f;

		internal override Bounds ComputeBounds()
		{
			Vector3 scale = transform.lossyScale;
			float worldRadius = Math.Abs(radius) * Math.Max(BoundsMath.MaxAbs(scale.x, scale.y), Math.Abs(scale.z));
			return new Bounds(transform.TransformPoint(center), Vector3.one * (worldRadius * 2f));
		}

		internal override Vector3[] ComputeBox()
		{
			Bounds around = ComputeBounds();
			return new Vector3[] { around.center, new Vector3(around.extents.x, 0f, 0f), new Vector3(0f, around.extents.y, 0f), new Vector3(0f, 0f, around.extents.z) };
		}
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public float radius = 0.5f;
		public float height = 2f;
		// The axis of the capsule's height: 0 for x, 1 for y, 2 for z.
		public int direction = 1;

		internal override Bounds ComputeBounds()
		{
			Vector3 scale = transform.lossyScale;
			Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
			float axisScale = direction == 0 ? Math.Abs(scale.x) : direction == 2 ? Math.Abs(scale.z) : Math.Abs(scale.y);
			float radiusScale = direction == 0 ? BoundsMath.MaxAbs(scale.y, scale.z) : direction == 2 ? BoundsMath.MaxAbs(scale.x, scale.y) : BoundsMath.MaxAbs(scale.x, scale.z);
			float worldRadius = Math.Abs(radius) * radiusScale;
			float halfSegment = Math.Max(height * 0.5f * axisScale - worldRadius, 0f);
			Vector3 worldCenter = transform.TransformPoint(center);
			Vector3 worldAxis = transform.rotation * axis * halfSegment;
			Bounds result = new Bounds(worldCenter + worldAxis, Vector3.zero);
			result.Encapsulate(worldCenter - worldAxis);
			result.extents += Vector3.one * worldRadius;
			return result;
		}

		// Along its axis, its height (at least its width); across, its width.
		internal override Vector3[] ComputeBox()
		{
			float width = radius * 2f;
			float length = Math.Max(height, width);
			Vector3 size = new Vector3(direction == 0 ? length : width, direction == 1 ? length : width, direction == 2 ? length : width);
			return BoundsMath.Box(transform, center, size);
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh;

		internal override Bounds ComputeBounds()
		{
			if (sharedMesh == null)
				return base.ComputeBounds();
			Bounds local = sharedMesh.bounds;
			return BoundsMath.OrientedBox(transform, local.center, local.size);
		}

		internal override Vector3[] ComputeBox()
		{
			return sharedMesh == null ? base.ComputeBox() : BoundsMath.Box(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
		}
	}

	// Moves by gravity, drag and its velocities at each fixed step, within its freeze constraints; kinematic bodies stay put.
	public class Rigidbody : Component
	{
		private static readonly List<Rigidbody> bodies = new List<Rigidbody>();

		public float mass = 1f;
		public float drag;
		public float angularDrag = 0.05f;
		public Vector3 velocity = Vector3.zero;
		// Radians per second.
		public Vector3 angularVelocity = Vector3.zero;
		public bool isKinematic;
		public bool useGravity = true;
		public RigidbodyConstraints constraints;

		public Rigidbody()
		{
			bodies.Add(this);
			Player.physicsStep -= Step;
			Player.physicsStep += Step;
		}

		// The centre of mass is taken at the body's origin.
		public Vector3 worldCenterOfMass
		{
			get { return transform.position; }
		}

		public Vector3 position
		{
			get { return transform.position; }
			set { transform.position = value; }
		}

		public Quaternion rotation
		{
			get { return transform.rotation; }
			set { transform.rotation = value; }
		}

		public void WakeUp()
		{
		}

		private static void Step()
		{
			bodies.RemoveAll((x) => x.destroyed || (x.gameObjectValue != null && x.gameObjectValue.destroyed));
			foreach (Rigidbody body in bodies.ToArray())
			{
				GameObject owner = body.gameObjectValue;
				if (owner != null && !body.isKinematic && owner.isLive && owner.activeInHierarchy)
					body.Integrate(Time.fixedDeltaTime);
			}
			Contacts.ReportTriggers();
		}

		private void Integrate(float in_deltaTime)
		{
			Vector3 newVelocity = velocity;
			if (useGravity)
				newVelocity += Physics.gravity * in_deltaTime;
			newVelocity *= Math.Max(0f, 1f - drag * in_deltaTime);
			Vector3 newAngularVelocity = angularVelocity * Math.Max(0f, 1f - angularDrag * in_deltaTime);
			velocity = Freeze(newVelocity, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
			angularVelocity = Freeze(newAngularVelocity, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY, RigidbodyConstraints.FreezeRotationZ);
			if (velocity != Vector3.zero)
				transform.position += velocity * in_deltaTime;
			float speed = angularVelocity.magnitude;
			if (speed > 0f)
				transform.rotation = Quaternion.AngleAxis(speed * in_deltaTime * Mathf.Rad2Deg, angularVelocity / speed) * transform.rotation;
		}

		private Vector3 Freeze(Vector3 in_value, RigidbodyConstraints in_x, RigidbodyConstraints in_y, RigidbodyConstraints in_z)
		{
			return new Vector3(
				(constraints & in_x) != 0 ? 0f : in_value.x,
				(constraints & in_y) != 0 ? 0f : in_value.y,
				(constraints & in_z) != 0 ? 0f : in_value.z);
		}
	}

	// Joints keep their settings; the physics engine that would enforce them is not rebuilt.
	public class Joint : Component
	{
		public Rigidbody connectedBody;
		public Vector3 anchor = Vector3.zero;
		public Vector3 axis = Vector3.right;
	}

	public class ConfigurableJoint : Joint
	{
		public Vector3 secondaryAxis = Vector3.up;
		public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
		public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Free;
		public ConfigurableJointMotion zMotion = ConfigurableJointMotion.Free;
		public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free;
		public ConfigurableJointMotion angularYMotion = ConfigurableJointMotion.Free;
		public ConfigurableJointMotion angularZMotion = ConfigurableJointMotion.Free;
		public SoftJointLimit linearLimit;
	}

	public struct SoftJointLimit
	{
		public float limit;
		public float spring;
		public float damper;
		public float bounciness;
	}
}

namespace UnityEngine.Hosting
{
	// The physics engine's reports: trigger overlaps found from the colliders' bounds at each physics step, and the
	// contacts that the host or a test reports. Each message goes to both colliders' objects (and to their rigid bodies'
	// objects when those are elsewhere), with the other collider; ignored pairs and disabled or inactive colliders report
	// nothing.
	public static class Contacts
	{
		private static Dictionary<long, Collider[]> overlapping = new Dictionary<long, Collider[]>();

		// As the physics engine does after its step: OnTriggerEnter for a pair whose boxes begin to overlap, OnTriggerStay
		// while they do, OnTriggerExit when they part. A pair needs a trigger, a rigid body on either side (not the same
		// one), layers that collide and no ignore; a collider disabled, deactivated or destroyed leaves with no message.
		internal static void ReportTriggers()
		{
			List<Collider> colliders = new List<Collider>();
			List<Vector3[]> boxes = new List<Vector3[]>();
			List<Rigidbody> bodies = new List<Rigidbody>();
			foreach (Object found in Player.FindLive(typeof(Collider), false))
			{
				Collider collider = (Collider)found;
				if (!collider.enabled || Physics.IsUILayer(collider.gameObject.layer))
					continue;
				colliders.Add(collider);
				boxes.Add(collider.ComputeBox());
				bodies.Add(collider.attachedRigidbody);
			}
			Dictionary<long, Collider[]> previous = overlapping;
			overlapping = new Dictionary<long, Collider[]>();
			for (int i = 0; i < colliders.Count; i++)
			{
				for (int j = i + 1; j < colliders.Count; j++)
				{
					Collider a = colliders[i];
					Collider b = colliders[j];
					if (!a.isTrigger && !b.isTrigger || bodies[i] == null && bodies[j] == null || bodies[i] == bodies[j])
						continue;
					if (!Physics.LayersCollide(a.gameObject.layer, b.gameObject.layer) || Physics.IsIgnored(a, b) || !BoundsMath.BoxesOverlap(boxes[i], boxes[j]))
						continue;
					long key = a.GetInstanceID() < b.GetInstanceID() ? Physics.PairKey(a, b) : Physics.PairKey(b, a);
					overlapping[key] = new Collider[] { a, b };
					Report(a, b, previous.Remove(key) ? "OnTriggerStay" : "OnTriggerEnter", false);
				}
			}
			foreach (Collider[] pair in previous.Values)
				Report(pair[0], pair[1], "OnTriggerExit", false);
		}

		public static void TriggerEnter(Collider in_a, Collider in_b)
		{
			Report(in_a, in_b, "OnTriggerEnter", false);
		}

		public static void TriggerExit(Collider in_a, Collider in_b)
		{
			Report(in_a, in_b, "OnTriggerExit", false);
		}

		public static void CollisionEnter(Collider in_a, Collider in_b)
		{
			Report(in_a, in_b, "OnCollisionEnter", true);
		}

		public static void CollisionExit(Collider in_a, Collider in_b)
		{
			Report(in_a, in_b, "OnCollisionExit", true);
		}

		private static void Report(Collider in_a, Collider in_b, string in_message, bool in_collision)
		{
			if (!IsLive(in_a) || !IsLive(in_b) || Physics.IsIgnored(in_a, in_b))
				return;
			Deliver(in_a, in_b, in_message, in_collision);
			Deliver(in_b, in_a, in_message, in_collision);
		}

		private static bool IsLive(Collider in_collider)
		{
			return in_collider != null && in_collider.enabled && in_collider.gameObject.activeInHierarchy && in_collider.gameObject.isLive;
		}

		private static void Deliver(Collider in_to, Collider in_other, string in_message, bool in_collision)
		{
			object argument = in_collision ? (object)new Collision(in_other) : in_other;
			in_to.gameObject.SendMessage(in_message, argument, SendMessageOptions.DontRequireReceiver);
			Rigidbody body = in_to.attachedRigidbody;
			if (body != null && body.gameObject != in_to.gameObject)
				body.gameObject.SendMessage(in_message, argument, SendMessageOptions.DontRequireReceiver);
		}
	}
}
