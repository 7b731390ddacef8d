/*
 * Shifts a target widget by one fixed 2D offset while this object is hovered and by a separate
 * offset while it is pressed. On release it returns the widget to the position recorded at Start.
 */
using UnityEngine;

public class OnButtonHoverOffsetWidget : MonoBehaviour 
{
    #region Public properties
    public UIWidget target;
    public Vector2 offsetToApply;
    public Vector2 offsetToApplyOnPress;
    /// <summary>
    /// Captured once in Start, and every offset is applied relative to it, so moves made to target
    /// after Start are overwritten.
    /// </summary>
    Vector3 originalPosition;
    public bool isInstant = true;
    #endregion
    #region Unity cycle
    void Start () 
    {
        originalPosition = target.transform.localPosition;
    }
    void OnHover(bool isHover)
    {
        ApplyOffset(isHover, offsetToApply);
    }

    void OnPress(bool isPressed)
    {
        ApplyOffset(isPressed, offsetToApplyOnPress);
    }

    void ApplyOffset(bool isDown, Vector2 offset)
    {
        if (isInstant)
        {
            target.transform.localPosition = originalPosition + ((isDown) ? new Vector3(offset.x, offset.y) : Vector3.zero);
        }
        else
        {
            // The tweened path moves over 0.2 seconds toward the same point the instant path would
            // set.
            TweenPosition.Begin(target.gameObject, 0.2f, originalPosition + ((isDown) ? new Vector3(offset.x, offset.y) : Vector3.zero));
        }
    }
    #endregion
}
