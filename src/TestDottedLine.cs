/*
 * Draws a dashed line from point1 to point2 as one LineRenderer child per dash. The line is
 * rebuilt in Update whenever MarkDirty has been called and at least one segment type exists.
 * Segment types are used in order, then repeat from firstLoopingSegment (clamped to the last)
 * until the line's length is covered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TestDottedLine : MonoBehaviour
{
	[Serializable]
	public class SegmentType
	{
		public Color color;
		public Material material;
		public float length;
	}

	public List<SegmentType> segments;
	public int firstLoopingSegment;
	public float lineWidth = 0.1f;
	public Vector3 point1;
	public Vector3 point2;

	private bool isDirty;
	private Transform parentTransform;

	void Start()
	{
		GameObject parentObject = new GameObject("LineRenderers");
		parentTransform = parentObject.transform;
		parentTransform.parent = transform;

		isDirty = true;
	}

	public void MarkDirty()
	{
		isDirty = true;
	}

	void Update()
	{
		if(isDirty && segments.Count > 0)
		{
			// Destroy existing line renderers.
			foreach (Transform child in parentTransform)
			{
				Destroy(child.gameObject);
			}

			// Update the line renderers.
			isDirty = false;

			Vector3 difference = point2 - point1;
			float totalLength = difference.magnitude;
			Vector3 unitVector = difference / totalLength;
			float coveredLength = 0.0f;
			Vector3 currentPoint = point1;
			int currentSegment = 0;
			float loopStartLength = -1.0f;

			// The last dash is cut at the end point, e.g. lengths 1 and 0.5 on a 2.2 line give
			// dashes ending at 1, 1.5, 2 and 2.2. If a whole loop adds no length, the loop stops
			// instead of spinning.
			while(coveredLength < totalLength)
			{
				coveredLength = Mathf.Min(coveredLength + segments[currentSegment].length, totalLength);
				Vector3 nextPoint = point1 + coveredLength * unitVector;

				// Instantiate new line renderer.
				GameObject lineObject = new GameObject("line");
				lineObject.transform.parent = parentTransform;
				LineRenderer lineRenderer = lineObject.AddComponent<LineRenderer>();
				lineRenderer.SetVertexCount(2);
				lineRenderer.SetColors(segments[currentSegment].color, segments[currentSegment].color);
				lineRenderer.SetPosition(0, currentPoint);
				lineRenderer.SetPosition(1, nextPoint);
				lineRenderer.SetWidth(lineWidth, lineWidth);
				lineRenderer.material = segments[currentSegment].material;

				currentPoint = nextPoint;
				currentSegment++;
				if(currentSegment == segments.Count)
				{
					currentSegment = Mathf.Min(firstLoopingSegment, segments.Count - 1);
					if(coveredLength <= loopStartLength)
					{
						break;
					}
					loopStartLength = coveredLength;
				}
			}
		}
	}
}
