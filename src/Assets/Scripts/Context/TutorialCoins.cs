/*
 * Shows a tutorial coin reward. Start marks the initial flow as completed. Claiming turns on the
 * coin update in the main menu's generator, hides the button, and after three seconds shows the
 * end-of-level story panel and closes the popup.
 */
using UnityEngine;
using System.Collections;

public class TutorialCoins : MonoBehaviour {

	public Popup popupParent;
	public GameObject claimButton;
	
	private void Start(){
		LevelsManager.Instance.SetInitialFlowCompleted();
	}
	
	private void OnCollectRewardButton(){		
		CoinGenerator currentGenerator = MainMenuManager.instance.GetComponentInChildren<CoinGenerator>();
		if(currentGenerator != null){
			currentGenerator.doCoinsUpdate = true;
		}
		claimButton.SetActive(false);
		StartCoroutine(ContinueAfterPause());
	}

	private IEnumerator ContinueAfterPause(){
		// WaitForSeconds uses scaled time, so the pause stretches if the time scale is lowered.
		yield return new WaitForSeconds(3.0f);
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.endOfLevelStoryPanel);
		popupParent.KillPopup();
	}
	
}
