/*
 * Holds a float, Vector3 or Quaternion that moves toward a target over successive Update calls.
 * Each base class stores value and target. SetTarget records a new target and runs the
 * TargetValueChanged hook only when the target actually differs. Update runs the
 * InterpolateToTarget hook while value and target differ. Subclasses fill in the hooks:
 * constant-time variants restart an eased timer for each new target, constant-speed variants step
 * a fixed amount per second, and damped variants remove a fixed share of the remaining gap per
 * second through MathUtil. Callers set the target, then call Update once per frame with that
 * frame's delta time.
 */
using UnityEngine;

namespace Minority
{
	//--------------------------------------------------------------------------------
	// base class for interpolated values that interpolate towards a target value,
	// either with damping or at a constant rate
	public class InterpolatedFloat : InterpolatedValue<float>
	{
		/// <summary>
		/// The setter is protected, so the target only changes through SetTarget, which keeps the
		/// TargetValueChanged hook in step with it. It starts at 0, so SetTarget(0) on a new
		/// instance returns false and runs no hook.
		/// </summary>
		public float target { get; protected set; }
		/// <summary>
		/// Public and writable: assigning it moves the current value directly without touching
		/// target or any timer.
		/// </summary>
		public float value = 0;

		public float GetValue()
		{
			return value;
		}

		/// <summary>
		/// Hooks for subclasses. The base versions do nothing, so a plain InterpolatedFloat only
		/// reaches its target through Update's instantaneous path.
		/// </summary>
		virtual protected void TargetValueChanged() { }
		virtual protected void InterpolateToTarget(float in_deltaTime) { }

		// set target value, returns true if target value changed
		// constant-time version also allows overriding interpolation duration
		virtual public bool SetTarget(float in_target, float in_interpolationDuration=-1)
		{
			// The base version ignores in_interpolationDuration; only the constant-time subclasses
			// read it.
			if (target != in_target)
			{
				target = in_target;
				TargetValueChanged();
				return true;
			}
			return false;
		}

		// update each frame
		public float Update(float in_deltaTime, bool in_instantaneous=false)
		{
			// Nothing happens once value equals target, or when deltaTime is zero or negative, so
			// a finished interpolation costs only this comparison.
			if (value != target)
			{
				if (in_instantaneous)
				{
					// Snapping skips every hook, so a constant-time timer keeps whatever time it
					// had left until the next target change resets it.
					value = target;
				}
				else if (in_deltaTime > 0)
				{
					InterpolateToTarget(in_deltaTime);
				}
			}
			return value;
		}
	}


	//--------------------------------------------------------------------------------
	// Constant-time, uses smooth-step (also called easing) to go from start to end
	public class InterpolatedFloat_ConstantTime : InterpolatedFloat
	{
		/// <summary>
		/// Seconds from setting a target until value reaches it. A SetTarget call with a
		/// non-negative duration overwrites this for that target and for all later ones.
		/// </summary>
		public float interpolationDuration;
		/// <summary>
		/// Exponent handed to MathUtil.EaseInOut. A value of 1 gives linear progress; 2 gives a
		/// quadratic ease at both ends.
		/// </summary>
		public float easeExponential;
		
		/// <summary>
		/// Seconds still to run; it is reset to interpolationDuration whenever the target changes.
		/// </summary>
		private float interpolationTimeLeft;

		// when constructed, assume no interpolation, but set interpolationDuration and easeExponential where needed
		public InterpolatedFloat_ConstantTime(float in_interpolationDuration, float in_easeExponential=1)
		{
			interpolationDuration = in_interpolationDuration;
			easeExponential = in_easeExponential;
		}
		
		/// <summary>
		/// Uses the same change check as the base, but stores the optional duration first, because
		/// TargetValueChanged must see the new duration when it restarts the timer.
		/// </summary>
		public override bool SetTarget(float in_target, float in_interpolationDuration=-1)
		{
			if (target != in_target)
			{
				target = in_target;
				if (in_interpolationDuration >= 0)
				{
					interpolationDuration = in_interpolationDuration;
				}
				TargetValueChanged();
				return true;
			}
			return false;
		}
		

		/// <summary>
		/// A new target set mid-interpolation restarts the full duration from wherever value
		/// currently is. A zero duration snaps at once, so Update never reaches InterpolateToTarget
		/// and its division by the duration.
		/// </summary>
		override protected void TargetValueChanged()
		{
			interpolationTimeLeft = interpolationDuration;
			if (interpolationDuration == 0)
			{
				value = target;
			}
		}


		/// <summary>
		/// Each step follows the eased curve from the current value. t1 and t2 are the eased
		/// progress before and after this step, and (t2-t1)/(1-t1) is the share of the remaining
		/// gap to cover. With duration 1, exponent 1 and dt 0.25, the first step covers 0.25 of the
		/// gap. The second covers 0.25/0.75 of what is left, again a quarter of the original
		/// distance.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// On the last step, or on a frame longer than the time left, land exactly on target
			// instead of evaluating the curve past its end.
			if (interpolationTimeLeft <= in_deltaTime)
			{
				value = target;
				interpolationTimeLeft = 0;
			}
			else
			{
				float t1 = MathUtil.Ease(EaseCurve.InOut, 0, 1, 1 - interpolationTimeLeft/interpolationDuration, easeExponential);
				float t2 = MathUtil.Ease(EaseCurve.InOut, 0, 1, 1 - (interpolationTimeLeft - in_deltaTime)/interpolationDuration, easeExponential);
				interpolationTimeLeft -= in_deltaTime;
				
				float scale = 1-t1;
				// When eased progress is already almost 1, the division would blow up, so snap to
				// target.
				if (scale < 0.0001f)
				{
					value = target;
				}
				else
				{
					value = Mathf.Lerp(value, target, (t2-t1)/scale);
				}
			}
		}
	}


	//--------------------------------------------------------------------------------
	public class InterpolatedFloat_ConstantSpeed : InterpolatedFloat
	{
		public float interpolationSpeed;

		public InterpolatedFloat_ConstantSpeed(float in_interpolationSpeed)
		{
			interpolationSpeed = in_interpolationSpeed;
		}

		/// <summary>
		/// Approach steps by speed times deltaTime and clamps at target, so the value arrives after
		/// the distance divided by the speed: 0 to 10 at speed 4 takes 2.5 seconds.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// constant speed
			value = MathUtil.Approach(value, target, in_deltaTime * interpolationSpeed);
		}
	}



	//--------------------------------------------------------------------------------
	public class InterpolatedFloat_Damped : InterpolatedFloat
	{
		/// <summary>
		/// Share of the remaining gap left after one second. It is applied as
		/// dampingFactor^deltaTime, so the result does not depend on frame rate.
		/// </summary>
		public float dampingFactor;
		/// <summary>
		/// Distance past the target that MathUtil.Damp aims for. It lets value reach target in
		/// finite time instead of only approaching it; 0 keeps the pure exponential approach.
		/// </summary>
		public float dampingTolerance;

		public InterpolatedFloat_Damped(float in_dampingFactor, float in_dampingTolerance=0)
		{
			dampingFactor = in_dampingFactor;
			dampingTolerance = in_dampingTolerance;
		}
		
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// interpolate using damping
			value = MathUtil.Damp(value, target, in_deltaTime, dampingFactor, dampingTolerance);
		}
	}





	//--------------------------------------------------------------------------------
	// base class for interpolated vectors that interpolate towards a target vector,
	// either with damping or at a constant rate
	public class InterpolatedVector3 : InterpolatedValue<Vector3>
	{
		/// <summary>
		/// Same contract as InterpolatedFloat.target; the default is Vector3.zero.
		/// </summary>
		public Vector3 target { get; protected set; }
		public Vector3 value;
		
		public Vector3 GetValue()
		{
			return value;
		}
		
		
		virtual protected void TargetValueChanged() { }
		virtual protected void InterpolateToTarget(float in_deltaTime) { }
		
		// set target value, returns true if target value changed
		// constant-time version also allows overriding interpolation duration
		virtual public bool SetTarget(Vector3 in_target, float in_interpolationDuration=-1)
		{
			if (target != in_target)
			{
				target = in_target;
				TargetValueChanged();
				return true;
			}
			return false;
		}
		
		// update each frame
		public Vector3 Update(float in_deltaTime, bool in_instantaneous=false)
		{
			// Unity's Vector3 inequality is approximate, so Update stops calling
			// InterpolateToTarget once value is within a tiny distance of target, even if not
			// bit-equal.
			if (value != target)
			{
				if (in_instantaneous)
				{
					value = target;
				}
				else if (in_deltaTime > 0)
				{
					InterpolateToTarget(in_deltaTime);
				}
			}
			return value;
		}
	}



	//--------------------------------------------------------------------------------
	// Constant-time, uses smooth-step (also called easing) to go from start to end
	public class InterpolatedVector3_ConstantTime : InterpolatedVector3
	{
		public float interpolationDuration;
		
		private float interpolationTimeLeft;
		/// <summary>
		/// Private here, unlike in the float variant, so only the constructor sets it.
		/// </summary>
		private float easeExponential;

		// when constructed, assume no interpolation, but set interpolationDuration and easeExponential where needed
		public InterpolatedVector3_ConstantTime(float in_interpolationDuration, float in_easeExponential=1)
		{
			interpolationDuration = in_interpolationDuration;
			easeExponential = in_easeExponential;
		}
		
		public override bool SetTarget(Vector3 in_target, float in_interpolationDuration=-1)
		{
			if (target != in_target)
			{
				target = in_target;
				if (in_interpolationDuration >= 0)
				{
					interpolationDuration = in_interpolationDuration;
				}
				TargetValueChanged();
				return true;
			}
			return false;
		}
		

		override protected void TargetValueChanged()
		{
			interpolationTimeLeft = interpolationDuration;
			if (interpolationDuration == 0)
			{
				value = target;
			}
		}


		/// <summary>
		/// Same eased-step scheme as InterpolatedFloat_ConstantTime. Vector3.Lerp moves along the
		/// straight line, so all components progress together.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			if (interpolationTimeLeft <= in_deltaTime)
			{
				value = target;
				interpolationTimeLeft = 0;
			}
			else
			{
				float t1 = MathUtil.Ease(EaseCurve.InOut, 0, 1, 1 - interpolationTimeLeft/interpolationDuration, easeExponential);
				float t2 = MathUtil.Ease(EaseCurve.InOut, 0, 1, 1 - (interpolationTimeLeft - in_deltaTime)/interpolationDuration, easeExponential);
				interpolationTimeLeft -= in_deltaTime;
				
				float scale = 1-t1;
				if (scale < 0.0001f)
				{
					value = target;
				}
				else
				{
					value = Vector3.Lerp(value, target, (t2-t1)/scale);
				}
			}
		}
	}



	//--------------------------------------------------------------------------------
	public class InterpolatedVector3_ConstantSpeed : InterpolatedVector3
	{
		public float interpolationSpeed;
		
		public InterpolatedVector3_ConstantSpeed(float in_interpolationSpeed)
		{
			interpolationSpeed = in_interpolationSpeed;
		}
		
		/// <summary>
		/// ApproachDirectional moves along the straight line to target, so speed is the length
		/// covered per second and all components arrive together. The per-axis MathUtil.Approach
		/// overload does not do this.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// constant speed
			value = MathUtil.ApproachDirectional(value, target, in_deltaTime * interpolationSpeed);
		}
	}



	//--------------------------------------------------------------------------------
	public class InterpolatedVector3_Damped : InterpolatedVector3
	{
		public float dampingFactor;
		public float dampingTolerance;
		
		public InterpolatedVector3_Damped(float in_dampingFactor, float in_dampingTolerance=0)
		{
			dampingFactor = in_dampingFactor;
			dampingTolerance = in_dampingTolerance;
		}
		
		/// <summary>
		/// The Vector3 Damp overload damps each axis separately with the same factor and tolerance.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// interpolate using damping
			value = MathUtil.Damp(value, target, in_deltaTime, dampingFactor, dampingTolerance);
		}
	}





	//--------------------------------------------------------------------------------
	// base class for interpolated quaternions that interpolate towards a target quaternion,
	// either with damping or at a constant rate
	public class InterpolatedQuaternion : InterpolatedValue<Quaternion>
	{
		public Quaternion target { get; protected set; }
		public Quaternion value;
		
		public Quaternion GetValue()
		{
			return value;
		}
		
		
		virtual protected void TargetValueChanged() { }
		virtual protected void InterpolateToTarget(float in_deltaTime) { }
		
		// set target value, returns true if target value changed
		// constant-time version also allows overriding interpolation duration
		virtual public bool SetTarget(Quaternion in_target, float in_interpolationDuration=-1)
		{
			if (target != in_target)
			{
				target = in_target;
				TargetValueChanged();
				return true;
			}
			return false;
		}
		
		// update each frame
		public Quaternion Update(float in_deltaTime, bool in_instantaneous=false)
		{
			// Unity's quaternion inequality is approximate and based on the dot product, so nearly
			// identical rotations count as equal and stop the update.
			if (value != target)
			{
				if (in_instantaneous)
				{
					value = target;
				}
				else if (in_deltaTime > 0)
				{
					InterpolateToTarget(in_deltaTime);
				}
			}
			return value;
		}
	}



	//--------------------------------------------------------------------------------
	// Constant-time, uses smooth-step (also called easing) to go from start to end
	public class InterpolatedQuaternion_ConstantTime : InterpolatedQuaternion
	{
		public float interpolationDuration;
		
		private float interpolationTimeLeft;
		private float easeExponential;

		// when constructed, assume no interpolation, but set interpolationDuration and easeExponential where needed
		public InterpolatedQuaternion_ConstantTime(float in_interpolationDuration, float in_easeExponential=1)
		{
			interpolationDuration = in_interpolationDuration;
			easeExponential = in_easeExponential;
		}
		
		public override bool SetTarget(Quaternion in_target, float in_interpolationDuration=-1)
		{
			if (target != in_target)
			{
				target = in_target;
				if (in_interpolationDuration >= 0)
				{
					interpolationDuration = in_interpolationDuration;
				}
				TargetValueChanged();
				return true;
			}
			return false;
		}
		

		override protected void TargetValueChanged()
		{
			interpolationTimeLeft = interpolationDuration;
			if (interpolationDuration == 0)
			{
				value = target;
			}
		}


		/// <summary>
		/// Uses Slerp, so each step turns along the shortest arc by the eased share of the angle
		/// still remaining.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			if (interpolationTimeLeft <= in_deltaTime)
			{
				value = target;
				interpolationTimeLeft = 0;
			}
			else
			{
				float t1 = MathUtil.Ease(EaseCurve.InOut, 0, 1, 1 - interpolationTimeLeft/interpolationDuration, easeExponential);
				float t2 = MathUtil.Ease(EaseCurve.InOut, 0, 1, 1 - (interpolationTimeLeft - in_deltaTime)/interpolationDuration, easeExponential);
				interpolationTimeLeft -= in_deltaTime;
				
				float scale = 1-t1;
				if (scale < 0.0001f)
				{
					value = target;
				}
				else
				{
					value = Quaternion.Slerp(value, target, (t2-t1)/scale);
				}
			}
		}
	}



	//--------------------------------------------------------------------------------
	public class InterpolatedQuaternion_ConstantSpeed : InterpolatedQuaternion
	{
		public float interpolationSpeed;
		
		public InterpolatedQuaternion_ConstantSpeed(float in_interpolationSpeed)
		{
			interpolationSpeed = in_interpolationSpeed;
		}
		
		/// <summary>
		/// RotateTowards takes a maximum angle in degrees, so interpolationSpeed is degrees per
		/// second here and the result never overshoots the target.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// constant speed
			value = MathUtil.Approach(value, target, in_deltaTime * interpolationSpeed);
		}
	}



	//--------------------------------------------------------------------------------
	public class InterpolatedQuaternion_Damped : InterpolatedQuaternion
	{
		public float dampingFactor;
		public float dampingTolerance;
		
		public InterpolatedQuaternion_Damped(float in_dampingFactor, float in_dampingTolerance=0)
		{
			dampingFactor = in_dampingFactor;
			dampingTolerance = in_dampingTolerance;
		}
		
		/// <summary>
		/// The quaternion Damp overload damps a 0..1 fraction and slerps by it, treating
		/// dampingTolerance as degrees.
		/// </summary>
		override protected void InterpolateToTarget(float in_deltaTime)
		{
			// interpolate using damping
			value = MathUtil.Damp(value, target, in_deltaTime, dampingFactor, dampingTolerance);
		}
	}
}
