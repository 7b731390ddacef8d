/*
 * Keeps one transform placed beside a widget group by adding that group's measured size, scaled
 * per axis and then offset, to the label's local position. Resize runs at Start, on OnActivate,
 * and in every LateUpdate while isAlwaysUpdating is set; ExecuteInEditMode makes it run in the
 * editor too.
 */
using UnityEngine;

[ExecuteInEditMode]
public class OffsetTransformOnWidgetSize : MonoBehaviour
{
    #region Public properties
    public UIWidget labelTarget;
    public Transform widgetToMove;
	
    public Vector2 offsetPosition; 
    public Vector3 multiplierDirection = Vector3.one;

    public bool isAlwaysUpdating = true;
    #endregion
    void Start () 
    {
        if (widgetToMove == null)
        {
            widgetToMove = transform;
        }
        Resize();
    }
    void LateUpdate()
    {
        if (isAlwaysUpdating)
        {
            Resize();
        }
    }
    void OnActivate()
    {
        Resize();
    }

    private void Resize()
    {
        if (labelTarget == null || widgetToMove == null)
        {
            return;
        }
        // Bounds are measured over the label's parent, so sibling widgets count toward the size,
        // not only labelTarget.
        Vector3 sizeRect = NGUIMath.CalculateRelativeWidgetBounds(labelTarget.transform.parent).size;

        // Depth is dropped before scaling, so the moved transform keeps the label's z. E.g. size
        // (120,30), multiplier (1,0) and offset (10,0) give a shift of (130,0).
        sizeRect.z = 0f;
        sizeRect.x *= multiplierDirection.x;
        sizeRect.y *= multiplierDirection.y;
        sizeRect.z *= multiplierDirection.z;

        sizeRect.x += offsetPosition.x;
        sizeRect.y += offsetPosition.y;

        Vector3 localPositionResult = labelTarget.transform.localPosition + sizeRect;

        // Converts from the label parent's space to the moved transform's parent space, so the two
        // may sit under different parents.
        localPositionResult = labelTarget.transform.parent.TransformPoint(localPositionResult);
        localPositionResult = widgetToMove.transform.parent.InverseTransformPoint(localPositionResult);

        widgetToMove.transform.localPosition = localPositionResult;
    }
}
