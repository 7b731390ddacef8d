/*
 * Drives the in-level HUD, deciding each frame from the game status, game type and replay state
 * which buttons, labels, collectible checkmarks and slider hints are visible. OnActivate hides
 * everything through HideAll and picks the title and objective elements, and Update then
 * re-enables the rest frame by frame. The rope slider, the camera drag/zoom and the camera
 * follower share the sliderWasTouched flag. Pulling the slider blocks camera dragging, while
 * touching the slider or pressing the editor button hands the camera back to the follower. The
 * retry button can be hidden by a coin animation until its completion callback runs.
 */
using UnityEngine;
using Holoville.HOTween;

public class InterfacePanel : BasePanel
{
    /// <summary>
    /// Filled in by OnActivate through FindObjectOfType when left unassigned; most methods
    /// dereference it without a null check.
    /// </summary>
    public TestVehicleInput     vehicle;
    public TestCameraFollower   cameraFollower;

    // Camera drag and zoom
    public UIDragCamera     cameraDragger;
    public CameraPinchZoom  cameraZoomer;

    // Top non-touch objects
    public GameObject   editorButton;
    public GameObject   retryButton;

    // Bottom non-touch objects
    public GameObject   vehiclePowerInterface;
    public GameObject   vehicleEnergy;

    // Non touch objects at the Top
    public UILabel  currentObjectiveLabel;
    public UISprite currentObjectiveIcon;
    public UILabel  currentScore;
    public UILabel  bestScore;
    public UILabel  currentTime;

    // For replays
    public GameObject   showingReplay;
    
    // Slider
    public UISprite sliderGlowVersion;
    public GameObject sliderPullIndicator;
    /// <summary>
    /// True once the pulsing glow tween has been started for the current Start phase; HideAll
    /// clears it so the tween is rebuilt the next time Start is reached.
    /// </summary>
    private bool sliderIndicatorShown = false;
    /// <summary>
    /// Last slider percentage (0–100) at which the pull sound was posted; used to limit how often
    /// that sound is posted.
    /// </summary>
    private int lastSliderValue       = 0;
    /// <summary>
    /// Set once the slider is pulled above zero while the indicator is shown; while true,
    /// OnCameraDraggerTouched ignores touches so a slider drag doesn't also pan the camera.
    /// </summary>
    private bool sliderWasTouched     = false;

    /// <summary>
    /// Minimum change in whole percentage points before another pull sound is posted, e.g. with 5,
    /// moving from 37% to 40% stays silent and 42% plays.
    /// </summary>
    public int incrementForSliderSound = 1;

    // Collectible Accumulatable
    public GameObject   accumulatableCollectibleObject;
    public UILabel accumulatableCollectiblesLabel;
    public UILabel      pullPercentageLabel;

    // Title of level at the start of a level
    public GameObject   levelPreviewTitleBackground;
    public UITweener    titleHolderTweener;

    // Collectibles that are now stars
    public GameObject    collectiblesParent;
    public UICheckbox    collectibleEasy;
    public UICheckbox    collectibleMedium;
    public UICheckbox    collectibleHard;
    public UICheckbox     gift;
    private Collectible collectibleObjectEasy;
    private Collectible collectibleObjectMedium;
    private Collectible collectibleObjectHard;

    // Coin value for retry button
    public GameObject   coinValueObject;
    public Transform    startObjectCoins;
    public Transform    rootCoinsCreated;

    public GameObject   topBackground;
    public UILabel      title;

    /// <summary>
    /// Retry visibility computed in Update, applied only when forceRetryHidden is false.
    /// </summary>
    private bool retryButtonState = false;
    /// <summary>
    /// Raised by PlayCoinAnim and lowered by its completion callback, so retry stays hidden while
    /// coins animate.
    /// </summary>
    private bool forceRetryHidden = false;

    // Tutorial check
    private bool tutorialCheckDone = false;
    /// <summary>
    /// Real-time timestamp of activation; the tutorial check waits timeForTutorialCheck seconds
    /// past it.
    /// </summary>
    private float onActivateTime = 0.0f;
    private float timeForTutorialCheck = 0.5f;

    protected override void OnActivate()
    {
        // Reset percentage pulled
        pullPercentageLabel.text = "0%";

        // Reset title at the start
        titleHolderTweener.Reset();
        titleHolderTweener.enabled = false;
        // The title tweener and its collider stay disabled in level view, intro and replay, and
        // are turned back on below only for live play.
        titleHolderTweener.collider.enabled = false;

        if(vehicle == null)
        {
            vehicle = FindObjectOfType(typeof(TestVehicleInput)) as TestVehicleInput;
        }

        if(GameManager.Instance.gameType == GameType.Challenge)
        {
            // Challenge mode expects at least one entry in currentObjectives; index 0 is the one
            // shown.
            currentObjectiveLabel.text = ObjectiveManager.Instance.currentObjectives[0].GetObjectiveTitle();
            currentObjectiveIcon.spriteName = ObjectiveManager.Instance.currentObjectives[0].GetObjectiveIconName();
        }

        // Hide all and decide which to show
        HideAll();

        // Settings
        if(GameManager.Instance.gameStatus == GameStatus.LevelView || GameManager.Instance.gameStatus == GameStatus.Intro)
        {
            showingReplay.SetActive(false);

            levelPreviewTitleBackground.SetActive(true);

            // Objective for challenge
            currentObjectiveIcon.gameObject.SetActive(GameManager.Instance.gameType == GameType.Challenge);
            currentObjectiveLabel.gameObject.SetActive(GameManager.Instance.gameType == GameType.Challenge);
        }
        else
        {
            // Outside preview, the level title band is shown only while a replay plays.
            levelPreviewTitleBackground.SetActive(vehicle.replayManager.showingReplay);
            if(!vehicle.replayManager.showingReplay)
            {
                titleHolderTweener.enabled = true;
                titleHolderTweener.collider.enabled = true;
            }
        }

        onActivateTime = Time.realtimeSinceStartup;

        // Reset to default position
        cameraZoomer.enabled = false;
        cameraDragger.enabled = false;

        sliderWasTouched = false;

        //display level name

        string       levelName = LevelsManager.Instance.LocalizedLevelName(GameManager.Instance.vehicle.levelName);       
        int chapterID, levelID;
        LevelsManager.Instance.GetLevelIndices(GameManager.Instance.vehicle.levelName, out chapterID, out levelID);       
        // GetLevelIndices gives a zero-based index, so the first level displays as "1. Name".
        levelID++;       
        title.text = string.Format("{0}. {1}", levelID, levelName);

        // Cleared so the tutorial popup check runs again once per activation.
        tutorialCheckDone = false;
    }

    public override bool AllowCurrencyPanel()
    {
        // The currency panel is hidden during replays and during intro or level preview.
        return !vehicle.replayManager.showingReplay && GameManager.Instance.gameStatus != GameStatus.Intro && GameManager.Instance.gameStatus != GameStatus.LevelView;
    }

    public override bool AllowPlayerInfoPanel()
    {
        return false;
    }

    /// <summary>
    /// Resets the HUD to a blank state; Update calls it every frame while a replay plays, and it
    /// also clears sliderIndicatorShown so the glow tween restarts on the next Start.
    /// </summary>
    private void HideAll()
    {
        sliderIndicatorShown = false;
        editorButton.SetActive(false);
        retryButton.SetActive(false);

        // Bottom
        coinValueObject.SetActive(false);
        vehiclePowerInterface.SetActive(false);
        vehicleEnergy.SetActive(false);

        // Top
        currentObjectiveLabel.gameObject.SetActive(false);
        topBackground.gameObject.SetActive(false);
        currentObjectiveIcon.gameObject.SetActive(false);
        currentScore.gameObject.SetActive(false);
        bestScore.gameObject.SetActive(false);
        currentTime.gameObject.SetActive(false);

        // Slider glow
        sliderGlowVersion.gameObject.SetActive(false);
        sliderPullIndicator.SetActive(false);

        // Collectible
        accumulatableCollectibleObject.SetActive(false);
        collectiblesParent.SetActive(false);
      
    }

    /// <summary>
    /// Posts the back sound, returns camera control to the follower, then either ends the intro or
    /// asks the vehicle to open the editor, depending on the status.
    /// </summary>
    public void OnEditorButton()
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent (AK.EVENTS.UI_BACK, gameObject);
        }

        sliderWasTouched = false;

        cameraZoomer.enabled = false;
        cameraDragger.enabled = false;
        // Re-enabling the follower undoes any manual camera drag before leaving play.
        cameraFollower.enabled = true;

        if (GameManager.Instance.gameStatus == GameStatus.Intro)
        {
            vehicle.OnIntroDone();
        }
        else
        {
            vehicle.RequestShowEditor(true);
        }
    }

    /// <summary>
    /// Posts the back sound, clears the slider flag, and asks the vehicle to retry the level.
    /// </summary>
    public void OnRetryButton()
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent (AK.EVENTS.UI_BACK, gameObject);
        }

        sliderWasTouched = false;

        vehicle.RequestRetry();
    }

    /// <summary>
    /// Runs every frame and re-applies visibility from current state instead of reacting to events,
    /// so any element toggled elsewhere is overwritten on the next frame.
    /// </summary>
    void Update()
    {
        // Return if at intro
        if(GameManager.Instance.gameStatus == GameStatus.Intro)
        {
            showingReplay.SetActive(false);
            return;
        }

        // Deal with replay
        if(vehicle.replayManager.showingReplay)
        {
            // During a replay only the replay marker and, in Challenge mode, the objective are
            // shown; the early return skips all play HUD logic.
            HideAll();

            // The replay marker stays hidden while the replay is being recorded.
            showingReplay.SetActive(!vehicle.replayManager.recordingReplay);
            currentObjectiveIcon.gameObject.SetActive(GameManager.Instance.gameType == GameType.Challenge);
            currentObjectiveLabel.gameObject.SetActive(GameManager.Instance.gameType == GameType.Challenge);
            return;
        }
        
        collectiblesParent.SetActive(GameManager.Instance.gameType != GameType.Challenge && GameManager.Instance.gameStatus != GameStatus.LevelView);
        // allGearsInLevel must hold at least three slots; a null slot shows as unchecked.
        collectibleEasy.isChecked      = GameManager.Instance.allGearsInLevel[0] != null && GameManager.Instance.allGearsInLevel[0].IsGrabbedOrCollected();
        collectibleMedium.isChecked    = GameManager.Instance.allGearsInLevel[1] != null && GameManager.Instance.allGearsInLevel[1].IsGrabbedOrCollected();
        collectibleHard.isChecked      = GameManager.Instance.allGearsInLevel[2] != null && GameManager.Instance.allGearsInLevel[2].IsGrabbedOrCollected();
        gift.isChecked = GameManager.Instance.IsPartUnlockedForLevel(vehicle.levelName);

        bool generalReplayCondition = !vehicle.replayManager.showingReplay ||
                                      !vehicle.requestReplayReturnToMenu;

      

        // Gems
        accumulatableCollectibleObject.SetActive(GameManager.Instance.accumulatableCollectiblesInLevel.Count > 0);
        // The counter label updates even while its parent object is inactive.
        accumulatableCollectiblesLabel.text = GameManager.Instance.collectiblesGrabbedInCurrentLevel.ToString();

        vehicleEnergy.SetActive(
                                GameManager.Instance.gameStatus == GameStatus.Start ||
                                GameManager.Instance.gameStatus == GameStatus.Simulation ||
                                GameManager.Instance.gameStatus == GameStatus.Fail ||
                                GameManager.Instance.gameStatus == GameStatus.Win
                               );

        // The editor button needs CanRetry and is shown in every status, including Start and
        // LevelView.
        editorButton.SetActive(vehicle.CanRetry() && generalReplayCondition);

        // Retry additionally stays hidden in Start and LevelView, where nothing has been attempted
        // yet.
        retryButtonState = vehicle.CanRetry() &&
                           (GameManager.Instance.gameStatus != GameStatus.Start &&
                            generalReplayCondition && !(GameManager.Instance.gameStatus == GameStatus.LevelView));

        if(forceRetryHidden)
        {
            retryButton.SetActive(false);
        }
        else
        {
            retryButton.SetActive(retryButtonState);
        }
  
        // Update stuff if showing replay
        showingReplay.SetActive(vehicle.replayManager.showingReplay);

        // Start is the aiming phase: the slider hint pulses, the HUD timer shows zero, and the
        // tutorial may pop up.
        if(GameManager.Instance.gameStatus == GameStatus.Start)
        {
            // For slider indicator
            if(   !sliderIndicatorShown)
            {
                sliderIndicatorShown = true;
                sliderGlowVersion.gameObject.SetActive(true);
                
                // Remove tween
                HOTween.Kill(sliderGlowVersion);

                // Do tween
                sliderGlowVersion.alpha = 0.0f;
                // Loops(-1) with Yoyo fades alpha 0→1→0 forever every 0.75 s each way, until
                // OnSliderChange kills it.
                HOTween.To(   sliderGlowVersion, 0.75f, new TweenParms().Prop("alpha", 1.0f).Loops(-1, LoopType.Yoyo).Ease(EaseType.EaseInOutSine));

                sliderPullIndicator.SetActive(true);
            }

            DisplayScoreAndTime();


            // Check for tutorial
            if(!tutorialCheckDone && Time.realtimeSinceStartup > (onActivateTime + timeForTutorialCheck))
            {
                // Marked done before the level test, so the check runs at most once per activation
                // whatever the level.
                tutorialCheckDone = true;

                if(vehicle.levelName == "Balance")
                {
                    string tutorialName = "TutorialDone_Rope";
                    // The PlayerPrefs flag makes the Rope tutorial appear only once across
                    // sessions.
                    if(PlayerPrefs.GetInt(tutorialName, 0) == 0)
                    {
                        PlayerPrefs.SetInt(tutorialName,1);
                        PopupManager.instance.InsertTutorialPopup("Rope");
                    }
                }
            }
        }
        else
        if(GameManager.Instance.gameStatus == GameStatus.Simulation ||
           GameManager.Instance.gameStatus == GameStatus.Win        ||
           GameManager.Instance.gameStatus == GameStatus.Fail)
        {
            DisplayScoreAndTime();

        }

    }

    /// <summary>
    /// Fills the top bar; it is called only in Start, Simulation, Win and Fail, and it handles
    /// Challenge objectives and plain timed levels differently.
    /// </summary>
    void DisplayScoreAndTime()
    {
        topBackground.gameObject.SetActive(true);

        // Coin cost is shown only when the power interface is already active.
        if(vehiclePowerInterface.gameObject.activeSelf == true)
        {
            coinValueObject.gameObject.SetActive(true);
        }

        if(GameManager.Instance.gameType == GameType.Challenge)
        {
            // Elapsed seconds since the vehicle's start time, formatted to three decimals, e.g.
            // 12.3456 becomes "12.346".
            string sCurrentTime = (Time.time - vehicle.startTime).ToString("0.000");;
            currentObjectiveLabel.gameObject.SetActive(true);
            currentObjectiveIcon.gameObject.SetActive(true);
            currentScore.gameObject.SetActive(true);

            BaseObjective currentObjective = ObjectiveManager.Instance.currentObjectives[0];

            // Best score is hidden until the local player has a positive best value.
            bestScore.gameObject.SetActive(currentObjective.GetBestValueAsFloat(GameManager.Instance.GetLocalPlayerIndex()) > 0);



            if(currentObjective.GetObjectiveType() == ObjectiveTypes.FastestTime)
            {


                bestScore.text    = string.Format(Localization.instance.Get("BestTime"), currentObjective.GetFormattedValue(GameManager.Instance.GetLocalPlayerIndex(), true));
                currentScore.text = string.Format(Localization.instance.Get("CurrentTime"), currentObjective.GetFormattedValue(GameManager.Instance.GetLocalPlayerIndex(), false));
            }
            else
            {



                // Show best time for other objectives (if score show best time)
                bestScore.text    = string.Format(Localization.instance.Get("BestScore"), currentObjective.GetFormattedValue(GameManager.Instance.GetLocalPlayerIndex(), true),
                                                            currentObjective.WasUpdated() && GameManager.Instance.gameStatus != GameStatus.Start ? sCurrentTime : vehicle.bestTime.ToString("0.000"));
                
                currentScore.text = string.Format(Localization.instance.Get("CurrentScore"), currentObjective.GetFormattedValue(GameManager.Instance.GetLocalPlayerIndex(), false));
            }

            // For FastestTime objectives currentScore already shows the time, so the separate
            // timer is hidden.
            currentTime.gameObject.SetActive(!(currentObjective.GetObjectiveType() == ObjectiveTypes.FastestTime));

            if(GameManager.Instance.gameStatus == GameStatus.Start)
            {
                currentTime.text  = string.Format(Localization.instance.Get("CurrentTime"), "0.000");
            }
            else
            {
                currentTime.text = string.Format(Localization.instance.Get("CurrentTime"), sCurrentTime);
            }
        }
        else
        {
            currentScore.gameObject.SetActive(false);

            bestScore.gameObject.SetActive(vehicle.bestTime > 0);
            currentTime.gameObject.SetActive(true);
            // Start shows zero, Simulation shows the live elapsed time, and Win or Fail show the
            // frozen finish time.
            if(GameManager.Instance.gameStatus == GameStatus.Start)
            {
                currentTime.text  = string.Format(Localization.instance.Get("CurrentTime"), "0.000");
            }
            else if(GameManager.Instance.gameStatus == GameStatus.Simulation)
            {
                currentTime.text  = string.Format(Localization.instance.Get("CurrentTime"), (Time.time - vehicle.startTime).ToString("0.000"));
            }
            else
            {
                currentTime.text  = string.Format(Localization.instance.Get("CurrentTime"), vehicle.finishTime.ToString("0.000"));
            }
            bestScore.text    = string.Format(Localization.instance.Get("BestTime"), vehicle.bestTime.ToString("0.000"));
        }
    }

    /// <summary>
    /// Only active in Start or LevelView and only if the slider hasn't just been pulled; switches
    /// the camera from follower mode to manual drag and pinch zoom.
    /// </summary>
    void OnCameraDraggerTouched(GameObject in_button)
    {
        if(!sliderWasTouched)
        {
            // Only allow camera control if not simulating
            if(GameManager.Instance.gameStatus == GameStatus.Start || GameManager.Instance.gameStatus == GameStatus.LevelView)
            {
                // Zoom resets to maximum only on the first touch after being disabled, so later
                // touches keep the player's zoom.
                if(cameraZoomer.enabled == false)
                {
                    cameraZoomer.ResetToMax();
                }

                cameraDragger.enabled = true;
                cameraZoomer.enabled = true;
              
                cameraZoomer.ConstrainCameraToMinMax();

                // Finally disable camera follower
                cameraFollower.initialized = false;
                cameraFollower.enabled = false;

                // Normalize the rotation of the camera
                cameraFollower.transform.rotation = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Touching the slider hands the camera back to the follower at once, cancelling any manual
    /// drag and zoom.
    /// </summary>
    void OnSliderTouched(GameObject in_button)
    {
        cameraZoomer.enabled = false;
        cameraDragger.enabled = false;
        cameraFollower.enabled = true;
        cameraFollower.initialized = true;

    }

    void OnSliderChange()
    {
        // Slider value 0–1 truncated to whole percent, e.g. 0.999 gives 99.
        int sliderValue = (int)(GameManager.Instance.vehicle.ropeSlider.sliderValue * 100);

        pullPercentageLabel.text = sliderValue.ToString() + "%";

        // With the default increment of 1 every percent change plays the chord; the RTPC carries
        // the new percentage to the sound engine.
        if(Mathf.Abs(sliderValue - lastSliderValue) >= incrementForSliderSound)
        {
            lastSliderValue = sliderValue;
            if (AkSoundEngine.IsInitialized())
            {
                AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.POWER_CHORD_LENGHT, lastSliderValue);
                AkSoundEngine.PostEvent(AK.EVENTS.POWER_CHORD_INCREMENT, vehicle.gameObject);
            }
        }
        else if(sliderValue <= 0 && lastSliderValue != 0)
        {

            lastSliderValue = 0;
            if (AkSoundEngine.IsInitialized())
            {
                AkSoundEngine.SetRTPCValue(AK.GAME_PARAMETERS.POWER_CHORD_LENGHT, 0.0f);
                AkSoundEngine.PostEvent(AK.EVENTS.POWER_CHORD_INCREMENT, vehicle.gameObject);
            }
        }

        // Remove indicator if it was shown and its no longer at zero
        if(sliderIndicatorShown == true)
        {
            // Any pull above zero stops the glow and hides the pull hint; dropping back to zero
            // only clears sliderWasTouched, and the hint stays hidden.
            if(GameManager.Instance.vehicle.ropeSlider.sliderValue > 0)
            {
                sliderWasTouched = true;

                HOTween.Kill(sliderGlowVersion);
                sliderGlowVersion.alpha = 0.0f;
                sliderPullIndicator.SetActive(false);
            }
            else
            {
                sliderWasTouched = false;
            }
        }
    }
    
    /// <summary>
    /// Hides retry until the coin-spend animation reports completion through the callback, then
    /// Update restores its normal state.
    /// </summary>
    public void PlayCoinAnim()
    {
        forceRetryHidden = true;
        SpendCoinAnimation.Instance.PlayCoinAnim(GameServer.Instance.CostForTry(), gameObject, coinValueObject, startObjectCoins, rootCoinsCreated, true,() => {
            forceRetryHidden = false;

        });
    }

    /// <summary>
    /// The hardware back button triggers editor during Start and retry during Simulation, and only
    /// when that button is currently visible.
    /// </summary>
    public override void OnAndroidBackButton()
    {
        if (GameManager.Instance.gameStatus == GameStatus.Start)
        {
                if (editorButton.activeInHierarchy)
                {
                   OnEditorButton();
                }
        }

        else if (GameManager.Instance.gameStatus == GameStatus.Simulation)
        {         
              if (retryButton.activeInHierarchy)
              {
                    OnRetryButton();     
              }                                                                                                 
        }

    }
}
