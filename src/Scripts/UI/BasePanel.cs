/*
 * Shows and hides a UI panel by moving it rather than disabling it: Awake records the starting
 * local Y, Deactivate parks the object at world Y 100000, and Activate puts it back at that Y.
 * OnActivate and OnDeactivate run after each move, and subclasses override the virtual queries to
 * say which shared panels they allow.
 */
using UnityEngine;
using System.Collections.Generic;

public class BasePanel : MonoBehaviour
{
    private float startingY;
    
    protected Popup waitingPopup;
    protected void RemoveWaitingPopup()
    {
        if(null != waitingPopup)
        {
            // Clearing the field afterwards makes later calls skip the popup that was already
            // killed.
            waitingPopup.KillPopup();
            waitingPopup = null;
        }
    }
    
    [HideInInspector]
    public List<UIPanel> panels = new List<UIPanel>();
    public List<UIStretch> stretchers = new List<UIStretch>();
    
    protected virtual void Awake()
    {
        // Passing true also collects components on inactive children.
        panels = new List<UIPanel>(GetComponentsInChildren<UIPanel>(true));
        stretchers = new List<UIStretch>(GetComponentsInChildren<UIStretch>(true));
        startingY = transform.localPosition.y;

    }
    
    protected virtual void Start()
    {
        
    }
    
    public void Activate()
    {
        // 50000 lies between normal positions and the parked 100000, so only a parked panel is
        // moved back.
        if(this.transform.position.y > 50000.0f)
        {
            this.transform.localPosition = new Vector3(this.transform.localPosition.x, startingY, this.transform.localPosition.z);
        }
        
        OnActivate();
    }
    
    public void Deactivate()
    {
        if(this.transform.position.y < 50000.0f)
        {
            // This sets the world position, while Activate restores the local Y.
            this.transform.position = new Vector3(this.transform.position.x, 100000.0f, this.transform.position.z);
        }
        
        OnDeactivate();
    }
    
    protected virtual void OnActivate()
    {
        
    }
    protected virtual void OnDeactivate()
    {
        
    }
    
    public virtual void OnAndroidBackButton()
    {
        
    }
    
    public virtual void Refresh()
    {
        
    }

    public virtual bool AllowCurrencyPanel()
    {
        return true;
    }
    
    public virtual bool AllowPlayerInfoPanel()
    {
        return true;
    }
    
    public void ForceUpdate()
    {
    }

    public virtual bool WantsMenuBackground()
    {
        return false;
    }
}
