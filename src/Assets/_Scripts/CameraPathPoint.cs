/*
 * One point on a camera path, holding context blend ratios, a pause length, spline tension and a
 * condition set, plus hidden timing and spline length fields. Selecting it in the editor draws its
 * owning path's spline.
 */
using System;
using UnityEngine;

/// <summary>
/// Simple class containing a point and a few attributes
/// </summary>
[Serializable]
public class CameraPathPoint : MonoBehaviour
{
    public float contextBlendInStartRatio = -0.5f;
    public float contextBlendInEndRatio = 0.0f;
    public float contextBlendOutStartRatio = 0.0f;
    public float contextBlendOutEndRatio = 0.5f;

    [HideInInspector]
    public CameraPath cameraPath;
    
    [HideInInspector]
    public float arriveTime = 0.0f;
    [HideInInspector]
    public float leaveTime = 0.0f;
    public IntroCameraPause pause = IntroCameraPause.Medium;
    public float splineTension = -1.0f;
    public ConditionSet context = new ConditionSet();

    [HideInInspector]
    public float splineLength = -1.0f;

    void OnDrawGizmosSelected()
    {
        if (cameraPath != null)
            cameraPath.DrawCameraPathSpline();
    }
}
