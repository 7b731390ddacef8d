/*
 * Checks the maths helpers with numbers worked from their inputs: a uniform cubic spline through
 * evenly spaced points, three interpolated values (constant time, constant speed and damped), and
 * MathUtil's small functions.
 */
using Minority;
using UnityEngine;
using Xunit;

// Job 16's maths: the spline the intro camera path follows, the interpolated values the cameras blend with, MathUtil's rules.
public class MathTests
{
	/// <summary>
	/// Each point's parameter is its index, so four points give values 0 to 3; Initialize runs only
	/// after all points are added.
	/// </summary>
	private static UniformCubicSpline PathThrough(params Vector3[] in_points)
	{
		UniformCubicSpline spline = new UniformCubicSpline();
		for (int i = 0; i < in_points.Length; i++)
			spline.points.Add(new CubicSplinePoint(i, in_points[i]));
		spline.Initialize(0.5f);
		return spline;
	}

	[Fact]
	public void SplinePassesThroughItsPointsAndIsEvenlyParametrisedByLength()
	{
		UniformCubicSpline spline = PathThrough(new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(20, 0, 0), new Vector3(30, 0, 0));

		// Points 10 apart on x put value 2 at (20, 0, 0) and give a total length of 30, so length
		// 15 maps to x 15 and value 2.5 to length 25.
		Assert.True((spline.EvaluateForValue(2) - new Vector3(20, 0, 0)).magnitude < 0.01f);
		Assert.InRange(spline.GetTotalLength(), 29.5f, 30.5f);
		Assert.InRange(spline.ComputeTotalLength(10), 29.5f, 30.5f);
		Assert.InRange(spline.GetLengthForValue(1), 9.5f, 10.5f);
		Assert.InRange(spline.EvaluateForLength(15).x, 14.5f, 15.5f);
		Assert.InRange(spline.GetValueForLength(spline.GetLengthForValue(2.5f)), 2.45f, 2.55f);
		Assert.True((spline.EvaluateForLength(spline.GetTotalLength()) - new Vector3(30, 0, 0)).magnitude < 0.05f);
	}

	[Fact]
	public void ConstantTimeValueEasesAndArrivesOnTime()
	{
		InterpolatedFloat_ConstantTime value = new InterpolatedFloat_ConstantTime(1f, 2f);
		value.SetTarget(10f);

		float quarter = value.Update(0.25f);
		float half = value.Update(0.25f);
		// Half the time gives half of 10, while a quarter stays under the linear 2.5, so the value
		// eases. Setting the same target again returns false.
		Assert.InRange(quarter, 0.01f, 2.5f);
		Assert.InRange(half, 4.9f, 5.1f);
		Assert.Equal(10f, value.Update(0.5f));
		Assert.False(value.SetTarget(10f));
	}

	[Fact]
	public void ConstantSpeedAndDampedValuesNeverOvershoot()
	{
		InterpolatedFloat_ConstantSpeed speed = new InterpolatedFloat_ConstantSpeed(2f);
		speed.SetTarget(3f);
		// At 2 per second, starting from 0, one second reaches 2 and the next stops at the target
		// 3 instead of going on to 4.
		Assert.Equal(2f, speed.Update(1f));
		Assert.Equal(3f, speed.Update(1f));

		InterpolatedVector3_Damped damped = new InterpolatedVector3_Damped(0.1f);
		damped.SetTarget(new Vector3(10, -10, 0));
		// With 0.1 the first one-second step is expected to cover about 90% of the way; passing
		// true on the next update lands exactly on the target.
		Vector3 first = damped.Update(1f);
		Assert.InRange(first.x, 8.9f, 9.1f);
		Assert.InRange(first.y, -9.1f, -8.9f);
		Assert.Equal(new Vector3(10, -10, 0), damped.Update(1f, true));
	}

	[Fact]
	public void MathUtilRules()
	{
		// Approach never passes its target: from 4 toward 5 by 3 it stops at 5, and from 5 toward
		// 0 it gives 2. MapRange clamps: 50 maps to 20, the top of the output range.
		Assert.Equal(5f, MathUtil.Approach(4f, 5f, 3f));
		Assert.Equal(2f, MathUtil.Approach(5f, 0f, 3f));
		Assert.Equal(15f, MathUtil.MapRange(0f, 10f, 10f, 20f, 5f));
		Assert.Equal(20f, MathUtil.MapRange(0f, 10f, 10f, 20f, 50f));
		Assert.Equal(0.25f, MathUtil.Ease(EaseCurve.In, 0f, 1f, 0.5f, 2f));
		Assert.Equal(0.75f, MathUtil.Ease(EaseCurve.Out, 0f, 1f, 0.5f, 2f));
		Assert.Equal(0.5f, MathUtil.Ease(EaseCurve.InOut, 0f, 1f, 0.5f, 2f));
		Assert.Equal(1.23f, MathUtil.Round(1.2345f, 2));
		Assert.Equal(-1, MathUtil.Sign(-7));
	}
}
