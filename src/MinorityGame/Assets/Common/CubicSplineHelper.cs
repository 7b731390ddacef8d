using System.Collections.Generic;
using UnityEngine;

namespace Minority
{
	//--------------------------------------------------------------------------------
	// represents a single spline point
	public class CubicSplinePoint
	{
		public float value; // the control value this point represents
		public Vector3 pos; // the point's position in world space
		public Vector3 tangent; // the computed tangent at the point
		/// <summary>
		/// A negative tension means ComputeTangent uses the default tension passed to it instead.
		/// </summary>
		public float tension = -1; // the tension at this point
		
		
		//----------------------------------------------------------------------------
		public CubicSplinePoint(float in_value, Vector3 in_pos, float in_tension = -1)
		{
			value = in_value;
			pos = in_pos;
			tension = in_tension;
			tangent = Vector3.zero;
		}



		//----------------------------------------------------------------------------
		// compute the tangent at this spline point based on neighboring points and a default tension
		public void ComputeTangent(Vector3 in_deltaPrev, Vector3 in_deltaNext, float in_defaultTension)
		{
			// Tension 0 keeps the full chord p[i+1]-p[i-1] and 0.5 halves it, which is the
			// Catmull-Rom tangent. Tension 1 gives a zero tangent.
			float tens = (this.tension >= 0) ? this.tension : in_defaultTension;
			// At an end point one delta is zero, so only one neighbour counts. Example: deltas
			// (1,0,0) and (3,0,0) with tension 0.5 give (2,0,0).
			tangent = (in_deltaPrev + in_deltaNext) * (1-tens);
		}
	}



	//--------------------------------------------------------------------------------
	public class CubicSpline
	{
		//----------------------------------------------------------------------------
		// A spline sample point: combines value and length along the spline,
		// so that the length can be mapped to the appropriate control value uniquely
		public class SplineSample
		{
			public float value;
			public float length;
			
			public SplineSample(float in_value, float in_length)
			{
				value = in_value;
				length = in_length;
			}
		}


		//----------------------------------------------------------------------------
		public List<CubicSplinePoint> points = new List<CubicSplinePoint>();


		
		//============================================================================
		public CubicSpline()
		{
		}
		
		
		
		//----------------------------------------------------------------------------
		// compute the tangents at all spline points
		public virtual void Initialize(float in_defaultTension)
		{
			// calculate spline point tangents
			for (int i = 0; i < points.Count; ++i)
			{
				// Tangents stay zero from the constructor until this runs. Call it again after
				// adding or moving points and before evaluating or sampling.
				points[i].ComputeTangent(
					(i > 0) ? points[i].pos - points[i-1].pos : Vector3.zero,
					(i+1 < points.Count) ? points[i+1].pos - points[i].pos : Vector3.zero,
					in_defaultTension);
			}
		}



		//----------------------------------------------------------------------------
		// evaluates a single subinterval of the spline
		//   interval indicates which interval to evaluate (startPoint = int_interval)
		//   alpha in range [0, 1] indicates distance between splinePoints (startPoint)
		//     and splinePoints (startPoint+1)
		private Vector3 EvaluateSplinePoint(int in_interval, float in_alpha)
		{
			float alphaSquared = in_alpha * in_alpha;
			float alphaCubed = in_alpha * alphaSquared;
			
			// This is the cubic Hermite form: alpha 0 returns p0 and alpha 1 returns p1, and
			// in_interval+1 must be a valid index. Tangents are used as stored, not scaled by the
			// interval's length or value span.
			Vector3 p0 = points[in_interval].pos;
			Vector3 p1 = points[in_interval + 1].pos;
			Vector3 t0 = points[in_interval].tangent;
			Vector3 t1 = points[in_interval + 1].tangent;
			return
				(2*alphaCubed - 3*alphaSquared + 1)*p0 +
				(  alphaCubed - 2*alphaSquared + in_alpha)*t0 +
				(  alphaCubed -   alphaSquared           )*t1 +
				(-2*alphaCubed + 3*alphaSquared          )*p1;
		}



		//----------------------------------------------------------------------------
		// for a given input value, finds the spline position for which the corresponding
		// computed value is closest to the given value
		public Vector3 EvaluateForValue(float in_value)
		{
			// Points must be sorted by ascending value. Values outside the first..last range clamp
			// to the end positions.
			if (points.Count == 0)
			{
				return Vector3.zero;
			}
			if (points.Count == 1 || in_value <= points[0].value)
			{
				return points[0].pos;
			}
			if (in_value >= points[points.Count-1].value)
			{
				return points[points.Count-1].pos;
			}
			for (int i = 1; i < points.Count; ++i)
			{
				if (in_value < points[i].value)
				{
					// Alpha is linear in value, not in distance, so equal value steps can give
					// unequal travel along the curve. SampleSplineUniform builds a length-to-value
					// table for that.
					return EvaluateSplinePoint(
						i-1,
						Mathf.InverseLerp(points[i-1].value, points[i].value, in_value));
				}
			}
			return points[points.Count-1].pos;
		}



		//----------------------------------------------------------------------------
		// compute the length of the entire spline, by sampling at in_samplesPerInterval
		// points in each sub-interval
		public float ComputeTotalLength(int in_samplesPerInterval)
		{
			float result = 0;
			if (points.Count < 2)
			{
				return 0;
			}
			
			// This sums a polyline through the samples, so the result approaches the arc length
			// from below as in_samplesPerInterval grows. With 0 the inner loop never runs and the
			// result is 0.
			float alpha = 1.0f / in_samplesPerInterval;
			Vector3 pos = points[0].pos;
			for (int i = 0; i < points.Count - 1; ++i)
			{
				// An interval whose end values match is not sampled. Because pos stays at its
				// start, the next interval's first step measures straight across it.
				if (points[i].value == points[i+1].value)
				{
					continue;
				}
				for (int j = 1; j <= in_samplesPerInterval; ++j)
				{
					Vector3 nextPos = EvaluateSplinePoint(i, alpha * j);
					result += (nextPos - pos).magnitude;
					pos = nextPos;
				}
			}
			
			return result;
		}



		//----------------------------------------------------------------------------
		// sample entire spline at in_samplesPerInterval points in each sub-interval
		// and output result to out_samples in a 1d array (where array[0] is the
		// spline origin and array[array.Length - 1] is the spline end)
		public void SampleSpline(out List<SplineSample> out_samples, int in_samplesPerInterval)
		{
			out_samples = new List<SplineSample>();
			float arcLength = 0;
			if (points.Count < 2)
			{
				return;
			}
			Vector3 pos = points[0].pos;
			for (int i = 0; i < points.Count - 1; ++i)
			{
				if (points[i].value == points[i+1].value)
				{
					continue;
				}
				// Each interval contributes alpha 0..(n-1)/n and the next interval supplies its
				// end; only the last interval also takes alpha 1. Example: 3 points and n = 4 give
				// 4 + 5 = 9 samples, the first at length 0.
				int samples = (i == points.Count - 2) ? in_samplesPerInterval + 1 : in_samplesPerInterval;
				for (int j = 0; j < samples; ++j)
				{
					float alpha = (float)j / in_samplesPerInterval;
					Vector3 nextPos = EvaluateSplinePoint(i, alpha);
					arcLength += (nextPos - pos).magnitude;
					// The value is lerped with the same alpha that EvaluateForValue gets from
					// InverseLerp, so a sampled value maps back to this same curve position.
					float value = Mathf.Lerp(points[i].value, points[i+1].value, alpha);
					out_samples.Add(new SplineSample(value, arcLength));
					pos = nextPos;
				}
			}
		}



		//----------------------------------------------------------------------------
		// for a given input length, finds the index for which the cumulative arcLength
		// is closest but larger than the given value
		public float FindValueForLength(float in_length, List<SplineSample> in_sampledPoints)
		{
			// This returns a value, not an index: the value interpolated between the two samples
			// whose lengths bracket in_length. Samples must be ascending by length. Lengths past
			// the last sample clamp to its value, and an empty list gives 0.
			if (in_sampledPoints.Count == 0)
			{
				return 0;
			}
			if (in_length <= in_sampledPoints[0].length)
			{
				return in_sampledPoints[0].value;
			}
			for (int i = 0; i+1 < in_sampledPoints.Count; ++i)
			{
				// The lower bound is exclusive, so a run of equal lengths is stepped over rather
				// than mapped across a zero span.
				if (in_length > in_sampledPoints[i].length && in_length <= in_sampledPoints[i+1].length)
				{
					return MathUtil.MapRange(
						in_sampledPoints[i].length,
						in_sampledPoints[i+1].length,
						in_sampledPoints[i].value,
						in_sampledPoints[i+1].value,
						in_length,
						null);
				}
			}
			return in_sampledPoints[in_sampledPoints.Count-1].value;
		}



		//----------------------------------------------------------------------------
		// sample entire spline at a uniform rate in terms of travel distance across
		// the spline
		// in_samplesPerInterval: number of samples in each sub-interval between two
		//   original spline points
		// in_valueSamplesPerInterval: number of samples to read from the value spline
		//   before sampling the output spline uniformly
		public void SampleSplineUniform(out List<SplineSample> out_samples,
			int in_samplesPerInterval,
			int in_valueSamplesPerInterval)
		{
			// get samples over value spline
			out_samples = new List<SplineSample>();
			List<SplineSample> samplesOverValueSpline;
			// in_valueSamplesPerInterval only sets the accuracy of the length-to-value table; the
			// output spacing comes from in_samplesPerInterval. With fewer than two points, both
			// lists stay empty.
			SampleSpline(out samplesOverValueSpline, in_valueSamplesPerInterval);


			// get total number of samples we want to take over the output spline
			if (samplesOverValueSpline.Count > 0)
			{
				// This uses the number of points, not intervals, and the loop below is inclusive.
				// Example: 3 points with in_samplesPerInterval 4 give 15 steps and 16 samples at
				// lengths total*0/15 .. total*15/15.
				int numSamples = (in_samplesPerInterval + 1) * points.Count;
				float totalSplineLength = samplesOverValueSpline[samplesOverValueSpline.Count-1].length;
				for (int i = 0; i <= numSamples; ++i)
				{
					float newLength = totalSplineLength * i / numSamples;
					out_samples.Add(
						new SplineSample(
							FindValueForLength(newLength, samplesOverValueSpline),
							newLength));
				}
			}
		}
	}
}
