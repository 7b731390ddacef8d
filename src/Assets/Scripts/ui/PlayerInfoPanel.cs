/*
 * Each frame, shows the parent object only when the main menu allows the player info panel and the
 * initial level flow is completed, calling SetActive only when the state changes.
 */
using UnityEngine;

public class PlayerInfoPanel : BasePanel
{
	public GameObject parentObject;
	
	void Update() {
		bool shouldDisplay = true;
		if(!MainMenuManager.instance.PlayerInfoPanelAllowed()) {
			shouldDisplay = false;
		}
		
		if(!LevelsManager.Instance.InitialFlowCompleted()) {
			shouldDisplay = false;
		}
		
		if(shouldDisplay != parentObject.activeSelf) {
			parentObject.SetActive(shouldDisplay);
		}
	}
}
