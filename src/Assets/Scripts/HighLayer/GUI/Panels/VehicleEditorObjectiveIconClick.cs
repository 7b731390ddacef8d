/*
 * Slides a label sideways when this object is clicked and slides it back after a pause. Update
 * keeps a rest position tied to the label's printed width and recomputes it whenever the text
 * changes. OnClick tweens the label left by its width and then uses Invoke to schedule
 * BackHidding, which tweens it back to rest.
 */
using Holoville.HOTween;
using UnityEngine;

public class VehicleEditorObjectiveIconClick : MonoBehaviour 
{
    #region Public properties
    public UILabel target;
    public float delayBeforeGoingBack = 2f;
    public float animationDuration = 0.75f;

    public float offsetOnStart = 0f;
    public float offsetOnEnd;
    #endregion
    #region Internal properties
    Vector3 originalTargetPosition;
    /// <summary>
    /// If the text is empty from the start, no rest position is computed and originalTargetPosition
    /// stays the zero vector.
    /// </summary>
    string currentText = string.Empty;
    #endregion
    #region Unity cycle
    void OnEnable()
    {
    }

    void Update()
    {
        if (target != null && target.text != currentText)
        {
            float targetSize = target.font.CalculatePrintedSize(target.text, true, UIFont.SymbolStyle.None).x * target.transform.localScale.x;
            // Width is capped at lineWidth when a line width is set; e.g. a printed width of 300
            // with lineWidth 200 gives 200.
            if (target.lineWidth > 0)
            {
                targetSize = Mathf.Min(targetSize, target.lineWidth);
            }
            // Keeps y, replaces x with the width plus offsetOnStart, and zeroes z.
            target.transform.localPosition = Vector3.up * target.transform.localPosition.y + Vector3.right * targetSize + Vector3.right * offsetOnStart;
            originalTargetPosition = target.transform.localPosition;
            currentText = target.text;
        }
    }
    #endregion
    #region Events
    void OnClick()
    {
        if (target == null)
        {
            return;
        }
        // A click during the pause cancels the pending return, so the label stays out for a full
        // delay after this new slide.
        if (IsInvoking("BackHidding"))
        {
            CancelInvoke("BackHidding");
        }
        float targetSize = target.font.CalculatePrintedSize(target.text, true, UIFont.SymbolStyle.None).x * target.transform.localScale.x;
        if (target.lineWidth > 0)
        {
            targetSize = Mathf.Min(targetSize, target.lineWidth);
        }
        // Running tweens on the transform are killed, so a return slide in progress does not fight
        // the new one.
        HOTween.Kill(target.transform);
        // The target is the rest position shifted left by the width, plus offsetOnEnd. E.g. rest x
        // 250, width 200 and offsetOnEnd 10 give x 60.
        HOTween.To
        (
            target.transform,
            animationDuration,
            new TweenParms()
                .Prop("localPosition", originalTargetPosition - Vector3.right * targetSize + Vector3.right * offsetOnEnd)
                .OnComplete(delegate
                {
                    Invoke("BackHidding", delayBeforeGoingBack);
                })
        );
    }

    void BackHidding()
    {
        HOTween.To
        (
            target.transform,
            animationDuration,
            new TweenParms()
                .Prop("localPosition", originalTargetPosition)
        );
    }
    #endregion
}
