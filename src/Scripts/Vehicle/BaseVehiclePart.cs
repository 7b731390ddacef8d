using UnityEngine;
using System;
using System.Collections.Generic;
using Minority;

public abstract class BaseVehiclePart : MonoBehaviour, IEquatable<BaseVehiclePart>
{
	protected struct RendererData
	{
		public Renderer renderer;
		public Color color;
	}

    public enum ScaleType
    {
        None,
        NonUniform,
        Uniform
    };

	public enum ValueType
	{
		Fixed,
		Density
	};

    public Type partType;
	public Texture uiDisplayTexture;

    public ValueType massType = ValueType.Fixed;
    public float massOrDensity;

	public ScaleType scaleType;

	public Material invalidMaterial = null;
    public Material beingMovedMaterial = null;
    public Material lockedMaterial = null;
	
	protected int settleFrames = 0;
	
	protected CollisionDetectionHelper lineCollisionHelper;
	[NonSerialized] public List<B2DShape> b2dShapes = new List<B2DShape>();
	
	public float invalidPartDepth = 0.5f;
	
	public float lineAttachDistance = 0.5f;

	// Touch detection stuff
	protected List<BaseVehiclePart> touchesUnderLineDistance = new List<BaseVehiclePart>();
	/// <summary>
	/// Index i here always pairs with index i in touchesUnderLineDistance, and both lists change
	/// together. A part with three colliders inside the sphere needs three exits before it is
	/// dropped.
	/// </summary>
	protected List<int> touchesUnderLineDistanceCounts = new List<int>(); // to avoid checking multiple collisions on the same part
	protected List<BaseVehiclePart> touchesOverlapping = new List<BaseVehiclePart>();
	protected List<int> touchesOverlappingCounts = new List<int>(); // to avoid checking multiple collisions on the same part
	protected CollisionDetectionHelper overlapCollisionHelper;
	
	protected TestVehicleInput vehicle;
    [HideInInspector]
	public Joint joint;
	protected Transform myTransform;
	public ParentConnection parentConnection;
	
	public int partId = -1;
	
	// all colliders attached to the part. A part may have many colliders.
	[HideInInspector]
	public List<Collider> myColliders = new List<Collider>();
	protected List<BoxCollider> myBoxColliders = new List<BoxCollider>();
	protected List<CapsuleCollider> myCapsuleColliders = new List<CapsuleCollider>();
	[HideInInspector]
	public Renderer[] myRenderers;
	protected Material[] myMaterials;
	[HideInInspector]
	public bool wasCombined = false;
	public Rigidbody assignedRigidbody;
	public B2DBody assignedB2DBody;

	public float minimumScale = 0.1f;
	public float maximumScale = 5f;

	[HideInInspector]
	public bool partWasDestroyed = false;

	private Vector2 partCenter;

    public int visualVariationCount = 0;
    [HideInInspector]
    public int visualVariationIndex = 0;
    public string visualVariationName = string.Empty;
	private float areaEstimation;

	public int sortIndex;

	private Renderer hideWhenInvalid;
	private bool wasShowingInvalid;
	
	// physical properties
	[HideInInspector]
	public float mass = 1f;
	[HideInInspector]
	protected List<BaseVehiclePart> childParts = new List<BaseVehiclePart>();

	public abstract string GetCategoryName();

	public bool Equals(BaseVehiclePart other)
	{
		return other.partId == partId;
	}

	/// <summary>
	/// Returns a deep copy of this instance's parent connection information
	/// </summary>
	/// <returns></returns>
	public ParentConnection GetConnectionInfoCopy()
	{
		if(parentConnection != null) {
			return new ParentConnection(parentConnection);
		}
		return null;
	}

	/// <summary>
	/// Returns a deep copy of this part's child parts information
	/// </summary>
	/// <returns></returns>
	public List<BaseVehiclePart> GetChildParts()
	{
		// The result is a new list holding the same part references. Callers can iterate it while
		// children connect or disconnect without changing it.
		List<BaseVehiclePart> childParts = new List<BaseVehiclePart>();

		foreach(BaseVehiclePart part in this.childParts) {
			childParts.Add(part);
		}

		return childParts;
	}

	/// <summary>
	/// Returns whether or not this part has child parts
	/// </summary>
	public bool HasChildParts()
	{
		return childParts.Count > 0;
	}

	public Vector3 GetChildPartPosition(int in_childPartIndex)
	{
		return childParts[in_childPartIndex].transform.position;
	}

    /// <summary>
    /// Loads the variation.
    /// </summary>
    /// <param name="in_variationIndex">In variation index.</param>
    public void LoadVariation(int in_variationIndex)
    {
        if (visualVariationCount == 0 ||
            in_variationIndex > visualVariationCount)
        {
            return;
        }

        // Index 3 with name X loads "Models/Cars/AnimatedObjects/X_03" and falls back to
        // "Models/Cars/X_03". The "00" format pads to two digits, so 12 stays "12".
        GameObject mobileAnimatedObject = (GameObject)Resources.Load("Models/Cars/AnimatedObjects/" + visualVariationName + "_" + in_variationIndex.ToString("00"));
        if (mobileAnimatedObject == null)
        {
            mobileAnimatedObject = (GameObject)Resources.Load("Models/Cars/" + visualVariationName + "_" + in_variationIndex.ToString("00"));
        }

        if (mobileAnimatedObject != null)
        {
            visualVariationIndex = in_variationIndex;
            GameObject variationObject = NGUITools.AddChild(gameObject, mobileAnimatedObject);
            Util.SetLayerRecursively(variationObject, gameObject.layer);

            // myMaterials must stay the same length as myRenderers, because UpdateColor indexes
            // both by i to restore the original materials.
            if (Application.isPlaying)
            {
                hideWhenInvalid = null;
                myRenderers = GetComponentsInChildren<Renderer>();
                myMaterials = new Material[myRenderers.Length];

                for (int i = 0; i < myRenderers.Length; ++i)
                {
                    myMaterials[i] = myRenderers[i].sharedMaterial;
                    // The last renderer named "light_Glow" is the one hidden while the part shows
                    // as invalid.
                    if (myRenderers[i].gameObject.name == "light_Glow")
                    {
                        hideWhenInvalid = myRenderers[i];
                    }
                }
            }
            else
            {
                // non destroyable in editor mode
                variationObject.transform.parent = null;
            }
        }
    }

	protected virtual void OnEnable()
	{
	}

	protected virtual void OnDisable()
	{
	}
	
	public virtual void SetRender(bool in_render)
	{
		foreach(Renderer m in myRenderers)
		{
            // A combined part always stays hidden, whatever in_render says.
            m.enabled = in_render && !wasCombined;
		}
	}
	
	public virtual void ResetParticleEmitters()
	{
	}

	public void CreateEditorMovementRigidbodies()
	{
		foreach(Collider c in myColliders)
		{
			if(c.rigidbody == null)
			{
				Rigidbody rb = c.gameObject.AddComponent<Rigidbody>();
				// Kinematic and gravity-free, so dragging in the editor moves the colliders and
				// raises triggers without any physics response.
				rb.mass = 0.1f;
				rb.isKinematic = true;
				rb.useGravity = false;
			}
		}
	}

	public void RemoveEditorMovementRigidbodies()
	{
		foreach(Collider c in myColliders)
		{
			if(c)
			{
				Rigidbody rb = c.rigidbody;
				if(rb != null)
				{
					// DestroyImmediate removes the rigidbody within this call, before simulation
					// setup goes on in the same frame.
					DestroyImmediate(rb);
				}
			}
		}
	}
	
	public virtual void CleanupAllConnections()
	{
		if(vehicle)
		{
            vehicle.UnregisterPart(this);
		}
        
		// no need to have collision symmetricality because other parts' collisions
		// will be removed in GameObject.Destroy()
		ClearTouchingParts();
		ClearOverlappingParts();
		
		// destroying those will reset all parenting and parents
		RemoveCollisionHelpers();
		
		// no need to remove the joint because it will be destroyed with the gameObject
		
		DisconnectFromParent(null);
		
		// Iterates backwards because DisconnectFromParent calls DisconnectChild on this part,
		// which removes the child from childParts.
		for(int i=childParts.Count - 1; i>=0; i--)
		{
			// Passing this means only children whose parent is still this part are detached.
			childParts[i].DisconnectFromParent(this);	
		}
	}
	
	public void OnDestroy()
	{
		if(!partWasDestroyed) { // in the editor, sometimes the editor.backUpVehicle.RestoreBackupParts() calls DestroyPart() and then adds it back before actually destroying it. On destroy is called in this case but that's not what we want to happen
			partWasDestroyed = true;
			CleanupAllConnections();
		}
	}
	
	public bool IsChildConnected(BaseVehiclePart in_part)
	{
		return childParts.Contains(in_part);
	}
	
	public void ConnectChild(BaseVehiclePart in_part)
	{
		if(!IsChildConnected(in_part))
		{
			childParts.Add(in_part);
		}
	}
	
	public virtual void DisconnectChild(BaseVehiclePart in_part)
	{
		childParts.Remove(in_part);
	}
	
	/// <summary>
	/// parent != null
	/// </summary>
	public virtual bool HasParent()
	{
		return parentConnection != null && parentConnection.parentPart != null;
	}
	
	public virtual bool IsChildOf(BaseVehiclePart in_parent)
	{
		return HasParent() && (parentConnection.parentPart == in_parent);
	}
	
	public virtual void ConnectToParent(BaseVehiclePart in_parent, int in_pointIndex, float in_parentDistanceRatio, Vector2 in_worldConnectionPoint)
	{
		// Leaving the old parent first removes this part from that parent's childParts.
		if(parentConnection != null && parentConnection.parentPart != null && parentConnection.parentPart != in_parent) {
			DisconnectFromParent(parentConnection.parentPart);
		}

		// The existing connection object is reused, so fields not set below, such as parentSide,
		// keep their previous values.
		if(parentConnection == null) {
			parentConnection = new ParentConnection();
		}
		parentConnection.parentPart = in_parent;
		parentConnection.parentPointIndex = in_pointIndex;
		parentConnection.parentPointDistanceRatio = in_parentDistanceRatio;
		parentConnection.currentWorldPosition2D = in_worldConnectionPoint;
		
		
		in_parent.ConnectChild(this);
	}

	/// <summary>
	/// Changes the parts of this part from one part to the other.<br/>
	/// Useful for front wheels to connect to their chassis instead of their hubs.
	/// </summary>
	/// <param name="in_oldParent">In_old parent.</param>
	/// <param name="in_newParent">In_new parent.</param>
	public virtual void ExchangeParents(BaseVehiclePart in_oldParent, BaseVehiclePart in_newParent)
	{
		if(HasParent() && !IsChildOf(in_oldParent)) {
			Debug.LogWarning("Trying to replace a parent but the old parent passed doesn't match the current parent! Current parent : " + parentConnection.parentPart.partId);
		}

		if(HasParent()) {
			DisconnectFromParent(null);
		}

		// The new connection is always at point 0 with ratio 0, the new parent's first point; the
		// old index and ratio are dropped. The warning above does not stop the exchange.
		ConnectToParent(in_newParent, 0, 0f, in_newParent.GetPoint(0, false));
	}
	
	public void DisconnectFromParent()
	{
		if(parentConnection != null)
		{
			DisconnectFromParent(parentConnection.parentPart);
		}
	}
	
	public virtual void DisconnectFromParent(BaseVehiclePart in_parentToRemove)
	{
		// A null argument matches any parent. A part that is not the current parent leaves the
		// connection untouched.
		if(parentConnection != null && (parentConnection.parentPart == in_parentToRemove || in_parentToRemove == null))
		{
			if(parentConnection.parentPart != null)
			{
				parentConnection.parentPart.DisconnectChild(this);
			}
			parentConnection = null;
		}
	}
	
	protected virtual void Awake()
	{
		partType = this.GetType();
		// Hashing a fresh GUID gives a random int. LoadProperties replaces it with the saved id,
		// and -1 is the value the save format uses for no parent.
		partId = Guid.NewGuid().GetHashCode();
		
		myTransform = transform;
		joint = GetComponent<Joint>();
		
		if(vehicle == null) {
			// A GameObject named "CarBody" carrying TestVehicleInput must exist in the scene when
			// the part awakens.
			vehicle = GameObject.Find("CarBody").GetComponent<TestVehicleInput>();
		}

		myColliders = new List<Collider>(GetComponentsInChildren<Collider>());
		myBoxColliders = new List<BoxCollider>(GetComponentsInChildren<BoxCollider>());
		myCapsuleColliders = new List<CapsuleCollider>(GetComponentsInChildren<CapsuleCollider>());

        hideWhenInvalid = null;
		myRenderers = GetComponentsInChildren<Renderer>();
        myMaterials = new Material[myRenderers.Length];
        
        for (int i = 0; i < myRenderers.Length; ++i)
        {
            myMaterials[i] = myRenderers[i].sharedMaterial;
            if (myRenderers[i].gameObject.name == "light_Glow")
            {
                hideWhenInvalid = myRenderers[i];
            }
        }

		// estimate the area by adding colliders' area together.
		// leads to false results
		areaEstimation = 0f;
		// A 2 by 1 box adds 2, and a sphere of radius 0.5 adds about 0.785. A capsule of radius
		// 0.5 and height 3 lying along X or Y adds (3-1)*1 plus 0.785. A capsule along Z adds only
		// the circle.
		foreach(Collider col in myColliders)
		{
			if(col is BoxCollider)
			{
				BoxCollider b = col as BoxCollider;
				areaEstimation += (b.size.x * b.size.y);
			}
			else if(col is SphereCollider)
			{
				SphereCollider s = col as SphereCollider;
				areaEstimation += (Mathf.PI * s.radius * s.radius);
			}
			else if(col is CapsuleCollider)
			{
				CapsuleCollider c = col as CapsuleCollider;
				if(c.direction == 0 || c.direction == 1)
				{
					float diameter = 2 * c.radius;
					areaEstimation += ((c.height - diameter) * diameter);
				}
				areaEstimation += (Mathf.PI * c.radius * c.radius);
			}
		}
	}

    public void UpdateCarParent()
    {
        if (vehicle != null)
        {
            vehicle.UnregisterPart(this);
        }

		// vehicle is still set after unregistering, so the lookup only runs when none was
		// assigned.
		if(vehicle == null) {
			vehicle = myTransform.GetComponentOrFindInParent<TestVehicleInput>();
		}

		vehicle.RegisterPart(this);
		
		if(GameManager.Instance.gameStatus == GameStatus.Editor) {
			CreateEditorMovementRigidbodies();
		}
    }
	
	protected virtual void Start()
	{
		UpdateVisuals();
		// Making sure values are right
		UpdateGameValues();
	}

	protected CollisionDetectionHelper CreateCollisionHelper(CollisionDetectionHelper.TriggerDelegate in_enterDelegate, CollisionDetectionHelper.TriggerDelegate in_stayDelegate, CollisionDetectionHelper.TriggerDelegate in_exitDelegate, List<Collider> in_collidersToIgnore = null)
	{
		GameObject collisionHelper = new GameObject("CollisionHelper");
		collisionHelper.transform.parent = myTransform;
		collisionHelper.transform.localPosition = Vector3.zero;
		CollisionDetectionHelper helper = collisionHelper.AddComponent<CollisionDetectionHelper>();
		
		helper.triggerEnterDelegate = in_enterDelegate;
		helper.triggerStayDelegate = in_stayDelegate;
		helper.triggerExitDelegate = in_exitDelegate;

		// Ignores this part's own colliders, those of its direct children, and any extra ones
		// passed in.
		List<Collider> collidersToIgnore = new List<Collider>();
		collidersToIgnore.AddRange(myColliders);
		foreach(BaseVehiclePart childPart in childParts) {
			collidersToIgnore.AddRange(childPart.myColliders);
		}
		if(in_collidersToIgnore != null) {
			 collidersToIgnore.AddRange(in_collidersToIgnore);
		}

		helper.Setup(collidersToIgnore);
		
		return helper;
	}

	protected void CreateSphereCollisionHelper(CollisionDetectionHelper in_helper, float in_collisionRadius)
	{
		in_helper.SetupWithSphereCollider(in_collisionRadius);
	}

	protected void CreateBoxCollisionHelper(CollisionDetectionHelper in_helper, BoxCollider in_colliderToCopy)
	{
		in_helper.SetupWithBoxCollider(in_colliderToCopy);
	}

	protected virtual void CreateCapsuleCollisionHelper(CollisionDetectionHelper in_helper, CapsuleCollider in_colliderToCopy)
	{
		in_helper.SetupWithCapsuleCollider(in_colliderToCopy, -1f);
	}

	public virtual void AddCollisionHelpers(List<Collider> in_collidersToIgnore = null)
	{
		if(lineCollisionHelper == null)
		{
			lineCollisionHelper = CreateCollisionHelper(
				OnLineDistanceEnter,
				null,
				OnLineDistanceExit,
				in_collidersToIgnore);
			
			// The sphere radius equals lineAttachDistance, the same limit used in
			// SnapToClosestValidPoint.
			CreateSphereCollisionHelper(lineCollisionHelper, lineAttachDistance);
		}
		
		AddOverlapCollisionHelper(in_collidersToIgnore);
	}

	public virtual void RemoveCollisionHelpers()
	{
		if(lineCollisionHelper != null)
		{
			lineCollisionHelper.DisableColliders();
			// Destroy only takes effect at the end of the frame. The colliders are disabled and
			// the helper is unparented first so it stops raising triggers and leaves this part's
			// hierarchy at once.
			lineCollisionHelper.gameObject.transform.parent = null;
			Destroy(lineCollisionHelper.gameObject);
		}
		lineCollisionHelper = null;
		ClearTouchingParts();

		if(overlapCollisionHelper != null)
		{
			overlapCollisionHelper.DisableColliders();
			overlapCollisionHelper.gameObject.transform.parent = null;
			Destroy(overlapCollisionHelper.gameObject);
		}
		overlapCollisionHelper = null;
	}

	public virtual void AddOverlapCollisionHelper(List<Collider> in_collidersToIgnore = null)
	{
		if(overlapCollisionHelper == null)
		{
			overlapCollisionHelper = CreateCollisionHelper(
				OnOverlapEnter,
				null,
				OnOverlapExit,
				in_collidersToIgnore);

			foreach(BoxCollider boxCol in myBoxColliders) {
				CreateBoxCollisionHelper(overlapCollisionHelper, boxCol);
			}

			foreach(CapsuleCollider capCol in myCapsuleColliders) {
				CreateCapsuleCollisionHelper(overlapCollisionHelper, capCol);
			}
		}
	}

	public virtual void OnOverlapEnter(Collider in_other)
	{
		BaseVehiclePart otherPart = in_other.transform.GetComponentOrFindInDirectParent<BaseVehiclePart>();
		if(otherPart == null) {
			return;
		}

		// The grabbed part records no overlaps itself. It gives the other part an overlap helper
		// so that part records the overlap from its own side.
		if(vehicle.editor.grabbedPart == this) {
			if(otherPart != null) {
				// Since the grabbed part is the only one that can be moved,
				// the check is performed from the other part
				otherPart.AddOverlapCollisionHelper();
			}
		}
		else {
			AddToOverlaps(otherPart);
		}
	}

	public virtual void OnOverlapExit(Collider in_other)
	{
		BaseVehiclePart otherPart = in_other.transform.GetComponentOrFindInDirectParent<BaseVehiclePart>();
        if (otherPart == null) {
            return;
        }

		RemoveFromOverlaps(otherPart);
	}

	public void AddToOverlaps(BaseVehiclePart in_part)
	{
		int otherIndex = touchesOverlapping.IndexOf(in_part);
		
		if(otherIndex >= 0)
		{
			touchesOverlappingCounts[otherIndex]++;
		}
		else
		{
			touchesOverlapping.Add(in_part);
			touchesOverlappingCounts.Add(1);
		}
	}

	public void RemoveFromOverlaps(BaseVehiclePart in_part)
	{
		int otherIndex = touchesOverlapping.IndexOf(in_part);
		if(otherIndex >= 0)
		{
			touchesOverlappingCounts[otherIndex]--;
			if(touchesOverlappingCounts[otherIndex] <= 0)
			{
				RemoveFromOverlapsAt(otherIndex);
			}
		}
	}

	private void RemoveFromOverlapsAt(int in_index)
	{
		touchesOverlapping.RemoveAt(in_index);
		touchesOverlappingCounts.RemoveAt(in_index);
	}

	public virtual void ClearOverlappingParts()
	{
		touchesOverlapping.Clear();
		touchesOverlappingCounts.Clear();
	}

	public virtual void OnLineDistanceEnter(Collider in_other)
	{
		BaseVehiclePart otherPart = in_other.transform.GetComponentOrFindInDirectParent<BaseVehiclePart>();
		if(otherPart == null || otherPart == this)
		{
			// no valid colliders found in parent
			return;
		}

		// The same filter runs on enter and on exit, so a part ignored on enter is also ignored on
		// exit and the counts stay balanced.
		if(!CanConnectToPart(otherPart))
		{
			return;
		}

		AddToLineDistanceTouches(otherPart);
	}

	public virtual void OnLineDistanceExit(Collider in_other)
	{
		BaseVehiclePart otherPart = in_other.transform.GetComponentOrFindInDirectParent<BaseVehiclePart>();
		if(otherPart == null)
		{
			// no valid colliders found in parent
			return;
		}

		if(!CanConnectToPart(otherPart))
		{
			return;
		}

		RemoveFromLineDistanceTouches(otherPart);
	}
	
	protected void AddToLineDistanceTouches(BaseVehiclePart in_part)
	{
		int otherIndex = touchesUnderLineDistance.IndexOf(in_part);
		
		if(otherIndex >= 0)
		{
			touchesUnderLineDistanceCounts[otherIndex]++;
		}
		else
		{
			touchesUnderLineDistance.Add(in_part);
			touchesUnderLineDistanceCounts.Add(1);
		}
	}

	private void RemoveFromLineDistanceTouches(BaseVehiclePart in_part)
	{
		int otherIndex = touchesUnderLineDistance.IndexOf(in_part);
		if(otherIndex >= 0)
		{
			touchesUnderLineDistanceCounts[otherIndex]--;
			if(touchesUnderLineDistanceCounts[otherIndex] <= 0)
			{
				RemoveFromLineDistanceTouchesAt(otherIndex);
			}
		}
	}

	private void RemoveFromLineDistanceTouchesAt(int in_index)
	{
		touchesUnderLineDistance.RemoveAt(in_index);
		touchesUnderLineDistanceCounts.RemoveAt(in_index);
	}

	public virtual void ClearTouchingParts()
	{
		touchesUnderLineDistance.Clear();
		touchesUnderLineDistanceCounts.Clear();
	}

	protected virtual float GetArea()
	{
		float area = 0f;
		foreach(Collider c in myColliders)
		{
			// Uses each collider's world-space bounding box, so rotation changes the result. A 2
			// by 1 box turned 45 degrees has bounds of about 2.12 by 2.12, adding 4.5.
			area += (c.bounds.size.x * c.bounds.size.y);
		}
		return area;
	}
	
	public void UpdateGameValues()
	{
		// Fixed uses massOrDensity as the mass. Density multiplies it by GetArea, so an area of
		// 4.5 and a density of 2 give a mass of 9. A zero area falls back to massOrDensity as the
		// mass.
		if(massType == ValueType.Fixed) {
			mass = massOrDensity;
		}
		else {
			float thisArea = GetArea();
			if(thisArea > 0f) { // don't divide by zero
				mass = GetArea() * massOrDensity;
			}
			else {
				mass = massOrDensity;
			}
		}
	}
	
	public virtual void InitializeForSimulation()
	{
		// Making sure values are right
		UpdateGameValues();
		// Destroying the editor UI
		UpdateEditorHelpers(false);
		RemoveCollisionHelpers();
		
		RemoveEditorMovementRigidbodies();
	}

	public virtual void ResetForSimulation()
	{
		// do nothing
	}
	
	public virtual void SaveProperties(VehicleData in_data, string in_prefix)
	{
		// With prefix "p3" the keys are "p3_partId", "p3_parentPartId" and so on. A parent id of
		// -1 is read back as no parent.
		in_data.SetInt(in_prefix + "_partId", partId);
		
		// Specific to parenting information
		if (parentConnection != null && parentConnection.parentPart != null)
		{
			in_data.SetInt(in_prefix + "_parentPartId", parentConnection.parentPart.partId);
			in_data.SetInt(in_prefix + "_parentPointIndex", parentConnection.parentPointIndex);
			in_data.SetFloat(in_prefix + "_parentDistanceRatio", parentConnection.parentPointDistanceRatio);
			in_data.SetInt(in_prefix + "_parentSide", (int)parentConnection.parentSide);
		}
		else
		{
			in_data.SetInt(in_prefix + "_parentPartId", -1);
			in_data.SetInt(in_prefix + "_parentPointIndex", 0);
			in_data.SetFloat(in_prefix + "_parentDistanceRatio", 0f);
			in_data.SetInt(in_prefix + "_parentSide", 0);
		}
	}
	
	/// <summary>
	/// DOESN'T RE-ESTABLISH THE PARENTING. MUST BE DONE AFTER ALL PARTS ARE LOADED.<br/>
	/// ONLY MEANT TO BE USED BY "CompleteVehicle" CLASS.
	/// </summary>
	/// <param name="in_data"></param>
	/// <param name="in_prefix"></param>
	public virtual void LoadProperties(VehicleData in_data, string in_prefix)
	{
		// part ID
		partId = in_data.GetInt(in_prefix + "_partId", partId);
		
		// Children are not saved with the parent. Each child adds itself back through
		// ReestablishParenting calling ConnectChild, so every part must be loaded before any part
		// re-establishes its parenting.
		int parentPartId = in_data.GetInt(in_prefix + "_parentPartId", -1);
		childParts.Clear();
		
		if(parentPartId == -1)
		{
			// no parent
			parentConnection = null;
		}
		else 
		{
			// try to find this part ID
            if (parentConnection == null)
            {
                parentConnection = new ParentConnection();
            }
			else
			{
				parentConnection.Reset();
			}
            
			// parentPart is left unresolved here. reconnectionId holds the saved parent id until
			// ReestablishParenting looks the part up, and -1 there means nothing is waiting to be
			// resolved.
			parentConnection.reconnectionId = parentPartId;
			parentConnection.parentPointIndex = in_data.GetInt(in_prefix + "_parentPointIndex", 0);
			parentConnection.parentPointDistanceRatio = in_data.GetFloat(in_prefix + "_parentDistanceRatio", 0f);
			parentConnection.parentSide = (ParentSide)in_data.GetInt(in_prefix + "_parentSide", 0);
		}
	}

	/// <summary>
	/// Caching values from PlayerPrefs now in save format.<br/>
	/// MUST BE OVERRIDEN BY ANY NON BASEVEHILCEPART INHERITING CLASS THAT HAS ADDITIONAL PROPERTIES.
	/// </summary>
	/// <param name="in_levelName"></param>
	/// <param name="in_prefix"></param>
    public virtual void ReadPropertiesFromPlayerPrefs(VehicleData in_data, string in_levelName, string in_prefix)
    {
        // The defaults here must match the ones LoadProperties uses for the same keys.
        in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_partId", -1);
        in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_parentPartId", -1);
        in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_parentPointIndex", 0);
		in_data.ReadPlayerPrefsFloat(in_levelName, in_prefix + "_parentDistanceRatio", 0f);
		in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_parentSide", 0);
    }
	
	public virtual void ReestablishParenting()
	{
		// look for propper part and establish everything we need to
		if(parentConnection != null && parentConnection.reconnectionId != -1)
		{
			BaseVehiclePart foundPart = vehicle.FindPartWithId(parentConnection.reconnectionId);
			if(foundPart == null) {
				Debug.LogError("Oh crap, we had a parent connection when saving (had a reconnection Id) but no matching part was found!");
				parentConnection = null;
			}
			else {
				parentConnection.reconnectionId = -1;
				parentConnection.parentPart = foundPart;
				// The world position is recomputed from the parent's current geometry rather than
				// saved.
				parentConnection.currentWorldPosition2D = parentConnection.parentPart.GetPointAtRatio(parentConnection.parentPointIndex,
					parentConnection.parentPointDistanceRatio, false);
				parentConnection.parentPart.ConnectChild(this);
			}
		}
		else {
			parentConnection = null;
		}
		
		touchingEditorLimit = false;
	}
	
	public virtual void UpdateEditorHelpers(bool in_visible)
	{
		// do nothing by default
	}
	
	public virtual int GetPointsCount()
	{
		return 1;
	}
	
	public virtual bool CanUseSpringJoint()
	{
		return false;
	}
	
	public virtual List<Vector2> GetSelectionPoints()
	{
		List<Vector2> selectionPoints = new List<Vector2>();
		selectionPoints.Add(new Vector2(myTransform.position.x, myTransform.position.y));

		return selectionPoints;
	}
	
	public virtual Vector2 GetPoint(int in_index, bool in_instantaneous = false)
	{
		// The base part has a single point, its position. Any other index reads as zero and is
		// ignored when set.
		if(in_index == 0)
		{
			return new Vector2(myTransform.position.x, myTransform.position.y);
		}
		return Vector2.zero;
	}
	
	public virtual void SetPoint(int in_index, Vector2 in_value)
	{
		if(in_index == 0)
		{
			myTransform.position = in_value;
		}
	}
	
	public virtual Vector2 GetPartCenter()
	{
		if(myColliders.Count > 0)
		{
			Vector2 wc = Vector2.zero;
			foreach(Collider c in myColliders)
			{
				wc += c.bounds.center.Vector2();
			}
			
			// Plain average of the bounds centers, not weighted by size. Centers (0,0) and (4,0)
			// give (2,0).
			return wc / myColliders.Count;
		}
		return transform.position;
	}
	
	public virtual Vector2 GetClosestPointTo(Vector2 in_position, out int out_pointIndex, out float out_ratio)
	{
		out_pointIndex = 0;
		out_ratio = 0f;
		
		return new Vector2(myTransform.position.x, myTransform.position.y);
	}

	/// <summary>
	/// Returns the distance to the closest point in <see cref="GetPointsCount()"/>
	/// </summary>
	public virtual float GetDistanceToPoint(Vector2 in_position)
	{
		Vector2 thisPos = new Vector2(myTransform.position.x, myTransform.position.y);
		return (in_position - thisPos).magnitude;
	}

	/// <summary>
	/// Rotates this GameObject to face the direction specified in parameter
	/// </summary>
	/// <param name="in_direction">In_direction.</param>
	public virtual void OrientTowards(Vector2 in_direction)
	{
		if(in_direction.magnitude > 0)
		{
			// Vector2.Angle only returns 0 to 180. A negative cross z means the direction is
			// clockwise from up, so the angle becomes 360 minus it. For direction (1,0) the angle
			// is 90 and cross z is -1, giving 270, which turns up onto the right.
			float angle = Vector2.Angle(Vector2.up, in_direction);
			if(Vector3.Cross(Vector2.up, in_direction).z < 0) {
				angle = 360f - angle;
			}
			myTransform.rotation = Quaternion.AngleAxis(angle, new Vector3(0,0,1));
		}
	}
	
	public virtual Vector2 GetPointAtRatio(int in_index, float in_ratio, bool in_instantaneous = false)
	{
		// Points (0,0) and (4,0) with index 0 and ratio 0.25 give (1,0). The last index ignores
		// the ratio and returns that point itself. Any index past the last returns Vector2.zero.
		if(in_index == (GetPointsCount() - 1)) {
			return GetPoint(GetPointsCount() - 1, in_instantaneous);
		}
		else if(in_index < (GetPointsCount() - 1))
		{
			Vector2 start = GetPoint(in_index, in_instantaneous);
			Vector2 end = GetPoint(in_index + 1, in_instantaneous);
			
			return start + (end - start) * in_ratio;
		}
		return Vector2.zero;
	}
	
	protected virtual void PropagateMoveToChildren(Vector3 in_newPosition)
	{
		// Walks children from the end because a child's move can destroy it and shrink childParts.
		// When the count changes, i is reset to Count so the loop restarts from the new end, and
		// children already moved may be moved a second time.
		for(int i=childParts.Count-1; i>=0; i--) {
			int prevChildCount = childParts.Count;
			childParts[i].MoveFromConnectedPart(in_newPosition, this);
			if(prevChildCount != childParts.Count) {//if suddenly a child is destroyed while moving
				i = childParts.Count; // redo that
			}
		}
	}

	public virtual bool OffsetFromGrab(Vector3 in_offset)
	{
		myTransform.position += in_offset;
		if(HasParent()) {
			parentConnection.currentWorldPosition2D = parentConnection.parentPart.GetPointAtRatio(parentConnection.parentPointIndex,
				parentConnection.parentPointDistanceRatio, false);
		}

		UpdateVisuals();

		return false;
	}

	public virtual void SetupPhysics()
	{
		// Scales every shape's density by mass over the summed shape mass. If each shape's mass
		// follows its density, shapes of mass 1 and 3 with a part mass of 8 get a ratio of 2 and
		// become 2 and 6.
		float universalMass = 0;
		float universalDensity = 0;
		
		foreach(B2DShape shape in b2dShapes) {
			universalMass += shape.GetMass();
		}
		
		float ratio = mass / universalMass;
		foreach(B2DShape shape in b2dShapes) {
			universalDensity = ratio * shape.GetDensity();
			shape.SetDensity(universalDensity);	
		}
	}
	
	public virtual bool MoveFromGrab(Vector3 in_newPosition)
	{
		// Children only follow here when no snap happened. A snap already moved them to the
		// snapped point.
		myTransform.position = in_newPosition; // should always be accurate
		bool refuseMove = SnapToClosestValidPoint();
		if(!refuseMove) {
			PropagateMoveToChildren(in_newPosition);
		}
		
		return refuseMove;
	}
	
	protected Vector2 GetParentDirection()
	{
		if(HasParent()) {
			return GetPartDirection(parentConnection.parentPart, parentConnection.parentPointIndex);
		}

		return Vector2.zero;
	}

	protected Vector2 GetPartDirection(BaseVehiclePart in_part, int in_referenceIndex)
	{
		// With points A, B, C and reference index 2, the direction is taken from B to C. A
		// single-point part keeps its index 0 and falls through to Vector2.zero.
		if(in_part.GetPointsCount() > 1 && in_referenceIndex == (in_part.GetPointsCount() - 1)) { // doesn't work if only one ref point
			in_referenceIndex --; // take the start of the direction as reference rather than the end (except if its the only point we have)
		}

		if(in_referenceIndex < ((in_part.GetPointsCount() - 1))) {
			return ((in_part.GetPoint(in_referenceIndex + 1, false)) - (in_part.GetPoint(in_referenceIndex, false))).normalized;
		}
		return Vector2.zero;
	}

	public virtual void RotateOnConnectedPart(Vector2 in_baseDirection)
	{
		// calculate the local left, based on parent's direction
		Vector3 forward = GetParentDirection();
		Vector3 baseDirection = in_baseDirection;
		
		// Make sure we don't allow rotations that have no results.
		if(Vector3.Dot(in_baseDirection, forward) > 0.999f) { // forward is the same as the base direction
			// We set the X to be the same as it currently is. No need to change it or rotate anything
			baseDirection = myTransform.up;
		}
		// parentLeft is forward turned 90 degrees counter-clockwise, so forward (1,0) gives (0,1).
		// A positive cross z puts the part on the Right side, facing away from parentLeft.
		Vector3 parentLeft = Vector3.Cross(new Vector3(0, 0, 1), forward);
		if(Vector3.Cross(baseDirection, forward).z > 0)
		{
			// Requires a non-null parentConnection, because the chosen side is written into it.
			parentConnection.parentSide = ParentSide.Right;
			OrientTowards(-parentLeft);
		}
		else
		{
			parentConnection.parentSide = ParentSide.Left;
			OrientTowards(parentLeft);
		}
	}
	
	// when moving one part the parts it's connected to follow ONLY if they're connected like a normal chain
	public virtual void MoveFromConnectedPart(Vector3 in_newPosition, BaseVehiclePart in_sourcePart)
	{
		AddOverlapCollisionHelper();
		
		if(parentConnection != null && parentConnection.parentPart == in_sourcePart)
		{
			// Refrain from updating this part if the connection between the 2 parts is invalid - i.e. the chassis parts ratio are too big
			Vector3 forward = GetParentDirection();
			bool shouldContinue = true;
			// A chassis whose direction is zero gives no orientation, so the part and its children
			// stay where they are.
			if(parentConnection.parentPart is ChassisPart && forward == Vector3.zero) {
				shouldContinue = false;
			}
			
			if(shouldContinue)
			{
				myTransform.position = in_sourcePart.GetPointAtRatio(parentConnection.parentPointIndex, parentConnection.parentPointDistanceRatio, false);
				// Only parts attached at the parent's first point are turned. Others are just
				// moved to their ratio.
				if(parentConnection.parentPointIndex == 0) {
					Vector3 newLeft;
					if(parentConnection.parentSide == ParentSide.Left) {
						// The vector handed to RotateOnConnectedPart reproduces the stored side.
						// With forward (1,0), Left gives (0,1), which RotateOnConnectedPart maps
						// back to Left. Right gives (0,-1), which maps back to Right.
						newLeft = Vector3.Cross(forward, new Vector3(0, 0, -1));
					}
					else if(parentConnection.parentSide == ParentSide.Right) {
						newLeft = Vector3.Cross(forward, new Vector3(0, 0, 1));
					}
					else {
						newLeft = myTransform.up;
					}
					RotateOnConnectedPart(newLeft);
				}
				
				PropagateMoveToChildren(in_newPosition);
			}
		}
	}

	/// <summary>
	/// Determine if the passed part is valid to overlap this one or not.<br/>
	/// For example, wheels are valid to touch anything.
	/// </summary>
	public virtual bool CanOverlapPart(BaseVehiclePart in_otherPart)
	{
		if(in_otherPart == null) {
			return true;
		}
		if(in_otherPart == this) {
			return true;
		}

		// Wheels and connectors may overlap any part.
		if(in_otherPart is Wheel || in_otherPart is Connector) {
			return true;
		}
		if(in_otherPart.IsChildOf(this)) {
			return true;
		}
		
		if(IsChildOf(in_otherPart)) {
			return true;
		}
		
		// need to make exception for 4+ slider parts.
		if(in_otherPart is Connector && parentConnection != null && parentConnection.parentPart != null && parentConnection.parentPart.IsChildOf(in_otherPart)) {
			return true;
		}
		
		if(vehicle.editor.grabbedPart != null) {
			// even thoguh it's a bit redundant, we need to specify that we can't touch our precious grabbed part
			// unless it's in recenter mode. The recenter mode's value being constantly updated, we don't need
			// to check that here
			if(in_otherPart == vehicle.editor.grabbedPart && !in_otherPart.IsValid()) {
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Determine if the passed part is valid to connect to or not.
	/// </summary>
	/// <returns>
	/// True only if the other part is a chassis part.
	/// </returns>
	/// <param name='in_otherPart'>
	/// The part to connect to.
	/// </param>
	public virtual bool CanConnectToPart(BaseVehiclePart in_otherPart)
	{
		// can only attach if the other part is the chassis
		if(!(in_otherPart is ChassisPart)) {
			return false;
		}
		return true;
	}
	
	// Called at each move. Returns true if it refused the move
	protected virtual bool SnapToClosestValidPoint()
	{
		// snap to closest. If geometry fits, it won't move and then be valid
		int currentPointIndex = 0;
		float currentRatio = 0f;
		BaseVehiclePart currentBVP = null;
		float currentBestSqrDist = float.MaxValue;
		Vector2 intersectionPoint = new Vector2();
		
		// Picks the closest candidate within lineAttachDistance, comparing squared lengths. A
		// distance of 0.5 becomes a limit of 0.25.
		foreach(BaseVehiclePart bvp in touchesUnderLineDistance) {
			
			if(bvp.partWasDestroyed) {
				continue;
			}
			
			// Only the grabbed part may snap onto a part that is currently invalid.
			if(this != vehicle.editor.grabbedPart) {
				if(!bvp.IsValid()) {
					continue;
				}
			}

			int pointIndex = 0;
			float ratio = 0;
			Vector2 closestPoint = bvp.GetClosestPointTo(GetPoint(0), out pointIndex, out ratio);

			float currentDist = (closestPoint - GetPoint(0)).sqrMagnitude;
			if(currentDist <= (lineAttachDistance * lineAttachDistance)) // performance friendly way to use distance
			{
				// go with this part, at this index, and at this ratio.
				// should use the closest point either way to avoid having the part at a certain distance - we want it to be exact.
				// since we're going with squared magnitudes, the comparison works out
				if(currentDist < currentBestSqrDist) {
					currentBVP = bvp;
					currentPointIndex = pointIndex;
					currentRatio = ratio;
					currentBestSqrDist = currentDist;
					intersectionPoint = closestPoint;
				}
			}
			
		}
		
		
		// A snap moves the part and its children to the exact closest point and returns true,
		// telling MoveFromGrab not to move the children again.
		if(currentBVP != null) {
			SetPoint(0, intersectionPoint);
			PropagateMoveToChildren(intersectionPoint);
			
			ConnectToParent(currentBVP, currentPointIndex, currentRatio, intersectionPoint);	
			return true;
		}
		else
		{
			
			// No candidate in range drops any existing parent, so a part dragged away detaches.
			if(HasParent())
			{
				DisconnectFromParent(null);
			}
		}
		

		return false;
	}

	public virtual void UpdateVisuals()
	{
	}	

	/// <summary>
	/// Cleans null references
	/// </summary>
	public virtual void CleanupTouches()
	{
		for(int i = touchesUnderLineDistance.Count - 1; i >= 0; i--)
		{
			if(touchesUnderLineDistance[i] == null || (touchesUnderLineDistance[i] != null && touchesUnderLineDistance[i].partWasDestroyed))
			{
				RemoveFromLineDistanceTouchesAt(i);
			}
		}

		for(int i = touchesOverlapping.Count - 1; i >= 0; i--)
		{
			if(touchesOverlapping[i] == null || (touchesOverlapping[i] != null && touchesOverlapping[i].partWasDestroyed))
			{
				RemoveFromOverlapsAt(i);
			}
		}
	}
	
	public bool IsSettling()
	{
		return settleFrames > 0;
	}
	
	public virtual void StartSettling()
	{
		settleFrames = 2; // wait for all physics to have been updated (the FixedUpdates might not be concordant with the actual Update calls)
		AddCollisionHelpers(null);

		foreach(BaseVehiclePart child in childParts) {
			child.StartSettling();
		}
	}
	
	public virtual void Settle()
	{
		if(settleFrames > 0) {
			// The snap runs on the second Settle call after StartSettling, once physics has caught
			// up.
			if(settleFrames == 1) 
			{
				// very bad but it works to avoid all parts stacking at the vehicle's beginning!
				if(HasParent()) {
					MoveFromConnectedPart(parentConnection.parentPart.GetPointAtRatio(parentConnection.parentPointIndex, 
						parentConnection.parentPointDistanceRatio, false), parentConnection.parentPart);
				}
				else
				{
					MoveFromGrab(myTransform.position);
				}
			}
			settleFrames--;
		}
	}

    public virtual bool OnTap(){
        return false;
    }
	
	public virtual void OnPartReleased()
	{
		// notify all parents chain
		List<BaseVehiclePart> tempChildParts = GetChildParts();
		foreach (BaseVehiclePart childPart in tempChildParts)
		{
			childPart.OnParentReleased();
		}
	}
	
	public virtual void OnParentReleased()
	{
		// notify whole children chain.
		List<BaseVehiclePart> tempChildParts = GetChildParts();
		foreach (BaseVehiclePart childPart in tempChildParts)
		{
			childPart.OnParentReleased();
		}
	}

	/// <summary>
	/// Returns <c>true</c> if a parent exists and if that parent's ratio is between 0 and 1<br/>
	/// Does not require to be connected. If it was and got destroyed, we want this part's ratio to be preserved
	/// in case we create another part so that they can reconnect.<br/>
	/// Note that <see cref="HasParent()"/> should ALWAYS be called in conjunction with this function.
	/// </summary>
	/// <returns><c>true</c>, if parent ratio was valided, <c>false</c> otherwise.</returns>
	public bool HasValidParentRatio()
	{
		return HasParent() && parentConnection.parentPointDistanceRatio >= 0f && parentConnection.parentPointDistanceRatio <= 1f;
	}

	/// <summary>
	/// If set to <c>true</c> this part is valid connection wise<br/>
	/// Part must be connected to a parent<br/>
	/// Can only overlap wheels and its children and its parent, or if it's grabbed and just made an overlap
	/// </summary>
	public virtual bool IsValid()
	{
		if(touchingEditorLimit) {
			return false;
		}
		
		if(!HasParent()) {
			return false;
		}
		
		if(partWasDestroyed) {
			return false;
		}

		if(!HasValidParentRatio()) {
			return false;
		}
		
		// Overlapping only the grabbed part, while that part is itself invalid, does not make this
		// part invalid.
		if(touchesOverlapping.Count == 1 && touchesOverlapping[0] == vehicle.editor.grabbedPart && !vehicle.editor.grabbedPart.IsValid())
		{
			return true;
		}
		
		if(touchesOverlapping.Count > 0) {

			foreach(BaseVehiclePart bvp in touchesOverlapping) {

				if(bvp == null) {
					continue;
				}

				if(!CanOverlapPart(bvp))
				{
					return false;
				}
			}
		}
		
		// Also verify the chassis - in case the last ratio we had was ok, but something happened to the chassis size
		if(parentConnection != null) {
			ChassisPart chassis = parentConnection.parentPart as ChassisPart;
			if(chassis != null && chassis.Length() < ChassisPart.MinLength) {
				return false;
			}
		}
		
		return true;
	}
	
	public virtual void DestroyPart()
	{
		foreach(Collider col in myColliders) {
			if(col) {
				col.enabled = false;
			}
		}
		
		transform.parent = null; // detach immediately so that it doesn't interfere with redetection
		// Runs the cleanup now and sets partWasDestroyed, so the engine's later OnDestroy callback
		// skips it.
		OnDestroy();
		
		Destroy(gameObject);
		settleFrames = 0;
	}

	/// <summary>
	/// Returns all parts touching this one.
	/// </summary>
	public virtual List<BaseVehiclePart> GetAllAttachedParts()
	{
		List<BaseVehiclePart> allParts = new List<BaseVehiclePart>();
		foreach(BaseVehiclePart child in childParts) {
			allParts.Add(child);
		}
		
		
		if(HasParent()) {
			allParts.Add(parentConnection.parentPart); // << IMPORTANT: DO NOT FORGET TO CHECK IN SETTLEANDCHECKALLPARTS THAT IT ONLY HAPPENS FOR NON-LOADED PARTS
		}

		return allParts;
	}

	public void SetToLockedColor()
	{
		if(lockedMaterial != null)
		{
			for(int i = 0; i < myRenderers.Length; ++i)
            {
                myRenderers[i].sharedMaterial = lockedMaterial;
            }
		}
	}

	public virtual bool ShouldShowValidColor()
	{
		return IsValid();
	}

	public virtual void UpdateColor()
	{
		// Settling parts are never shown as invalid. wasShowingInvalid makes the material swap and
		// depth offset happen only when the state changes.
		if(!ShouldShowValidColor() && !IsSettling())
		{
			// only update the color if it isn't showing invalid already
			if(!wasShowingInvalid) {
				for(int i = 0; i < myRenderers.Length; ++i)
                {
                    myRenderers[i].sharedMaterial = invalidMaterial;
                }
				
				Vector3 localPosition = myTransform.localPosition;
				if(vehicle.editor.grabbedPart == this) { 
					// The grabbed part gets a depth of -invalidPartDepth, other invalid parts
					// +invalidPartDepth. Both are reset to 0 once the part is valid again.
					localPosition.z = -invalidPartDepth;
				}
				else { // only render the invisible parts that are not being grabbed on to the 3d UI
					localPosition.z = invalidPartDepth;
				}
				
				myTransform.localPosition = localPosition;
                if (hideWhenInvalid != null)
                {
                    hideWhenInvalid.gameObject.SetActive(false);
                }
			}
			
			wasShowingInvalid = true;
		}
		else
		{
			if(beingMovedMaterial != null && vehicle.editor.grabbedPart == this) {
				for(int i = 0; i < myRenderers.Length; ++i)
                {
                    myRenderers[i].sharedMaterial = beingMovedMaterial;
                }
			}
			else {
				for(int i = 0; i < myRenderers.Length; ++i)
                {
                    myRenderers[i].sharedMaterial = myMaterials[i];
                }
			}
			
			// since we set the part back to a valid materials, we want to reposition it at its normal origin
			if(wasShowingInvalid) {
				Vector3 localPosition = myTransform.localPosition;
				localPosition.z = 0f;			
				myTransform.localPosition = localPosition;
                if (hideWhenInvalid != null)
                {
                    hideWhenInvalid.gameObject.SetActive(true);
                }
            }
			
			wasShowingInvalid = false;
		}
	}
	
	/// <summary>
	/// If this part's attachment makes the vehicle rigid
	/// </summary>
	/// <returns></returns>
	public virtual bool IsRigidAttachment(bool in_forChild)
	{
		return true;
	}
	
	/// <summary>
	/// List including parent (if exists) and children if this is a rigid attachment
	/// </summary>
	/// <returns></returns>
	public virtual List<BaseVehiclePart> GetRigidAttachments()
	{
		List<BaseVehiclePart> rigidAttachments = new List<BaseVehiclePart>();
		// Nothing is listed unless this part is rigid. The parent is asked with in_forChild true.
		if(IsRigidAttachment(false)) {
			foreach(BaseVehiclePart child in childParts) {
				if(child.IsRigidAttachment(false)) {
					rigidAttachments.Add(child);
				}
			}
			if(HasParent() && parentConnection.parentPart.IsRigidAttachment(true)) {
				rigidAttachments.Add(parentConnection.parentPart);
			}
		}
		return rigidAttachments;
	}

	
	void OnDrawGizmos()
	{
		Gizmos.color = Color.cyan;
		foreach(BaseVehiclePart bvp in touchesUnderLineDistance)
		{
			if(bvp != null)
			{
				Gizmos.DrawLine(myTransform.position, bvp.transform.position);	
			}
		}
		
		Gizmos.color = Color.grey;
		foreach(BaseVehiclePart bvp in touchesOverlapping)
		{
			if(bvp != null)
			{
				Gizmos.DrawLine(myTransform.position, bvp.transform.position);	
			}
		}
	}
	
	/// <summary>
	/// Set and cleared by the editor limit callbacks, and also cleared by ReestablishParenting.
	/// </summary>
	protected bool touchingEditorLimit = false;
	public void OnEnterEditorLimit() {
		touchingEditorLimit = true;
	}
	
	public void OnExitEditorLimit() {
		touchingEditorLimit = false;
	}
}
