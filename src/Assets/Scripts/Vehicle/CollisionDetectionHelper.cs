using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Places trigger-only child colliders under this object and forwards the physics callbacks it
/// receives to the public delegates. The child colliders are all created at this helper's origin.
/// </summary>
public class CollisionDetectionHelper : MonoBehaviour 
{
	public delegate void CollisionInfoDelegate(Collision in_collisionInfo);
	
	public CollisionInfoDelegate	collisionEnterDelegate;
	public CollisionInfoDelegate 	collisionStayDelegate;
	public CollisionInfoDelegate	collisionExitDelegate;
	
	public delegate void TriggerDelegate(Collider in_colliderHit);
	
	public TriggerDelegate			triggerEnterDelegate;
	public TriggerDelegate			triggerStayDelegate;
	public TriggerDelegate			triggerExitDelegate;
	
	/// <summary>
	/// Set in Awake. Contacts that start within 0.1 s of this time are suppressed in
	/// OnCollisionEnter.
	/// </summary>
	float							constructionTime;
	Color 							currentGizmoColor = Color.white;
	
	List<BoxCollider>				myBoxColliders			= new List<BoxCollider>();
	List<SphereCollider>			mySphereColliders		= new List<SphereCollider>();
	List<CapsuleCollider>			myCapsuleColliders		= new List<CapsuleCollider>();
	List<Collider>					myColliders				= new List<Collider>();
	List<Collider>					collidersToIgnore		= new List<Collider>();
	
	void Awake()
	{
		this.gameObject.layer = LayerMask.NameToLayer("CollisionHelper");
		constructionTime = Time.time;
	}
	
	///////////////////////////////////////////////////////////// COLLIDER RELATED METHODS //////////////////////////////////////////////////////////
	
	// Disables all colliders from this helper class.
	public void DisableColliders()
	{
		foreach(Collider collider in myColliders)
		{
			collider.enabled = false;
		}
	}
	
	// Sets up this collision detection helper in general.
	public void Setup(List<Collider> in_collidersToIgnore)
	{
		// Only colliders created after this call are ignored against this list, because
		// IgnoreCollisions runs once for each child as it is created. Setup must therefore come
		// before the SetupWith* calls. A null list throws here.
		collidersToIgnore.AddRange(in_collidersToIgnore);
		if(rigidbody == null)
		{
			// Need rigidbody for trigger callbacks from children.
			Rigidbody addedRigidbody = gameObject.AddComponent<Rigidbody>();
			// Kinematic, so the body reports triggers from the child colliders without physics
			// moving it.
			addedRigidbody.isKinematic = true;
		}
		
		// Sits the helper exactly on its parent, so children placed at local zero line up with the
		// parent part.
		transform.localPosition = Vector3.zero;
		transform.localRotation = Quaternion.identity;
	}
	
	// Sets up the sphere collider within this collision detection helper.
	// Useful for spherical colliders (like wheels).
	public void SetupWithSphereCollider(float in_radius)
	{
		// The collider goes on a child object, so it joins this helper's rigidbody as part of one
		// compound body.
		GameObject childSphereCollider = new GameObject();
		childSphereCollider.layer = LayerMask.NameToLayer("CollisionHelper");
		childSphereCollider.transform.parent = transform;
		childSphereCollider.transform.localPosition = Vector3.zero;
		childSphereCollider.transform.localRotation = Quaternion.identity;
		
		SphereCollider sphereCollider 	= childSphereCollider.AddComponent<SphereCollider>();
		sphereCollider.radius 			= in_radius;
		sphereCollider.isTrigger 		= true;
		
		IgnoreCollisions(sphereCollider);
							
		mySphereColliders.Add(sphereCollider);
		myColliders.Add(sphereCollider);
		
		transform.localPosition = transform.localPosition; // Fix for gizmo appearing in wrong location?
	}
	
	// Updates the radius of the sphere collider in this collision detection helper.
	public void UpdateSphereSize(float in_newRadius)
	{
		// Every sphere gets the same radius; there is no per-collider size.
		foreach(var sphereCollider in mySphereColliders)
		{
			sphereCollider.radius = in_newRadius;		
		}
	}
	
	// Sets up the box collider within this collision detection helper.
	// Useful for box colliders (like chassis).
	public void SetupWithBoxCollider(BoxCollider in_colliderToCopy)
	{					
		GameObject childBoxCollider = new GameObject();
		childBoxCollider.layer = LayerMask.NameToLayer("CollisionHelper");
		childBoxCollider.transform.parent = transform;
		childBoxCollider.transform.localPosition = Vector3.zero;
		childBoxCollider.transform.localRotation = Quaternion.identity;
		
		BoxCollider boxCollider = childBoxCollider.AddComponent<BoxCollider>();
		
		boxCollider.size 		= in_colliderToCopy.size;
		boxCollider.center 		= in_colliderToCopy.center;
		boxCollider.isTrigger	= true;
	
		IgnoreCollisions(boxCollider);
		
		myBoxColliders.Add(boxCollider);
		myColliders.Add(boxCollider);
		
		transform.localPosition = transform.localPosition; // Fix for gizmo appearing in wrong location?
	}

	/// <summary>
	/// Only a positive override is used. The default of -1, or 0, keeps the source capsule's
	/// radius.
	/// </summary>
	public void SetupWithCapsuleCollider(CapsuleCollider in_colliderToCopy, float in_radiusOverride = -1.0f)
	{					
		GameObject childCapsuleCollider = new GameObject();
		childCapsuleCollider.layer = LayerMask.NameToLayer("CollisionHelper");
		childCapsuleCollider.transform.parent = transform;
		childCapsuleCollider.transform.localPosition = Vector3.zero;
		childCapsuleCollider.transform.localRotation = Quaternion.identity;
		
		CapsuleCollider capsuleCollider = childCapsuleCollider.AddComponent<CapsuleCollider>();
		
		if(in_radiusOverride > 0.0f)
		{
			capsuleCollider.radius = in_radiusOverride;
		}
		else
		{
			capsuleCollider.radius = in_colliderToCopy.radius;
		}
		capsuleCollider.height 		= in_colliderToCopy.height;
		capsuleCollider.center 		= in_colliderToCopy.center;
		capsuleCollider.direction  	= in_colliderToCopy.direction;
		capsuleCollider.isTrigger	= true;
	
		IgnoreCollisions(capsuleCollider);
		
		myCapsuleColliders.Add(capsuleCollider);
		myColliders.Add(capsuleCollider);
		
		transform.localPosition = transform.localPosition; // Fix for gizmo appearing in wrong location?
	}
		
	// Sets the size of all box colliders in this helper.
	public void UpdateBoxSize(Vector3 in_newBoxSize)
	{	
		foreach(BoxCollider boxCollider in myBoxColliders)
		{
			boxCollider.size = in_newBoxSize;
		}
	}
	
	// Ignore collisions that may arise between local parts and other specified ones.
	public void IgnoreCollisions(Collider in_collider)
	{
		// Pairs are ignored only against the list as it stands at the time of this call.
		foreach(Collider colliderToIgnore in collidersToIgnore)
		{
			Physics.IgnoreCollision(in_collider, colliderToIgnore);
		}
	}

	// Regular physics callbacks.
	void OnCollisionEnter(Collision in_collisionInfo)
	{
		// Note: Ignore collisions anytime we are during the construction phase of part building.
		if (Time.time - constructionTime <= 0.1f)
		{
			// Anything touching within 0.1 s of Awake is ignored against every helper collider for
			// good, and no enter delegate fires. For example, with Awake at 2.00 s, a contact at
			// 2.08 s is ignored, while one at 2.15 s reaches the delegate.
			foreach(Collider myCollider in myColliders)
			{
				Physics.IgnoreCollision(myCollider, in_collisionInfo.collider);
				
			}
		}
		else 
		{
			if(collisionEnterDelegate != null)
				collisionEnterDelegate(in_collisionInfo);
			
			currentGizmoColor = Color.yellow;
			
			if (TestVehicleInput.showCollisionHelperDebugLines == true)
			{
				Debug.DrawLine(in_collisionInfo.collider.transform.position, in_collisionInfo.collider.transform.position + Vector3.up, currentGizmoColor, 1.0f);
			}
		}
	}
	
	void OnCollisionExit(Collision in_collisionInfo)
	{
		if(collisionExitDelegate != null)
			collisionExitDelegate(in_collisionInfo);
		currentGizmoColor = Color.white;
		
		if (TestVehicleInput.showCollisionHelperDebugLines == true)
		{
			Debug.DrawLine(in_collisionInfo.collider.transform.position, in_collisionInfo.collider.transform.position + Vector3.up, currentGizmoColor, 1.0f);
		}
	}
	
	// Trigger callbacks.
	void OnTriggerEnter(Collider in_other)
	{	
		// The colour reflects only the latest enter or exit, not how many overlaps remain. One
		// exit turns it white while others may still overlap.
		currentGizmoColor = Color.yellow;
		
		if (TestVehicleInput.showCollisionHelperDebugLines == true)
		{
			Debug.DrawLine(in_other.transform.position, in_other.transform.position + Vector3.up, currentGizmoColor, 1.0f);
		}
		
		if(triggerEnterDelegate != null)
			triggerEnterDelegate(in_other);
	}
	
	void OnTriggerExit(Collider in_other)
	{
		currentGizmoColor = Color.white;
		
		if (TestVehicleInput.showCollisionHelperDebugLines == true)
		{
			Debug.DrawLine(in_other.transform.position, in_other.transform.position + Vector3.up, currentGizmoColor, 1.0f);
		}
		
		if(triggerExitDelegate != null)
			triggerExitDelegate(in_other);
	}
	
	// Renders the boxes and spheres according to the list of colliders within this helper.
	void OnDrawGizmos()
	{
		Gizmos.color = currentGizmoColor;
		foreach(var sphereCollider in mySphereColliders)
		{
			// Drawn at the helper's position. The child's local offset is always zero, so this
			// matches the collider.
			Gizmos.DrawWireSphere(transform.position, sphereCollider.radius);
		}
		
		foreach(BoxCollider boxCollider in myBoxColliders)
		{
			Gizmos.matrix = transform.localToWorldMatrix; // Needed to rotate box gizmos correctly?
			
			// Center and size are in local space, so the local-to-world matrix must be set before
			// drawing. It is reset afterwards so that later draws start in world space.
			Gizmos.DrawWireCube(boxCollider.center, boxCollider.size);
			
			// Remove local rotation from gizmo.
			Gizmos.matrix = Matrix4x4.identity;
		}
		
		foreach(CapsuleCollider capsuleCollider in myCapsuleColliders)
		{		
			Gizmos.matrix = transform.localToWorldMatrix;
		
			// A capsule is drawn as a single sphere at its center; its height and direction are
			// not shown.
			Gizmos.DrawWireSphere(capsuleCollider.center, capsuleCollider.radius);
		
			// Remove local rotation from gizmo.
			Gizmos.matrix = Matrix4x4.identity;
		
		}
	}
}
