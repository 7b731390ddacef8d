/*
 * Jitters this object's transform around the pose it had when shaking began, with an intensity
 * that HOTween animates over time. StartShaking sets the mode fields, starts a tween on
 * currentShakeIntensity and launches the ShakeObj coroutine. When the tween completes, StopShaking
 * runs the callback, stops coroutines and restores the saved position and rotation. A StartShaking
 * call made while a shake is running is ignored.
 */
using UnityEngine;
using System.Collections;
using Holoville.HOTween;

public class ShakeObject : MonoBehaviour 
{
    #region Public properties
    /// <summary>
    /// StartShaking tweens this field by name, and ShakeObj reads it every frame as the jitter
    /// radius.
    /// </summary>
    [HideInInspector]
    public float currentShakeIntensity = 0f;
    #endregion
    #region Private properties
    private bool isLocal = false;
    private float currentShakeIntensityRef = 0f;
    private Vector3 originPosition;
    private Quaternion originRotation;
    private bool isShaking = false;
    private bool shakeRotationToo = false;
    private System.Action callback = null;
    #endregion
    #region Unity events
    void Start () 
    {
        
    }
    #endregion
    #region Public methods
    /// <summary>
    /// growingUp picks the direction: true ramps from 0 up to shakeIntensity, and false decays from
    /// shakeIntensity to 0. With yoyoCurve the tween lasts time/2 and plays twice as a yoyo, so the
    /// intensity reaches the end value and comes back within time. E.g. time 1 with growingUp true
    /// peaks at 0.5 s and ends at 0.
    /// </summary>
    public void StartShaking(float shakeIntensity, bool growingUp, float time, bool yoyoCurve, bool isLocal, bool shakeRotationToo, System.Action callback = null)
    {
        if (isShaking)
        {
            return;
        }
        this.callback = callback;
        this.isShaking = true;
        this.isLocal = isLocal;
        this.shakeRotationToo = shakeRotationToo;
        float finalShakeIntensity = (growingUp) ? shakeIntensity : 0f;
        currentShakeIntensity = (growingUp) ? 0f : shakeIntensity;
        if (!yoyoCurve)
        {
            HOTween.To(this, time, new TweenParms().Prop("currentShakeIntensity", finalShakeIntensity).OnComplete(StopShaking));
        }
        else
        {
            HOTween.To(this, time / 2f, new TweenParms().Prop("currentShakeIntensity", finalShakeIntensity).Loops(2, LoopType.Yoyo).Ease(EaseType.EaseInOutSine).OnComplete(StopShaking));
        }
        // The coroutine's first step runs inside this call, so the origin pose is recorded before
        // any jitter is applied.
        StartCoroutine(ShakeObj());
    }
    public void StartShaking(float in_shakeIntensity)
    {
        // Default shake: decays from in_shakeIntensity to 0 over 0.5 seconds in local space,
        // moving position only, with no callback.
        StartShaking(in_shakeIntensity, false, 0.5f, false, true, false);
    }
    public void StopShaking()
    {
        // The callback runs before the pose is restored, so it sees the last jittered transform.
        if (this.callback != null)
        {
            this.callback();
        }
        isShaking = false;
        // Ends the ShakeObj loop at once; any other coroutine on this component stops as well.
        StopAllCoroutines();    
        if (!isLocal)
        {
            transform.position = originPosition;
            transform.rotation = originRotation;
        }
        else
        {
            transform.localPosition = originPosition;
            transform.localRotation = originRotation;
        }
    }
    #endregion
    #region Internal methods
    private IEnumerator ShakeObj()
    {
        if (isLocal)
        {
            originPosition = transform.localPosition;
            originRotation = transform.localRotation;
        }
        else
        {
            originPosition = transform.position;
            originRotation = transform.rotation;
        }
        while (isShaking)
        {
            // Offsets are sampled inside a sphere of radius currentShakeIntensity and z is
            // discarded, so the object moves only in its XY plane.
            Vector3 randomPosition = Random.insideUnitSphere * currentShakeIntensity;
            Vector3 newPosition = originPosition + new Vector3(randomPosition.x, randomPosition.y, 0);
            // Each quaternion component is nudged by up to 0.2 times the intensity; this is
            // applied only when shakeRotationToo is set.
            Quaternion newRotation = new Quaternion(originRotation.x + Random.Range(-currentShakeIntensity, currentShakeIntensity) * 0.2f, originRotation.y + Random.Range(-currentShakeIntensity, currentShakeIntensity) * 0.2f, originRotation.z + Random.Range(-currentShakeIntensity, currentShakeIntensity) * 0.2f, originRotation.w + Random.Range(-currentShakeIntensity, currentShakeIntensity) * 0.2f);
            if (isLocal)
            {
                transform.localPosition = newPosition;
                if (shakeRotationToo)
                {
                    transform.localRotation = newRotation;
                }
            }
            else
            {
                transform.position = newPosition;
                if (shakeRotationToo)
                {
                    transform.rotation = newRotation;
                }
            }
            // Yields one frame per step, so a new offset is drawn every frame until isShaking
            // turns false.
            yield return null;
        }
    }
    #endregion
}
