/*
 * Fills the end-of-level screen in story play: the run time and best time, a success or failure
 * banner, the set of follow-up buttons, a speedrun leaderboard, and the gear and gift
 * collectibles. OnActivate reads the vehicle's result and GameManager state, then calls
 * RefreshLeaderboard and AnimateGears. The leaderboard either reuses scores the vehicle already
 * holds or fetches them through GameServer. A static request counter lets OnScoresReceived drop
 * replies that are out of date. The remaining public and private handlers are wired to UI buttons
 * and send the player to retry, replay, the editor, the menu, the next level or a paid level skip.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

/// <summary>
/// The End Of Level screen - shows speedrun leaderboard and buttons to proceed to next step
/// </summary>
public class EndOfLevelStoryPanel : BasePanel
{
    /// <summary>
    /// Tint for the banner and for the run time on a win that sets a new best.
    /// </summary>
    public Color successColor = Color.white;

    public Color failColor = Color.white;

    /// <summary>
    /// Source of the run's results (finish time, new-best flag, level name, cached scores, replay
    /// state). If it is left empty in the inspector, OnActivate finds it in the scene.
    /// </summary>
    public TestVehicleInput vehicle;

    // Buttons
    public GameObject continueButton;

    public UILabel successFailLabel;

    // Groups of buttons
    public GameObject buttonGroupContinueConfig;

    public GameObject buttonGroupNextUnlockedConfig;

    public GameObject buttonGroupNextNotUnlockedConfig;

    public GameObject buttonGroupFirstFlowConfig;

    /// <summary>
    /// Where the coin animation starts when a level skip is paid for. It stays null when no
    /// CoinGenerator exists in the scene at Start.
    /// </summary>
    Transform startObjectCoins;

    public GameObject buttonSkipLevel;

    public UILabel skipLevelCostLabel;

    /// <summary>
    /// Copied from the vehicle at the end of OnActivate. The menu, editor, retry and continue
    /// handlers pass it to SendAutomaticChallenges.
    /// </summary>
    string levelName = string.Empty;

    /// <summary>
    /// Set by OnActivate and by a successful coin payment. OnSkipLevelButton only offers the paid
    /// skip while it is false.
    /// </summary>
    bool nextLevelUnlocked;
    public GameObject facebookLoginObject;
    public GameObject inviteFriendsButton;

    //Stats
    public UILabel myBestTimeLabel;

    public GameObject seeReplayButton;

    public UILabel myTimeLabel;

    public GameObject newBestLabelObject;

    public GameObject bragButton;

    public UIWidget filledCollectibleEasy;
    public UIWidget filledCollectibleMedium;
    public UIWidget filledCollectibleHard;
    public UIWidget filledGift;
    public GameObject collectibleEasyPrefab;
    public GameObject collectibleMediumPrefab;
    public GameObject collectibleHardPrefab;

    //Leaderboard
    public UILabel noScoreLabel;
    public StoryLeaderboard storyLeaderboard;
    StoryLeaderboardType leaderboardType;
    public UICheckbox friendsButton;
    public UICheckbox globalButton;
    public GameObject scoreLoadingIcon;
    /// <summary>
    /// Static, so all instances share one counter. Each fetch increments it, and only the reply
    /// carrying the latest value is applied. For example, Friends sends request 5 and Global then
    /// sends request 6; a late reply for 5 fails the check against 6 and is ignored.
    /// </summary>
    static int scoreRequestId = 0;
    float bestTime;
    /// <summary>
    /// When true, RefreshLeaderboard leaves the leaderboard type and the checkbox states alone and
    /// redraws from keptScores instead of the vehicle's scores.
    /// </summary>
    public bool keepLeaderboard;
    /// <summary>
    /// A shallow copy of the scores last shown, so keepLeaderboard can redraw them later. It is
    /// reset to empty whenever a current server reply arrives.
    /// </summary>
    List<StoryScoreData> keptScores = new List<StoryScoreData>();
    [HideInInspector]
    public bool justUnlockedChallenges = false;

    public float delayBetweenCollectibleAnimation;

    /// <summary>
    /// Set by the animation's end callback. LaunchCollectibleAnimation polls it and clears it
    /// before starting the next collectible.
    /// </summary>
    bool collectibleEndAnimationDone;

    public float onCollectibleShakeIntensity = 30;
    protected override void Start()
    {
        base.Start();

        CoinGenerator coinGenerator = FindObjectOfType(typeof(CoinGenerator)) as CoinGenerator;

        if(coinGenerator != null)
        {
            startObjectCoins = coinGenerator.coinValueLabel.transform;
        }
    }
    
	/// <summary>
	/// The four button groups are all hidden first so that exactly one ends up active. With the
	/// initial flow done, no newly unlocked challenges and the next level still locked, only the
	/// NextNotUnlocked group shows. Before the initial flow is done, a win shows Continue and a
	/// loss shows the first-flow group.
	/// </summary>
	protected override void OnActivate()
    {
        base.OnActivate();

        // Both of these start hidden, and RefreshLeaderboard turns them back on only when its
        // branch needs them.
        facebookLoginObject.SetActive(false);

        noScoreLabel.gameObject.SetActive(false);

        if(vehicle == null)
        {
            vehicle = FindObjectOfType(typeof(TestVehicleInput)) as TestVehicleInput;
        }

        if(GameManager.Instance.gameStatus == GameStatus.Win)
        {
            // The custom format copies the trailing "s" literally. For example, 12.3456 becomes
            // "12.346s".
            myTimeLabel.text = vehicle.finishTime.ToString("0.000s");
        }
        else
        {
            myTimeLabel.text = Localization.instance.Get("Label_DidNotFinish");
        }
        
        bestTime = GameManager.Instance.GetBestTimeForLevel(vehicle.levelName);

        // A best time of zero or less is treated as no recorded time.
        if(bestTime > 0)
        {
            myBestTimeLabel.text = bestTime.ToString("0.000s");
        }
        else
        {
            myBestTimeLabel.text = "?";
        }

        nextLevelUnlocked = LevelsManager.Instance.IsNextLevelUnlocked();

        buttonGroupContinueConfig.SetActive(false);
        buttonGroupNextUnlockedConfig.SetActive(false);
        buttonGroupNextNotUnlockedConfig.SetActive(false);
        buttonGroupFirstFlowConfig.SetActive(false);

        // First setup the button visibility
        if(LevelsManager.Instance.InitialFlowCompleted())
        {
            if(justUnlockedChallenges)
            {
                buttonGroupContinueConfig.SetActive(true);
            }
            else if(nextLevelUnlocked)
            {
                buttonGroupNextUnlockedConfig.SetActive(true);
            }
            else
            {
                buttonGroupNextNotUnlockedConfig.SetActive(true);
            }
        }
        else
        {
            if(GameManager.Instance.gameStatus == GameStatus.Win)
            {
                buttonGroupContinueConfig.SetActive(true);
            }
            else
            {
                buttonGroupFirstFlowConfig.SetActive(true);
            }
        }

        bragButton.SetActive(false);
        newBestLabelObject.SetActive(false);

        if(GameManager.Instance.gameStatus == GameStatus.Win)
        {
            successFailLabel.text = Localization.instance.Get("Label_Success");
            successFailLabel.color = successColor;

            if(vehicle.newBest)
            {
                // The brag button is only shown while the server is online.
                // SetupOfflineLeaderboard can hide it again later in this activation.
                bragButton.SetActive(true && GameServer.Instance.IsOnline());
                newBestLabelObject.SetActive(true);
                myTimeLabel.color = successColor;
            }
            else
            {
                myTimeLabel.color = Color.white;
            }
        }
        else
        {
            successFailLabel.text = Localization.instance.Get("Failure");
            successFailLabel.color = failColor;
            myTimeLabel.color = failColor;
        }

        // The result banner is hidden while a replay is being shown.
        if(!vehicle.replayManager.showingReplay)
        {
            successFailLabel.gameObject.SetActive(true);
        }
        else
        {
            successFailLabel.gameObject.SetActive(false);
        }

        RefreshLeaderboard();

        // Collectibles animate gears
        bool easy = GameManager.Instance.HasCollectible(vehicle.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Easy);
        bool medium = GameManager.Instance.HasCollectible(vehicle.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Med);
        bool hard = GameManager.Instance.HasCollectible(vehicle.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Hard);
        bool hasGift = GameManager.Instance.IsPartUnlockedForLevel(vehicle.levelName);

        // Reads indexes 0, 1 and 2 of allGearsInLevel as easy, medium and hard, so the array must
        // hold at least three entries. A gear counts as new only when it was grabbed during a
        // winning run.
        bool firstTimeEasy = GameManager.Instance.gameStatus == GameStatus.Win && GameManager.Instance.allGearsInLevel[0] != null && GameManager.Instance.allGearsInLevel[0].IsGrabbed();
        bool firstTimeMedium = GameManager.Instance.gameStatus == GameStatus.Win && GameManager.Instance.allGearsInLevel[1] != null && GameManager.Instance.allGearsInLevel[1].IsGrabbed();
        bool firstTimeHard = GameManager.Instance.gameStatus == GameStatus.Win && GameManager.Instance.allGearsInLevel[2] != null && GameManager.Instance.allGearsInLevel[2].IsGrabbed();
        bool firstTimeGift = GameManager.Instance.giftGrabbedInCurrentLevel;

        AnimateGears(easy, medium, hard, hasGift, firstTimeEasy, firstTimeMedium, firstTimeHard, firstTimeGift);

        levelName = vehicle.levelName;

        // Writes the player preferences to storage after the screen has been set up.
        Minority.SerializeToFile.PlayerPrefs.Save();
    }

    /// <summary>
    /// Picks one of three score paths for an online session. Non-empty cached scores in Story mode
    /// are drawn directly, and in that case the copy is refreshed unless kept scores are requested.
    /// An empty cached list shows the no-score label. A null list starts a server fetch. The second
    /// check then chooses the button layout: offline shows the offline notice; no playing friends
    /// shows the login prompt for guests and hides the tabs; otherwise the Friends/Global tabs are
    /// shown.
    /// </summary>
    protected void RefreshLeaderboard()
    {
        scoreLoadingIcon.SetActive(false);
        storyLeaderboard.ClearGrid();

        if(!keepLeaderboard)
        {
            // Only reset when not keeping the previous view, so the user's tab choice survives a
            // keepLeaderboard refresh.
            leaderboardType = GameServer.Instance.GetDefaultLeaderboardType();

            friendsButton.isChecked = leaderboardType == StoryLeaderboardType.Friends;
            globalButton.isChecked = leaderboardType == StoryLeaderboardType.Global;
        }

        // Check if we have all the scores already
        if(GameServer.Instance.IsOnline()
            && GameManager.Instance.gameType == GameType.Story
            && vehicle.storyScores != null
            && vehicle.storyScores.Count > 0)
        {
            if(keepLeaderboard)
            {
                storyLeaderboard.SetupScores(bestTime, keptScores);
            }
            else
            {
                storyLeaderboard.SetupScores(bestTime, vehicle.storyScores);
                keptScores = new List<StoryScoreData>(vehicle.storyScores);
            }
        }
        else if(GameServer.Instance.IsOnline()
            && vehicle.storyScores != null
            && vehicle.storyScores.Count == 0)
        {
            noScoreLabel.gameObject.SetActive(true);
            noScoreLabel.text = Localization.instance.Get("Label_NoScoreYet");
        }
        else if(GameServer.Instance.IsOnline()
            && vehicle.storyScores == null)
        {
            GetStoryScores();
        }

        if(GameServer.Instance.IsOffline())
        {
            SetupOfflineLeaderboard();
        }
        else if(!GameServer.Instance.HasPlayingFriends())
        {
            facebookLoginObject.SetActive(GameServer.Instance.CurrentUser.profile.isGuest);

            HideLeaderboardButtons();
        }
        else
        {
            ShowLeaderboardButtons();
        }
    }

    protected override void OnDeactivate()
    {
        base.OnDeactivate();
        storyLeaderboard.ClearGrid();
    }

    /// <summary>
    /// Collectibles owned from earlier runs appear filled at once. Ones taken during this run are
    /// queued in easy, medium, hard, gift order and animated one at a time. For example, with easy
    /// owned before and hard taken just now, the easy widget is shown immediately and only the hard
    /// widget animates.
    /// </summary>
    private void AnimateGears(bool hasEasy, bool hasMedium, bool hasHard, bool hasGift, bool firstEasy, bool firstMedium, bool firstHard, bool firstGift)
    {
        filledCollectibleEasy.gameObject.SetActive(false);
        filledCollectibleMedium.gameObject.SetActive(false);
        filledCollectibleHard.gameObject.SetActive(false);
        filledGift.gameObject.SetActive(false);

        // Already got the collectibles in the past
        if(hasEasy && !firstEasy)
        {
            filledCollectibleEasy.gameObject.SetActive(true);
        }

        if(hasMedium && !firstMedium)
        {
            filledCollectibleMedium.gameObject.SetActive(true);
        }

        if(hasHard && !firstHard)
        {
            filledCollectibleHard.gameObject.SetActive(true);
        }

        if(hasGift && !firstGift)
        {
            filledGift.gameObject.SetActive(true);
        }

        List<UIWidget> collectibles = new List<UIWidget>();

        if(firstEasy)
        {
            collectibles.Add(filledCollectibleEasy);
        }

        if(firstMedium)
        {
            collectibles.Add(filledCollectibleMedium);
        }

        if(firstHard)
        {
            collectibles.Add(filledCollectibleHard);
        }

        if(firstGift)
        {
            collectibles.Add(filledGift);
        }
        
        StartCoroutine(LaunchCollectibleAnimation(collectibles));
    }

    /// <summary>
    /// Each widget must carry a CollectibleAnimation, and this object must carry a ShakeObject. The
    /// coroutine waits on each collectible until the end callback sets the flag, then shakes the
    /// panel and pauses for the configured delay before clearing the flag and moving on.
    /// </summary>
    IEnumerator LaunchCollectibleAnimation(List<UIWidget> collectibles)
    {
        foreach(UIWidget collectible in collectibles)
        {
            CollectibleAnimation collectAnim = collectible.GetComponent<CollectibleAnimation>();
            collectAnim.AnimateCollectible(OnCollectibleEndAnimation);

            while(!collectibleEndAnimationDone)
            {
                yield return null;
            }
            
            this.GetComponent<ShakeObject>().StartShaking(onCollectibleShakeIntensity);

            yield return new WaitForSeconds(delayBetweenCollectibleAnimation);

            collectibleEndAnimationDone = false;
        }
    }

    // Called by the animation on animation end 
    private void OnCollectibleEndAnimation()
    {
        collectibleEndAnimationDone = true;
    }

    /// <summary>
    /// Clears the grid and shows the spinner, bumps the shared request id and asks the server for
    /// the current leaderboard type. The reply goes to OnScoresReceived.
    /// </summary>
    private void GetStoryScores()
    {
        scoreLoadingIcon.SetActive(true);
        storyLeaderboard.ClearGrid();

        scoreRequestId++;

        int levelDatabaseId = LevelsManager.Instance.GetLevelDatabaseId(vehicle.levelName);

        StartCoroutine(GameServer.Instance.GetStoryScoresForLevel(scoreRequestId, leaderboardType, levelDatabaseId, OnScoresReceived));
    }

    public void ShowLeaderboardButtons()
    {
        friendsButton.gameObject.SetActive(true);
        globalButton.gameObject.SetActive(true);
    }

    public void HideLeaderboardButtons()
    {
        friendsButton.gameObject.SetActive(false);
        globalButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Hides the brag button and the tabs. The offline notice is shown only while the server really
    /// reports offline.
    /// </summary>
    public void SetupOfflineLeaderboard()
    {
        bragButton.SetActive(false);

        HideLeaderboardButtons();

        if(GameServer.Instance.IsOffline())
        {
            noScoreLabel.gameObject.SetActive(true);
            noScoreLabel.text = Localization.instance.Get("Label_OfflineLeaderboard");
        }
    }

    /// <summary>
    /// Passed to HandleServerError as the alternative to retrying, so choosing it there switches
    /// the view to offline.
    /// </summary>
    public void OnGoOfflineButton()
    {
        SetupOfflineLeaderboard();
    }

    /// <summary>
    /// Called after the DB request return
    /// </summary>
    private void OnScoresReceived(int in_resquestId, StoryScoresRequest in_result)
    {
        // Replies from superseded requests fail this check and change nothing, not even the
        // spinner.
        if(in_resquestId == scoreRequestId)
        {
            keptScores = new List<StoryScoreData>();

            // ready to use data
            scoreLoadingIcon.SetActive(false);

            if(in_result.success)
            {
                noScoreLabel.gameObject.SetActive(false);

                List<StoryScoreData> scores;

                // The request only reports success; the scores themselves are read from
                // GameServer's per-level map. If the level has no entry, the grid stays empty and
                // keptScores stays empty.
                if(GameServer.Instance.storyLevelToScoresListMap.TryGetValue(LevelsManager.Instance.GetLevelDatabaseId(vehicle.levelName), out scores))
                {
                    storyLeaderboard.SetupScores(bestTime, scores);
                    keptScores = new List<StoryScoreData>(scores);
                }
            }
            else
            {
                if(in_result.errorDetails == RequestErrorDetails.ServerError_NoStoryResultYet)
                {
                    noScoreLabel.gameObject.SetActive(true);
                    noScoreLabel.text = Localization.instance.Get("Label_NoScoreYet");
                }
                else
                {
                    // Other errors go to GameManager with GetStoryScores as the retry action and
                    // OnGoOfflineButton as the fallback.
                    GameManager.Instance.HandleServerError(in_result.errorDetails, GetStoryScores, OnGoOfflineButton, true);
                }
            }
        }
    }
    
    /// <summary>
    /// Called by the Friends Button (UICheckbox); event OnClick : EndOfLevelPanel OnFriendsButton
    /// </summary>
    private void OnFriendsButton()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
        }

        // Changes the type and fetches at once, which bumps the request id so any reply still
        // pending for the other tab is dropped.
        leaderboardType = StoryLeaderboardType.Friends;
        GetStoryScores();
    }

    /// <summary>
    /// Called by the Global Button (UICheckbox); event OnClick : EndOfLevelPanel OnGlobalButton
    /// </summary>
    private void OnGlobalButton()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
        }

        leaderboardType = StoryLeaderboardType.Global;
        GetStoryScores();
    }
    
    /// <summary>
    /// Called by an UIButton BragButton ; event OnClick : EndOfLevelPanel OnBragButton
    /// </summary>
    public void OnBragButton(GameObject in_button)
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }

        PopupManager.instance.InsertSendStoryChallengePopup();
    }
    
    /// <summary>
    /// Called by a leaderboard score UIButton; event OnClick : EndOfLevelPanel OnFriendReplayButton
    /// </summary>
    public void OnFriendReplayButton(GameObject in_button)
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
        }

        // The score entry component is expected on the button's parent. Without it the click only
        // plays the sound.
        StoryLeaderboardScore scoreHolder = in_button.transform.parent.GetComponent<StoryLeaderboardScore>();

        if(scoreHolder != null)
        {
            GameManager.Instance.TrackWatchReplay(vehicle.levelName, scoreHolder.scoreData.user, scoreHolder.scoreData.seconds);
            vehicle.RequestStoryReplay(scoreHolder.scoreData.user, false);
        }
    }
    
    /// <summary>
    /// Called by an UIButton; event OnClick : OnReplayButton
    /// </summary>
    public void OnReplayButton(GameObject in_button)
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
        }

        vehicle.RequestShowReplay(false);
        // Tracks the replay with this player's id and the stored best time, not the time of the
        // run just finished.
        GameManager.Instance.TrackWatchReplay(vehicle.levelName, GameServer.Instance.CurrentUser.id, bestTime);
        MainMenuManager.instance.ShowPanel(MainMenuManager.instance.interfacePanel);
    }
    
    /// <summary>
    /// Called by an UIButton UIScript: RecordReplayButton; event OnClick : OnRecordReplayButton
    /// </summary>
    public void OnRecordReplayButton(GameObject in_button)
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
        }

        vehicle.RequestShowReplay(true);
        MainMenuManager.instance.ShowPanel(MainMenuManager.instance.interfacePanel);
    }

    public void RequestBackToMenu()
    {
        vehicle.RequestBackToMenu();
    }

	/// <summary>
	/// On Android and iOS, the return to the menu runs as the callback of the fullscreen ad
	/// attempt. Other platforms return straight away.
	/// </summary>
	private void AcceptBackToMenu()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
        }

        if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            StartCoroutine(GameManager.Instance.TryDisplayFullscreenAd(GameManager.Instance.interstitialAdName, RequestBackToMenu));
        }
        else
        {
            RequestBackToMenu();
        }
    }

    /// <summary>
    /// Called by UIButton ButtonMenu; event OnClick : OnMenuButton
    /// </summary>
	public void OnMenuButton(GameObject in_button)
    {
        // In Story mode, leaving needs confirmation through a yes/no popup. Cancel has no
        // callback, so it simply closes the popup. Other game types leave at once.
        GameManager.Instance.SendAutomaticChallenges(levelName);

        if(GameManager.Instance.gameType == GameType.Story)
        {
            string title = Localization.instance.Get("Popup_Warning");
            string description = Localization.instance.Get("Popup_ConfirmLostOfCoins_Description");
            string confirmText = Localization.instance.Get("Button_BackToMenu");
            string cancelText = Localization.instance.Get("Popup_Cancel");

            PopupManager.instance.InsertYesNoPopup(description, title, confirmText, cancelText, AcceptBackToMenu, null);
        }
        else
        {
            AcceptBackToMenu();
        }
    }
    
    /// <summary>
    /// Called by UIButton; event OnClick : OnEditorButton
    /// </summary>
	public void OnEditorButton(GameObject in_button)
    {
        GameManager.Instance.SendAutomaticChallenges(levelName);

        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
        }

        vehicle.RequestShowEditor(true);
    }
    
    /// <summary>
    /// Called by UIButton; event OnClick : OnRetryButton
    /// </summary>
	public void OnRetryButton()
    {
        GameManager.Instance.SendAutomaticChallenges(levelName);

        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
        }

        vehicle.RequestRetry();
    }
    
    /// <summary>
    /// Called by UIButton; event OnClick : OnNextLevelButton
    /// </summary>
	public void OnNextLevelButton()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }

        // Does nothing in single-level mode.
        if(!GameManager.Instance.singleLevelMode)
        {
            PopupManager.instance.InsertStoryLevelPopup(LevelsManager.Instance.GetNextLevelName());
        }
    }

    /// <summary>
    /// Called by UIButton; event OnClick : OnSkipLevelButton
    /// </summary>
    public void OnSkipLevelButton()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }

        if(!GameManager.Instance.singleLevelMode)
        {
            // Only offered while the next level is locked. The cost shown in the text comes from
            // GameServer.CoinsPerSkip.
            if(!nextLevelUnlocked)
            {
                string title = Localization.instance.Get("Popup_Warning");
                string description = string.Format(Localization.instance.Get("Popup_ConfirmLevelSkip_Description"), GameServer.Instance.CoinsPerSkip);
                string confirmText = Localization.instance.Get("Label_Yes");
                string cancelText = Localization.instance.Get("Label_No");

                PopupManager.instance.InsertYesNoPopup(description, title, confirmText, cancelText, OnUnlockNextLevel, null);
            }
        }
    }

    /// <summary>
    /// Shows a waiting popup and asks the server to spend the skip cost. It passes itself as the
    /// final callback, so any call to it starts another attempt with a new waiting popup.
    /// </summary>
    private void OnUnlockNextLevel()
    {
        waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Updating"));
        
        StartCoroutine(GameServer.Instance.SpendCoins(GameServer.Instance.CoinsPerSkip, false, "story_skip_level", OnSpendCoinsForSkipLevel, OnUnlockNextLevel));
    }

    /// <summary>
    /// On failure, only the waiting popup is removed, so the level stays locked and the skip can be
    /// offered again. On success, the level is unlocked at once. The button groups are swapped and
    /// the next-level popup opens only after the coin animation finishes.
    /// </summary>
    private void OnSpendCoinsForSkipLevel(bool in_success)
    {
        RemoveWaitingPopup();

        if(in_success)
        {
            nextLevelUnlocked = true;

            GameManager.Instance.TrackLevelSkipped(vehicle.levelName);

            LevelsManager.Instance.UnlockNextLevel();

            SpendCoinAnimation.Instance.PlayCoinAnim(
                GameServer.Instance.CoinsPerSkip,
                buttonSkipLevel, skipLevelCostLabel.transform.parent.gameObject,
                startObjectCoins,
                buttonSkipLevel.transform,
                false, delegate()
                {
                    buttonGroupNextUnlockedConfig.SetActive(true);
                    buttonGroupNextNotUnlockedConfig.SetActive(false);
                    
                    PopupManager.instance.InsertStoryLevelPopup(LevelsManager.Instance.GetNextLevelName());
                });
        }
    }
    
    /// <summary>
    /// Called by UIButton ButtonContinue; event OnClick : OnContinueButton
    /// </summary>
    public void OnContinueButton()
    {
        // The started and not-ended checks ensure the level-end event is tracked once per level.
        if(GameManager.Instance.gameType == GameType.Story && GameManager.Instance.storyLevelStats != null
            && GameManager.Instance.storyLevelStats.started && !GameManager.Instance.storyLevelStats.ended)
        {
            GameManager.Instance.TrackStoryLevelEnded("First Continue Button");
        }

        GameManager.Instance.SendAutomaticChallenges(levelName);

        // The challenges flag is handed over to the main menu panel and cleared here, so the
        // notice is shown by the menu panel rather than repeated by this screen.
        if(justUnlockedChallenges)
        {
            justUnlockedChallenges = false;
            MainMenuManager.instance.mainMenuPanel.justUnlockedChallenges = true;
            // Do not go directly to the challenge unlock display; show the main menu instead
            MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
        }
        else
        {
            PopupManager.instance.InsertTutorialPopup("Coins");
            MainMenuManager.instance.ShowPanel(null);
        }
    }
    
    public void ShowNextLevel()
    {
        RemoveWaitingPopup();
        GameManager.Instance.vehicle.ShowIntro(true);
        MainMenuManager.instance.ShowPanel(MainMenuManager.instance.interfacePanel);
    }

    public override bool AllowPlayerInfoPanel()
    {
        return LevelsManager.Instance.InitialFlowCompleted();
    }
    
    /// <summary>
    /// Reruns the whole activation, including the collectible animation and the preference save.
    /// </summary>
    public override void Refresh()
    {
        this.OnActivate();
    }

    /// <summary>
    /// Called by UIButton; event OnClick : OnGoOnlineButton
    /// </summary>
    private void OnGoOnlineButton()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }

        GameServer.Instance.TryOnlineConnection();
    }

    /// <summary>
    /// Called by UIButton; event OnClick : OnFacebookLoginButton
    /// </summary>
    private void OnFacebookLoginButton()
    {
        if(AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }

        GameServer.Instance.HandleFacebookLogin();
    }

    /// <summary>
    /// Called by invite button
    /// </summary>
    private void OnInviteFriendsButton()
    {
        // Only sets where the invite panel returns to; this method opens nothing.
        MainMenuManager.instance.facebookFriendInvitePanel.panelToReturnTo = this;
    }
}
