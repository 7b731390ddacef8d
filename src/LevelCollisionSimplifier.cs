/*
 * Replaces the collision on a level hierarchy with simpler forms. SimplifyCollision walks the
 * active mesh, box, sphere and capsule colliders under this object. Mesh colliders whose mesh
 * names start with the listed road and ramp prefixes are merged into runs of aligned, touching
 * pieces, and each run becomes one box. In play mode with the native Box2D world running, every
 * other collider is converted in place into B2D bodies and shapes and then destroyed. In edit mode
 * the merged-away colliders are only disabled and recorded, and the new boxes are recorded too, so
 * RestoreCollision can undo the change; both lists are serialized, so this survives saving the
 * scene.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class LevelCollisionSimplifier : MonoBehaviour
{
	/// <summary>
	/// Set to true at the end of every SimplifyCollision call.
	/// </summary>
	public bool simplified = false;
	
	/// <summary>
	/// Colliders disabled in edit mode by RemoveComplexCollider; RestoreCollision re-enables them.
	/// </summary>
	[SerializeField]
	[HideInInspector]
	private List<Collider> oldColliders = new List<Collider>();
	
	/// <summary>
	/// BoxColliders created by AddSimpleCollider on the non-Box2D path; RestoreCollision destroys
	/// their GameObjects.
	/// </summary>
	[SerializeField]
	[HideInInspector]
	private List<Collider> newColliders = new List<Collider>();

	public bool simplifyOnStart = true;
	/// <summary>
	/// Colliders listed here skip the prefix check, so they are never merged and are handled like
	/// any other collider.
	/// </summary>
	public List<Collider> excludedObjects = new List<Collider>();

	void Start()
	{
		// Level collision should be simplified per level directly in the level in the root of level geometry
		if(simplifyOnStart && Application.isPlaying)
		{
			SimplifyCollision();
		}
	}

	/// <summary>
	/// Adds at most one simplifier. Because simplifyOnStart defaults to true, a component added
	/// during play simplifies on its own Start.
	/// </summary>
	public static void InstanceIfNotPresentOn(GameObject in_gameObject)
	{
		if(in_gameObject.GetComponent<LevelCollisionSimplifier>() == null)
		{
			in_gameObject.AddComponent<LevelCollisionSimplifier>();
		}
	}
	
	public int GetNumRestorableColliders()
	{
		return oldColliders.Count;
	}
	
	public int GetNumSimplifiedColliders()
	{
		return newColliders.Count;
	}
	
	/// <summary>
	/// Builds one child object for a merged run. in_bounds is in the base collider's local space,
	/// so its center is moved into world space with TransformPoint, while rotation and local scale
	/// are copied from the base; assigning the parent afterwards keeps that world pose. With native
	/// Box2D physics in use, the object gets a body and a box shape copying the base's collectible,
	/// level scripts, balance controller, passenger tag, friction and trigger flag, but only once
	/// the world is initialized; otherwise the object gets no shape. Without Box2D it gets a
	/// BoxCollider of the bounds' size, recorded for RestoreCollision.
	/// </summary>
	private void AddSimpleCollider(Collider in_baseCollider, Bounds in_bounds)
	{
		GameObject colliderObject = new GameObject("SimplifiedCollision_" + in_baseCollider.gameObject.name);
		colliderObject.transform.position = in_baseCollider.transform.TransformPoint(in_bounds.center);
		colliderObject.transform.rotation = in_baseCollider.transform.rotation;
		colliderObject.transform.localScale = in_baseCollider.transform.localScale;
		colliderObject.transform.parent = this.transform;
		
		Vector3 size = in_bounds.size;
		
		if(GameManager.Instance != null && GameManager.Instance.vehicle != null && GameManager.Instance.vehicle.useNativeBox2DPhysics == true)
		{
			if( GameManager.Instance.vehicle.nativeBox2DPhysicsInitialized == true)
			{
				B2DBody bodyScript = colliderObject.AddComponent<B2DBody>();
				
				bodyScript.associatedCollectible = in_baseCollider.GetComponent<Collectible>();
				bodyScript.associatedLevelScripts = new List<LevelScript>(in_baseCollider.GetComponents<LevelScript>());
				bodyScript.associatedBalance = in_baseCollider.GetComponent<BalanceSoundController>();
				
				if(in_baseCollider.tag == "Objective")
				{
					bodyScript.associatedPassenger = in_baseCollider.gameObject;
				}
				
				B2DBoxShape boxShape = colliderObject.AddComponent<B2DBoxShape>();
				if(in_baseCollider.material)
				{
					boxShape.friction = in_baseCollider.material.staticFriction;
				}
				boxShape.sensor = in_baseCollider.isTrigger;
				// Box2D box dimensions are half sizes, e.g. bounds 4 wide and 1 high give width 2
				// and height 0.5.
				boxShape.width = size.x*0.5f;
				boxShape.height = size.y*0.5f;
			}	
		}
		else
		{
			BoxCollider boxCollider = colliderObject.AddComponent<BoxCollider>();
			boxCollider.size = size;
			boxCollider.sharedMaterial = in_baseCollider.sharedMaterial;
			newColliders.Add(boxCollider);
		}
	}
	
	/// <summary>
	/// In edit mode the collider is kept but disabled, moved to layer 21 and recorded so
	/// RestoreCollision can re-enable it; in play mode the component is destroyed outright.
	/// </summary>
	private void RemoveComplexCollider(Collider in_collider)
	{
		if(!Application.isPlaying)
		{
			oldColliders.Add(in_collider);
			in_collider.enabled = false;
			in_collider.gameObject.layer = 21;
		}
		else
			Destroy(in_collider);
	}
	
	/// <summary>
	/// Works on a snapshot of the colliders, so components added or destroyed during the pass do
	/// not disturb the iteration. Play mode requires GameManager.Instance.vehicle, and the world is
	/// created first when it is not yet initialized.
	/// </summary>
	public void SimplifyCollision()
	{
		// Get list of colliders including child colliders.
		List<Collider> allColliders = new List<Collider>(gameObject.GetComponentsInChildren<Collider>());
		List<Collider> flipGeometry = new List<Collider>();
		
		if(Application.isPlaying && GameManager.Instance.vehicle.nativeBox2DPhysicsInitialized == false)
		{
			GameManager.Instance.vehicle.CreateWorld();
		}		
		
		foreach(Collider myCollider in allColliders)
		{
			MeshCollider myMeshCollider  = myCollider as MeshCollider;
			BoxCollider myBoxCollider = myCollider as BoxCollider;
			SphereCollider mySphereCollider = myCollider as SphereCollider;
			CapsuleCollider myCapsuleCollider = myCollider as CapsuleCollider;
			
			
			// Any other collider type is left untouched.
			if(!myMeshCollider && !myBoxCollider && !mySphereCollider && !myCapsuleCollider) 
				continue;
			
			if(!excludedObjects.Contains(myCollider) && myMeshCollider)
			{
				if(myMeshCollider.sharedMesh.name.StartsWith("Road_Cap_01") || 
				   myMeshCollider.sharedMesh.name.StartsWith("Road_Short") || 
				   myMeshCollider.sharedMesh.name.StartsWith("Road_Start") || 
				myMeshCollider.sharedMesh.name.StartsWith("Ramp_Straight") || 
				   myMeshCollider.sharedMesh.name.StartsWith("Ramp_End"))
				{
					// These pieces are held back for the merging pass below instead of being
					// converted one by one.
					flipGeometry.Add(myCollider);
					continue;
				}
			}
			// Outside play mode, or while the world is not initialized, colliders that are not
			// merged stay as they are.
			if(Application.isPlaying && GameManager.Instance.vehicle.nativeBox2DPhysicsInitialized == true)
			{
				B2DBody body = myCollider.gameObject.AddComponent<B2DBody>();
				body.associatedCollectible = myCollider.GetComponent<Collectible>();
				body.associatedBalance = myCollider.GetComponent<BalanceSoundController>();
				if(myCollider.tag == "Objective")
				{
					body.associatedPassenger = myCollider.gameObject;
				}
				
				body.associatedLevelScripts = new List<LevelScript>(myCollider.GetComponents<LevelScript>());
				
				// Solid colliders that have a rigidbody or sit under a UITweener or Spin become
				// dynamic (non-kinematic rigidbody, with bullet set) or kinematic; triggers and
				// static pieces keep the body's default type.
				if(myCollider.isTrigger == false)
				{
					if(myCollider.gameObject.rigidbody || Minority.Util.GetComponentOrFindInParent<UITweener>(myCollider.transform) != null || Minority.Util.GetComponentOrFindInParent<Spin>(myCollider.transform) != null)
					{
						if(myCollider.gameObject.rigidbody && !myCollider.gameObject.rigidbody.isKinematic)
						{
							body.type = NativeBox2D.BodyType.DYNAMIC_BODY;
							body.bullet = true;
						}
						else
						{
							body.type = NativeBox2D.BodyType.KINEMATIC_BODY;
						}
					}
				}
				
				// A fully frozen rigidbody is pinned by a revolute joint to a separate body. That
				// body is created under the same parent at its local origin, and the joint is
				// anchored at the collider's world position.
				if(myCollider.gameObject.rigidbody && myCollider.gameObject.rigidbody.constraints == RigidbodyConstraints.FreezeAll)
				{
					GameObject jointObject = new GameObject(myCollider.gameObject.name + "_Joint");
					jointObject.transform.parent = myCollider.transform.parent;
					jointObject.transform.localPosition = Vector3.zero;
					jointObject.transform.localRotation = Quaternion.identity;
					jointObject.transform.localScale = Vector3.one;
					
					B2DBody jointBody = jointObject.AddComponent<B2DBody>();
					
					B2DRevoluteJoint joint = myCollider.gameObject.AddComponent<B2DRevoluteJoint>();
					joint.other = jointBody;
					joint.anchor = myCollider.transform.position;
				}
								
				if(myMeshCollider)
				{
					
					TweenPositionFromTo tween = Minority.Util.GetComponentOrFindInParent<TweenPositionFromTo>(myMeshCollider.transform);
					
					// When the tween enables bodies based on Z, the world z translation is dropped
					// from the matrix, so the edge tests below see the mesh as if it sat at z 0.
					bool matrixZRemoved = tween != null && tween.enableBodyBasedOnZ;
					
					Matrix4x4 matrix = myCollider.transform.localToWorldMatrix;
										
					if(matrixZRemoved)
					{
						Vector3 position = Minority.MathUtil.GetPosition(matrix);
						position.z = 0;
						matrix.SetColumn(3, new Vector4(position.x, position.y, position.z, 1));
						tween.RecheckBodies();
					}
					
					// Each triangle is tested in world space. An edge qualifies when its two ends
					// differ in z by less than 0.1 and its first end lies below z -0.5. Only
					// triangles with exactly one qualifying edge yield a B2DEdgeShape, so a
					// triangle lying flat beyond -0.5 (three qualifying edges) is skipped.
					// Example: world z values of -1.0, -1.05 and 1.0 qualify only edge 1, so an
					// edge from v1 to v2 is added.
					for (int offset = 0; offset + 2 < myMeshCollider.sharedMesh.triangles.Length; offset += 3) 
					{
						int i1 = myMeshCollider.sharedMesh.triangles[offset];
						int i2 = myMeshCollider.sharedMesh.triangles[offset + 1];
						int i3 = myMeshCollider.sharedMesh.triangles[offset + 2];
						
						Vector3 v1 = matrix.MultiplyPoint(myMeshCollider.sharedMesh.vertices[i1]);
						Vector3 v2 = matrix.MultiplyPoint(myMeshCollider.sharedMesh.vertices[i2]);
						Vector3 v3 = matrix.MultiplyPoint(myMeshCollider.sharedMesh.vertices[i3]);
												
						bool isEdge1 = Mathf.Abs((v1 - v2).z) < 0.1f && v1.z < -0.5f;
						bool isEdge2 = Mathf.Abs((v2 - v3).z) < 0.1f && v2.z < -0.5f;
						bool isEdge3 = Mathf.Abs((v3 - v1).z) < 0.1f&& v3.z < -0.5f;
						
						int nrOfTrue = (isEdge1 ? 1 : 0) + (isEdge2 ? 1 : 0) + (isEdge3 ? 1 : 0);
						
						if(nrOfTrue == 1)
						{
							// Covers rails, ground, walls
							
							B2DEdgeShape edgeShape = myCollider.gameObject.AddComponent<B2DEdgeShape>();
							if(		myCollider.material)
							{
								edgeShape.friction = myCollider.material.staticFriction;
							}
							edgeShape.sensor = myCollider.isTrigger;
							if(myCollider.gameObject.name.StartsWith("Railing_"))
							{
								edgeShape.maskBits = 4;
							}
							if(isEdge1)
							{
								// The edge ends are the mesh's local vertices, not the transformed
								// ones used for the test.
								edgeShape.p0 = myMeshCollider.sharedMesh.vertices[i1];
								edgeShape.p1 = myMeshCollider.sharedMesh.vertices[i2];
							}
							else if(isEdge2)
							{
								edgeShape.p0 = myMeshCollider.sharedMesh.vertices[i2];
								edgeShape.p1 = myMeshCollider.sharedMesh.vertices[i3];
							}
							else if(isEdge3)
							{
								edgeShape.p0 = myMeshCollider.sharedMesh.vertices[i3];
								edgeShape.p1 = myMeshCollider.sharedMesh.vertices[i1];
							}
						}
					}
				}
				else if(myBoxCollider)
				{
					B2DBoxShape boxShape = myCollider.gameObject.AddComponent<B2DBoxShape>();
					boxShape.sensor = myCollider.isTrigger;
					
					boxShape.center = myBoxCollider.center;
					if(myCollider.material)
					{
						boxShape.friction = myCollider.material.staticFriction;
					}
					boxShape.sensor = myCollider.isTrigger;
					// extents are already half sizes, matching the Box2D half-size convention used
					// in AddSimpleCollider.
					boxShape.width = myBoxCollider.extents.x;
					boxShape.height = myBoxCollider.extents.y;
				}
				else if(mySphereCollider)
				{
					B2DCircleShape circleShape = myCollider.gameObject.AddComponent<B2DCircleShape>();
					
					circleShape.sensor = myCollider.isTrigger;
					if(myCollider.material)
					{
						circleShape.friction = myCollider.material.staticFriction;
					}
					circleShape.radius = mySphereCollider.radius;
					circleShape.center = mySphereCollider.center;
				}
				else if(myCapsuleCollider)
				{
					// A capsule is approximated by a circle of its radius.
					B2DCircleShape circleShape = myCollider.gameObject.AddComponent<B2DCircleShape>();
					
					circleShape.sensor = myCollider.isTrigger;
					if(myCollider.material)
					{
						circleShape.friction = myCollider.material.staticFriction;
					}
					
					circleShape.radius = myCapsuleCollider.radius;
					circleShape.center = myCapsuleCollider.center;
				}
				
				// The Unity rigidbody and collider are destroyed once the Box2D version exists, so
				// the object is not simulated twice.
				if(myCollider.gameObject.rigidbody)
				{
					Destroy(myCollider.gameObject.rigidbody);
				}
				
				Destroy(myCollider);
				
				
			}
		}
		
		// Each pass takes the first remaining piece as the base, grows its local-space bounds by
		// absorbing matching pieces, then emits one box for the whole run.
		while(flipGeometry.Count > 0)
		{
			Collider potentialCollider = flipGeometry[0];
			BoxCollider potentialBox = null;
			SphereCollider potentialSphere = null;
			MeshCollider potentialMesh = null;
			
			if( potentialCollider is MeshCollider)
			{
				potentialMesh = potentialCollider as MeshCollider;
			}
			else if(potentialCollider is BoxCollider)
			{
				potentialBox = potentialCollider as BoxCollider;
			}
			else if(potentialCollider is SphereCollider)
			{
				potentialSphere = potentialCollider as SphereCollider;
			}
			
			flipGeometry.RemoveAt(0);
						
			Bounds colliderBounds;
			if(potentialMesh)
			{
				colliderBounds = potentialMesh.sharedMesh.bounds;
			}
			else if(potentialBox)
			{
				colliderBounds = new Bounds(potentialBox.center, potentialBox.extents*2.0f);
			}
			else
			{
				colliderBounds = new Bounds(potentialSphere.center, potentialSphere.radius*2.0f*Vector3.one);
			}
			
			// Thresholds are in the base collider's local units; angle is the cosine of 1 degree.
			float maxExtentDifference = 0.3f;
			float maxExtentDistance = 0.04f;
			float maxDistanceY = 0.03f;
			float maxDistanceZ = 0.14f;
			float angle = Mathf.Cos(1f*Mathf.Deg2Rad);
			
			int potentialAdded;
			
			// The scan repeats until a pass absorbs nothing, because grown bounds can reach pieces
			// rejected earlier. Iterating backwards keeps indices valid after RemoveAt.
			do
			{
				potentialAdded = flipGeometry.Count;
				
				for (int i = flipGeometry.Count - 1; i >= 0; i--)
				{						
			        float alignment = Vector3.Dot(potentialCollider.transform.forward, flipGeometry[i].transform.forward);
			        // Pieces facing the same way or exactly the opposite way, within 1 degree,
			        // pass.
			        if (Mathf.Abs(alignment) < angle) 
					{
						continue;
					}
					
					// The candidate's origin must lie within 0.03 in y and 0.14 in z of the base,
					// measured in the base's local frame.
					Vector3 distance = potentialCollider.transform.InverseTransformPoint(flipGeometry[i].transform.position);
					if(Mathf.Abs(distance.y) > maxDistanceY || Mathf.Abs(distance.z) > maxDistanceZ)
					{
			            continue;
					}
					
					if(flipGeometry[i].sharedMaterial != potentialCollider.sharedMaterial)
					{
						continue;
					}
					
					MeshCollider potentialMesh2 = flipGeometry[i] as MeshCollider;
					BoxCollider potentialBox2 = flipGeometry[i] as BoxCollider;
					SphereCollider potentialSphere2 = flipGeometry[i] as SphereCollider;
					
					Vector3 p1;
					Vector3 p2;
					if(potentialMesh2)
					{
						p1 = potentialMesh2.sharedMesh.bounds.min;
						p2 = potentialMesh2.sharedMesh.bounds.max;
					}
					else if(potentialBox2)
					{
						p1 = potentialBox2.center - potentialBox2.extents;
						p2 = potentialBox2.center + potentialBox2.extents;						
					}
					else
					{
						p1 = (potentialSphere2.center - Vector3.one*potentialSphere2.radius);
						p2 = (potentialSphere2.center + Vector3.one*potentialSphere2.radius);					
					}
					
					
					// transform template test points to the frame of the base test points    
					Vector3 rp1 = potentialCollider.transform.InverseTransformPoint(flipGeometry[i].transform.TransformPoint(p1));
					Vector3 rp2 = potentialCollider.transform.InverseTransformPoint(flipGeometry[i].transform.TransformPoint(p2));

					
					// get the axis-aligned bounds of the template points
					Bounds templateBounds = new Bounds(rp1, Vector3.zero);
					templateBounds.Encapsulate(rp2);
					// Runs must also have a similar depth: their z extents may differ by at most
					// 0.3.
					if(Mathf.Abs(templateBounds.size.z - colliderBounds.size.z) > maxExtentDifference)
					{
						continue;
					}
					// if the template bounds "overlap" the base bounds then add to this Segment
			        if (templateBounds.min.x < colliderBounds.max.x + maxExtentDistance) 
					{
			            if (templateBounds.max.x > colliderBounds.min.x - maxExtentDistance) 
						{
							colliderBounds.Encapsulate(templateBounds);
							RemoveComplexCollider(flipGeometry[i]);
							flipGeometry.RemoveAt(i);
						}
					}
				}
			}
			while(potentialAdded != flipGeometry.Count);                            

			// The base piece itself is replaced last, after all its neighbours.
			AddSimpleCollider(potentialCollider, colliderBounds);
			RemoveComplexCollider(potentialCollider);
		}

		simplified = true;                                                                    
	}                                                                    
	                                                                     
	/// <summary>
	/// Undoes an edit-mode simplification: recorded colliders are re-enabled on layer 0 and the
	/// objects of the created boxes are destroyed. DestroyImmediate is used outside play mode
	/// because Destroy is not available there. Entries already destroyed compare equal to null and
	/// are skipped.
	/// </summary>
	public void RestoreCollision()                                       
	{                                                                    
		// Reenable collision
		foreach(Collider collider in oldColliders)                       
		{                                                                
			if(collider != null)                           
			{
				collider.gameObject.layer = 0;
				collider.enabled = true;                 
			}
		}
		
		// Delete simplified collision
		foreach(Collider collider in newColliders)
		{
			if(collider != null)
			{
				if(!Application.isPlaying)
					DestroyImmediate(collider.gameObject);
				else
					Destroy(collider.gameObject);
			}
		}
		
		// Clear lists
		newColliders.Clear();
		oldColliders.Clear();
	}
		
	
	
}
