/*
 * Defines an engine part for a vehicle, plus serializable particle attachments that it switches on
 * and off by state. During simulation, FixedUpdate ramps rampUpRatio toward 1 while the engine has
 * affected wheels and back toward 0 when it has none, and GetEnergyConsumption scales fuel use by
 * that ratio. SetEngineState picks an animation and exactly one VFX group for each new state, and
 * records the change for replays. Update then finishes the RunningStart transition by switching to
 * the running loop once that clip stops.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

[Serializable]
public class VFXAttachment
{
	public Vector3			forwardDir = Vector3.forward;
	public Vector3			upDir = Vector3.up;
	public ParticleSystem	emitterPrefab;
	public string			parentName;
	public Vector3			localOffset;
	
	private bool			isActive = false;
	private ParticleSystem	emitterInstance;
	private Transform		parentTransform;
	
	/// <summary>
	/// Does nothing when the requested state equals isActive, so repeated calls are cheap. On the
	/// first activation it finds the parent by name and instantiates the emitter once; later
	/// activations only turn emission back on.
	/// </summary>
	public void SetActive(Engine in_engine, bool in_active)
	{
		if(isActive != in_active)
		{
			isActive = in_active;
			if(isActive)
			{
				if(parentTransform == null)
				{
					parentTransform = Minority.Util.FindChildRecursive(in_engine.transform, parentName);
				}
				
				if(emitterInstance == null)
				{
					GameObject newEmitter = (GameObject)GameObject.Instantiate(emitterPrefab.gameObject);
					emitterInstance = newEmitter.particleSystem;
					
					emitterInstance.transform.parent		= parentTransform;
					emitterInstance.transform.localPosition	= localOffset;
					// The rotation is relative to the found parent, built from forwardDir and
					// upDir.
					emitterInstance.transform.localRotation	= Quaternion.LookRotation(forwardDir, upDir);
					emitterInstance.Play();
				}
				
				emitterInstance.enableEmission = true;
			}
			else if(emitterInstance != null)
			{
				emitterInstance.enableEmission = false;
			}
		}
	}
	
	/// <summary>
	/// Destroys the instance so the next activation builds a fresh emitter; isActive is cleared so
	/// that activation is not skipped as a no-op.
	/// </summary>
	public void ResetParticleEmitters()
	{
		if(emitterInstance != null)
		{
			emitterInstance.Clear();
			
			emitterInstance.enableEmission = false;
			GameObject.Destroy(emitterInstance.gameObject);
			emitterInstance = null;
		}		
		isActive = false;
	}
}

[Serializable]
public class VFXAttachmentGroup
{	
	public List<VFXAttachment> vfx = new List<VFXAttachment>();
	
	public void SetActive(Engine in_engine, bool in_active)
	{
		foreach(VFXAttachment attachment in vfx)
		{
			attachment.SetActive(in_engine, in_active);
		}
	}
	
	public void ResetParticleEmitters()
	{
		foreach(VFXAttachment attachment in vfx)
		{
			attachment.ResetParticleEmitters();
		}
	}
}

public class Engine : BaseVehiclePart
{
	public float					consumptionPerSecond = 0.5f;
	public float					maxForce;
	public float					maxSpeed;
	public float					rampUpDuration = 0.5f;
	public float					rampDownDuration = 0.1f;
	public EngineRopeEffect			ropeEffect;
	public EngineSoundType			engineSoundType;

	/// <summary>
	/// Holds the last state applied; SetEngineState compares against it to skip repeats and to
	/// choose the Running animation.
	/// </summary>
	EngineState						engineState;
	Animation						engineAnim;
	AnimationState					runningStartAnimState;

	//VFX
	public VFXAttachmentGroup		enginePropulsionVFX;
	public VFXAttachmentGroup		engineRunningVFX;
	public VFXAttachmentGroup		engineStartVFX;
	public VFXAttachmentGroup		engineOutOfGasVFX;

	[HideInInspector]
	public float					rampUpRatio;
	[HideInInspector]
	public List<Wheel>				affectedWheels;

	protected override void Start()
	{
		base.Start();
		engineAnim = gameObject.GetComponentInChildren<Animation>();
		
		if (engineAnim != null)
		{
			engineAnim.Stop();
		}
	}

	public override string GetCategoryName()
	{
		return "Engines";
	}

	/// <summary>
	/// Example: ratio 1, rampUpRatio 0.5, consumptionPerSecond 0.5 and deltaTime 0.02 give 0.005
	/// energy.
	/// </summary>
	public float GetEnergyConsumption(float in_ratio, float in_deltaTime)
	{
		return in_ratio * rampUpRatio * consumptionPerSecond * in_deltaTime;
	}
	
	/// <summary>
	/// Groups are compared by reference, so passing null switches all four off and passing one
	/// group leaves only that one active.
	/// </summary>
	public void SetActiveVFX(VFXAttachmentGroup in_vfx)
	{
		enginePropulsionVFX.SetActive(this, in_vfx == enginePropulsionVFX);
		engineRunningVFX.SetActive(this, in_vfx == engineRunningVFX);
		engineStartVFX.SetActive(this, in_vfx == engineStartVFX);
		engineOutOfGasVFX.SetActive(this, in_vfx == engineOutOfGasVFX);	
	}
	
	public override void ResetParticleEmitters()
	{
		enginePropulsionVFX.ResetParticleEmitters();
		engineRunningVFX.ResetParticleEmitters();
		engineStartVFX.ResetParticleEmitters();
		engineOutOfGasVFX.ResetParticleEmitters();
	}
	
	public void SetEngineState(EngineState in_engineState)
	{
		if(engineState != in_engineState)
		{
			// Events are recorded only during live simulation, not while a replay plays, and are
			// keyed by this engine's index among the vehicle's engines.
			if(vehicle.replayManager.showingReplay == false && GameManager.Instance.gameStatus == GameStatus.Simulation)
			{
				vehicle.replayManager.RegisterEvent(new ReplayEvent_EngineStateChanged(vehicle.parts[typeof(Engine)].IndexOf(this), in_engineState));
			}
		
			if(engineAnim != null)
			{
				// Clearing this cancels any pending RunningStart-to-RunningLoop handoff in Update.
				runningStartAnimState = null;
				switch(in_engineState)
				{
					case EngineState.Idle:
						engineAnim.Stop();
						SetActiveVFX(null);
						break;
					case EngineState.Propulsion:
						engineAnim.Play("PropulsionLoop");
						SetActiveVFX(enginePropulsionVFX);
						break;
					case EngineState.Running:
						// engineState still holds the previous state here. Coming from Propulsion
						// plays a transition first; any other prior state goes straight to the
						// loop.
						if (engineState == EngineState.Propulsion)
						{
						engineAnim.Play("RunningStart");
							runningStartAnimState = engineAnim["RunningStart"];
							SetActiveVFX(engineStartVFX);
						}
						else
						{
							engineAnim.Play("RunningLoop");
							SetActiveVFX(engineRunningVFX);
						}
						break;
					case EngineState.OutOfGas:
						engineAnim.Play("OutOfGasStart");
						SetActiveVFX(engineOutOfGasVFX);
						break;
					default:
						break;
				}
			}
			
			// Stored even when there is no Animation, so later comparisons stay correct.
			engineState = in_engineState;
		}
	}

	void FixedUpdate()
	{
		if (GameManager.Instance.gameStatus == GameStatus.Simulation)
		{
			if(DeterminismLogger.ShouldLogForDeterminism())
			{
				DeterminismLogger.WriteLine(gameObject.name + " FixedUpdate() with affectedWheels : " + affectedWheels.Count);
			}
			if(affectedWheels.Count > 0)
			{
				// Do both here for determinism reasons as opposed to frame skipping.
				if(rampUpRatio < 1.0f)
				{
					if(rampUpDuration > 0.0f)
					{
						// Each tick steps by deltaTime divided by duration. Example: 0.02 / 0.5 =
						// 0.04 per tick.
						rampUpRatio = Minority.MathUtil.Approach(
							rampUpRatio, 1.0f, Time.deltaTime * (1.0f / rampUpDuration));
					}
					else
					{
						// A zero duration jumps straight to full, which also avoids dividing by
						// zero.
						rampUpRatio = 1.0f;
					}
					if(DeterminismLogger.ShouldLogForDeterminism())
					{
						DeterminismLogger.WriteLine("  rampUpRatio ramped up to " + rampUpRatio);
					}
				}
			}
			else if(rampUpRatio > 0.0f)
			{
				if(rampDownDuration > 0.0f)
				{
					rampUpRatio = Minority.MathUtil.Approach(
						rampUpRatio, 0.0f, Time.deltaTime * (1.0f / rampDownDuration));
				}
				else
				{
					rampUpRatio = 0.0f;
				}
				
				if(DeterminismLogger.ShouldLogForDeterminism())
				{
					DeterminismLogger.WriteLine("  rampUpRatio ramped down to " + rampUpRatio);
				}
			}
		}
	}

	void Update()
	{
		// A disabled RunningStart state means the clip has finished, so the loop animation and its
		// VFX take over.
		if(runningStartAnimState != null && runningStartAnimState.enabled == false)
		{
			runningStartAnimState = null;
			engineAnim.Play("RunningLoop");
			SetActiveVFX(engineRunningVFX);
		}
	}

	/// <summary>
	/// Zeroes the ramp and empties affectedWheels so that each simulation starts with no thrust.
	/// </summary>
	public override void ResetForSimulation()
	{
		if(DeterminismLogger.ShouldLogForDeterminism())
		{
			DeterminismLogger.WriteLine(gameObject.name + " ResetForSimulation");
		}
		
		base.ResetForSimulation();
		rampUpRatio = 0.0f;
		affectedWheels.Clear();
	}

	/// <summary>
	/// When the base move reports an attachment, the engine rotates to follow the connected part;
	/// otherwise it faces straight up.
	/// </summary>
	public override bool MoveFromGrab(Vector3 in_newPosition)
	{
		bool retVal = base.MoveFromGrab(in_newPosition);

		if(retVal == true)
		{
			RotateOnConnectedPart(myTransform.up);
		}
		else
		{
			OrientTowards(Vector2.up);
		}

		return retVal;
	}

    /// <summary>
    /// The checks run in order, and the first failing one makes the part invalid.
    /// </summary>
    public override bool IsValid()
    {
		// are we touching an editor limit? not valid
		if(touchingEditorLimit == true)
		{
			return false;
		}
				
        if(partWasDestroyed == true)
        {
            return false;
        }

        if(HasParent() == false)
        {
            return false;
        }
		if(HasValidParentRatio() == false)
		{
			return false;
		}
        // If the only overlap is the grabbed part and that part is itself invalid, the overlap is
        // ignored.
        if(touchesOverlapping.Count == 1 && touchesOverlapping[0] == vehicle.editor.grabbedPart && vehicle.editor.grabbedPart.IsValid() == false)
        {
            return true;
        }			
        // Null and wheel overlaps are skipped, and any non-chassis overlap is invalid. A chassis
        // this part is a child of is skipped; any other chassis must share connectors with the
        // parent.
        foreach(BaseVehiclePart part in touchesOverlapping)
        {
            if (part == null)
                continue;
            
            if (part is Wheel)
                continue;
            
            ChassisPart chassis = part as ChassisPart;
        
            if (chassis == null)
            {
                return false;
            }
            
            // we are a child of this chassis her, must not really be overlapping it
            if (IsChildOf(chassis))
                continue;
            if (!chassis.SharesSameConnectors(parentConnection.parentPart))
            {
                return false;
            }
        }
		
		// A parent chassis shorter than ChassisPart.MinLength makes this part invalid.
		if (parentConnection != null && parentConnection.parentPart as ChassisPart) 
		{
			ChassisPart parentChassis = parentConnection.parentPart as ChassisPart;
			if(parentChassis != null && parentChassis.Length() < ChassisPart.MinLength)
			{
				return false;
			}
		}
		
        return true;        
    }
}
