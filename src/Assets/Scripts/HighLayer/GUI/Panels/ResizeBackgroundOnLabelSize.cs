/*
 * Stretches a background widget by setting its local scale to the measured bounds of the label's
 * parent plus a padding. This runs at Start, OnEnable and every LateUpdate while isAlwaysUpdating
 * is set, in the editor as well.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ResizeBackgroundOnLabelSize : MonoBehaviour 
{
    #region Public properties
    public UILabel labelTarget;
    public UIWidget widgetToResize;

    public Vector2 offsetSize;
    public bool isAlwaysUpdating = true;
    #endregion
    #region Unity cycle
    void Start () 
    {
        Resize();
    }

    void LateUpdate()
    {
        if (isAlwaysUpdating)
        {
            Resize();
        }
    }

    void OnEnable()
    {
        Resize();
    }
    #endregion
    #region Internal methods
    public void Resize()
    {
        // The resize is skipped until widgetToResize is attached to a panel.
        if (labelTarget == null || widgetToResize == null || widgetToResize.panel == null)
        {
            return;
        }
        Vector3 sizeRect = NGUIMath.CalculateRelativeWidgetBounds(labelTarget.transform.parent).size;
        sizeRect.x += offsetSize.x;
        sizeRect.y += offsetSize.y;
        // The existing depth scale is kept. E.g. size (200,40) with offsetSize (20,10) gives scale
        // (220,50,z).
        sizeRect.z = widgetToResize.transform.localScale.z;
        widgetToResize.transform.localScale = sizeRect;
    }
    #endregion
}
