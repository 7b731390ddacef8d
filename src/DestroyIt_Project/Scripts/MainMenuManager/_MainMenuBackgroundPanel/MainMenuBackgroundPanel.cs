using UnityEngine;

public class MainMenuBackgroundPanel : BasePanel 
{
    public GameObject backgroundTexture;
    /// <summary>
    /// Toggles the shared menu background to follow the current panel, calling SetActive only when
    /// it changes.
    /// </summary>
    void Update()
    {
       
       
        bool want = MainMenuManager.instance.currentPanel != null && MainMenuManager.instance.currentPanel.WantsMenuBackground();
        if (want != backgroundTexture.activeSelf)
        {
            backgroundTexture.SetActive(want);
        }
    }
}
