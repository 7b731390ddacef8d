/*
 * Splash panel that starts the online connection once after a short delay and leaves once Refresh
 * marks it ready. Update counts time and starts the connection at most once: after MinDuration if
 * the screen was tapped, or at MaxDuration otherwise. Once shouldLeavePanel is set and no popup is
 * shown, it opens the editor, loads the first story level or shows nextPanel.
 */
using UnityEngine;

public class SplashScreenPanel : BasePanel
{
	private float MinDuration = 1f; 
	private float MaxDuration = 2f; 
	
	private float time;
	private bool done;
	public BasePanel nextPanel;

	public bool connectionStarted;
	public bool shouldLeavePanel;
	
	protected override void OnActivate() {
		done = false;
		time = 0f;
		// In the editor the splash counts as tapped and has no minimum, so the connection starts
		// on the first frame.
		if(UnityEngine.Application.isEditor) {
			done = true;
			MinDuration = 0f;
		}
	}
	
	protected override void OnDeactivate() {
		GameManager.Instance.LatentUnloadUnusedResources();
	}
	
	public override bool AllowCurrencyPanel() {
		return false;
	}
	
	public override bool AllowPlayerInfoPanel() {
		return false;
	}
	
	void Update () {
		time += Time.deltaTime;
		
		if(Input.touchCount > 0 || Input.GetMouseButtonDown(0)) {
			done = true;
		}
		
		// Example: left untouched, the connection starts at 2 seconds; tapped at 0.5 seconds, it
		// waits until 1 second.
		if(time >= MinDuration && (done || time >= MaxDuration)) {
			if(!connectionStarted) {
				connectionStarted = true;
				GameServer.Instance.TryOnlineConnection();
			}
		}
		
		if(shouldLeavePanel && !PopupManager.instance.HasPopup()) {
			if(GameManager.Instance.singleLevelMode) {
				GameManager.Instance.vehicle.RequestShowEditor(false);
			}
			else {
				// Players who have not finished the first level are sent straight into the first
				// level of the first chapter; OnLevelLoaded removes the waiting popup.
				if(!LevelsManager.Instance.FirstLevelCompleted()) {
					waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Loading"));
					if (AkSoundEngine.IsInitialized())
					AkSoundEngine.PostEvent(AK.EVENTS.UI_START_GAMEPLAY, gameObject);

					LevelData chapter1_level1 = LevelsManager.Instance.chapters[0].levels[0];
					GameManager.Instance.TrackStoryLevelStarted(chapter1_level1.levelName, "Initial Flow");
					StartCoroutine(LevelsManager.Instance.LoadLevel(chapter1_level1.levelName, true, OnLevelLoaded));
				}
				else {
					MainMenuManager.instance.ShowPanel(nextPanel);
				}
			}
		}
	}
	
	public override void Refresh() {
		base.Refresh();
		if(!shouldLeavePanel) {
			shouldLeavePanel = true;
		}
	}
	
	// Called when the first level has finished loading
	void OnLevelLoaded() {
		RemoveWaitingPopup();
	}
}
