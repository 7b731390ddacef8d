/*
 * Static helpers used by the interpolation and spline code and by scene code. They project screen
 * points onto the z = 0 plane and read in-plane rotation angles. They step values toward a target
 * at constant speed or with frame-rate independent damping, map ranges and apply easing curves.
 * They also decompose matrices and format values bit by bit for debugging. The float versions
 * carry the logic; Vector3 overloads mostly apply it per axis, and quaternion overloads reduce it
 * to an angle or a 0..1 fraction.
 */
using UnityEngine;
using System;

namespace Minority
{
	//--------------------------------------------------------------------------------
	public static class MathUtil
	{
		// Not really a math util, but this plane is used in the method right after this
		public static Plane xyPlane = new Plane(new Vector3(0, 0, 1), 0);
		
		

		//--------------------------------------------------------------------------------
		public static Vector3 ScreenToXYPlane(Vector2 in_screenPosition)
		{
			// Needs a camera tagged as main. The plane with normal (0,0,1) at distance 0 is z = 0,
			// so a hit point comes back with z of 0.
			Ray ray = Camera.main.ScreenPointToRay(in_screenPosition);
			float rayDistance;
			// The bool result is not read; whatever distance Raycast writes is applied along the
			// ray.
			xyPlane.Raycast(ray, out rayDistance);
			return ray.origin + ray.direction * rayDistance;
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static float GetTransformZAngle(Transform in_transform)
		{
			Vector3 defaultForward = new Vector3(1, 0, 0);
			Vector3 currentForward = in_transform.TransformDirection(new Vector3(1, 0, 0));

			// Atan2 takes (x, y) here, so angles are measured from +Y toward +X. Only the x and y
			// of the direction count, so any tilt out of the plane is ignored.
			float defaultAngle = Mathf.Atan2(defaultForward.x, defaultForward.y) * Mathf.Rad2Deg;
			float currentAngle = Mathf.Atan2(currentForward.x, currentForward.y) * Mathf.Rad2Deg;

			// DeltaAngle gives default minus current, wrapped to -180..180, which is the
			// transform's counterclockwise z rotation. Rotated 90 degrees about z, its x axis
			// points along +Y: currentAngle is 0, defaultAngle is 90, and the result is 90.
			return(Mathf.DeltaAngle(currentAngle, defaultAngle));
		}

		
		
		//--------------------------------------------------------------------------------
		public static float GetQuaternionsZAngle(Quaternion in_rotation1, Quaternion in_rotation2)
		{
			Vector3 defaultForward = in_rotation1 * new Vector3(1, 0, 0);
			Vector3 currentForward = in_rotation2 * new Vector3(1, 0, 0);

			float defaultAngle = Mathf.Atan2(defaultForward.x, defaultForward.y) * Mathf.Rad2Deg;
			float currentAngle = Mathf.Atan2(currentForward.x, currentForward.y) * Mathf.Rad2Deg;

			// The result is the z angle of in_rotation2 minus that of in_rotation1. With
			// in_rotation1 at 90 degrees about z and in_rotation2 at identity, the angles are 0
			// and 90, so the result is -90.
			return(Mathf.DeltaAngle(currentAngle, defaultAngle));
		}

		
		
		//--------------------------------------------------------------------------------
		public static float Approach(float currentValue, float targetValue, float increment)
		{
			// Mathf.Sign returns 1 for zero, so a value already at target steps up and the check
			// below pulls it back.
			float sign = Mathf.Sign(targetValue - currentValue);
			currentValue += increment * sign;
			// Overshoot test: the remaining difference has flipped sign. For current 3, target 5
			// and increment 4, the value becomes 7 and the difference -2, so the result clamps to
			// 5.
			if ((targetValue - currentValue) * sign < 0f)
			{
				currentValue = targetValue;
			}
			
			return(currentValue);
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Vector3 Approach(Vector3 currentValue, Vector3 targetValue, float increment)
		{
			// Each axis moves by the full increment on its own, so a diagonal move covers more
			// than increment in length and the axes can arrive at different times.
			return new Vector3(
				Approach(currentValue.x, targetValue.x, increment),
				Approach(currentValue.y, targetValue.y, increment),
				Approach(currentValue.z, targetValue.z, increment));
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Quaternion Approach(Quaternion currentValue, Quaternion targetValue, float increment)
		{
			return Quaternion.RotateTowards(currentValue, targetValue, increment);
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Vector3 ApproachDirectional(Vector3 currentValue, Vector3 targetValue, float increment)
		{
			Vector3 difference = targetValue - currentValue;
			// The normalized form of a zero vector is zero, so equal inputs come back unchanged.
			Vector3 dir = difference.normalized;
			currentValue += increment * dir;
			// A negative dot product means the step passed the target along dir, so the value
			// snaps to target.
			if (Vector3.Dot(targetValue - currentValue, dir) < 0f)
			{
				currentValue = targetValue;
			}

			return(currentValue);
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static float Damp(float currentValue, float targetValue, float deltaTime, float dampingFactor, float tolerance=0f)
		{
			if (targetValue == currentValue)
			{
				return(targetValue);
			}
			
			// toleranceVal lies tolerance units beyond the target, on the far side from
			// currentValue. The value decays toward it, keeping dampingFactor^deltaTime of the gap
			// on each call.
			float sign = Mathf.Sign(targetValue - currentValue);
			float toleranceVal = targetValue + sign*tolerance;
			// Take current 0, target 10, factor 0.1 and deltaTime 1. With tolerance 0 the value
			// becomes 9. With tolerance 1 it aims at 11 and becomes 9.9; the next call gives
			// 10.89, which is clamped to 10.
			currentValue = toleranceVal + (currentValue - toleranceVal) * (Mathf.Pow(dampingFactor, deltaTime)); 
			
			// Clamps any overshoot past the target: for sign +1 this is min(current, target), for
			// -1 it is max(current, target).
			return(sign * Mathf.Min(sign * currentValue, sign * targetValue));
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Vector3 Damp(Vector3 currentValue, Vector3 targetValue, float deltaTime, float dampingFactor, float tolerance=0f)
		{
			return new Vector3(
				Damp(currentValue.x, targetValue.x, deltaTime, dampingFactor, tolerance),
				Damp(currentValue.y, targetValue.y, deltaTime, dampingFactor, tolerance),
				Damp(currentValue.z, targetValue.z, deltaTime, dampingFactor, tolerance));
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Quaternion Damp(Quaternion currentValue, Quaternion targetValue, float deltaTime, float dampingFactor, float tolerance=0f)
		{
			// The angle is in degrees. Identical rotations return early, which also keeps the
			// tolerance division below from dividing by zero.
			float angleDiff = Quaternion.Angle(currentValue, targetValue);
			if (angleDiff == 0f)
			{
				return(targetValue);
			}
			
			// Damps a scalar from 0 toward 1 and slerps by the result. Dividing tolerance by
			// angleDiff turns degrees into a share of the remaining turn: 1 degree over a
			// 20-degree gap is 0.05.
			return(Quaternion.Slerp(currentValue, targetValue, Damp(0f, 1f, deltaTime, dampingFactor, tolerance / angleDiff)));
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Vector3 Clamp(this Vector3 in_value, Vector3 in_min, Vector3 in_max)
		{
			// Applies Min, then Max, per component, so where in_min exceeds in_max on an axis the
			// result is in_min.
			return Vector3.Max(Vector3.Min(in_value, in_max), in_min);
		}



		//--------------------------------------------------------------------------------
		public static Vector3 ClampEulerAngles(this Vector3 in_value, Vector3 in_min, Vector3 in_max)
		{
			// Maps angles above 180 to negatives, as read from eulerAngles in 0..360, so limits
			// such as -30..30 work: 350 becomes -10. Only one 360 is subtracted per component.
			if (in_value.x > 180) in_value.x -= 360;
			if (in_value.y > 180) in_value.y -= 360;
			if (in_value.z > 180) in_value.z -= 360;

			return Vector3.Max(Vector3.Min(in_value, in_max), in_min);
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static string PreciseValue(this float in_value)
		{
	 		// The float is widened to double for DoubleToInt64Bits, so the hex digits are that
	 		// double's bit pattern. Since widening is exact, distinct floats still show distinct
	 		// patterns.
	 		return string.Format("{0} [{1}]", in_value, BitConverter.DoubleToInt64Bits(in_value).ToString("X"));
		}



		//--------------------------------------------------------------------------------
		public static string PreciseValue(this Vector2 in_value)
		{
			return string.Format("({0}, {1}) [{2}, {3}]", in_value.x, in_value.y,
				BitConverter.DoubleToInt64Bits(in_value.x).ToString("X"),
				BitConverter.DoubleToInt64Bits(in_value.y).ToString("X"));
		}



		//--------------------------------------------------------------------------------
		public static string PreciseValue(this Vector3 in_value)
		{
			return string.Format("({0}, {1}, {2}) [{3}, {4}, {5}]", in_value.x, in_value.y, in_value.z,
				BitConverter.DoubleToInt64Bits(in_value.x).ToString("X"),
				BitConverter.DoubleToInt64Bits(in_value.y).ToString("X"),
				BitConverter.DoubleToInt64Bits(in_value.z).ToString("X"));
		}



		//--------------------------------------------------------------------------------
		public static string PreciseValue(this Vector4 in_value)
		{
			return string.Format("({0}, {1}, {2}, {3}) [{4}, {5}, {6}, {7}]", in_value.x, in_value.y, in_value.z, in_value.w,
				BitConverter.DoubleToInt64Bits(in_value.x).ToString("X"),
				BitConverter.DoubleToInt64Bits(in_value.y).ToString("X"),
				BitConverter.DoubleToInt64Bits(in_value.z).ToString("X"),
				BitConverter.DoubleToInt64Bits(in_value.w).ToString("X"));
		}



		//--------------------------------------------------------------------------------
		public static string PreciseValue(this Matrix4x4 in_value)
		{
			return string.Format("[[{0}], [{1}], [{2}], [{3}]]",
				PreciseValue(in_value.GetColumn(0)), PreciseValue(in_value.GetColumn(1)), PreciseValue(in_value.GetColumn(2)), PreciseValue(in_value.GetColumn(3)));
		}



		//--------------------------------------------------------------------------------
		public static int Sign(int i)
		{
			// Unlike Mathf.Sign, which gives 1 for zero, this returns 0 for zero.
			if (i > 0) return 1;
			if (i < 0) return -1;
			return 0;
		}
		
		
		
		//--------------------------------------------------------------------------------
		public delegate float InterpolateDelegate(float in_from, float in_to, float in_alpha);
		/// <summary>
		/// The signatures match Mathf.Lerp and Vector3.Lerp, so those can be passed directly, as
		/// CosineInterpolate does with Mathf.Lerp.
		/// </summary>
		public delegate Vector3 InterpolateVector3Delegate(Vector3 in_from, Vector3 in_to, float in_alpha);



		//--------------------------------------------------------------------------------
		// map in_sourceValue in source range to a value in target range, optionally
		// using a custom interpolation function
		public static float MapRange(float in_sourceX, float in_sourceY, float in_targetX, float in_targetY,
			float in_sourceValue, InterpolateDelegate in_interpFunc=null)
		{
			// get interpolation alpha value
			float alpha = Mathf.InverseLerp(in_sourceX, in_sourceY, in_sourceValue);

			// map value
			return (in_interpFunc != null) ? in_interpFunc(in_targetX, in_targetY, alpha) :
				Mathf.Lerp(in_targetX, in_targetY, alpha);
		}



		//--------------------------------------------------------------------------------
		public static float MapRange(Vector2 in_sourceRange, Vector3 in_targetRange,
			float in_sourceValue, InterpolateDelegate in_interpFunc=null)
		{
			// Only the x and y of in_targetRange are used; a Vector2 argument converts implicitly.
			// The called overload clamps through Mathf.InverseLerp, so for source 0..10 and target
			// 100..200, the value 15 maps to 200.
			return MapRange(in_sourceRange.x, in_sourceRange.y, in_targetRange.x, in_targetRange.y, in_sourceValue, in_interpFunc);
		}



		//--------------------------------------------------------------------------------
		public static Vector3 MapRange(float in_source1, float in_source2, Vector3 in_target1, Vector3 in_target2,
			float in_sourceValue, InterpolateVector3Delegate in_interpFunc=null)
		{
			// get interpolation alpha value
			float alpha = Mathf.InverseLerp(in_source1, in_source2, in_sourceValue);

			// map value
			return (in_interpFunc != null) ? in_interpFunc(in_target1, in_target2, alpha) :
				Vector3.Lerp(in_target1, in_target2, alpha);
		}



		//--------------------------------------------------------------------------------
		// interpolate using cosine function
		public static float CosineInterpolate(float in_from, float in_to, float in_alpha)
		{
			// cos(alpha*PI) runs from 1 at alpha 0 to -1 at alpha 1, so mapping the range 1..-1
			// onto from..to gives slow-fast-slow motion. Alpha 0.5 yields the midpoint, and alpha
			// 0.25 about 14.6 percent of the way.
			float cosAlpha = Mathf.Cos(in_alpha * Mathf.PI);
			return MapRange(new Vector2(1, -1), new Vector2(in_from, in_to), cosAlpha, Mathf.Lerp);
		}

		/// <summary>
		/// Convert matrix to transform
		/// </summary>
		public static void FromMatrix4x4(this Transform transform, Matrix4x4 matrix)
		{
			// Writes local scale, rotation and position, so the matrix is taken as relative to the
			// transform's parent.
			transform.localScale = GetScale(matrix);
			transform.localRotation = GetRotation(matrix);
			transform.localPosition = GetPosition(matrix);
		}

		/// <summary>
		/// Decompose matrix into rotation
		/// </summary>
		public static Quaternion GetRotation(this Matrix4x4 matrix)
		{
			// Column 2 is taken as forward and column 1 as up. LookRotation uses only their
			// directions, so column scale does not change the result.
			return Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
		}

		/// <summary>
		/// Decompose matrix into vector
		/// </summary>
		public static Vector3 GetPosition(this Matrix4x4 matrix)
		{
			// The fourth column holds the translation of an affine matrix.
			float x = matrix.m03;
			float y = matrix.m13;
			float z = matrix.m23;

			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Decompose matrix into scale
		/// </summary>
		public static Vector3 GetScale(this Matrix4x4 m)
		{
			// Each axis scale is the length of a basis column, so it is never negative and a
			// mirrored matrix reports a positive scale.
			var x = Mathf.Sqrt(m.m00 * m.m00 + m.m10 * m.m10 + m.m20 * m.m20);
			var y = Mathf.Sqrt(m.m01 * m.m01 + m.m11 * m.m11 + m.m21 * m.m21);
			var z = Mathf.Sqrt(m.m02 * m.m02 + m.m12 * m.m12 + m.m22 * m.m22);

			return new Vector3(x, y, z);
		}

		//--------------------------------------------------------------------------------
		// ease-in: starts slow and gets faster towards the end
		// in_alpha in [0, 1], and 2<=in_exp<=3
		public static float EaseIn(float in_start, float in_end, float in_alpha, float in_exp)
		{
			// With exponent 1 this is plain Lerp. With exponent 2, alpha 0.5 gives a quarter of
			// the way.
			return Mathf.Lerp(in_start, in_end, Mathf.Pow(in_alpha, in_exp));
		}


		
		//--------------------------------------------------------------------------------
		// ease-out: starts fast and slows down towards the end
		// in_alpha in [0, 1], and 2<=in_exp<=3
		public static float EaseOut(float in_start, float in_end, float in_alpha, float in_exp)
		{
			// Mirror of EaseIn: alpha 0.5 with exponent 2 gives three quarters of the way.
			float invAlpha = 1 - Mathf.Pow(1 - in_alpha, in_exp);
			return Mathf.Lerp(in_start, in_end, invAlpha);
		}



		//--------------------------------------------------------------------------------
		// ease-in-out: starts slow, gets faster and ends slow
		// in_alpha in [0, 1], and 2<=in_exp<=3
		public static float EaseInOut(float in_start, float in_end, float in_alpha, float in_exp)
		{
			float invAlpha;
			// The first half is EaseIn squeezed into 0..0.5 and the second half is its mirror;
			// both give 0.5 at alpha 0.5. With exponent 2, alpha 0.25 gives 0.125 and alpha 0.75
			// gives 0.875.
			if (in_alpha < 0.5f)
			{
				invAlpha = 0.5f * Mathf.Pow(in_alpha * 2f, in_exp);
			}
			else // in_alpha >= 0.5f
			{
				invAlpha = 1f - 0.5f * Mathf.Pow((1f - in_alpha) * 2f, in_exp);
			}
			return Mathf.Lerp(in_start, in_end, invAlpha);
		}

		

		//--------------------------------------------------------------------------------
		public static float Ease(EaseCurve in_easeCurve, float in_start, float in_end, float in_alpha, float in_exp)
		{
			// The constant-time interpolators call this with EaseCurve.InOut and range 0..1 to get
			// eased progress.
			switch (in_easeCurve)
			{
			case EaseCurve.In: return MathUtil.EaseIn(in_start, in_end, in_alpha, in_exp);
			case EaseCurve.Out: return MathUtil.EaseOut(in_start, in_end, in_alpha, in_exp);
			case EaseCurve.InOut: return MathUtil.EaseInOut(in_start, in_end, in_alpha, in_exp);
			}

			// never happens
			return 0;
		}
		
		
		
		//--------------------------------------------------------------------------------
		public static Vector3 Ease(EaseCurve in_easeCurve, Vector3 in_from, Vector3 in_to, float in_alpha, float in_exp)
		{
			// Every axis eases with the same alpha and exponent, so the axes stay in step.
			Vector3 result;

			// interpolate each axis
			result.x = Ease(in_easeCurve, in_from.x, in_to.x, in_alpha, in_exp);
			result.y = Ease(in_easeCurve, in_from.y, in_to.y, in_alpha, in_exp);
			result.z = Ease(in_easeCurve, in_from.z, in_to.z, in_alpha, in_exp);

			return result;
		}



		//--------------------------------------------------------------------------------
		// round value to digits decimal digits
		public static float Round(float value, int digits)
		{
			float mult = Mathf.Pow(10f, digits);
			// For 3.14159 with digits 2, the value scales to 314.159, rounds to 314 and returns
			// 3.14. Mathf.Round sends halves to the even neighbour, so a scaled 12.5 becomes 12.
			return Mathf.Round(value*mult) / mult;
		}
	}
}
