/*
 * Level selection popup for story mode: it shows a StoryLevelGroup for one level, loads that
 * level's leaderboard, and lets the player pay coins to play it or watch a replay.
 * SetupFocusedOnLevel must run before Start, which sends any unsent best time before fetching
 * scores. Playing spends CoinsPerStory on the server and plays a coin animation before loading the
 * level; on mobile outside menus, a fullscreen ad is shown first. One waitingPopup field tracks
 * the progress popup so that every path can remove it.
 */
using UnityEngine;

public class StoryLevelPopup : Popup
{
	public StoryLevelGroup storyLevelGroup;
	public GameObject acceptButton;
	public GameObject backButton;
	public GameObject levelButtonPrefab;
	public UILabel costLabel;
	public Transform rootCoinsCreated;

	public GameObject friendsButton;
	public GameObject globalButton;
	public GameObject scoreLoadingIcon;
	
	/// <summary>
	/// Found in the scene on first setup; its levelName tells which level is currently loaded.
	/// </summary>
	TestVehicleInput vehicle;
	string initialLevel = string.Empty;
	string levelName = string.Empty;
	Popup waitingPopup;
	Transform startObjectCoins;
	StoryLeaderboardType leaderboardType;
	
	int idForReplay;
	
	public void SetupFocusedOnLevel(string in_focusedOnLevel)
	{
		initialLevel = in_focusedOnLevel;
		if (vehicle == null) {
			vehicle = FindObjectOfType(typeof(TestVehicleInput)) as TestVehicleInput;
		}
		
		storyLevelGroup.SetupGroup(in_focusedOnLevel, levelButtonPrefab, this);
		costLabel.text = GameServer.Instance.CoinsPerStory.ToString();
	}
	
	protected override void Start()
	{
		base.Start();
		
		// When offline, the offline leaderboard notice is shown; when online without playing
		// friends, only the friends/global switch is hidden.
		leaderboardType = GameServer.Instance.GetDefaultLeaderboardType();
		
		if (GameServer.Instance.IsOffline()) {
			SetupOfflineLeaderboard();
		}
		else if (!GameServer.Instance.HasPlayingFriends()) {
			HideLeaderboardButtons();
		}
		
		InitializeForLevel(initialLevel);
		
		CoinGenerator coinGenerator = FindObjectOfType(typeof(CoinGenerator)) as CoinGenerator;
		if (coinGenerator != null) {
			startObjectCoins = coinGenerator.coinValueLabel.transform;
		}
	}
	
	void InitializeForLevel(string in_levelName)
	{
		levelName = in_levelName;
		if (GameServer.Instance.IsOnline()) {
			// A dirty local best time is uploaded first, and the leaderboard request follows once
			// the upload returns.
			if (GameManager.Instance.IsBestTimeDirty(levelName)) {
				SendDirtyScore();
			}
			else {
				GetStoryScores();
			}
		}
		else {
			scoreLoadingIcon.SetActive(false);
		}
	}
	
	void SendDirtyScore()
	{
		scoreLoadingIcon.SetActive(true);
		waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_SendingScore"));
		StartCoroutine(GameManager.Instance.SendDirtyScoreToServer(levelName, OnDirtyScoreSent));
	}
	
	void OnDirtyScoreSent(StoryScoreRequest in_result)
	{
		RemoveWaitingPopup();
		scoreLoadingIcon.SetActive(false);
		// A score that did not improve or has an invalid time still counts as done, so the
		// leaderboard loads; other errors go to the shared error handler, with this upload as the
		// retry.
		if (!in_result.success && in_result.errorDetails != RequestErrorDetails.ServerError_StoryScoreNotImproved && in_result.errorDetails != RequestErrorDetails.ServerError_InvalidTime) {
			GameManager.Instance.HandleServerError(in_result.errorDetails, SendDirtyScore, null, true);
		}
		else {
			GetStoryScores();
		}
	}
	
	/// <summary>
	/// A static counter shared by all instances. Each request carries a new id so only the latest
	/// response is applied; for example, switching from friends to global quickly discards the
	/// friends reply.
	/// </summary>
	static int scoreRequestId = 0;
	void GetStoryScores()
	{
		scoreLoadingIcon.SetActive(true);
		storyLevelGroup.storyLeaderboard.Cleanup();
		
		++scoreRequestId;
		int levelId = LevelsManager.Instance.GetLevelDatabaseId(levelName);
		StartCoroutine(GameServer.Instance.GetStoryScoresForLevel(scoreRequestId, leaderboardType, levelId, OnScoresReceived));
	}
	
	void RemoveWaitingPopup()
	{
		if (waitingPopup != null) {
			waitingPopup.KillPopup();
			waitingPopup = null;
		}
	}
	
	void OnScoresReceived(int in_resquestId, StoryScoresRequest in_result)
	{
		if (in_resquestId == scoreRequestId) {
			scoreLoadingIcon.SetActive(false);
			if (in_result.success) {
				storyLevelGroup.SetupScores();
			}
			else if (in_result.errorDetails == RequestErrorDetails.ServerError_NoStoryResultYet) {
				storyLevelGroup.SetupNoScores();
			}
			else {
				GameManager.Instance.HandleServerError(in_result.errorDetails, GetStoryScores, OnGoOfflineButton, true);
			}
		}
	}
	
	public void HideLeaderboardButtons()
	{
		friendsButton.SetActive(false);
		globalButton.SetActive(false);
	}
	
	public void SetupOfflineLeaderboard()
	{
		HideLeaderboardButtons();
		storyLevelGroup.SetupOffline();
	}
	
	public void OnGoOfflineButton()
	{
		SetupOfflineLeaderboard();
	}
	
	void OnFriendsButton()
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		leaderboardType = StoryLeaderboardType.Friends;
		GetStoryScores();
	}
	
	void OnGlobalButton()
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		leaderboardType = StoryLeaderboardType.Global;
		GetStoryScores();
	}
	
	void OnPlayLevelButton()
	{
		// Presses on locked levels are ignored. A waiting popup stays up until the spend fails or
		// the level is shown.
		if (LevelsManager.Instance.IsLevelUnlocked(storyLevelGroup.levelName)) {
			waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Updating"));
			StartCoroutine(GameServer.Instance.SpendCoins(GameServer.Instance.CoinsPerStory, false, "story_play_level", OnSpendCoinsForPlayLevel, OnPlayLevelButton));
		}
	}
	
	void OnSpendCoinsForPlayLevel(bool in_success)
	{
		if (in_success) {
			if(AkSoundEngine.IsInitialized())AkSoundEngine.PostEvent(AK.EVENTS.UI_START_GAMEPLAY, gameObject);
			// A story run that started but has not ended is recorded as ended before the new start
			// is tracked as "Next Level"; otherwise the start is tracked as coming from level
			// selection.
			if (GameManager.Instance.storyLevelStats != null && GameManager.Instance.storyLevelStats.started && !GameManager.Instance.storyLevelStats.ended) {
				GameManager.Instance.TrackStoryLevelEnded("Next Level");
				GameManager.Instance.TrackStoryLevelStarted(storyLevelGroup.levelName, "Next Level");
			}
			else {
				GameManager.Instance.TrackStoryLevelStarted(storyLevelGroup.levelName, "Level Selection");
			}
			if (GameManager.Instance.gameStatus == GameStatus.Menus) {
				LoadLevel();
			}
			else {
				// Outside menus, automatic challenges are sent for the level the vehicle is
				// currently on before it is left.
				GameManager.Instance.SendAutomaticChallenges(vehicle.levelName);
				if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android) {
					StartCoroutine(GameManager.Instance.TryDisplayFullscreenAd(GameManager.Instance.interstitialAdName, LoadLevel));
				}
				else {
					LoadLevel();
				}
			}
		}
		else {
			RemoveWaitingPopup();
		}
	}
	
	void LoadLevel()
	{
		// UI events are ignored from here until ShowLevel turns them back on, so no button fires
		// during the coin animation and the load.
		UICamera.skipEvents = true;
		
		if (waitingPopup == null) {
			waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Updating"));
		}
		
		// The level load begins only after the coin animation finishes; startObjectCoins is null
		// if no CoinGenerator was found in Start.
		SpendCoinAnimation.Instance.PlayCoinAnim(GameServer.Instance.CoinsPerStory, gameObject, costLabel.transform.parent.gameObject, startObjectCoins, rootCoinsCreated, false, () => { StartCoroutine(LevelsManager.Instance.LoadLevel(storyLevelGroup.levelName, true, ShowLevel, true));});
	}

	void ShowLevel()
	{   
		UICamera.skipEvents = false;

		Resources.UnloadUnusedAssets();

		RemoveWaitingPopup();
		KillPopup();
	}

	void OnBackButton(GameObject in_button)
	{
		storyLevelGroup.storyLeaderboard.Cleanup();
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
		KillPopup();
	}
	
	void OnMyReplayButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		idForReplay = GameServer.Instance.CurrentUser.id;
		LoadLevelForReplay();
	}
	
	public void OnOtherReplayButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		StoryLeaderboardScore score = in_button.transform.parent.GetComponent<StoryLeaderboardScore>();
		
		// The replay owner comes from the StoryLeaderboardScore on the button's parent, and the
		// watched time is tracked as well.
		idForReplay = score.scoreData.user;
		LoadLevelForReplay();
		GameManager.Instance.TrackWatchReplay(storyLevelGroup.levelName, idForReplay, score.scoreData.seconds);
	}
	
	/// <summary>
	/// A replay loads the selected level without any coin spend, unless the vehicle is already on
	/// that level; either way, RequestReplay then starts the replay and closes the popup.
	/// </summary>
	void LoadLevelForReplay()
	{
		// not loading the same level
		if (vehicle.levelName != storyLevelGroup.levelName) {
			StartCoroutine(LevelsManager.Instance.LoadLevel(storyLevelGroup.levelName, false, RequestReplay, false));
		}
		else {			
			RequestReplay();
		}
	}
	
	void RequestReplay()
	{
		vehicle.RequestStoryReplay(idForReplay, false, true);
		KillPopup();
	}
	
	/// <summary>
	/// Android back acts like the back button, which also cleans up the leaderboard.
	/// </summary>
	public override void OnAndroidBackPressed()
	{
		OnBackButton(null);
	}
}
