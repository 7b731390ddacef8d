/*
 * Drives the camera toward a target each frame and applies the game time scale. A
 * ContextualSettingsManager blends settings from the active condition sets. FixedUpdate advances
 * those settings and sets time scale and the physics step. LateUpdate, and OnEnable instantly,
 * call UpdateCameraPosition, which eases position, look-at point and rotation toward the target.
 * The camera snaps instead of easing on the first moving update, while NoApproach is set, and for
 * one call after NoApproachNextFrame is set.
 */
using UnityEngine;

public class TestCameraFollower : MonoBehaviour
{
	public GameObject target;
	public CameraTarget cameraTarget;
	
	public Vector3 previousTargetPosition;
	
	public bool NoApproach = false;
	public bool NoApproachNextFrame = false;

	public ContextualSettingsManager contextualSettings = new ContextualSettingsManager();
	public ConditionSet startingContext;

	[HideInInspector]
	public bool initialized = false;
	
	[HideInInspector]
	public bool update = true;

	/// <summary>
	/// Each interpolator keeps its state across frames, so values ease from where they were on the
	/// previous update.
	/// </summary>
	private Minority.InterpolatedVector3_Damped interpolatedPosition = new Minority.InterpolatedVector3_Damped(0.0f, 0.0f);
	private Minority.InterpolatedVector3 interpolatedOffsetFromTarget = new Minority.InterpolatedVector3_ConstantSpeed(1.0f);
	private Minority.InterpolatedVector3 interpolatedLookAheadOffset = new Minority.InterpolatedVector3_Damped(0.03f, 0.001f);
	private Minority.InterpolatedVector3_Damped interpolatedLookAtPoint = new Minority.InterpolatedVector3_Damped(0.0f, 0.0f);
	private Minority.InterpolatedVector3_Damped interpolatedVelocity = new Minority.InterpolatedVector3_Damped(0.1f, 0.001f);
	private Minority.InterpolatedQuaternion_Damped interpolatedLookAtRotation = new Minority.InterpolatedQuaternion_Damped(0.1f, 0.001f);
	
	public float rotationApproachSpeed = 1000.0f;
	public float fovApproachSpeed = 30.0f;
	
	
	public void AddContext(ConditionSet in_context, float in_blendTime = -1.0f)
	{
		contextualSettings.AddContext(in_context, in_blendTime);
	}
	
	public void RemoveContext(ConditionSet in_context, float in_blendTime = -1.0f)
	{
		contextualSettings.RemoveContext(in_context, in_blendTime);
	}
	
	void Start()
	{
		contextualSettings.AddContext(startingContext);
	}
		
	void FixedUpdate()
	{
		if(GameManager.Instance.IsGamePaused() || Time.deltaTime <= 0)
		{
			return;
		}
		// Update all the interpolated settings (again).
		contextualSettings.FixedUpdate(update ? Time.deltaTime : 0, !initialized || NoApproach || NoApproachNextFrame);
		
		if(update && GameManager.Instance.gameStatus != GameStatus.Editor)
		{
			// Apply time scale
			GameManager.Instance.ChangeTimeScale(contextualSettings.game.timeScale.GetValue());
			// The fixed step is scaled with time scale so physics runs the same number of steps
			// per real second, e.g. a default of 0.02 at time scale 0.5 gives 0.01.
			Time.fixedDeltaTime = GameManager.defaultFixedDeltaTime * Time.timeScale;
			Time.maximumDeltaTime = GameManager.defaultMaxAllowedFixedDeltaTime;
		}
	}
	
	void OnEnable()
	{
		// A zero delta with instantaneous set snaps the camera onto its target as soon as it is
		// enabled.
		UpdateCameraPosition(0.0f, true);
	}
	
	void LateUpdate()
	{
		if(GameManager.Instance.IsGamePaused() || Time.deltaTime <= 0)
		{
			return;
		}
		UpdateCameraPosition(Time.deltaTime);
	}
	
	/// <summary>
	/// With update false only the contextual settings are refreshed, with a zero delta, and the
	/// transform is left alone; NoApproachNextFrame is cleared either way.
	/// </summary>
	public void UpdateCameraPosition(float in_deltaTime, bool in_instantaneous = false)
	{
		// Update all the interpolated settings.
		contextualSettings.Update(update ? in_deltaTime : 0, !initialized || NoApproach || NoApproachNextFrame || in_instantaneous);

		Vector3 lookatPoint = Vector3.zero;
		Vector3 offsetFromTarget = Vector3.zero;
		Vector3 lookAheadOffset = Vector3.zero;
		
		// Compute target position.
		if(cameraTarget)
		{
			lookatPoint = cameraTarget.GetTargetPosition(target, out offsetFromTarget);

			// Target velocity is a finite difference of look-at points: 0.5 units moved in 0.02 s
			// gives 25 units/s. It is capped at 100, smoothed, then scaled by lookAheadAmount. On
			// the first call or with a zero delta it is reset to zero at once.
			if(initialized && in_deltaTime > 0)
			{
				Vector3 targetVelocity = (lookatPoint - previousTargetPosition) / in_deltaTime;
				targetVelocity = Vector3.ClampMagnitude(targetVelocity, 100); // Artificial ceiling to internalize speedhacking
				interpolatedVelocity.SetTarget(targetVelocity, 1.0f);
				interpolatedVelocity.Update(in_deltaTime);
				lookAheadOffset = contextualSettings.camera.lookAheadAmount.GetValue() * interpolatedVelocity.GetValue();
			}
			else
			{
				interpolatedVelocity.SetTarget(Vector3.zero, 0.0f);
				interpolatedVelocity.Update(in_deltaTime, true);
			}
			
			previousTargetPosition = lookatPoint;
		}
		else if(target)
		{
		    // Without a CameraTarget, the rigidbody's center of mass is used unless it is NaN;
		    // with neither kind of target, the camera frames the world origin.
		    if (target.rigidbody && !float.IsNaN(target.rigidbody.worldCenterOfMass.x))
			    lookatPoint = target.rigidbody.worldCenterOfMass;
			else
				lookatPoint = target.transform.position;
		}
		
		interpolatedLookAheadOffset.SetTarget(lookAheadOffset);
		interpolatedOffsetFromTarget.SetTarget(offsetFromTarget);
		
		if(update)
		{
			bool instantaneous = !initialized || NoApproach || NoApproachNextFrame || in_instantaneous;
			// initialized is set only here, so the first update that actually moves the camera
			// snaps.
			initialized = true;

			interpolatedOffsetFromTarget.Update(in_deltaTime, instantaneous);
			interpolatedLookAheadOffset.Update(in_deltaTime, instantaneous);

			// Compute new Camera Position
			interpolatedPosition.dampingFactor = contextualSettings.camera.positionDamping.GetValue();
			interpolatedPosition.SetTarget(lookatPoint + contextualSettings.camera.offset.GetValue() + contextualSettings.camera.extraOffset.GetValue() + interpolatedOffsetFromTarget.value);
			
			Vector3 cameraPosition = interpolatedPosition.Update(in_deltaTime, instantaneous);
			cameraPosition.y = Mathf.Max(contextualSettings.camera.minimumHeight.GetValue(), cameraPosition.y);
			transform.position = cameraPosition;

			// Update LookAt Point
			interpolatedLookAtPoint.dampingFactor = contextualSettings.camera.lookAtPointDamping.GetValue();
			
			var nextLookAtPoint = lookatPoint + contextualSettings.camera.offset.GetValue() + contextualSettings.camera.extraOffset.GetValue() + interpolatedOffsetFromTarget.value + interpolatedLookAheadOffset.value;
			// Forcing z to 0 keeps the look-at point on the z 0 plane whatever the offsets are.
			nextLookAtPoint.z = 0; // Removing lookAhead damping in Z axis!
			interpolatedLookAtPoint.SetTarget(nextLookAtPoint);
			interpolatedLookAtPoint.Update(in_deltaTime, true);
			
			// Create Look Rotation
			Vector3 lookAtPointToCamera = transform.position - interpolatedLookAtPoint.GetValue();

			// Skipped when camera and look-at point coincide, since LookRotation needs a non-zero
			// direction.
			if(lookAtPointToCamera.sqrMagnitude > 0)
			{
				// Apply clamping to look-at rotation
				Quaternion rotationTowardsGoal = Quaternion.LookRotation(-lookAtPointToCamera);
				Vector3 eulerAngles = rotationTowardsGoal.eulerAngles;
				Vector3 maxEulerAngles = contextualSettings.camera.maxEulerAngle.GetValue();
				Vector3 minEulerAngles = contextualSettings.camera.minEulerAngle.GetValue();
				Vector3 clampedEulerAngles = Minority.MathUtil.ClampEulerAngles(eulerAngles, minEulerAngles, maxEulerAngles);
				interpolatedLookAtRotation.SetTarget(Quaternion.Euler(clampedEulerAngles));
				interpolatedLookAtRotation.Update(in_deltaTime, instantaneous);
				rotationTowardsGoal = interpolatedLookAtRotation.value;
				
				// Update Camera position from new rotation
				lookAtPointToCamera.x = Mathf.Tan(rotationTowardsGoal.eulerAngles.y * Mathf.Deg2Rad) * lookAtPointToCamera.z;
				lookAtPointToCamera.y = Mathf.Tan(-rotationTowardsGoal.eulerAngles.x * Mathf.Deg2Rad) * lookAtPointToCamera.z;
				transform.position = interpolatedLookAtPoint.GetValue() + lookAtPointToCamera;
			}
			
			// The configured orbit, extra and base rotations are combined before the look rotation
			// toward the look-at point.
			Quaternion goalRotation = contextualSettings.camera.orbitRotation.GetValue() * contextualSettings.camera.extraRotation.GetValue() * contextualSettings.camera.rotation.GetValue();
			if(interpolatedLookAtPoint.GetValue() != transform.position)
			{
				goalRotation *= Quaternion.LookRotation(interpolatedLookAtPoint.GetValue() - transform.position);
			}
			
			// Update camera offset from look-at point.
			lookAtPointToCamera = contextualSettings.camera.orbitRotation.GetValue() * lookAtPointToCamera;
			
			// Here we set the actual camera position.
			transform.position = interpolatedLookAtPoint.GetValue() + lookAtPointToCamera;
			
			// Set camera rotation and FOV
			if(instantaneous)
			{
				transform.rotation = goalRotation;
				camera.fieldOfView = contextualSettings.camera.fieldOfView.GetValue();
			}
			else
			{
				// The rotation turns at most rotationApproachSpeed degrees per second, and the
				// field of view is stepped toward its setting using fovApproachSpeed times the
				// delta.
				transform.rotation = Quaternion.RotateTowards(transform.rotation, goalRotation, rotationApproachSpeed * in_deltaTime);
				camera.fieldOfView = Minority.MathUtil.Approach(camera.fieldOfView, contextualSettings.camera.fieldOfView.GetValue(), fovApproachSpeed * in_deltaTime);
			}
		}
		
		// Clearing the flag here limits NoApproachNextFrame to a single camera update.
		NoApproachNextFrame = false;
	}
}
