/*
 * Extends CubicSpline with arc-length lookups. Initialize samples the spline into a table that
 * pairs each spline parameter ("value") with the distance along the curve ("length"). The getters
 * search that table and interpolate between neighbouring samples to convert in either direction,
 * so EvaluateForLength can place points by distance. Until Initialize has filled the table, the
 * conversions and GetTotalLength return 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Minority
{
	public class UniformCubicSpline : CubicSpline
	{
		/// <summary>
		/// The lookups assume that both value and length rise along this list, because they stop at
		/// the first sample that exceeds the query.
		/// </summary>
		List<SplineSample>		uniformSamples			= null;
		public int uniformSamplesDensity = 30;
		/// <summary>
		/// Number of samples requested from SampleSpline when the lookup table is built.
		/// </summary>
		public int valueSamplesDensity = 100;

		public UniformCubicSpline()
		{
		}

		public override void Initialize(float in_defaultTension)
		{
			base.Initialize(in_defaultTension);

			// Cached data for easier lookups
			SampleSpline(out uniformSamples, valueSamplesDensity);
		}

		public Vector3 EvaluateForLength(float in_length)
		{
			return EvaluateForValue(GetValueForLength(in_length));
		}

		/// <summary>
		/// Lengths are clamped to the first and last samples. Otherwise a linear search finds the
		/// first sample whose length exceeds the query, and MapRange is applied between that sample
		/// and the one before it; for example, with sample lengths 0, 4 and 10, a length of 7 uses
		/// the samples at 4 and 10.
		/// </summary>
		public float GetValueForLength(float in_length)
		{
			if (uniformSamples == null || uniformSamples.Count == 0) return 0f;
			if (in_length <= 0f) return uniformSamples[0].value;
			if (in_length >= uniformSamples[uniformSamples.Count - 1].length)
				return uniformSamples[uniformSamples.Count - 1].value;

			for (int i = 1; i < uniformSamples.Count; i++)
				if (in_length < uniformSamples[i].length)
					return MathUtil.MapRange( 	uniformSamples[i - 1].length, uniformSamples[i].length,
												uniformSamples[i - 1].value, uniformSamples[i].value,
												in_length);

			return uniformSamples[uniformSamples.Count - 1].value;
		}

		public float GetLengthForValue(float in_value)
		{
			if (uniformSamples == null || uniformSamples.Count == 0) return 0f;
			// With a single sample there is no range to map, so every value gives length 0.
			if (uniformSamples.Count == 1) return 0f;
			if (in_value <= uniformSamples[0].value) return 0f;
			if (in_value >= uniformSamples[uniformSamples.Count - 1].value)
				return uniformSamples[uniformSamples.Count - 1].length;

			for (int i = 1; i < uniformSamples.Count; i++)
				if (in_value < uniformSamples[i].value)
					return MathUtil.MapRange( 	uniformSamples[i - 1].value, uniformSamples[i].value,
												uniformSamples[i - 1].length, uniformSamples[i].length,
												in_value );

			return uniformSamples[uniformSamples.Count - 1].length;
		}

		public float GetTotalLength()
		{
			if (uniformSamples == null || uniformSamples.Count == 0) return 0f;
			// The last sample's length is the total, so the table's lengths are cumulative from
			// the start of the curve.
			return uniformSamples[uniformSamples.Count - 1].length;
		}

		// GIZMOS
		public void DrawGizmoSplineAlongLength( int in_numPoints,
												Color in_curveColor,
												bool in_drawCurve,
												bool in_drawTangents,
												bool in_drawNormals,
												bool in_drawLengthError )
		{
			float length = GetTotalLength();
			// A fixed 200 samples spaced evenly by length are drawn; in_numPoints and
			// in_curveColor do not change the result.
			int numSamples = 200;
			Vector3 prevPoint = EvaluateForLength(0f);
			for (int i = 1; i < numSamples; i++ )
			{
				float u = length * ((float)i / (numSamples - 1));
				Vector3 point = EvaluateForLength(u);
				// Crossing the step with Vector3.back gives a unit direction perpendicular to the
				// curve in the XY plane.
				Vector3 dir = Vector3.Cross(point - prevPoint, Vector3.back).normalized;
				if (in_drawCurve)
				{
					Gizmos.color = new Color(0, 0, 1f);
					Gizmos.DrawLine(prevPoint, point);
				}
				if (in_drawNormals && i % 10 == 0)
				{
					Gizmos.color = new Color(0.5f, 0.5f, 1f);
					Gizmos.DrawLine(point, point + dir * 1f);
					Gizmos.DrawLine(point, point - dir * 1f);
				}
				if (in_drawLengthError)
				{
					float prevU = length * ((float)(i - 1) / (numSamples - 1));
					// um is the length step that was requested, and segmentLength is the
					// straight-line distance actually covered, so the red line, scaled by 100,
					// shows how far the length table drifts from even spacing.
					float um = (u - prevU);
					float segmentLength = (point - prevPoint).magnitude;

					Vector3 pm = Vector3.Lerp (prevPoint, point, 0.5f);

					Gizmos.color = new Color(1, 0, 0f);
					Gizmos.DrawLine(pm, pm + dir * 100f * (segmentLength - um));

				}

				prevPoint = point;
			}

			if (in_drawTangents)
			{
				Gizmos.color = new Color(1f, 1f, 0f);
				for( int i = 0; i < points.Count; i++ )
				{
					// Each control point gets yellow lines covering 30% of its tangent on both
					// sides.
					Gizmos.DrawLine( Vector3.Lerp( points[i].pos, points[i].pos - points[i].tangent, 0.3f ), points[i].pos );
					Gizmos.DrawLine( Vector3.Lerp( points[i].pos, points[i].pos + points[i].tangent, 0.3f ), points[i].pos );

				}
			}
		}
	}
}
