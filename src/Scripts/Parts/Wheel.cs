/*
 * Lets a wheel attach to another vehicle part in the editor, either by snapping straight onto a
 * nearby point or, when farther away but within suspensionAttachDistance, through a separately
 * spawned Suspension object; SetupPhysics later turns that attachment into a physics joint. A
 * sphere trigger helper feeds a reference-counted list of parts in suspension range.
 * UpdateSnapAndSuspension picks the closest valid part from that list during grabs, parent moves,
 * settling and a per-frame editor check. The visualUpdateOnly flag lets those passes move the
 * wheel and its suspension without touching parenting; StartSettling, LoadProperties and
 * ReestablishParenting clear it. During play, Update turns ground contacts into a spin rate for
 * the child visuals, and a lazily created particle emitter follows the averaged contact point
 * while squealing.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Minority;

public class Wheel : BaseVehiclePart
{
	/// <summary>
	/// Used as the radius of the overlap capsule helper in CreateCapsuleCollisionHelper, in place
	/// of the copied collider's own size.
	/// </summary>
	public float overlapCollisionRadius = 0.65f;
	/// <summary>
	/// Shrinks the suspension trigger sphere and pulls in both ends of the distance range used to
	/// map suspension stiffness; with suspensionAttachDistance 1.0 the sphere radius is 1.0 - 0.15
	/// = 0.85.
	/// </summary>
	private float suspensionAttachHelperOffset = 0.15f;
	
	public WheelPower wheelPower;
	public GameObject powerIndicator_CW;
	public GameObject powerIndicator_CCW;
	
	public float suspensionAttachDistance;
	public float minSuspensionForce;
	public float maxSuspensionForce;
	public float minSuspensionHz;
	public float maxSuspensionHz;
	public float B2DSpringDamping;
	
	/// <summary>
	/// The power state the indicators last showed; starting at Invalid makes the first
	/// UpdatePowerIndicator call apply wheelPower.
	/// </summary>
	private WheelPower powerIndicatorStatus = WheelPower.Invalid;
	/// <summary>
	/// Read by Update for the spin estimate and by GetAverageContactPoint for the squeal position;
	/// ResetGroundedState empties it outside the editor and menus.
	/// </summary>
	[HideInInspector] public List<SimpleContactInfo> contacts = new List<SimpleContactInfo>();
	private bool wasGrounded;
	private Vector3 lastGroundedPosition;
	[HideInInspector] public float rotationSpeed;
	[HideInInspector] public bool grounded;
	
	[HideInInspector] public CapsuleCollider capsuleCollider;
	[HideInInspector] public Vector3 forceDirection;
	[HideInInspector] public Suspension suspension;

	/// <summary>
	/// Parallel to touchesUnderSuspensionDistanceCounts: the part at an index here has its count of
	/// unmatched trigger enters at the same index there, so entries are added and removed in pairs.
	/// </summary>
	protected List<BaseVehiclePart> touchesUnderSuspensionDistance = new List<BaseVehiclePart>();
	private List<int> touchesUnderSuspensionDistanceCounts = new List<int>();
	private CollisionDetectionHelper suspensionCollisionHelper;
	
	private ParticleSystem emitterSquealing;
    public bool isSquealing = false;
    public Vector3 lastSquealingPosition;
    public Quaternion lastSquealingRotation;
    
    public Rigidbody parentRigidbody;
    public GameObject suspensionPrefab;
    /// <summary>
    /// Largest integer value in WheelPower, found in Awake and used as the wrap point in
    /// CycleWheelPower.
    /// </summary>
    private int maxWheelPowerValue;

    /// <summary>
    /// Radius captured once in InitializeForSimulation, so the per-frame spin math in Update does
    /// not read the transform and collider again.
    /// </summary>
    private float cachedRadius;
    
    // B2D
    public float b2dLocalSuspensionAngle;
	public float b2dSuspensionColliderMaxHeight;

	public bool hasB2DSuspensionCollider = false;
	public B2DBoxShape b2dSuspensionShape;
	public B2DCircleShape b2dWheelShape;
	public B2DWheelJoint b2dWheelJoint;
	public B2DBoxShape  b2dChassisSuspensionShape;
	
	/// <summary>
	/// Set only by a visual-only snap pass, where it makes IsValid return true; each
	/// UpdateSnapAndSuspension run and StartSettling clear it.
	/// </summary>
	private bool hasVisualSnap;
	
	public override string GetCategoryName()
	{
		return "Wheels";
	}
	
	public bool HasSuspension()
	{
		return (suspension != null);
	}
	
	private Vector3 GetAverageContactPoint()
	{
		// With contacts at (0,0) and (2,2), the average is (1,1), and z is then forced to -1.
		if (contacts.Count > 0)
		{
			Vector3 averagePoint = Vector3.zero;
			foreach (SimpleContactInfo c in contacts)
			{
				averagePoint += c.point;
			}
			averagePoint /= contacts.Count;
			averagePoint.z = -1;
			
			return averagePoint;
		}
		else
		{
			// With no contacts, the emitter sits at the wheel's own position.
			return transform.position;
		}
	}
	
	public void SetSquealing(bool in_isSquealing)
	{
		// Acts only on a change of state, so repeated calls with the same value do not
		// re-instantiate the emitter or reset emission.
		if (isSquealing != in_isSquealing)
		{
			isSquealing = in_isSquealing;
			
			if (isSquealing)
			{
				// The emitter is created on first use from the vehicle's prefab and started once;
				// after that only its emission flag is toggled.
				if (emitterSquealing == null)
				{
					GameObject squealingEmitterObject = (GameObject)GameObject.Instantiate(vehicle.emitterPrefabSquealing.gameObject);
					emitterSquealing = squealingEmitterObject.particleSystem;
					emitterSquealing.Play();
				}
				
				UpdateEmitterSquealingTransform();
				
				// Placement happens before emission is enabled, so new particles start at the
				// current contact point.
				emitterSquealing.enableEmission = true;
			}
			else if (emitterSquealing != null)
			{
				emitterSquealing.enableEmission = false;
			}
		}
	}
	
	/// <summary>
	/// Replay variant: takes its position and rotation from recorded values instead of contacts and
	/// creates the emitter if needed.
	/// </summary>
	public void SetReplaySquealingActive(Vector3 in_position, Quaternion in_rotation)
	{
		if (!isSquealing)
		{
			isSquealing = true;
			
			if (emitterSquealing == null)
			{
				GameObject squealingEmitterObject = (GameObject)GameObject.Instantiate(vehicle.emitterPrefabSquealing.gameObject);
				emitterSquealing = squealingEmitterObject.particleSystem;
				emitterSquealing.Play();
			}
			
			emitterSquealing.enableEmission = true;
		}
		
		// Runs on every call, even when already squealing, so the recorded transform keeps driving
		// the emitter each time.
		emitterSquealing.transform.position = in_position;
		emitterSquealing.transform.rotation = in_rotation;
	}
	
	public void SetReplaySquealingInactive()
	{
		if (isSquealing)
		{
			isSquealing = false;
			
			if (emitterSquealing != null)
			{
				emitterSquealing.enableEmission = false;
			}
		}
	}
	
	public override void ResetParticleEmitters()
	{
		if (emitterSquealing != null)
		{
			// Clear removes the particles already alive, and emission is switched off, so a reset
			// leaves nothing visible.
			emitterSquealing.Clear();
			emitterSquealing.enableEmission = false;
		}
		
		isSquealing = false;
	}
	
	public override void DestroyPart()
	{
		base.DestroyPart();
		
		if (emitterSquealing != null)
		{
			// The emitter was instantiated without a parent, so destroying the wheel does not take
			// it along; it is destroyed here.
			GameObject.Destroy(emitterSquealing.gameObject);
			emitterSquealing = null;
		}
	}
	
	protected override void Awake()
	{
		// Scans every enum value for the largest one; maxWheelPowerValue starts at 0, so negative
		// values cannot raise it.
		Array wheelPowerValues = Enum.GetValues(typeof(WheelPower));
		foreach (object value in wheelPowerValues)
		{
			if ((int)value > maxWheelPowerValue)
			{
				maxWheelPowerValue = (int)value;
			}
		}
		
		capsuleCollider = GetComponent<CapsuleCollider>();
        
		base.Awake();
	}
	
	protected override void Start()
	{
		base.Start();
	}
	
    protected override void OnEnable()
    {
		base.OnEnable();
		// The suspension object is instantiated without a parent, so enabling or disabling the
		// wheel must also toggle it.
		if (suspension)
		{
			suspension.gameObject.SetActive(true);
		}
    }
    
    protected override void OnDisable()
    {
		base.OnDisable();
		if (suspension)
		{
			suspension.gameObject.SetActive(false);
		}
    }

    public override void SetRender(bool in_render)
    {
        base.SetRender(in_render);
		if (suspension)
		{
			// The true argument includes inactive children, so hidden suspension pieces also get
			// the new render state.
			Renderer[] renderers = suspension.gameObject.GetComponentsInChildren<Renderer>(true);
			foreach (Renderer renderer in renderers)
			{
				renderer.enabled = in_render;
			}
		}
    }
	
    public override void CleanupAllConnections()
	{
		// The suspension object is destroyed before the base cleanup.
		RemoveSuspension();
        base.CleanupAllConnections();
	}

    public override void ClearTouchingParts()
    {
        base.ClearTouchingParts();
		ClearSuspensionDistanceTouches();
    }
	
	public override bool CanUseSpringJoint()
	{
		return true;
	}
	
	private void UpdatePowerIndicator()
	{
		// Skips the indicator objects when the cached state already matches; a value with no
		// matching case shows nothing new but is still cached.
		if (powerIndicatorStatus != wheelPower)
		{
			switch (wheelPower)
			{
			case WheelPower.Clockwise:
				powerIndicator_CW.SetActive(true);
				powerIndicator_CCW.SetActive(false);
				break;
			case WheelPower.CounterClockwise:
				powerIndicator_CW.SetActive(false);
				powerIndicator_CCW.SetActive(true);
				break;
			case WheelPower.FreeMovement:
				powerIndicator_CW.SetActive(false);
				powerIndicator_CCW.SetActive(false);
				break;
			}
			
			powerIndicatorStatus = wheelPower;
		}
	}
	
	public void HidePowerIndicator()
	{
		// Records FreeMovement as shown, because both indicators are now off, which is also how
		// FreeMovement looks.
		if (powerIndicatorStatus != WheelPower.FreeMovement)
		{
			powerIndicator_CW.SetActive(false);
			powerIndicator_CCW.SetActive(false);
			
			powerIndicatorStatus = WheelPower.FreeMovement;
		}
	}

	public override void UpdateColor()
	{
		base.UpdateColor();
        // An invalid or grabbed wheel hides its indicator unless it is settling.
        if (!IsValid() || vehicle.editor.grabbedPart == this)
        {
			if (!IsSettling())
			{
				HidePowerIndicator();
			}
			else
			{
                UpdatePowerIndicator();
			}
        }
        else
        {
            UpdatePowerIndicator();
        }
	}
	
    public override bool IsValid()
    {
		if (touchesOverlapping.Count > 0)
		{
			// The overlap check is skipped only when the sole overlapping part is the grabbed part
			// and that part is itself invalid; in every other case each non-null overlap must pass
			// CanOverlapPart.
			if (touchesOverlapping.Count != 1
					|| touchesOverlapping[0] != vehicle.editor.grabbedPart
					|| vehicle.editor.grabbedPart.IsValid())
			{
				foreach (BaseVehiclePart part in touchesOverlapping)
				{
					if (part == null)
                    	continue;
                    	
                    if (!CanOverlapPart(part))
                    {
						return false;
                    }
				}
			}
		}
		
		// We never want to highlight SNAP in a Grabbed part
		if (hasVisualSnap)
		{
			return true;
		}

		// A child of the part being dragged counts as valid so that it is not flagged while it
		// moves along with its parent.
		if (HasParent() && vehicle.editor.grabbedPart != null && IsChildOf(vehicle.editor.grabbedPart))
			return true;

        return base.IsValid();
    }
  
    private float preMoveSuspensionLength = -1;
    private Vector2 preMoveSuspensionDirection;
    private Vector3 preMovePosition;
    
    private bool visualUpdateOnly = false;
    private bool updatedSnapThisFrame = false;
    private int addHelpersFrame = -1;
    
	public override void AddCollisionHelpers(List<Collider> in_collidersToIgnore = null)
	{
		// Wheels shouldn't ignore any colliders
		base.AddCollisionHelpers(null);
		
        // Runs only when no suspension helper exists. It records the wheel's position and its
        // suspension length and direction at the start of a move; a length of -1 means there was
        // no suspension.
        if (suspensionCollisionHelper == null)
        {
			if (suspension != null)
			{
        		preMoveSuspensionDirection = suspension.GetTransformDirection();
        		preMoveSuspensionLength = suspension.GetTransformLength();
			}
			else
			{
				preMoveSuspensionLength = -1;
			}
			
			preMovePosition = transform.position;
			
			// Stored so that Update waits until two frames after the helpers are created before
			// running its visual snap check.
			addHelpersFrame = Time.frameCount;
			
			suspensionCollisionHelper = CreateCollisionHelper(
												OnSuspensionDistanceEnter,
												null,
												OnSuspensionDistanceExit,
												in_collidersToIgnore
												);
		
        	// For example, an attach distance of 1.0 gives a trigger sphere of radius 0.85.
        	CreateSphereCollisionHelper(suspensionCollisionHelper, suspensionAttachDistance - suspensionAttachHelperOffset);
		}
	}
	
	public override void RemoveCollisionHelpers()
	{
        // A value of -1 turns off the visual snap block in Update until helpers are added again.
        addHelpersFrame = -1;
		
		base.RemoveCollisionHelpers();
		
        if (suspensionCollisionHelper != null)
        {
            GameObject.Destroy(suspensionCollisionHelper.gameObject);
        }
        
		suspensionCollisionHelper = null;
	}
	
	/// <summary>
	/// Returns whether the wheel ended up attached to something. A direct line snap wins; otherwise
	/// the closest valid part within suspensionAttachDistance gets a suspension; with neither, the
	/// suspension is removed and the wheel may be disconnected.
	/// </summary>
	private bool UpdateSnapAndSuspension()
	{
		hasVisualSnap = false;
		updatedSnapThisFrame = true;
		
		bool isAttachedToPart = false;

		// Parts close enough for a direct snap take priority, and any suspension is removed before
		// snapping.
		if (touchesUnderLineDistance.Count > 0)
		{
			if (suspension != null)
			{
				RemoveSuspension();
			}
			
			isAttachedToPart = SnapToClosestValidPoint();
		}
		
		if (!isAttachedToPart && touchesUnderSuspensionDistance.Count > 0)
		{
			int closestPointIndex = 0;
			float closestPointRatio = 0;
			BaseVehiclePart closestPart = null;
			float smallestSqrDist = Mathf.Infinity;
			Vector2 closestPoint = new Vector2();
			
			foreach (BaseVehiclePart part in touchesUnderSuspensionDistance)
			{
				// Destroyed and invalid parts are skipped, so a part being dragged in an invalid
				// state cannot become a suspension parent.
				if (part.partWasDestroyed)
				{
					continue;
				}
				
				if (!part.IsValid())
				{
					continue;
				}
				
				int pointIndex = 0;
				float pointRatio = 0;
				Vector2 point = part.GetClosestPointTo(GetPoint(0, false), out pointIndex, out pointRatio);
				float sqrDist = (point - GetPoint(0, false)).sqrMagnitude;

				bool isConnector = (part is Connector);

				if (sqrDist <= suspensionAttachDistance * suspensionAttachDistance)
				{
					// Distances are compared squared to avoid square roots. A Connector at exactly
					// the same point as the current best replaces it even without being closer.
					if (sqrDist < smallestSqrDist || (isConnector && point == closestPoint))
					{
						// We also need to make sure that we don't connect to chassis parts that are too short
						if ((part is ChassisPart) && ((ChassisPart)part).Length() < ChassisPart.MinLength)
						{
							continue;
						}
						
						closestPart = part;
						closestPointIndex = pointIndex;
						closestPointRatio = pointRatio;
						smallestSqrDist = sqrDist;
						closestPoint = point;
					}
				}
			}
			
			if (closestPart == null)
			{
				if (suspension != null)
				{
					RemoveSuspension();
				}
			}
			else
			{
				isAttachedToPart = true;
				
				// During updates from a visual standpoint only
				// we don't want to be tampering with parents unintentionally
				if (!visualUpdateOnly)
				{
					ConnectToParent(	closestPart,
										closestPointIndex,
										closestPointRatio,
										closestPoint);
				}
				
				if (suspension == null)
				{
					AddSuspension(closestPart, closestPointIndex, closestPointRatio);
				}
				else
				{
					suspension.AttachToPart(transform, closestPart, closestPointIndex, closestPointRatio);
				}
				
				if (!visualUpdateOnly)
				{
					// The side comes from the sign of the z component of the cross product. For a
					// parent direction (1,0) and a suspension direction (0,-1), z is 1*(-1) - 0*0
					// = -1, so the result is Left; for (0,1) it is +1, so Right. Mathf.Sign treats
					// 0 as positive.
					Vector2 parentDir = GetPartDirection(closestPart, closestPointIndex);
					if (parentDir == Vector2.zero)
					{
						parentConnection.parentSide = ParentSide.Unknown;
					}
					else
					{
						Vector3 suspensionDir = suspension.GetTransformDirection();
						
						bool isCrossPositive = Mathf.Sign(Vector3.Cross(Util.Vector3(parentDir), suspensionDir).z) > 0;
						parentConnection.parentSide = isCrossPositive ? ParentSide.Right : ParentSide.Left;
					}
				}
			}
		}
		else if (suspension != null)
		{
			RemoveSuspension();
		}

		// A visual-only pass never disconnects; only a committing pass drops a parent the wheel no
		// longer reaches.
		if (!isAttachedToPart && suspension == null && parentConnection != null)
		{
			// We don't want to be disconnecting things from visual updates
			if (!visualUpdateOnly)
			{
				DisconnectFromParent(null);
			}
		}
		
		// In a visual-only pass ConnectToParent is skipped, so this flag is the only record that a
		// snap was found.
		if (visualUpdateOnly && isAttachedToPart)
		{
			// Mark this part as visually snapped, even if transform position does not show it
			hasVisualSnap = true;
		}
		
		return isAttachedToPart;
	}
	
    public virtual void OnSuspensionDistanceEnter(Collider in_other)
    {
        // Colliders belonging to no vehicle part, or to parts the wheel cannot connect to, are
        // ignored on both enter and exit, so the counts stay balanced.
        BaseVehiclePart part = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>(in_other.transform);
        
        if (part == null)
        {
            return;
        }
        
        if (!CanConnectToPart(part))
        {
            return;
        }

        AddToSuspensionDistanceTouches(part);
    }
    
    public virtual void OnSuspensionDistanceExit(Collider in_other)
    {
        BaseVehiclePart part = Util.GetComponentOrFindInDirectParent<BaseVehiclePart>(in_other.transform);
        
        if (part == null)
        {
            return;
        }
        
        if (!CanConnectToPart(part))
        {
            return;
        }
        
        RemoveFromSuspensionDistanceTouches(part);
    }
    
    private void AddToSuspensionDistanceTouches(BaseVehiclePart in_part)
    {   
        // A part with several colliders enters once per collider; after two enters and one exit
        // its count is 1 and it stays listed.
        int index = touchesUnderSuspensionDistance.IndexOf(in_part);
        
        if (index >= 0)
        {
            touchesUnderSuspensionDistanceCounts[index] += 1;
        }
        else
        {
            touchesUnderSuspensionDistance.Add(in_part);
            touchesUnderSuspensionDistanceCounts.Add(1);
        }
    }
    
    private void RemoveFromSuspensionDistanceTouches(BaseVehiclePart in_part)
    {
        int index = touchesUnderSuspensionDistance.IndexOf(in_part);
        
        if (index >= 0)
        {
            touchesUnderSuspensionDistanceCounts[index] -= 1;
            if (touchesUnderSuspensionDistanceCounts[index] <= 0)
            {
                // The entry goes only when every enter has been matched by an exit.
                RemoveFromSuspensionDistanceTouchesAt(index);
            }
        }
    }
    
    private void RemoveFromSuspensionDistanceTouchesAt(int in_index)
    {
        touchesUnderSuspensionDistance.RemoveAt(in_index);
        touchesUnderSuspensionDistanceCounts.RemoveAt(in_index);
    }
    
    private void ClearSuspensionDistanceTouches()
    {
        touchesUnderSuspensionDistance.Clear();
        touchesUnderSuspensionDistanceCounts.Clear();
    }

    private float Radius
    {
		// For example, a local x scale of 2 and a capsule radius of 0.5 give 1.0; only the x scale
		// is used.
		get { return transform.localScale.x * capsuleCollider.radius; }
	}
	
	protected override float GetArea()
	{
		if (capsuleCollider)
		{
			return (Mathf.PI * Radius * Radius);
		}
			
		return base.GetArea();
	}
	
	public override void SaveProperties(VehicleData in_data, string in_prefix)
	{
		base.SaveProperties(in_data, in_prefix);
		
		// Stored under the part's prefix plus "_power" as the enum's integer value.
		in_data.SetInt(in_prefix + "_power", (int)wheelPower);
	}

	public override void LoadProperties(VehicleData in_data, string in_prefix)
	{
		// Cleared first so that parent connections made while loading are not swallowed by the
		// visual-only guard in ConnectToParent.
		visualUpdateOnly = false;
		
		base.LoadProperties(in_data, in_prefix);
		
		// A missing key reads as 0.
		wheelPower = (WheelPower)in_data.GetInt(in_prefix + "_power", 0);
	}
	
	public override void ReadPropertiesFromPlayerPrefs(VehicleData in_data, string in_levelName, string in_prefix)
	{
		base.ReadPropertiesFromPlayerPrefs(in_data, in_levelName, in_prefix);
		
		in_data.ReadPlayerPrefsInt(in_levelName, in_prefix + "_power", 0);
	}
	
	public override void ReestablishParenting()
	{
		visualUpdateOnly = false;
		
		base.ReestablishParenting();
		
		if (HasParent())
		{
			Vector3 myPosition = myTransform.position;
			
			// Distances between lineAttachDistance and suspensionAttachDistance mean a suspension:
			// with 0.3 and 1.0, a distance of 0.6 gets one and 0.2 does not.
			float dist = (parentConnection.currentWorldPosition2D - new Vector2(myPosition.x, myPosition.y)).magnitude;
			if (parentConnection != null
				&& dist > lineAttachDistance
				&& dist <= suspensionAttachDistance)
			{
				AddSuspension(parentConnection.parentPart, parentConnection.parentPointIndex, parentConnection.parentPointDistanceRatio);
			}
		}
	}
    
    public void CycleWheelPower()
    {
        // Wraps through 0 to maxWheelPowerValue; if that maximum is 3, a power of 3 becomes (3+1)
        // % 4 = 0.
        wheelPower = (WheelPower)(((int)wheelPower + 1) % (maxWheelPowerValue + 1));
        
        switch (wheelPower)
        {
            case WheelPower.Clockwise:
                vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_WHEEL_ROTATION_FORWARD);
                break;
                
            case WheelPower.CounterClockwise:
                vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_WHEEL_ROTATION_BACKWARD);
                break;
                
            case WheelPower.FreeMovement:
                vehicle.editor.RequestEditorSound(AK.EVENTS.EDITOR_WHEEL_ROTATION_NONE);
                break;
        }
    }
    
    public override void OrientTowards(Vector2 in_direction)
    {
        // Direction cannot be set for Wheels
    }
	
	private void AddSuspension(BaseVehiclePart in_parentPart, int in_pointIndex, float in_pointDistanceRatio)
	{
		// An existing suspension is reused and only re-attached, so repeated calls create one
		// object at most.
		if (suspension == null)
		{
			GameObject newSuspensionObject = Instantiate(suspensionPrefab) as GameObject;
			suspension = newSuspensionObject.GetComponent<Suspension>();
		}
	
		suspension.AttachToPart(gameObject.transform, in_parentPart, in_pointIndex, in_pointDistanceRatio);
	}
    
    public Vector2 GetSuspensionVector()
    {
        if (suspension == null)
        {
            return Vector2.zero;
        }
        
        return suspension.GetTransformVector();
    }
    
    private void B2DSetupWheelJoint()
    {
		// The parent's body is found by searching from the parent part's transform upward.
		B2DBody parentB2DBody = Util.GetComponentOrFindInParent<B2DBody>(parentConnection.parentPart.transform);
		
		b2dWheelJoint = assignedB2DBody.gameObject.AddComponent<B2DWheelJoint>();

		float maxDist = 0;
		float frequencyHz = 0;
        // Without a suspension the joint gets the highest frequency and no travel axis; with one,
        // the distance to the attach point picks a frequency between maxSuspensionHz at the near
        // end of the range and minSuspensionHz at the far end.
        if (suspension == null)
        {
			frequencyHz = maxSuspensionHz;
        	maxDist = 0;
        }
        else
        {
	    	maxDist = (Util.Vector3(parentConnection.currentWorldPosition2D) - (transform.position)).magnitude;
            frequencyHz = MathUtil.MapRange(lineAttachDistance + suspensionAttachHelperOffset, suspensionAttachDistance - suspensionAttachHelperOffset, maxSuspensionHz, minSuspensionHz, maxDist);
        }
        
		b2dWheelJoint.other = parentB2DBody;
		b2dWheelJoint.anchor = transform.position;
		// The axis points from the wheel toward its attach point; at zero distance it falls back
		// to world up.
		if (maxDist > 0)
		{
			Vector2 axis = Util.Vector3(parentConnection.currentWorldPosition2D) - (transform.position);
			b2dWheelJoint.axis = axis.normalized;
		}
		else
		{
			b2dWheelJoint.axis = new Vector3(0, 1, 0);
		}
		b2dWheelJoint.frequencyHz = frequencyHz;

		b2dWheelJoint.dampingRatio = B2DSpringDamping;
		
		b2dWheelJoint.enableMotor = false;
		b2dWheelJoint.maxMotorTorque = 0;
		b2dWheelJoint.motorSpeed = 0;
		
		
		// Called here, after every field above is set, instead of waiting for the engine's own
		// Start on a later frame.
		b2dWheelJoint.Start();
	}
	
    
    public override void SetupPhysics()
    {
		base.SetupPhysics();
		

        if (vehicle.useNativeBox2DPhysics)
        {
			B2DSetupWheelJoint();
        }
        else
        {
			// Without native Box2D, a ConfigurableJoint on the parent's Rigidbody carries the
			// wheel, and the joint's spring acts as the suspension.
			parentRigidbody = Minority.Util.GetComponentOrFindInParent<Rigidbody>(parentConnection.parentPart.transform);
			
	    	float dist = (Util.Vector3(parentConnection.currentWorldPosition2D) - (transform.position)).magnitude;
			ConfigurableJoint suspensionJoint = parentRigidbody.gameObject.AddComponent<ConfigurableJoint>();
			suspensionJoint.connectedBody = assignedRigidbody;
			suspensionJoint.anchor = Util.Vector3(parentConnection.currentWorldPosition2D) - parentRigidbody.transform.position;
			suspensionJoint.axis = new Vector3(0, 0, 1);
			// Together with the z axis this makes the joint's Y axis the suspension direction,
			// which is the only linear motion left Limited.
			suspensionJoint.secondaryAxis = (transform.position - Util.Vector3(parentConnection.currentWorldPosition2D)).normalized;
			suspensionJoint.xMotion = ConfigurableJointMotion.Locked;
			suspensionJoint.yMotion = ConfigurableJointMotion.Limited;
	        suspensionJoint.zMotion = ConfigurableJointMotion.Locked;
			suspensionJoint.angularXMotion = ConfigurableJointMotion.Locked;
			suspensionJoint.angularYMotion = ConfigurableJointMotion.Locked;
			suspensionJoint.angularZMotion = ConfigurableJointMotion.Locked;
			
			SoftJointLimit linearLimit = new SoftJointLimit();
			linearLimit.bounciness = 0;
			linearLimit.damper = 0;
			// The travel is kept to 0.01; stiffness comes from the spring, which is
			// maxSuspensionForce with no suspension and, with one, is mapped from the distance in
			// the same way as the Box2D frequency.
			linearLimit.limit = 0.01f;
	        
	        if (suspension == null)
	        {
	        	linearLimit.spring = maxSuspensionForce;
	        }
	        else
	        {
	        	linearLimit.spring = MathUtil.MapRange(lineAttachDistance + suspensionAttachHelperOffset, suspensionAttachDistance - suspensionAttachHelperOffset, maxSuspensionForce, minSuspensionForce, dist);
	        }

	        suspensionJoint.linearLimit = linearLimit;
		}
    }
    
    private void RemoveSuspension()
    {
        if (suspension != null)
        {
			// Destroying the object and clearing the reference together keeps HasSuspension
			// consistent.
			GameObject.Destroy(suspension.gameObject);
        }

		suspension = null;
    }
    
    public float GetSuspensionLength()
    {
        if (suspension != null)
        {
            return suspension.GetTransformLength();
        }
        
        return 0;
    }
	
	public override bool MoveFromGrab(Vector3 in_newPosition)
	{
		// During a grab, the Wheels need to update their position and then also update and enable any snapping information

		myTransform.position = in_newPosition;
		
		// The snap pass runs after the move, so the result reflects the new position.
		bool isSnapped = UpdateSnapAndSuspension();
	
		return isSnapped;
	}
	
	public override void MoveFromConnectedPart(Vector3 in_newPosition, BaseVehiclePart in_sourcePart)
	{
		// The flag stays set after this method returns and is cleared only by StartSettling,
		// LoadProperties or ReestablishParenting.
		visualUpdateOnly = true;
		
		if (parentConnection != null && parentConnection.parentPart == in_sourcePart)
		{
			// Trigger removing and re-adding colliders to fix state of collision detection helpers
			AddCollisionHelpers(null);
			
			// If the parent moves, and the wheel is supposed to maintain the same relative rotation then
			// this needs to move the position of the wheel, anchored at the parentPart to get it to
			// pivot around the parentPart.
			
			Vector2 parentPoint = parentConnection.parentPart.GetPointAtRatio(parentConnection.parentPointIndex, parentConnection.parentPointDistanceRatio, false);
			
			Vector3 rotatedPosition;
			
			// A wheel that had a suspension keeps its pre-move length and is re-placed relative to
			// the moved parent point; without one it goes straight to that point.
			if (preMoveSuspensionLength > 0)
			{
				float suspensionLength = preMoveSuspensionLength;
				Vector2 parentDirection = GetParentDirection();
				
				float angleMultiply = 1;
				if (parentConnection.parentSide == ParentSide.Left)
				{
					// This is because GetParentDirection actually points in the opposite
					// direction from what we'd expect
					angleMultiply = 1;
				}
				else if (parentConnection.parentSide == ParentSide.Right)
				{
					angleMultiply = -1;
				}
				
				// Unknown case should not do any special handling
				if (parentConnection.parentSide == ParentSide.Unknown)
				{
					rotatedPosition = parentPoint + suspensionLength * preMoveSuspensionDirection;
				}
				else
				{
					// The wheel is placed perpendicular to the parent's direction: (1,0,0) crossed
					// with (0,0,-1) gives (0,1,0), which is flipped to (0,-1,0) on the Right side.
					// A length of 0.5 then puts the wheel 0.5 along that vector from the parent
					// point.
					Vector3 offsetSuspensionDirection = angleMultiply * Vector3.Cross(Util.Vector3(parentDirection), new Vector3(0, 0, -1));
					rotatedPosition = parentPoint + suspensionLength * Util.Vector2(offsetSuspensionDirection);
				}
			}
			else
			{
				rotatedPosition = parentPoint;
			}
			
			myTransform.position = rotatedPosition;
			
			// The transform updated wheel position is now also used to do visual snaps for Wheels
			// This means that there may potentially be a snap required as the Engine rotates when touching
			// other parts of the rigid Chassis, and we will want to potentially visual snap over it.
			
			UpdateSnapAndSuspension();
		}
	}
	
	public override void ConnectToParent(BaseVehiclePart in_parent, int in_pointIndex, float in_parentDistanceRatio, Vector2 in_worldConnectionPoint)
	{
		// If currently in the manual update through MoveFromConnectedPart, we don't really
		// want to be altering anything that might change the state of any parenting.
		if (visualUpdateOnly)
		{
			return;
		}
		
		base.ConnectToParent(in_parent, in_pointIndex, in_parentDistanceRatio, in_worldConnectionPoint);
	}
	
	public override void DisconnectFromParent(BaseVehiclePart in_parentToRemove)
	{
		// If currently in the manual update through MoveFromConnectedPart, we don't really
		// want to be altering anything that might change the state of any parenting.
		if (visualUpdateOnly)
		{
			return;
		}
		
		// Break suspension off wheel's parent BEFORE setting parentPart to null
        if (suspension)
        {
            suspension.parentPart = null;
        }
		
		base.DisconnectFromParent(in_parentToRemove);
	}
    
    public override void RotateOnConnectedPart(Vector2 in_baseDirection)
    {
        // NO-OP for Wheels
    }

    public override bool CanOverlapPart(BaseVehiclePart in_otherPart)
    {
        // We can overlap things that are still being grabbed (that are @ invalid state)
        if (in_otherPart == vehicle.editor.grabbedPart
                && !in_otherPart.IsValid())
        {
            return true;
        }
		// Wheels may not overlap other wheels; any other part may be overlapped.
		return !(in_otherPart is Wheel);
	}
	
	public override bool CanConnectToPart(BaseVehiclePart in_otherPart)
	{
        // Wheels can connect to parts on their "line", and to the Connectors on their sides
		if (in_otherPart is Connector)
		{
			return true;
		}
		
		return base.CanConnectToPart(in_otherPart);
	}
    
    public override bool OnTap()
    {
        // Wheels have their power changed when tapped
        CycleWheelPower();

        return true;
    }
    
    public override void CleanupTouches()
    {
        // Need to clean up list of touches first or else the base cleanup may show an error due to referencing as-good-as null objects
        int index;
        // Iterates backward so that RemoveAt does not shift entries that are still to be checked;
        // the null test also catches parts the engine has destroyed.
        for (index = touchesUnderSuspensionDistance.Count - 1; index >= 0; index--)
        {
            if (touchesUnderSuspensionDistance[index] == null
                || touchesUnderSuspensionDistance[index].partWasDestroyed)
            {
                RemoveFromSuspensionDistanceTouchesAt(index);
            }
        }
        
        base.CleanupTouches();
    }

    public override bool IsRigidAttachment(bool in_forChild)
    {
        // All Wheels act like this when connected.
        return false;
    }
    
    public override void Settle()
    {
        if (settleFrames > 0)
        {
            // The snap is committed only on the last settle frame; with settleFrames at 3 it runs
            // on the third call.
            if (settleFrames == 1)
            {
				UpdateSnapAndSuspension();
            }
            
            settleFrames--;
        }
    }
    
    public override void OnPartReleased()
    {
        StartSettling();
    }
    
    public override void StartSettling()
    {
		// Clearing both flags makes the coming settle pass commit parenting and drops any
		// visual-only snap state.
		visualUpdateOnly = false;
		
		hasVisualSnap = false;
		
        base.StartSettling();
    }
    
    public override void OnParentReleased()
    {
        StartSettling();
    }

    public override void InitializeForSimulation()
    {
        base.InitializeForSimulation();

        cachedRadius = Radius;
    }

    public override void ResetForSimulation()
    {
        base.ResetForSimulation();

        // Only the spin rate is reset; the grounded flags and lastGroundedPosition are left as
        // they are.
        rotationSpeed = 0f;
    }
	
    private void UpdateEmitterSquealingTransform()
    {
        lastSquealingPosition = GetAverageContactPoint();
        // The emitter faces forceDirection with world up as its up vector.
        lastSquealingRotation = Quaternion.LookRotation(forceDirection, Vector3.up);
        emitterSquealing.transform.position = lastSquealingPosition;
        emitterSquealing.transform.rotation = lastSquealingRotation;
    }
	
	protected void Update()
	{
		// Skips all work while paused or on frames with no elapsed time, which also avoids
		// dividing by zero in the spin math.
		if (GameManager.Instance.IsGamePaused() || Time.deltaTime <= 0)
		{
			return;
		}

		// Visual snap can be checked here (through UpdateSnapAndSuspension) ...
		if (addHelpersFrame > 0
			&& addHelpersFrame + 1 < Time.frameCount
			&& GameManager.Instance.gameStatus == GameStatus.Editor)
		{
			// Runs in the editor from two frames after helpers are added, while some other,
			// unrelated part is being dragged. The wheel is pinned back to its pre-move position,
			// and a visual-only snap is tried if nothing else updated the snap this frame and any
			// touch list is non-empty.
			if (vehicle.editor.grabbedPart != null && !IsSettling() && !vehicle.editor.IsWaitingForSave() && vehicle.editor.grabbedPart != this && !IsChildOf(vehicle.editor.grabbedPart))
			{
				if (parentConnection == null ||
					!parentConnection.parentPart.IsChildOf(vehicle.editor.grabbedPart))
				{
					if (myTransform.position != preMovePosition)
					{
						myTransform.position = preMovePosition;
					}
					
					if (!updatedSnapThisFrame)
					{
                        if (touchesOverlapping.Count > 0 || touchesUnderLineDistance.Count > 0 || touchesUnderSuspensionDistance.Count > 0)
                        {
		                    visualUpdateOnly = true;
		                    
							UpdateSnapAndSuspension();
                        }
					}
				}
			}
			
			// Reset here so that a snap done by MoveFromGrab or MoveFromConnectedPart suppresses
			// the extra check for one frame only.
			updatedSnapThisFrame = false;
		}

        // update squealing particle system position and rotation in editor and gameplay
        if (!vehicle.replayManager.ArePhysicsControlledByReplay())
		{
            // In replays the emitter is placed by SetReplaySquealingActive instead.
            if (isSquealing && emitterSquealing != null)
            {
                UpdateEmitterSquealingTransform();
            }
        }

        // update tire-spin effect in gameplay only
        if (GameManager.Instance.gameStatus != GameStatus.Editor && GameManager.Instance.gameStatus != GameStatus.Menus && GameManager.Instance.gameStatus != GameStatus.Title)
        {
            if (!vehicle.replayManager.ArePhysicsControlledByReplay())
			{
				// The spin rate is the distance moved since the last grounded frame divided by the
				// radius. With radius 0.5 and a 0.1 move, the circumference is about 3.1416 and
				// the rotation is 0.2. Each contact signs this by the cross product of the move
				// direction and the contact normal; moving +x over a +y normal gives z = 1, so
				// -0.2. The values are turned into rates and averaged over the contacts.
				if (grounded && wasGrounded && contacts.Count > 0)
				{
					rotationSpeed = 0;
					float circumference = 2 * Mathf.PI * cachedRadius;
					Vector3 moveDirection = transform.position - lastGroundedPosition;
					float distance = moveDirection.magnitude;
					float distRotation = (distance / circumference) * 2 * Mathf.PI;
					
					foreach (SimpleContactInfo c in contacts)
					{
						Vector3 cross = Vector3.Cross(moveDirection.normalized, c.normal);
						
						float componentDistRotation = -cross.z * distRotation;
						
						rotationSpeed += componentDistRotation / Time.deltaTime;
					}
					
					rotationSpeed /= contacts.Count;
				}
				else
				{
					// In the air the rate decays by 1% per frame.
					rotationSpeed *= 0.99f;
				}
			}
			
			if (rotationSpeed != 0)
			{
				float rotationSpeedPerFrame = (rotationSpeed * Time.deltaTime);
				
				// Only direct children are rotated, about the z axis, by the rate times this
				// frame's time.
				foreach (Transform child in transform)
				{
					child.transform.RotateAround(new Vector3(0, 0, 1), rotationSpeedPerFrame);
				}
			}
		
			// Stored after the spin update so that the next frame measures the move from this
			// grounded position.
			wasGrounded = grounded;
			if (grounded)
			{
				lastGroundedPosition = transform.position;
			}
		}
	}
	
	public void ResetGroundedState()
	{
        if (GameManager.Instance.gameStatus != GameStatus.Editor && GameManager.Instance.gameStatus != GameStatus.Menus)
        {
			grounded = false;
			contacts.Clear();
        }
	}
	
	public void MoveSuspensionCapToParent()
	{
		if (suspension != null && HasParent())
		{
			// Reparenting the cap to the parent part's transform makes it follow that part instead
			// of the suspension.
			suspension.suspensionCap1.transform.parent = parentConnection.parentPart.transform;
		}
	}

    protected override void CreateCapsuleCollisionHelper(CollisionDetectionHelper in_helper, CapsuleCollider in_colliderToCopy)
    {
        in_helper.SetupWithCapsuleCollider(in_colliderToCopy, overlapCollisionRadius);
    }
}
