/*
 * Closes a level attempt. Start picks the body text from the game status, game type, replay and
 * opponent flags, then plays the label animation. KillPopup routes to the next screen by the first
 * matching case: a pending wait message, completing a replay, or a results or story panel after a
 * win or fail. It then clears the vehicle's reference before the base close.
 */
using UnityEngine;

public class SuccessPopup : Popup {	
	public SuccessPopupAnimation animLabel;
	[HideInInspector]
	public bool justBeatOpponent;
	[HideInInspector]
	public string waitingPopupString = string.Empty;
	
	public override void KillPopup(){
		if(!string.IsNullOrEmpty(waitingPopupString)) {
			GameManager.Instance.vehicle.OnSuccessClosedWithPendingWaitMessage(waitingPopupString);
		} else if(GameManager.Instance.vehicle.replayManager.showingReplay) {
			GameManager.Instance.vehicle.replayManager.CompleteReplay();
		} else if(GameManager.Instance.gameStatus == GameStatus.Win || GameManager.Instance.gameStatus == GameStatus.Fail) {
			if (GameManager.Instance.gameType == GameType.Pro) {
				MainMenuManager.instance.ShowEndOfStoryLevelPanel(false);
			} else {
				MainMenuManager.instance.ShowPanel(MainMenuManager.instance.roundResultsPanel);
			}
		}
		
		// The reference is cleared only if it still points here, so a newer popup stays attached.
		if(GameManager.Instance.vehicle.successPopup == this) {
			GameManager.Instance.vehicle.successPopup = null;
		}

		base.KillPopup();
	}
	
	public override void SetBodyText(string in_text){
		base.SetBodyText(in_text);
	}
	
	protected override void Start(){
		base.Start();
		
		if(GameManager.Instance.gameStatus == GameStatus.Win){
			// A win in other modes shows the try-again text unless a replay is showing or an
			// opponent was just beaten.
			if(GameManager.Instance.gameType == GameType.Pro || GameManager.Instance.vehicle.replayManager.showingReplay || justBeatOpponent){
				bodyTextLabel.text = Localization.instance.Get("Label_Success");
			} else {
				bodyTextLabel.text = Localization.instance.Get("Label_TryAgain");
			}
		} else {
			if(GameManager.Instance.vehicle.failedBecauseTooLong){
				bodyTextLabel.text = Localization.instance.Get("Label_TooLong");
			} else {
				bodyTextLabel.text = Localization.instance.Get("Label_TooBad");
			}
		}

		animLabel.LaunchAnimation();
    }
}
