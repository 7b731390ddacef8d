using System;
using System.Collections.Generic;
using UnityEngine;
using Minority;

/// <summary>
/// Camera path for use in cutscenes.  Path is spline based using control points.  
/// Supports context blending based on which part of the path the camera is currently on
/// </summary>
[Serializable]
public class CameraPath : MonoBehaviour
{
    public List<CameraPathPoint> points = new List<CameraPathPoint>();

    [HideInInspector]
    public UniformCubicSpline spline;
    private List<CameraPathPoint> followPoints;

    public float currentTime = -1.0f;
    public Vector3 currentPosition = Vector3.zero;

    public float splineTension = 0.5f;
    public float moveSpeed = 15.0f;

    private List<CameraContextStringBlend> activeContextStringBlends = new List<CameraContextStringBlend>();
    private TestCameraFollower cameraFollower;
    private List<CameraContextStringBlend> pathContextStringBlends = new List<CameraContextStringBlend>();

    public static bool displaySplinePath = true;

    /// <summary>
    /// Returns the length relative to a path index (so 0.5 is halfway between the first and second point)
    /// </summary>
    public float GetLengthAtPathIndexRatio(float in_pathIndexRatio)
    {
        // Example: with point lengths 0, 10, 30, ratio 1.25 lerps 10..30 at 0.25, giving 15.
        // Negative ratios give 0, and ratios at or past the last point give its length.
        int lowerIndex = Mathf.FloorToInt(in_pathIndexRatio);
        if (lowerIndex < 0 || points.Count == 0)
            return 0.0f;

        if (lowerIndex >= points.Count - 1)
            return points[points.Count - 1].splineLength;

        return Mathf.Lerp(points[lowerIndex].splineLength, points[lowerIndex + 1].splineLength, (in_pathIndexRatio - lowerIndex));
    }

    public void InitializeSpline()
    {
        spline = new UniformCubicSpline();
        // Deleted points are dropped first, so spline indices match list indices.
        points.RemoveAll((x) => x == null);
        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            spline.points.Add(new CubicSplinePoint(pointIndex, points[pointIndex].transform.position, points[pointIndex].splineTension));
        }

        spline.Initialize(splineTension);

        //Fill out the time metadata for each of the points, which can be used for outputting visualization
        float cumulativeTimeSoFar = 0.0f;
        followPoints = new List<CameraPathPoint>();
        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            points[pointIndex].cameraPath = this;
            points[pointIndex].splineLength = spline.GetLengthForValue(pointIndex);

            // Only paused points plus the first and last become follow points. The camera stops
            // only at these; the other points just shape the curve.
            if (points[pointIndex].pause != IntroCameraPause.None || pointIndex == 0 || pointIndex == points.Count - 1)
            {
                int followPointIndex = followPoints.Count;
                followPoints.Add(points[pointIndex]);
                
                if (followPointIndex > 0)
                {
                    // Travel time is length over speed. For example, 30 units at moveSpeed 15
                    // takes 2 s.
                    cumulativeTimeSoFar += (followPoints[followPointIndex].splineLength - followPoints[followPointIndex - 1].splineLength) / moveSpeed;
                }

                followPoints[followPointIndex].arriveTime = cumulativeTimeSoFar;
                switch (followPoints[followPointIndex].pause)
                {
                    // A pause pushes leaveTime past arriveTime by 0.25, 0.75 or 1.35 s. None adds
                    // nothing.
                    case IntroCameraPause.Short: cumulativeTimeSoFar += 0.25f; break;
                    case IntroCameraPause.Medium: cumulativeTimeSoFar += 0.75f; break;
                    case IntroCameraPause.Long: cumulativeTimeSoFar += 1.35f; break;
                }

                followPoints[followPointIndex].leaveTime = cumulativeTimeSoFar;
            }
        }

        //Create a list of the context blends from our points
        List<CameraContextStringBlend> flattenedContextStringBlends = new List<CameraContextStringBlend>();
        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            if (points[pointIndex].context != null)
            {
                // Ratios are offsets from this point's index. The defaults −0.5..0.5 span from
                // halfway back to the previous point to halfway on to the next.
                float inStart = GetLengthAtPathIndexRatio(points[pointIndex].contextBlendInStartRatio + pointIndex);
                float inEnd = GetLengthAtPathIndexRatio(points[pointIndex].contextBlendInEndRatio + pointIndex);
                float outStart = GetLengthAtPathIndexRatio(points[pointIndex].contextBlendOutStartRatio + pointIndex);
                float outEnd = GetLengthAtPathIndexRatio(points[pointIndex].contextBlendOutEndRatio + pointIndex);

                // If a length lands exactly on a follow point, the start times take its leaveTime
                // and the end times its arriveTime.
                float inStartTime = FindMaxTimeForLength(inStart);
                float inEndTime = FindMinTimeForLength(inEnd);
                float outStartTime = FindMaxTimeForLength(outStart);
                float outEndTime = FindMinTimeForLength(outEnd);

                foreach (var context in points[pointIndex].context.conditions)
                {
                    flattenedContextStringBlends.Add(new CameraContextStringBlend(context, inStartTime, inEndTime, outStartTime, outEndTime));
                }
            }
        }

        //combine the blends for the same string
        Color[] blendEditorColors = { Color.red, Color.yellow, Color.green, Color.blue, Color.black, Color.white, Color.magenta, Color.cyan };
        int colorAndStringIndex = 0;
        pathContextStringBlends = new List<CameraContextStringBlend>();
        for (int blendIndex = 0; blendIndex < flattenedContextStringBlends.Count; blendIndex++)
        {
            CameraContextStringBlend blend = flattenedContextStringBlends[blendIndex];
            // The first search finds any earlier blend of this string, only to reuse its colour
            // index. The second finds one whose blend-out reaches this blend-in; that blend is
            // merged by extending its out times and keeping its in times.
            CameraContextStringBlend foundBlendForSameStringWithoutCrossover = pathContextStringBlends.Find((b) => b.contextString == blend.contextString);
            CameraContextStringBlend foundBlendForSameStringWithCrossover = pathContextStringBlends.Find((b) => b.contextString == blend.contextString && b.blendOutEndTime >= blend.blendInStartTime);
            if (foundBlendForSameStringWithCrossover != null)
            {
                foundBlendForSameStringWithCrossover.blendOutEndTime = Mathf.Max(blend.blendOutEndTime, foundBlendForSameStringWithCrossover.blendOutEndTime);
                foundBlendForSameStringWithCrossover.blendOutStartTime = Mathf.Max(blend.blendOutStartTime, foundBlendForSameStringWithCrossover.blendOutStartTime);
                // Every blend of one string shares an index and colour. New strings take the next
                // index, and colours wrap after eight.
                foundBlendForSameStringWithCrossover.uniqueStringIndex = foundBlendForSameStringWithoutCrossover != null ? foundBlendForSameStringWithoutCrossover.uniqueStringIndex : colorAndStringIndex++;
                foundBlendForSameStringWithCrossover.color = blendEditorColors[foundBlendForSameStringWithCrossover.uniqueStringIndex % blendEditorColors.Length];
            }
            else
            {
                pathContextStringBlends.Add(blend);
                blend.uniqueStringIndex = foundBlendForSameStringWithoutCrossover != null ? foundBlendForSameStringWithoutCrossover.uniqueStringIndex : colorAndStringIndex++;
                blend.color = blendEditorColors[blend.uniqueStringIndex % blendEditorColors.Length];
            }
        }
    }

    private List<CameraContextStringBlend> GetContextStringBlendsForTime(float in_time)
    {
        List<CameraContextStringBlend> result = new List<CameraContextStringBlend>();
        foreach (CameraContextStringBlend blend in pathContextStringBlends)
        {
            //We don't include the in blend right at the start becaause we know where we're starting already
            if (in_time >= blend.blendInStartTime && in_time < blend.blendOutStartTime)
            {
                result.Add(blend);
            }
        }
        return result;
    }

    private Vector3 EvaluateForTime(float in_time)
    {
        if (spline == null)
            InitializeSpline();

        for (int followPointIndex = 0; followPointIndex < followPoints.Count; followPointIndex++)
        {
            // Between follow points, time from the previous leaveTime to this arriveTime is eased
            // (InOut, exponent 2) onto the spline length between them.
            if (followPointIndex > 0 && in_time <= followPoints[followPointIndex].arriveTime)
            {
                float normalizedMoveTime = MathUtil.MapRange(followPoints[followPointIndex - 1].leaveTime, followPoints[followPointIndex].arriveTime, followPoints[followPointIndex - 1].splineLength, followPoints[followPointIndex].splineLength, in_time, (min, max, t) => MathUtil.Ease(EaseCurve.InOut, min, max, t, 2.0f));
                return spline.EvaluateForLength(normalizedMoveTime);
            }

            else if (in_time <= followPoints[followPointIndex].leaveTime || followPointIndex == followPoints.Count - 1)
            {
                return spline.EvaluateForLength(followPoints[followPointIndex].splineLength);
            }
        }

        // This is reached only when there are no follow points.
        return Vector3.zero;
    }

    private float FindMinTimeForLength(float in_length)
    {
        float minTime, maxTime;
        FindTimeRangeForLength(in_length, out minTime, out maxTime);
        return minTime;
    }

    private float FindMaxTimeForLength(float in_length)
    {
        float minTime, maxTime;
        FindTimeRangeForLength(in_length, out minTime, out maxTime);
        return maxTime;
    }

    private void FindTimeRangeForLength(float in_length, out float out_minTime, out float out_maxTime)
    {
        if (spline == null)
            InitializeSpline();

        // A length of exactly 0 maps to the first point's arrive..leave window. Negative lengths,
        // or no follow points, give 0.
        if (in_length <= 0.0f)
        {
            if (followPoints.Count > 0 && in_length == 0.0f)
            {
                out_minTime = followPoints[0].arriveTime;
                out_maxTime = followPoints[0].leaveTime;
            }
            else
            {
                out_minTime = 0.0f;
                out_maxTime = 0.0f;
            }
            
            return;
        }
        
        for (int followPointIndex = 1; followPointIndex < followPoints.Count; followPointIndex++)
        {
            if (in_length < followPoints[followPointIndex].splineLength)
            {
                // This maps a length back to a time between neighbouring follow points with an
                // InOut ease of exponent 0.5. EvaluateForTime uses exponent 2.
                out_minTime = MathUtil.MapRange(followPoints[followPointIndex - 1].splineLength, followPoints[followPointIndex].splineLength, followPoints[followPointIndex - 1].leaveTime, followPoints[followPointIndex].arriveTime, in_length, (min, max, t) => MathUtil.Ease(EaseCurve.InOut, min, max, t, 0.5f));
                out_maxTime = out_minTime;
                return;
            }
            else if (in_length == followPoints[followPointIndex].splineLength)
            {
                out_minTime = followPoints[followPointIndex].arriveTime;
                out_maxTime = followPoints[followPointIndex].leaveTime;
                return;
            }
        }

        // Lengths at or beyond the last follow point clamp to the end of the path.
        out_minTime = followPoints[followPoints.Count - 1].leaveTime;
        out_maxTime = followPoints[followPoints.Count - 1].leaveTime;
    }

    public float GetDuration()
    {
        if (followPoints.Count <= 0)
            return 0.0f;
        // The duration includes the last point's pause.
        return followPoints[followPoints.Count - 1].leaveTime;
    }

    public void StartFollowPath(TestCameraFollower in_follower)
    {
        currentTime = 0.0f;
        cameraFollower = in_follower;
        UpdateFollowPath(0.0f);
    }

    public void EndFollowPath()
    {
        // −1 marks the path as inactive (see IsActive). Passing null removes every active context.
        currentTime = -1.0f;
        UpdateContextStringBlends(null);
    }

    public bool IsActive()
    {
        return currentTime >= 0.0f;
    }

    private void UpdateContextStringBlends(List<CameraContextStringBlend> in_contextStringBlends)
    {
        //for each desired context that isn't in our active contexts, add it
        if (in_contextStringBlends != null)
        {
            foreach (var newBlend in in_contextStringBlends)
            {
                // Only newly required contexts are added, over their blend-in duration. Those no
                // longer present are removed over their blend-out duration. Contexts present in
                // both lists are left untouched.
                if (activeContextStringBlends == null || !activeContextStringBlends.Exists((b) => b.contextString == newBlend.contextString))
                {
                    cameraFollower.AddContext(new ConditionSet(newBlend.contextString), newBlend.blendInEndTime - newBlend.blendInStartTime);
                }
            }
        }
        
        //for each context in our active contexts that isn't in there, remove it
        if (activeContextStringBlends != null)
        {
            foreach (var oldBlend in activeContextStringBlends)
            {
                if (in_contextStringBlends == null || !in_contextStringBlends.Exists((b) => b.contextString == oldBlend.contextString))
                {
                    cameraFollower.RemoveContext(new ConditionSet(oldBlend.contextString), oldBlend.blendOutEndTime - oldBlend.blendOutStartTime);
                }
            }
        }

        // The list reference is kept for comparison on the next update.
        activeContextStringBlends = in_contextStringBlends;
    }

    public void UpdateFollowPath(float in_deltaTime)
    {
        if (currentTime >= 0)
        {
            currentTime += in_deltaTime;

            currentPosition = EvaluateForTime(currentTime);
            List<CameraContextStringBlend> contextStringBlendsForCurrentTime = GetContextStringBlendsForTime(currentTime);

            UpdateContextStringBlends(contextStringBlendsForCurrentTime);

            // The position and contexts for the final frame are applied before EndFollowPath
            // removes all contexts.
            if (currentTime >= GetDuration())
                EndFollowPath();
        }
    }

    public bool HasPath()
    {
        return points.Count > 0;
    }

    public void OnDrawGizmosSelected()
    {
        DrawCameraPathSpline();
    }

    public void DrawCameraPathSpline()
    {
        if (!displaySplinePath)
            return;

        if (spline != null)
        {
            spline.DrawGizmoSplineAlongLength(200, new Color(0.0f, 0.0f, 1.0f), true, true, false, false);
            
            //draw a line orthogonal to the spline occasionally
            if (followPoints.Count > 0)
            {
                float totalMovementDuration = followPoints[followPoints.Count - 1].leaveTime;
                // Ticks are drawn every 0.1 s. Red means the camera is not moving there, for
                // example during a pause. Length grows from 0.25 to 5 over the path to show
                // direction.
                for (float time = 0.0f; time <= totalMovementDuration; time += 0.1f)
                {
                    Vector3 currentPosition = EvaluateForTime(time - 0.05f);
                    Vector3 desiredPosition = EvaluateForTime(time);

                    Vector3 normal = Vector3.up;
                    if (currentPosition == desiredPosition)
                    {
                        Gizmos.color = Color.red;
                    }
                    else
                    {
                        normal = Vector3.Cross(desiredPosition - currentPosition, Vector3.forward).normalized;
                        Gizmos.color = Color.green;
                    }

                    float lineLength = MathUtil.MapRange(0.0f, totalMovementDuration, 0.25f, 5.0f, time);
                    Gizmos.DrawLine(currentPosition - normal * 0.5f, currentPosition + normal * lineLength);
                }
            }

            foreach (var blend in pathContextStringBlends)
            {
                // Each distinct string is drawn 0.25 further out, so overlapping blends of
                // different strings stay separable.
                float indexLength = blend.uniqueStringIndex * 0.25f;

                Gizmos.color = blend.color;
                
                Vector3 start = EvaluateForTime(blend.blendInStartTime);
                Vector3 previousEnd = start;
                float increment = 0.01f;
                for (float time = blend.blendInStartTime; time < blend.blendOutEndTime + increment; time += increment)
                {
                    Vector3 thisEnd = EvaluateForTime(time);

                    Vector3 normal = Vector3.up;
                    // While the camera is stationary, the previous sample is used as the reference
                    // so a normal can still be formed later.
                    if (thisEnd == start)
                    {
                        start = EvaluateForTime(time - increment);
                    }
                    else
                    {
                        normal = Vector3.Cross(thisEnd - start, Vector3.forward).normalized;
                    }

                    float contextBlendRatio = 1.0f;
                    if (time < blend.blendInEndTime)
                    {
                        contextBlendRatio = MathUtil.MapRange(blend.blendInStartTime, blend.blendInEndTime, 0.0f, 1.0f, time, (min, max, t) => MathUtil.Ease(EaseCurve.InOut, min, max, t, 2.0f));
                    }
                    else if (time > blend.blendOutStartTime)
                    {
                        contextBlendRatio = MathUtil.MapRange(blend.blendOutStartTime, blend.blendOutEndTime, 1.0f, 0.0f, time, (min, max, t) => MathUtil.Ease(EaseCurve.InOut, min, max, t, 2.0f));
                    }

                    float lineLength = Mathf.Lerp(0.0f, 3.0f + indexLength, contextBlendRatio);

                    Vector3 positionPoint = thisEnd + normal * lineLength;
                    Gizmos.DrawLine(previousEnd, positionPoint);
                    
                    start = thisEnd;
                    previousEnd = positionPoint;
                }
            }
        }
    }
}
