/*
 * Scales widgetToResize to the measured size of target's parent plus offsetSize, in play and edit
 * mode. If no widget is assigned, Start falls back to a UIWidget on the same object before its
 * first resize.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ResizeBackgroundOnWidgetSize : MonoBehaviour 
{
    #region Public properties
    public UIWidget target;
    public UIWidget widgetToResize;

    public Vector2 offsetSize;

    public bool isAlwaysUpdating = true;
    #endregion
    #region Unity cycle
    void Start () 
    {
        // OnEnable runs before Start. When widgetToResize is left empty, the first OnEnable resize
        // happens before this fallback and returns early.
        if (widgetToResize == null && GetComponent<UIWidget>() != null)
        {
            widgetToResize = GetComponent<UIWidget>(); 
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

    void OnEnable()
    {
        Resize();
    }
    #endregion
    #region Internal methods
    private void Resize()
    {
        if (target == null || widgetToResize == null || widgetToResize.panel == null)
        {
            return;
        }
        Vector3 sizeRect = NGUIMath.CalculateRelativeWidgetBounds(target.transform.parent).size;
        sizeRect.x += offsetSize.x;
        sizeRect.y += offsetSize.y;
        // The depth scale is left unchanged, so only width and height follow the measured bounds.
        sizeRect.z = widgetToResize.transform.localScale.z;
        widgetToResize.transform.localScale = sizeRect;
    }
    #endregion
}
