/*
 * Each frame copies the target widget's full colour, or only its alpha (optionally inverted to 1
 * minus alpha), onto the UIWidget on this object.
 */
using UnityEngine;

public class UIWidgetFollowColor : MonoBehaviour 
{
    #region Public properties
    public UIWidget target;
    private UIWidget receiver;
    public bool followOnlyAlpha;
    public bool isInverseAlpha;
    #endregion
    #region Unity cycle
    void Start () 
    {
        // The receiver is looked up once; if this object has no UIWidget, Update does nothing.
        receiver = GetComponent<UIWidget>();
    }
	
    void Update () 
    {
        if (target == null || receiver == null)
        {
            return;
        }
        if (followOnlyAlpha)
        {
            receiver.alpha = (isInverseAlpha) ? 1f - target.alpha : target.alpha;
        }
        else
        {
            receiver.color = target.color;
        }
    }
    #endregion
}
