/*
 * Builds the main menu as a scrolling list of action items inside the infinite grid inherited from
 * BaseInfiniteListPanel, and refills that list from the server's challenges. Refresh first
 * rebuilds the fixed items. When online, it then starts a challenge request. OnChallengesReceived
 * gathers the distinct user ids and FetchChallengeUsers requests those users.
 * OnChallengeUsersReceived then adds one item per challenge and re-sorts. mainMenuActionItems and
 * the inherited buttons list are kept in step: each Add*ActionItem appends to both and
 * RemoveActionItem removes from both. Only a window of maxElements buttons is active at a time,
 * and ShiftObjectUp and ShiftObjectDown slide that window. OnActivate subscribes the ad callback
 * and OnDeactivate unsubscribes it.
 */
using Minority;
using System;
using System.Collections.Generic;
using UnityEngine;

public class MainMenuPanel : BaseInfiniteListPanel
{
	public TestVehicleInput vehicle;
	/// <summary>
	/// True while a challenge or user request is in flight, so Refresh does not start a second one;
	/// it is cleared when the users arrive, on a challenge error, and on deactivation.
	/// </summary>
	private bool waitingForChallenges;
	/// <summary>
	/// Incremented for each challenge request and passed along with it, so OnChallengesReceived can
	/// drop the answer to any earlier request.
	/// </summary>
	private int waitingForChallengesId;
	private List<OnlineChallenge> challenges;
	private Dictionary<int, GameUser> challengeUsers;
	private List<int> usersToFetch = new List<int>();
	public GameObject replaysButton;
	[HideInInspector]
	public bool showEditor;
	private List<BaseActionItem> mainMenuActionItems = new List<BaseActionItem>();
	/// <summary>
	/// Number of "your turn" items, rebuilt when the users arrive and lowered by one for each such
	/// item the player deletes; it is pushed to the app icon badge.
	/// </summary>
	private int numberForBadgeIcon;
	public string storyModeSpriteName;
	public string onlineChallengeSpriteName;
	private bool bannerFetched;
	/// <summary>
	/// RefreshList sets this false around its Refresh call so that pull-to-refresh keeps the camera
	/// where it is.
	/// </summary>
	private bool refreshRepositionsCamera = true;
	public GameObject listLoadingAnim;
	public bool justUnlockedChallenges;
	private bool checkedForUnfinishedTransactions;
	/// <summary>
	/// Per-ActionItemOrder counters used by AssignActionItemSortIndexes, one slot for each order
	/// value below COUNT.
	/// </summary>
	private int[] indexes = new int[(int)BaseActionItem.ActionItemOrder.COUNT];
	/// <summary>
	/// Last valid item index, floored at 0 so that an empty list yields 0 rather than -1;
	/// ShiftObjectDown stops here.
	/// </summary>
	protected override int GetMaxAllowedIndex()
	{
		return Mathf.Max(this.mainMenuActionItems.Count - 1, 0);
	}
	protected override void Start()
	{
		base.Start();
		this.infiniteGrid.sorted = true;
		// The grid orders its children by sortIndex, so the on-screen order follows
		// ActionItemOrder groups and not creation order.
		this.infiniteGrid.sortComparison = new Comparison<Transform>(MainMenuPanel.SortByListIndex);
	}
	private void Update()
	{
		// showEditor is a one-shot request that waits until no popup is pending; it is cleared
		// before the panel switch so it fires only once.
		if (this.waitingPopup == null && this.showEditor)
		{
			this.showEditor = false;
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.vehicleEditorPanel);
		}
	}
	private void OnGameCenterButton()
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, base.gameObject);
		}
	}
	public void HideEverything()
	{
		// The replays button is shown only when online on an iPhone player and is hidden
		// otherwise.
		this.replaysButton.SetActive(GameServer.Instance.IsOnline() && Application.platform == RuntimePlatform.IPhonePlayer);
	}
	private void RefreshList()
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_REFRESH_START, base.gameObject);
		}
		if (GameServer.Instance.IsOnline())
		{
			// The camera is unconstrained during the rebuild; OnChallengeUsersReceived constrains
			// it again once the list is longer than the viewport.
			this.infiniteGridDraggableCamera.constrainToBounds = false;
			this.refreshRepositionsCamera = false;
			this.Refresh();
			this.refreshRepositionsCamera = true;
		}
		// SetupSpring runs whether or not the list was rebuilt, including when offline.
		this.SetupSpring();
	}
	public override void Refresh()
	{
		base.Refresh();
		if (!this.checkedForUnfinishedTransactions)
		{
			this.checkedForUnfinishedTransactions = true;
		}
		// The first Refresh marks the initial flow done, so later activations skip the
		// guest-or-Facebook popup in OnActivate.
		if (!LevelsManager.Instance.InitialFlowCompleted())
		{
			LevelsManager.Instance.SetInitialFlowCompleted();
		}
		CoinGenerator coinGenerator = MainMenuManager.instance.GetComponentInChildren<CoinGenerator>();
		if (coinGenerator != null)
		{
			coinGenerator.doCoinsUpdate = true;
		}
		this.HideEverything();
		// Every item is destroyed and re-created on each refresh, so both lists start empty here.
		this.mainMenuActionItems.Clear();
		this.ClearGrid();
		if (this.refreshRepositionsCamera)
		{
			this.RepositionCamera();
		}
		if (GameServer.Instance.IsOffline())
		{
			this.AddGoOnlineActionItem();
		}
		if (GameServer.Instance.IsOnline() && GameServer.Instance.CurrentUser.profile.isGuest)
		{
			this.AddLoginToFacebookActionItem();
		}
		this.AddStoryModeActionItem();
		if (GameServer.Instance.IsOnline())
		{
			if (GameManager.Instance.IsChallengeModeUnlocked())
			{
				this.AddCreateChallengeActionItem();
			}
			else
			{
				this.AddChallengeModeUnlockHintActionItem();
			}
			this.AddInviteFriendActionItem();
		}
		this.AssignActionItemSortIndexes();
		this.AddOffsetToGridElements();
		this.topMostObjectIndex = 0;
		// Visible window starts at the top. For example, with maxElements 5 and 3 items the bottom
		// index is min(4, 2) = 2.
		this.bottomMostObjectIndex = Mathf.Min(this.maxElements - 1, this.mainMenuActionItems.Count - 1);
		this.infiniteGrid.Reposition();
		int buttonIndex = 0;
		// Sorting makes each button's list position match its sortIndex order, which the window
		// indexes in ShiftObjectUp and ShiftObjectDown rely on; then only the first maxElements
		// buttons are active.
		this.buttons.Sort(new Comparison<GameObject>(MainMenuPanel.SortGameObjectsByListIndex));
		foreach (GameObject button in this.buttons)
		{
			button.SetActive(buttonIndex < this.maxElements);
			buttonIndex++;
		}
		if (GameServer.Instance.IsOnline())
		{
			// Challenge items come later, asynchronously; the guard keeps a refresh during a
			// pending request from starting a duplicate one.
			if (!this.waitingForChallenges && GameServer.Instance.CurrentUser != null && GameManager.Instance.IsChallengeModeUnlocked())
			{
				this.waitingForChallengesId++;
				this.waitingForChallenges = true;
				base.StartCoroutine(GameServer.Instance.GetChallengesForUser(this.waitingForChallengesId, GameServer.Instance.CurrentUser.id, new Action<int, ChallengesRequest>(this.OnChallengesReceived)));
				this.listLoadingAnim.SetActive(true);
			}
			GameServer.Instance.RequestRefreshCurrency();
			// The banner is fetched at most once per activation, because OnActivate resets
			// bannerFetched.
			if (!this.bannerFetched)
			{
				this.bannerFetched = true;
				this.TryDisplayBanner();
			}
		}
	}
	public string bannerName
	{
		get
		{
			return "LocoMotors_BANNER_MAIN_MENU_Android";
		}
	}
	private void TryDisplayBanner()
	{
		FlurryPlugin.FetchAdForSpace(this.bannerName, FlurryAdSize.BANNER_BOTTOM);
	}
	protected override void OnActivate()
	{
		GameManager.Instance.vehicle.SetGameStatus(GameStatus.Menus);
		if (!GameManager.Instance.singleLevelMode)
		{
			GameManager.Instance.vehicle.UnloadLevel();
		}
		Resources.UnloadUnusedAssets();
		// OnDeactivate removes this handler with a new delegate for the same method, which works
		// because delegate equality compares target and method.
		FlurryPlugin.spaceDidReceiveAd += new Action<string>(this.OnFlurryAdReceived);
		GameManager.Instance.vehicle.RequestMenuMusic(AK.EVENTS.MUSIC_MENU_ENTER, true, false);
		GameManager.Instance.currentChallenge = null;
		GameManager.Instance.gameType = GameType.Story;
		this.HideEverything();
		this.bannerFetched = false;
		this.listLoadingAnim.SetActive(false);
		// Online players who have not finished the initial flow get the guest-or-Facebook popup
		// first. "Skip for now" runs Refresh; the login choice does not call Refresh here.
		if (GameServer.Instance.IsOffline() || LevelsManager.Instance.InitialFlowCompleted())
		{
			this.Refresh();
		}
		else
		{
			PopupManager.instance.InsertYesNoPopup(Localization.instance.Get("Popup_GuestOrFacebook"), null, Localization.instance.Get("Button_LoginToFacebook"), Localization.instance.Get("Button_SkipForNow"), new Action(this.HandleFacebookLogin), new Action(this.Refresh), -1);
		}
		if (this.justUnlockedChallenges)
		{
			this.justUnlockedChallenges = false;
			PopupManager.instance.InsertTutorialPopup("ChallengesUnlocked");
		}
	}
	private void HandleFacebookLogin()
	{
		GameServer.Instance.HandleFacebookLogin();
	}
	private void OnFlurryAdReceived(string in_adSpace)
	{
		if (in_adSpace == this.bannerName && GameServer.Instance.IsOnline())
		{
			FlurryPlugin.DisplayAdForSpace(this.bannerName);
		}
	}
	protected override void OnDeactivate()
	{
		FlurryPlugin.spaceDidReceiveAd -= new Action<string>(this.OnFlurryAdReceived);
		FlurryPlugin.RemoveAdFromSpace(this.bannerName);
		this.ClearGrid();
		// Clearing the flag lets the next Refresh issue a new request; that request's new id makes
		// any late reply to the old one be ignored.
		this.waitingForChallenges = false;
	}
	private void OnChallengesReceived(int in_requestId, ChallengesRequest in_result)
	{
		// Stale reply: a newer request has been issued since this one started.
		if (in_requestId != this.waitingForChallengesId)
		{
			return;
		}
		this.challenges = new List<OnlineChallenge>();
		if (in_result.success)
		{
			this.usersToFetch = new List<int>();
			using (List<OnlineChallengeData>.Enumerator enumerator = in_result.challenges.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					OnlineChallengeData challengeData = enumerator.Current;
					OnlineChallenge onlineChallenge = new OnlineChallenge();
					onlineChallenge.data = challengeData;
					this.challenges.Add(onlineChallenge);
					// Collects each participant id only once, so the user request carries no
					// duplicates.
					if (!this.usersToFetch.Contains(challengeData.user1))
					{
						this.usersToFetch.Add(challengeData.user1);
					}
					if (!this.usersToFetch.Contains(challengeData.user2))
					{
						this.usersToFetch.Add(challengeData.user2);
					}
				}
			}
			// Reversing sets the relative order of challenge items, since
			// AssignActionItemSortIndexes numbers items within a group in list order.
			this.challenges.Reverse();
			this.FetchChallengeUsers();
			GameManager.Instance.CleanupChallengeCars(in_result.challengeIds);
		}
		else
		{
			this.listLoadingAnim.SetActive(false);
			this.waitingForChallenges = false;
			// On failure the flag and spinner are cleared first, so the Refresh handed to the
			// error handler is able to start a new request.
			GameManager.Instance.HandleServerError(in_result.errorDetails, new Action(this.Refresh), null, true);
		}
	}
	private void FetchChallengeUsers()
	{
		// StartCoroutine needs an active GameObject, so the user fetch is skipped while the panel
		// is inactive.
		if (base.gameObject.activeInHierarchy)
		{
			this.listLoadingAnim.SetActive(true);
			base.StartCoroutine(GameServer.Instance.GetUsersByUserIds(this.usersToFetch, new Action<UsersRequest>(this.OnChallengeUsersReceived)));
		}
	}
	private void UpdateIconBadgeNumber()
	{
		// Passes -1 when there is nothing pending, and the count otherwise.
		Minority.iOS.SetIconBadgeNumber((this.numberForBadgeIcon <= 0) ? (-1) : this.numberForBadgeIcon);
	}
	private void OnChallengeUsersReceived(UsersRequest in_result)
	{
		this.waitingForChallenges = false;
		this.listLoadingAnim.SetActive(false);
		if (in_result.success)
		{
			this.numberForBadgeIcon = 0;
			this.challengeUsers = new Dictionary<int, GameUser>();
			foreach (GameUser user in in_result.users)
			{
				// Dictionary.Add throws if the response lists the same user id twice.
				this.challengeUsers.Add(user.id, user);
			}
			foreach (OnlineChallenge challenge in this.challenges)
			{
				// Every challenge's two users must be in the response, since the indexer throws on
				// a missing key.
				challenge.gameUser1 = this.challengeUsers[challenge.data.user1];
				challenge.gameUser2 = this.challengeUsers[challenge.data.user2];
				// A challenge closed locally, or active and waiting on the opponent, becomes a
				// "waiting" item. It is shown only from turn 1, and automatic ones only from turn
				// 2; for example, an automatic challenge at turnCounter 1 shows nothing.
				if (challenge.IsClosedLocally() || (!challenge.IsLocalTurn() && challenge.IsActive()))
				{
					if (challenge.data.turnCounter >= 1)
					{
						if (!challenge.data.automatic || challenge.data.turnCounter >= 2)
						{
							this.AddChallengeWaitingActionItem(challenge);
						}
					}
				}
				else
				{
					// The rest become "your turn" items when active or past turn 0, and each one
					// counts toward the badge.
					if (challenge.IsActive() || challenge.data.turnCounter >= 1)
					{
						this.numberForBadgeIcon++;
						this.AddChallengeYourTurnActionItem(challenge);
					}
				}
			}
			// Indexes are reassigned because the item count, which is the group multiplier, has
			// changed.
			this.AssignActionItemSortIndexes();
			this.topMostObjectIndex = 0;
			this.bottomMostObjectIndex = Mathf.Min(this.maxElements - 1, this.mainMenuActionItems.Count - 1);
			this.infiniteGrid.Reposition();
			int buttonIndex = 0;
			this.buttons.Sort(new Comparison<GameObject>(MainMenuPanel.SortGameObjectsByListIndex));
			using (List<GameObject>.Enumerator enumerator = this.buttons.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					GameObject button = enumerator.Current;
					button.SetActive(buttonIndex < this.maxElements);
					buttonIndex++;
				}
			}
			// Depths derive from sortIndex, so this must come after AssignActionItemSortIndexes.
			this.AddOffsetToGridElements();
			if (!this.IsListShorterThanViewport())
			{
				this.infiniteGridDraggableCamera.constrainToBounds = true;
			}
			this.UpdateIconBadgeNumber();
			if (AkSoundEngine.IsInitialized())
			{
				AkSoundEngine.PostEvent(AK.EVENTS.UI_REFRESH_POPULATE, base.gameObject);
			}
		}
		else
		{
			// The retry callback is FetchChallengeUsers, which reuses usersToFetch and challenges
			// from the last successful challenge reply.
			GameManager.Instance.HandleServerError(in_result.errorDetails, new Action(this.FetchChallengeUsers), null, true);
		}
	}
	private void AddOffsetToGridElements()
	{
		foreach (BaseActionItem actionItem in this.mainMenuActionItems)
		{
			// Each item needs a child named "Background". Depth is -1000 plus sortIndex, so
			// sortIndex 7 gives -993 and items lower in the list draw above earlier ones.
			actionItem.transform.FindChild("Background").GetComponent<UIWidget>().depth = -1000 + actionItem.sortIndex;
		}
	}
	private void OnStoryModeButton(GameObject button)
	{
		GameManager.Instance.TrackBasicEvent("click_story_mode_play");
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.chapterSelectionPanel);
	}
	private void OnCreateChallengeButton(GameObject button)
	{
		if (GameServer.Instance.IsOffline())
		{
			PopupManager.instance.InsertErrorPopup(Localization.instance.Get("Error_NoConnectionForChallenge"), Localization.instance.Get("Error_NoConnection"), null);
		}
		else
		{
			GameManager.Instance.TrackBasicEvent("click_online_challenge_play");
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.opponentSelectionPanel);
		}
	}
	private void OnGoOnlineButton(GameObject button)
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, base.gameObject);
		}
		GameServer.Instance.TryOnlineConnection();
	}
	private void OnReplaysButton(GameObject button)
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, base.gameObject);
		}
		Everyplay.SharedInstance.Show();
	}
	private void OnOptionsButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, base.gameObject);
		}
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.optionsPanel);
	}
	protected virtual void OnInviteFriendsButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, base.gameObject);
		}
		MainMenuManager.instance.facebookFriendInvitePanel.panelToReturnTo = this;
		PopupManager.instance.InsertInvitePopup();
	}
	public static int SortByListIndex(Transform a, Transform b)
	{
		BaseActionItem itemA = a.GetComponent<BaseActionItem>();
		BaseActionItem itemB = b.GetComponent<BaseActionItem>();
		// Ascending by sortIndex; subtraction cannot overflow because indexes are small
		// non-negative ints.
		return itemA.sortIndex - itemB.sortIndex;
	}
	public static int SortGameObjectsByListIndex(GameObject a, GameObject b)
	{
		BaseActionItem itemA = a.GetComponent<BaseActionItem>();
		BaseActionItem itemB = b.GetComponent<BaseActionItem>();
		return itemA.sortIndex - itemB.sortIndex;
	}
	private void AddStoryModeActionItem()
	{
		// NGUITools.AddChild instantiates the prefab as a child of the grid, so the grid lays it
		// out on Reposition.
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.genericActionItemPrefab);
		BaseActionItem actionItem = itemObject.GetComponent<BaseActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		actionItem.actionItemOrder = BaseActionItem.ActionItemOrder.StoryMode;
		actionItem.mainTextLabel.text = Localization.instance.Get("Button_StoryMode");
		actionItem.actionButtonLabel.text = Localization.instance.Get("Button_Play");
		UISprite mainIcon = actionItem.mainIcon;
		if (mainIcon != null && !string.IsNullOrEmpty(this.storyModeSpriteName))
		{
			mainIcon.spriteName = this.storyModeSpriteName;
		}
		actionItem.actionPressedDelegate = new Action<GameObject>(this.OnStoryModeButton);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void AddGoOnlineActionItem()
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.genericActionItemPrefab);
		BaseActionItem actionItem = itemObject.GetComponent<BaseActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		actionItem.actionItemOrder = BaseActionItem.ActionItemOrder.GoOnline;
		actionItem.mainTextLabel.text = Localization.instance.Get("Button_GoOnline");
		actionItem.actionButtonLabel.text = Localization.instance.Get("Button_Play");
		UISprite mainIcon = actionItem.mainIcon;
		if (mainIcon != null && !string.IsNullOrEmpty(this.onlineChallengeSpriteName))
		{
			mainIcon.spriteName = this.onlineChallengeSpriteName;
		}
		actionItem.actionPressedDelegate = new Action<GameObject>(this.OnGoOnlineButton);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void AddLoginToFacebookActionItem()
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.loginToFacebookActionItemPrefab);
		LoginToFacebookActionItem actionItem = itemObject.GetComponent<LoginToFacebookActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void AddInviteFriendActionItem()
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.genericActionItemPrefab);
		BaseActionItem actionItem = itemObject.GetComponent<BaseActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		actionItem.mainTextLabel.text = Localization.instance.Get("Button_InviteFriends");
		actionItem.actionButtonLabel.text = Localization.instance.Get("Button_Invite");
		actionItem.actionPressedDelegate = new Action<GameObject>(this.OnInviteFriendsButton);
		actionItem.actionItemOrder = BaseActionItem.ActionItemOrder.InviteFriend;
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
		actionItem.mainIcon.spriteName = "icon_invite_friends";
		actionItem.mainIcon.MakePixelPerfect();
	}
	private void AddCreateChallengeActionItem()
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.genericActionItemPrefab);
		BaseActionItem actionItem = itemObject.GetComponent<BaseActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		actionItem.actionItemOrder = BaseActionItem.ActionItemOrder.CreateChallenge;
		actionItem.mainTextLabel.text = Localization.instance.Get("Button_CreateChallenge");
		actionItem.actionButtonLabel.text = Localization.instance.Get("Button_Play");
		UISprite mainIcon = actionItem.mainIcon;
		if (mainIcon != null && !string.IsNullOrEmpty(this.onlineChallengeSpriteName))
		{
			mainIcon.spriteName = this.onlineChallengeSpriteName;
		}
		actionItem.actionPressedDelegate = new Action<GameObject>(this.OnCreateChallengeButton);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void AddChallengeModeUnlockHintActionItem()
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.unlockChallengesActionItemPrefab);
		BaseActionItem actionItem = itemObject.GetComponent<BaseActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		// Shares the CreateChallenge order, so the hint occupies the same slot the create button
		// would take.
		actionItem.actionItemOrder = BaseActionItem.ActionItemOrder.CreateChallenge;
		// Required count minus the levels unlocked beyond one per chapter. For example, 10
		// required, 8 unlocked and 2 chapters gives 10 - 6 = 4.
		int levelsLeftToUnlock = GameServer.Instance.LevelsForChallengeModeUnlocked - (LevelsManager.Instance.GetTotalLevelsUnlockedCount() - LevelsManager.Instance.chapters.Count);
		// Clamp with min 0 returns 0 for any negative value, so a player past the requirement sees
		// 0.
		levelsLeftToUnlock = Mathf.Clamp(levelsLeftToUnlock, 0, levelsLeftToUnlock);
		// The singular text is used for 0 or 1 levels left and the plural text for 2 or more.
		actionItem.mainTextLabel.text = string.Format(Localization.instance.Get((levelsLeftToUnlock <= 1) ? "Label_ConditionToUnlockChallenge" : "Label_ConditionToUnlockChallengePlural"), levelsLeftToUnlock);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void AddChallengeYourTurnActionItem(OnlineChallenge in_challengeData)
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.challengeYourTurnActionItemPrefab);
		ChallengeModeYourTurnActionItem actionItem = itemObject.GetComponent<ChallengeModeYourTurnActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		actionItem.deletePressedDelegate = new Action<GameObject>(this.DeleteYourTurnChallenge);
		actionItem.SetupWithChallenge(in_challengeData);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void DeleteYourTurnChallenge(GameObject in_button)
	{
		ChallengeModeYourTurnActionItem actionItem = in_button.GetComponent<ChallengeModeYourTurnActionItem>();
		if (actionItem != null)
		{
			if (AkSoundEngine.IsInitialized())
			{
				AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, base.gameObject);
			}
			// The item is removed and the badge lowered at once, without waiting for the server's
			// answer.
			base.StartCoroutine(GameServer.Instance.DeleteChallenge(actionItem.challengeData.data.id, actionItem.challengeData.GetLocalPlayerIndex(), new Action<ChallengeRequest>(this.OnYourTurnChallengeDeleted)));
			this.RemoveActionItem(actionItem);
			this.numberForBadgeIcon--;
			this.UpdateIconBadgeNumber();
		}
	}
	private void OnYourTurnChallengeDeleted(ChallengeRequest in_result)
	{
		if (in_result.success)
		{
			OnlineChallenge onlineChallenge = new OnlineChallenge();
			onlineChallenge.data = in_result.challenge;
			if (onlineChallenge.IsLevelSelected())
			{
				GameManager.Instance.TrackChallengeDeleted(in_result, onlineChallenge);
			}
			GameManager.Instance.UnregisterChallengeCar(onlineChallenge.data.id);
		}
		else if (in_result.errorDetails != RequestErrorDetails.ServerError_ChallengeAlreadyDeleted)
		{
			GameManager.Instance.HandleServerError(in_result.errorDetails, null, null, true);
			this.Refresh();
		}
	}
	private void AddChallengeWaitingActionItem(OnlineChallenge in_challengeData)
	{
		GameObject itemObject = NGUITools.AddChild(this.infiniteGrid.gameObject, MainMenuManager.instance.challengeWaitingActionItemPrefab);
		ChallengeModeWaitingActionItem actionItem = itemObject.GetComponent<ChallengeModeWaitingActionItem>();
		actionItem.SetupBaseValues(this.infiniteGridDraggableCamera, this.infiniteGridBoundsTarget.transform, base.gameObject);
		actionItem.deletePressedDelegate = new Action<GameObject>(this.DeleteWaitingChallenge);
		actionItem.SetupWithChallenge(in_challengeData);
		this.mainMenuActionItems.Add(actionItem);
		this.buttons.Add(itemObject);
	}
	private void DeleteWaitingChallenge(GameObject in_button)
	{
		ChallengeModeWaitingActionItem actionItem = in_button.GetComponent<ChallengeModeWaitingActionItem>();
		if (actionItem != null)
		{
			if (AkSoundEngine.IsInitialized())
			{
				AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, base.gameObject);
			}
			base.StartCoroutine(GameServer.Instance.DeleteChallenge(actionItem.challengeData.data.id, actionItem.challengeData.GetLocalPlayerIndex(), new Action<ChallengeRequest>(this.OnWaitingChallengeDeleted)));
			this.RemoveActionItem(actionItem);
		}
	}
	private void OnWaitingChallengeDeleted(ChallengeRequest in_result)
	{
		if (in_result.success)
		{
			OnlineChallenge onlineChallenge = new OnlineChallenge();
			onlineChallenge.data = in_result.challenge;
			if (onlineChallenge.IsLevelSelected())
			{
				GameManager.Instance.TrackChallengeDeleted(in_result, onlineChallenge);
			}
			GameManager.Instance.UnregisterChallengeCar(onlineChallenge.data.id);
		}
		else if (in_result.errorDetails != RequestErrorDetails.ServerError_ChallengeAlreadyDeleted)
		{
			GameManager.Instance.HandleServerError(in_result.errorDetails, null, null, true);
			this.Refresh();
		}
	}
	private void RemoveActionItem(BaseActionItem in_actionItem)
	{
		this.mainMenuActionItems.Remove(in_actionItem);
		this.buttons.Remove(in_actionItem.gameObject);
		// Re-fits the window to the shorter list. For example, with 6 buttons, maxElements 4 and
		// window 2..5, removing one gives bottom = clamp(5, 0, 4) = 4 and top = 4 - min(3, 4) = 1.
		this.bottomMostObjectIndex = Mathf.Clamp(this.bottomMostObjectIndex, 0, this.buttons.Count - 1);
		this.topMostObjectIndex = Mathf.Clamp(this.bottomMostObjectIndex - Mathf.Min(this.maxElements - 1, this.mainMenuActionItems.Count - 1), 0, this.bottomMostObjectIndex);
		this.buttons[this.bottomMostObjectIndex].SetActive(true);
		this.buttons[this.topMostObjectIndex].SetActive(true);
		GameObject itemObject = in_actionItem.gameObject;
		// Object.Destroy takes effect only at the end of the frame, so the object is detached
		// first to keep it out of the Reposition just below.
		itemObject.transform.parent = null;
		UnityEngine.Object.Destroy(itemObject);
		this.infiniteGrid.Reposition();
		this.infiniteGridDraggableCamera.UpdateConstrainingBounds();
		this.infiniteGridDraggableCamera.ConstrainToBounds(false);
	}
	private void AssignActionItemSortIndexes()
	{
		// sortIndex = order * count + occurrence within that order. With 5 items, the second item
		// of order 3 gets 3 * 5 + 1 = 16; because occurrences stay below count, groups never
		// overlap.
		int count = this.mainMenuActionItems.Count;
		for (int i = 0; i < this.indexes.Length; i++)
		{
			this.indexes[i] = 0;
		}
		foreach (BaseActionItem actionItem in this.mainMenuActionItems)
		{
			actionItem.sortIndex = (int)actionItem.actionItemOrder * count + this.indexes[(int)actionItem.actionItemOrder];
			this.indexes[(int)actionItem.actionItemOrder]++;
		}
	}
	protected override void ShiftObjectUp()
	{
		// Slides the window up by one: the new top is activated and the old bottom deactivated.
		if (this.topMostObjectIndex > 0)
		{
			this.bottomMostObjectIndex--;
			this.topMostObjectIndex--;
			this.buttons[this.topMostObjectIndex].SetActive(true);
			this.buttons[this.bottomMostObjectIndex + 1].SetActive(false);
		}
	}
	protected override void ShiftObjectDown()
	{
		// Slides the window down by one, bounded by GetMaxAllowedIndex.
		if (this.bottomMostObjectIndex < this.GetMaxAllowedIndex())
		{
			this.bottomMostObjectIndex++;
			this.topMostObjectIndex++;
			this.buttons[this.bottomMostObjectIndex].SetActive(true);
			this.buttons[this.topMostObjectIndex - 1].SetActive(false);
		}
	}
	public override bool WantsMenuBackground()
	{
		return true;
	}
	private void OnApplicationPause(bool in_paused)
	{
		// The banner is removed while the app is paused and fetched again on resume, whatever
		// bannerFetched says.
		if (in_paused)
		{
			FlurryPlugin.RemoveAdFromSpace(this.bannerName);
		}
		else
		{
			this.TryDisplayBanner();
		}
	}
	public override void OnAndroidBackButton()
	{
		// Android back asks whether to quit; "Yes" goes to the launcher and "No" does nothing.
		PopupManager.instance.InsertYesNoPopup(Localization.instance.Get("Popup_QuitGame"), null, Localization.instance.Get("Label_Yes"), Localization.instance.Get("Label_No"), new Action(this.NavigateToLauncher), null, -1);
	}
	private void NavigateToLauncher()
	{
		Minority.Android.NavigateToLauncher();
	}
}
