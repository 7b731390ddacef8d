/*
 * Central singleton component that ties gameplay, saved progress, server calls, ads and analytics
 * together. Awake erases saved data whose format number differs from the current one, fills the
 * enum-to-name maps that every collectible save key is built from, and hooks ad-network events.
 * Start hooks the push-notification and social callbacks. Progress such as collectibles, best
 * times, unlocked parts and challenge cars lives in the file-backed PlayerPrefs under keys built
 * from level or part names. Update polls several small state machines each frame: simulated pause,
 * a handshake queued behind popups, device registration for notifications and delayed asset
 * unloading. Most analytics calls share one path that is gated on single-level mode, fetches user
 * stats from the server and then sends the event with refreshed super properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Minority;
using PlayerPrefs = Minority.SerializeToFile.PlayerPrefs;

public class GameManager : MonoBehaviour
{
	private const string AchievementIdPrefix = "com.obvolia.locomotors.";
	
	/// <summary>
	/// Save format number stored under the "SaveVersion" key. Awake erases both preference stores
	/// whenever the stored number differs, so changing this value discards every player's saved
	/// progress on their next launch.
	/// </summary>
	private const int SaveVersion = 17;
	
	// Default fixed timesteps in editor play mode.
	[HideInInspector]
	public const float editorFixedDeltaTime = 0.01666667f; // equals 1.0f/60 : simulation of 60 fps
	[HideInInspector]
	public const float editorMaxAllowedFixedDeltaTime = 0.05f;	// a bit more than 3 times editorFixedDeltaTime

	// To show the "All your coins are full" notification, the user should have been 
	// logged out for at least that many seconds.
	private const float minimumTimeForFullCoinsNotification = 3600; 

	/// <summary>
	/// Vehicle controller for the current level. It supplies the level name, best times, story
	/// scores and finish time, and HandleServerError uses it to leave a level. Most methods use it
	/// without a null check, so it must be assigned while a level is running.
	/// </summary>
	[HideInInspector]
	public TestVehicleInput vehicle;
	[HideInInspector]
	public GameType gameType;
	/// <summary>
	/// Null outside online challenges. GetLocalPlayerIndex falls back to player one when it is
	/// null, while IsLocalTurn outside arcade play and the challenge tracking methods dereference
	/// it directly.
	/// </summary>
	[HideInInspector]
	public OnlineChallenge currentChallenge;
	/// <summary>
	/// Captured once in Awake from Time, before anything alters the timestep; being static, it can
	/// be read without going through the singleton.
	/// </summary>
	[HideInInspector]
	public static float defaultFixedDeltaTime;
	[HideInInspector]
	public static float defaultMaxAllowedFixedDeltaTime;
	/// <summary>
	/// Set only by the Instance getter when the singleton had to be created from the prefab. While
	/// true, IsMixpanelAllowed returns false, which turns every tracking method into a no-op.
	/// </summary>
	[HideInInspector]
	public bool singleLevelMode = false;
	/// <summary>
	/// These three per-attempt values are cleared together by ResetCollectibles; they are separate
	/// from the permanent per-level flags that CollectCollectible writes.
	/// </summary>
	[HideInInspector]
	public int collectiblesGrabbedInCurrentLevel = 0;
	[HideInInspector]
	public int reachTheEndGrabbedInCurrentLevel = 0;
	[HideInInspector]
	public bool giftGrabbedInCurrentLevel = false;

	private static GameManager instance;

	/// <summary>
	/// Connecting popup shown while a handshake runs. ServerHandshakeDone acts on the result only
	/// while this is non-null and clears it, so a completion that arrives without a popup is
	/// ignored.
	/// </summary>
	private Popup waitingPopup;

	/// <summary>
	/// Inspector toggle. Update compares it with simulatedPause and calls OnApplicationPause once
	/// per change, so flipping it runs the same background and foreground path as a real pause.
	/// Start resets both to false.
	/// </summary>
	public bool simulatePause = false;
	private bool simulatedPause = false;
	/// <summary>
	/// While true, OnEnteredForeground skips the server handshake. Start clears it.
	/// </summary>
	public bool foregroundHandshakeDisabled = false;
	[HideInInspector]
	public bool deviceTokenError = false;
	/// <summary>
	/// Set after a failed device registration. It stops RegisterDeviceForNotifications from
	/// resending on every frame until RetryRegisterDeviceForNotifications clears it.
	/// </summary>
	[HideInInspector]
	public bool deviceRegistrationError = false;
	
	/// <summary>
	/// Dialog kind and completion callback for the one dialog that can be pending. The result
	/// arrives later through a single event handler, and a second ShowFacebookDialog call
	/// overwrites both values.
	/// </summary>
	private FacebookDialogType facebookDialogType;
	private Action<bool> facebookDialogDelegate;

	[HideInInspector]
	public GameStatus gameStatus = GameStatus.Menus;

	[HideInInspector]
	public List<Collectible> accumulatableCollectiblesInLevel = new List<Collectible>();
	[HideInInspector]
	public List<Collectible> allCollectiblesInLevel = new List<Collectible>();

	/// <summary>
	/// Read by index as 0 easy, 1 medium and 2 hard gear in TrackStoryLevelResults. A slot may be
	/// null, and that code treats a null slot as not grabbed.
	/// </summary>
	[HideInInspector]
	public Collectible[] allGearsInLevel = new Collectible[3];

	/// <summary>
	/// Retry popups opened by HandleServerError. A popup destroyed since it was added compares
	/// equal to null under Unity's object rules, so the list is pruned before use, and all entries
	/// are closed when the game goes offline.
	/// </summary>
	private List<Popup> retryPopups = new List<Popup>();

	private string[] gcmProjectNumber = { "YOUR_GCM_PROJECT_NUMBER" };
	/// <summary>
	/// Empty means no registration ID yet. RegisterDeviceForNotifications waits until this is
	/// non-empty before sending anything to the server.
	/// </summary>
	private string gcmRegistrationId = string.Empty;
	/// <summary>
	/// True once the server has accepted the ID for the current user. It is reset whenever the game
	/// is offline, so the ID is sent again after reconnecting.
	/// </summary>
	private bool gcmDeviceSent = false;
	/// <summary>
	/// Prevents a second registration request from starting while one is still running.
	/// </summary>
	private bool registeringDevice = false;

	/// <summary>
	/// Level chosen by SendAutomaticChallenges, kept so OnStoryChallengeStarted can build the
	/// notification key after the server answers.
	/// </summary>
	private int automaticChallengeLevelDatabaseId = 0;
	private string automaticChallengeLevelName = string.Empty;

	public B2DWorld b2dWorld;

	private List<DebugString> debugStrings = new List<DebugString>();

	/// <summary>
	/// The three friend lists below are rebuilt from scratch by OnStoryLevelCompletedWithScores at
	/// the end of each story level.
	/// </summary>
	[HideInInspector]
	public List<string> challengedFacebookIds = new List<string>();

	[HideInInspector]
	public List<int> nonChallengedBeatenUserIds = new List<int>();

	[HideInInspector]
	public List<int> friendsWithScoreOnLevel = new List<int>();
	
	/// <summary>
	/// Set when the component is created and reset by TrackLaunchApp. TrackNoMoreCoinsPopup reports
	/// the whole minutes elapsed since then.
	/// </summary>
	[HideInInspector]
	public DateTime sessionStartTime = DateTime.Now;

	/// <summary>
	/// Awake fills both maps with each enum value's own name. Collectible save keys are built from
	/// these names, so renaming an enum member makes the progress already saved under the old name
	/// unreachable.
	/// </summary>
	public Dictionary<CollectibleDifficulty, string> CollectibleDifficultyStrings = 
		new Dictionary<CollectibleDifficulty, string>();

	public Dictionary<CollectibleType, string> CollectibleTypeStrings = 
		new Dictionary<CollectibleType, string>();	

	/// <summary>
	/// Parts that UnlockDefaultParts writes as unlocked on every Awake. Repeating this is harmless
	/// because it only sets a flag.
	/// </summary>
	public List<PartToUnlock> defaultUnlockedParts = new List<PartToUnlock>();
	
	// Singleton
	public static GameManager Instance
	{
		get
		{
			// Lazily finds or creates the singleton. When instance is still null and the helper
			// returns true, the new instance is put in single-level mode and the main menu is told
			// to show the editor. Later calls skip this block because instance is already set.
			if (instance == null && Util.GetSingletonWithPrefab(ref instance, "Prefabs/Game/GameManager"))
			{
				// Flag single mode if the singleton is created from an empty scene
				instance.singleLevelMode = true;

				MainMenuManager.instance.mainMenuPanel.showEditor = true;
			}
			
			return instance;
		}
	}

	/// <summary>
	/// Builds the localization key for a part sub-category; for example, "Wheel" gives
	/// "UI_SubCategoryName_Wheel".
	/// </summary>
	public static string GetPartSubCategoryLocalizationKey(string in_baseName)
	{
		return "UI_SubCategoryName_" + in_baseName;
	}
	
	/// <summary>
	/// Variation 0 or below uses the bare key, and higher variations append a two-digit suffix. For
	/// example, ("Engine", 3) gives "UI_TextDescription_Engine_03", while ("Engine", 0) gives
	/// "UI_TextDescription_Engine".
	/// </summary>
	public static string GetPartLocalizationKey(string in_baseName, int in_variationIndex)
	{
		if (in_variationIndex > 0)
		{
			return "UI_TextDescription_" + in_baseName + "_" + in_variationIndex.ToString("00");
		}
		
		return "UI_TextDescription_" + in_baseName;
	}

	public string BuildTypeName
	{
		get { return GameServer.Instance.ServerType; }
	}

	private string bundleVersion = string.Empty;
	public string BundleVersion
	{
		get 
		{
			// Built on first access and cached, so svnRevision must already be loaded by
			// InitExtraVersionInfo to appear. For example, version name "1.2" and revision "345"
			// give "1.2 - r345".
			if (bundleVersion == string.Empty)
			{
				bundleVersion = Android.GetVersionName() + " - r" + svnRevision;
			}
			return bundleVersion;
		}
	}

	private string bundleIdentifier = string.Empty;
	public string BundleIdentifier
	{
		get
		{
			// Looked up from the Android package name on first access, then cached.
			if (bundleIdentifier == string.Empty)
			{
				bundleIdentifier = Android.GetPackageName();
			}
			return bundleIdentifier;
		}
	}

	public bool IsMixpanelAllowed()
	{
		// Reads the static instance rather than this object, so the answer reflects the
		// singleton's mode. Every tracking method checks it first.
		if (instance.singleLevelMode)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Runs only when there are playing friends. Each friend with a score on this level is
	/// recorded, and a friend counts as newly beaten when the vehicle's best time is below theirs
	/// and either there was no previous best (zero or less) or the previous best did not already
	/// beat them.
	/// </summary>
	public void OnStoryLevelCompletedWithScores()
	{
		challengedFacebookIds = new List<string>();
		nonChallengedBeatenUserIds = new List<int>();
		friendsWithScoreOnLevel = new List<int>();
		if (GameServer.Instance.playingFriendsUserIds.Count > 0)
		{
			foreach (StoryScoreData storyScoreData in vehicle.storyScores)
			{
				if (GameServer.Instance.playingFriendsUserIds.Contains(storyScoreData.gameUser.id))
				{
					friendsWithScoreOnLevel.Add(storyScoreData.gameUser.id);

					if (vehicle.bestTime < storyScoreData.seconds)
					{
						// Example: a friend at 40 s and a new best of 35 s. A previous best of 42
						// s passes this test, since 42 >= 40, and the friend is added. A previous
						// best of 38 s fails it, because that friend was already beaten.
						if (vehicle.previousBestTime <= 0 || vehicle.previousBestTime >= storyScoreData.seconds)
						{
							nonChallengedBeatenUserIds.Add(storyScoreData.gameUser.id);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Clears the per-attempt counters and lets each collectible in the level reset itself for the
	/// current level name. The saved collected flags are left untouched.
	/// </summary>
	public void ResetCollectibles()
	{
		collectiblesGrabbedInCurrentLevel = 0;
		reachTheEndGrabbedInCurrentLevel = 0;
		giftGrabbedInCurrentLevel = false;
		foreach (Collectible collectible in allCollectiblesInLevel)
		{
			collectible.OnLevelReset(vehicle.levelName);
		}
	}

	/// <summary>
	/// The key joins level, type name and difficulty name with underscores, e.g.
	/// "Level1_ReachTheEnd_Collectible_Gear_Easy". A missing key reads as 0, so a collectible
	/// counts as uncollected by default. Both name maps must be filled by Awake first, or the
	/// dictionary lookup throws.
	/// </summary>
	public bool HasCollectible(string in_levelName, CollectibleType in_collectibleType, 
		CollectibleDifficulty in_collectibleDifficulty)
	{
		return PlayerPrefs.GetInt(in_levelName + "_" + CollectibleTypeStrings[in_collectibleType] + 
			"_" + CollectibleDifficultyStrings[in_collectibleDifficulty], 0) == 1;
	}

	/// <summary>
	/// Returns true if the collectible is already saved, or if it was grabbed during the current
	/// attempt but not yet saved. The second check scans the loaded level's collectibles and does
	/// not use in_levelName.
	/// </summary>
	public bool IsCollectibleGrabbedOrCollected(string in_levelName, CollectibleType in_collectibleType, 
		CollectibleDifficulty in_collectibleDifficulty)
	{
		if (HasCollectible(in_levelName, in_collectibleType, in_collectibleDifficulty))
		{
			return true;
		}
		foreach (Collectible collectible in allCollectiblesInLevel)
		{
			if (collectible.IsGrabbed() && collectible.collectibleType == in_collectibleType 
				&& collectible.difficulty == in_collectibleDifficulty)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Writes 1 under the same key HasCollectible reads, so writing it again changes nothing.
	/// </summary>
	public void CollectCollectible(string in_levelName, Collectible in_collectible)
	{
		PlayerPrefs.SetInt(in_levelName + "_" + CollectibleTypeStrings[in_collectible.collectibleType] + 
			"_" + CollectibleDifficultyStrings[in_collectible.difficulty], 1);
	}

	/// <summary>
	/// Checks every level of the chapter that contains in_levelName and unlocks one achievement per
	/// gear colour only if every level has that gear saved. Chapter numbers in the IDs are
	/// one-based: chapter index 0 gives "all_green_gears_chapter_1".
	/// </summary>
	public void CheckForCollectibleAchievements(string in_levelName)
	{
		bool allGreenGears = true;
		bool allYellowGears = true;
		bool allRedGears = true;
		
		int chapterIndex, levelIndex;
		LevelsManager.Instance.GetLevelIndices(in_levelName, out chapterIndex, out levelIndex);
	
		foreach (LevelData levelData in LevelsManager.Instance.chapters[chapterIndex].levels)
		{
			if (!HasCollectible(levelData.levelName, CollectibleType.ReachTheEnd, 
				CollectibleDifficulty.Collectible_Gear_Easy))
			{
				allGreenGears = false;
			}
			if (!HasCollectible(levelData.levelName, CollectibleType.ReachTheEnd, 
				CollectibleDifficulty.Collectible_Gear_Med))
			{
				allYellowGears = false;
			}
			if (!HasCollectible(levelData.levelName, CollectibleType.ReachTheEnd, 
				CollectibleDifficulty.Collectible_Gear_Hard))
			{
				allRedGears = false;
			}
		}

		if (allGreenGears)
		{
			UnlockAchievement("all_green_gears_chapter_" + (chapterIndex + 1).ToString());
		}

		if (allYellowGears)
		{
			UnlockAchievement("all_yellow_gears_chapter_" + (chapterIndex + 1).ToString());
		}

		if (allRedGears)
		{
			UnlockAchievement("all_red_gears_chapter_" + (chapterIndex + 1).ToString());
		}
	}

	/// <summary>
	/// Returns how many levels in the chapter have the item, with the chapter's level count in
	/// out_total. Only ReachTheEnd and PartUnlock are counted; any other type returns 0, and
	/// PartUnlock ignores in_difficulty. Example: a chapter of 8 levels with the hard gear saved in
	/// 5 returns 5, with out_total set to 8.
	/// </summary>
	public int GetCollectibleCollectedCount(int in_chapterIndex, CollectibleType in_type, CollectibleDifficulty in_difficulty, out int out_total)
	{
		int total = 0;
		out_total = LevelsManager.Instance.chapters[in_chapterIndex].levels.Count;

		foreach (LevelData levelData in LevelsManager.Instance.chapters[in_chapterIndex].levels)
		{
			if (in_type == CollectibleType.ReachTheEnd)
			{
				if(HasCollectible(levelData.levelName, CollectibleType.ReachTheEnd, in_difficulty))
				{
					++total;
				}
			}
			else if (in_type == CollectibleType.PartUnlock && IsPartUnlockedForLevel(levelData.levelName))
			{
				++total;
			}

		}

		return total;
	}

	/// <summary>
	/// Arcade games always count as the local player's turn; otherwise the current challenge
	/// decides.
	/// </summary>
	public bool IsLocalTurn()
	{
		return gameType == GameType.Arcade || currentChallenge.IsLocalTurn();
	}

	/// <summary>
	/// Outside a challenge the local player is player one.
	/// </summary>
	public int GetLocalPlayerIndex()
	{
		if (currentChallenge != null)
		{
			return currentChallenge.GetLocalPlayerIndex();
		}

		return (int)TestVehicleInput.Players.Player1;
	}
	
	public void AddDebugString(string in_text)
	{
		AddDebugString(in_text, Color.red);
	}
	
	/// <summary>
	/// Writes the text to the Unity log.
	/// </summary>
	public void AddDebugString(string in_text, Color in_color)
	{
		Debug.Log(in_text);
	}
	
	/// <summary>
	/// Restores the saved seed so that level selection repeats across launches. On the first run,
	/// RandomizeLevelSelectionSeed creates a seed and saves it.
	/// </summary>
	public void SetLevelSelectionSeed()
	{
		if (PlayerPrefs.HasKey("LevelSelectionSeed"))
		{
			UnityEngine.Random.seed = PlayerPrefs.GetInt("LevelSelectionSeed");
		}
		else
		{
			RandomizeLevelSelectionSeed();
		}
	}
	
	public void RandomizeLevelSelectionSeed()
	{
		// Casting Ticks to int keeps only the low 32 bits, which change quickly over time. The
		// seed is saved at once, so the same value is restored on the next launch.
		UnityEngine.Random.seed = (int)DateTime.Now.Ticks;
		PlayerPrefs.SetInt("LevelSelectionSeed", UnityEngine.Random.seed);
		PlayerPrefs.Save();
	}

	// Intialization
	void Awake()
	{
		// Each enum value is mapped to its own name before any collectible key is built.
		foreach (CollectibleDifficulty difficulty in Enum.GetValues(typeof(CollectibleDifficulty)))
		{
			CollectibleDifficultyStrings[difficulty] = difficulty.ToString();
		}
		
		foreach (CollectibleType type in Enum.GetValues(typeof(CollectibleType)))
		{
			CollectibleTypeStrings[type] = type.ToString();
		}
		
		// Sets up the HTML text renderer with a logger, a UI device and default font settings
		// before any HTML text is drawn.
		HTMLEngine.HtEngine.RegisterLogger(new HTMLEngine.Unity3D.Unity3DLogger());
		HTMLEngine.HtEngine.RegisterDevice(new HTMLEngine.NGUI.NGUIDevice());
		
		HTMLEngine.HtEngine.DefaultFontFace = "BradyBunch";
		HTMLEngine.HtEngine.DefaultFontSize = 72;
		
		// The update rate of physics change accordingly when the game goes faster or slower (Time script)
		defaultFixedDeltaTime = Time.fixedDeltaTime;
		defaultMaxAllowedFixedDeltaTime = Time.maximumDeltaTime;
		
		// Erases both the Unity preference store and the file-backed one when the version key is
		// missing or holds a different number. The check has to run before any other saved data is
		// read.
		if (!PlayerPrefs.HasKey("SaveVersion"))
		{
			UnityEngine.PlayerPrefs.DeleteAll();
			Minority.SerializeToFile.PlayerPrefs.DeleteAll();
		}
		else
		{
			int saveVersion = PlayerPrefs.GetInt("SaveVersion");
			if (saveVersion != SaveVersion)
			{
				Debug.Log("Deleting old save data.");
				UnityEngine.PlayerPrefs.DeleteAll();
				Minority.SerializeToFile.PlayerPrefs.DeleteAll();
			}
		}
		// Written after the check, so an erase happens only once per version change.
		PlayerPrefs.SetInt("SaveVersion", SaveVersion);

		// Closing an offer view refreshes currency. Interstitial dismissal or load failure moves
		// the fullscreen-ad wait forward, and one interstitial is cached up front.
		TapjoyPlugin.viewClosed += HandleTapjoyViewClosed;

		ChartboostPlugin.didDismissInterstitial += HandleChartboostDismissInterstitial;
		ChartboostPlugin.didFailToLoadInterstitial += HandleChartboostFailToLoadInterstitial;
		ChartboostPlugin.CacheInterstitial();

		// Flurry dismiss and error events end the matching fullscreen-ad wait, and received ads go
		// to OnFlurryAdReceived. Both fullscreen spaces are prefetched so they can be shown
		// without waiting for a fetch.
		FlurryPlugin.spaceDidDismiss += HandleFlurrySpaceDidDismiss;
		FlurryPlugin.spaceDidFailToReceiveAd += HandleFlurryError;
		FlurryPlugin.spaceDidFailToRender += HandleFlurryError;
		FlurryPlugin.spaceDidReceiveAd += OnFlurryAdReceived;
		FetchFlurryFullscreenAd(interstitialAdName);
		FetchFlurryFullscreenAd(catalogAdName);

		// Applied on every launch, including just after an erase above, so the default parts are
		// unlocked on every launch.
		UnlockDefaultParts();

		Minority.Android.InitAndroidAppirater();

		// Caps rendering at 30 frames per second.
		Application.targetFrameRate = 30;

		// Loads the build revision used by BundleVersion.
		InitExtraVersionInfo();
	}

	private void FetchFlurryFullscreenAd(string in_adSpace)
	{
		FlurryPlugin.FetchAdForSpace(in_adSpace, FlurryAdSize.FULLSCREEN);
	}

	/// <summary>
	/// When a fetch requested by TryDisplayFlurryFullscreenAd completes, the ad is shown once and
	/// its auto-display flag is cleared. An ad that arrives while its flag is clear is not
	/// displayed.
	/// </summary>
	private void OnFlurryAdReceived(string in_adSpace)
	{
		if (in_adSpace == interstitialAdName)
		{
			if (autoDisplayFlurryInterstitial)
			{
				autoDisplayFlurryInterstitial = false;
				FlurryPlugin.DisplayAdForSpace(in_adSpace);
			}
		}
		else if (in_adSpace == catalogAdName)
		{
			if (autoDisplayFlurryCatalog)
			{
				autoDisplayFlurryCatalog = false;
				FlurryPlugin.DisplayAdForSpace(in_adSpace);
			}
		}
	}

	/// <summary>
	/// Ends the TryDisplayFullscreenAd wait only for the ad space currently awaited, then fetches
	/// that space again for the next time.
	/// </summary>
	private void HandleFlurrySpaceDelegate(string in_adSpace)
	{
		if (waitingForFullscreenAd && !string.IsNullOrEmpty(fullscreenAdName) && in_adSpace == fullscreenAdName)
		{		
			waitingForFullscreenAd = false;
			FetchFlurryFullscreenAd(in_adSpace);
		}
	}

	/// <summary>
	/// After an ad is dismissed, the currency balance is refreshed immediately and a short
	/// follow-up refresh is planned.
	/// </summary>
	private void HandleFlurrySpaceDidDismiss(string in_adSpace)
	{
		HandleFlurrySpaceDelegate(in_adSpace);
		GameServer.Instance.RequestRefreshCurrency();
		GameServer.Instance.PlanShortRefreshCurrency();
	}

	private void HandleFlurryError(string in_adSpace, string in_error)
	{
		HandleFlurrySpaceDelegate(in_adSpace);
	}
	
	public string interstitialAdName
	{
		get{ return "LocoMotors_INTERSTITIAL_Android"; }
	}
	
	public string catalogAdName
	{
		get{ return "LocoMotors_CATALOG_Android"; }
	}

	/// <summary>
	/// Coroutine that shows one fullscreen ad, then waits frame by frame until a dismiss, failure
	/// or app-resume handler clears waitingForFullscreenAd, and finally runs in_delegate. The
	/// interstitial goes to Chartboost first and falls back to Flurry if Chartboost fails to load;
	/// the catalog space goes straight to Flurry. A call made while another wait is running starts
	/// no ad and just waits for the same one.
	/// </summary>
	public IEnumerator TryDisplayFullscreenAd(string in_adSpace, Action in_delegate)
	{
		if (!waitingForFullscreenAd)
		{
			waitingForFullscreenAd = true;
			fullscreenAdName = in_adSpace;

			if (fullscreenAdName == interstitialAdName)
			{
				Debug.Log("Showing ChartBoost Interstitial");
				ChartboostPlugin.ShowInterstitial();
			}
			else
			{
				TryDisplayFlurryFullscreenAd();
			}
		}
		while (waitingForFullscreenAd)
		{
			yield return null;
		}

		// Cleared so that a fetch still running is not displayed after the caller has moved on.
		autoDisplayFlurryInterstitial = autoDisplayFlurryCatalog = false;

		if (in_delegate != null)
		{
			in_delegate();
		}

		// Resetting the awaited name makes later handler events for that space ignored.
		fullscreenAdName = string.Empty;
	}

	public void HandleTapjoyViewClosed(TapjoyViewType viewType)
	{
		GameServer.Instance.RequestRefreshCurrency();
		GameServer.Instance.PlanShortRefreshCurrency(); 
	}

	/// <summary>
	/// Ends the wait and caches the next interstitial.
	/// </summary>
	public void HandleChartboostDismissInterstitial(string in_location)
	{
		Debug.Log("HandleChartboostDismissInterstitial");
		waitingForFullscreenAd = false;
		ChartboostPlugin.CacheInterstitial();
	}

	/// <summary>
	/// State shared by the fullscreen-ad methods: the wait flag that the handlers release, one flag
	/// per space meaning "display when the fetch arrives", and the name of the space being awaited.
	/// </summary>
	bool waitingForFullscreenAd = false;
	bool autoDisplayFlurryInterstitial = false;
	bool autoDisplayFlurryCatalog = false;
	string fullscreenAdName = string.Empty;

	/// <summary>
	/// Shows the awaited space if it is loaded. Otherwise it marks the space for auto-display and
	/// fetches it, so OnFlurryAdReceived shows it on arrival. A failed fetch reaches
	/// HandleFlurryError, which ends the wait without showing anything.
	/// </summary>
	public void TryDisplayFlurryFullscreenAd()
	{
		if (FlurryPlugin.AdReadyForSpace(fullscreenAdName))
		{
			FlurryPlugin.DisplayAdForSpace(fullscreenAdName);
		}
		else
		{
			if (fullscreenAdName == interstitialAdName)
			{
				autoDisplayFlurryInterstitial = true;
			}
			else if (fullscreenAdName == catalogAdName)
			{
				autoDisplayFlurryCatalog = true;
			}

			FlurryPlugin.FetchAdForSpace(fullscreenAdName, FlurryAdSize.FULLSCREEN);
		}
	}


	/// <summary>
	/// Falls back to Flurry for the same awaited space; when nothing is awaited, the failure is
	/// only logged.
	/// </summary>
	public void HandleChartboostFailToLoadInterstitial(string in_location)
	{
		Debug.Log("HandleChartboostFailToLoadInterstitial");
		if (waitingForFullscreenAd && !string.IsNullOrEmpty(fullscreenAdName))
		{
			TryDisplayFlurryFullscreenAd();
		}
	}
	
	/// <summary>
	/// Uploads the locally stored best time, vehicle and replay for a level. Success, "not
	/// improved" and "invalid time" all count as settled: the stored vehicle and replay are deleted
	/// and the dirty flag is cleared, so they are not sent again. On "not improved", the local best
	/// is replaced by the server's time. Any other error keeps everything for a later retry, and
	/// in_delegate receives the result in every case.
	/// </summary>
	public IEnumerator SendDirtyScoreToServer(string in_levelName, Action<StoryScoreRequest> in_delegate)
	{
		int levelDatabaseId = LevelsManager.Instance.GetLevelDatabaseId(in_levelName);
		float localBestTime = GetBestTimeForLevel(in_levelName);
		string vehicleString = string.Empty;
		string replayString = string.Empty;
		GetBestDataForLevel(in_levelName, out vehicleString, out replayString);

		StoryScoreRequest result = new StoryScoreRequest();
		yield return StartCoroutine(GameServer.Instance.SendStoryScore(GameServer.Instance.CurrentUser.id, levelDatabaseId, localBestTime, 
			vehicleString, replayString, delegate (StoryScoreRequest x) { result = x; } ));
			
		if (result.success || 
			result.errorDetails == RequestErrorDetails.ServerError_StoryScoreNotImproved || 
			result.errorDetails == RequestErrorDetails.ServerError_InvalidTime)
		{
			if (result.errorDetails == RequestErrorDetails.ServerError_StoryScoreNotImproved)
			{		
				SetBestTimeForLevel(in_levelName, result.storyscore.seconds);
			}
			ClearBestDataForLevel(in_levelName);
			SetBestTimeDirty(in_levelName, false);
		}

		if (in_delegate != null)
		{
			in_delegate(result);
		}
	}
	
	private void GCM_ErrorCallback(string in_error)
	{
		AddDebugString("GCM_ErrorCallback : " + in_error);
	}
	
	/// <summary>
	/// Logs each key and value of an incoming push message.
	/// </summary>
	private void GCM_MessageCallback(Dictionary<string, object> in_messages)
	{
		foreach (string key in in_messages.Keys)
		{
			AddDebugString("GCM_MessageCallback " + key + " : " + in_messages[key]);
		}
	}
	
	/// <summary>
	/// Stores the ID; RegisterDeviceForNotifications in Update sends it to the server once the game
	/// is online.
	/// </summary>
	private void GCM_RegisteredCallback(string in_registrationId)
	{
		AddDebugString("GCM_RegisteredCallback : " + in_registrationId);
		gcmRegistrationId = in_registrationId;
	}
	
	/// <summary>
	/// The device is marked as sent only if the game is still online as the user who made the
	/// request, so an ID sent for someone who has since changed is sent again. On failure, the
	/// error flag stops per-frame resending, and the error popup offers a retry that clears the
	/// flag.
	/// </summary>
	private void OnGCMIdRegistered(int in_userId, SimpleRequest in_result)
	{
		AddDebugString("OnGCMIdRegistered : " + in_result.success);
		registeringDevice = false;
		if (in_result.success)
		{
			if (GameServer.Instance.IsOnline() && in_userId == GameServer.Instance.CurrentUser.id)
			{
				gcmDeviceSent = true;
			}
		}
		else
		{
			deviceRegistrationError = true;
			HandleServerError(in_result.errorDetails, RetryRegisterDeviceForNotifications);
		}
	}
	
	/// <summary>
	/// Asks the server to drop the ID, and forgets it locally only if it is the ID currently held.
	/// </summary>
	private void GCM_UnregisteredCallback(string in_registrationId)
	{
		AddDebugString("GCM_UnregisteredCallback : " + in_registrationId);
		StartCoroutine(GameServer.Instance.GCMUnregisterId(GameServer.Instance.CurrentUser.id, in_registrationId, 
			OnGCMIdUnregistered));
		if (gcmRegistrationId == in_registrationId)
		{
			gcmRegistrationId = string.Empty;
			gcmDeviceSent = false;
		}
	}
	
	private void OnGCMIdUnregistered(SimpleRequest in_result)
	{
		AddDebugString("OnGCMIdUnregistered : " + in_result.success);
	}
	
	private void GCM_DeleteMessagesCallback(int in_total)
	{
		AddDebugString("GCM_DeleteMessagesCallback : " + in_total);
	}
	
	/// <summary>
	/// Stores the dialog type and callback before opening the dialog; OnFacebookDialogCompleted
	/// uses them when the dialog finishes.
	/// </summary>
	public void ShowFacebookDialog(FacebookDialogType in_type, string in_dialogType, Dictionary<string, string> in_parameters, Action<bool> in_delegate = null)
	{
		facebookDialogType = in_type;
		facebookDialogDelegate = in_delegate;
		MinorityFacebook.showDialog(in_dialogType, in_parameters);
	}
	
	/// <summary>
	/// A result URL containing "post_id=" counts as success, so a URL without it gives false. On
	/// success, the invite stat or the wall-post stat is incremented according to the stored dialog
	/// type. The callback runs once and is then cleared.
	/// </summary>
	private void OnFacebookDialogCompleted(string in_url)
	{
		bool success = in_url.Contains("post_id=");
		if (success)
		{
			if (facebookDialogType == FacebookDialogType.Invite)
			{
				StartCoroutine(GameServer.Instance.IncrementUserStat(
					GameServer.Instance.CurrentUser.id, UserStat.FacebookInvitesSent));
			}
			else
			{
				StartCoroutine(GameServer.Instance.IncrementUserStat(
					GameServer.Instance.CurrentUser.id, UserStat.FacebookWallPosts));
			}
			
		}
		if (facebookDialogDelegate != null)
		{
			facebookDialogDelegate(success);
			facebookDialogDelegate = null;
		}
	}

	private string tapJoyAppId
	{
		get{ return "YOUR_TAPJOY_APP_ID"; }
	}
	
	private string tapJoySecretKey
	{
		get{ return "YOUR_TAPJOY_SECRET_KEY"; }
	}

	/// <summary>
	/// GCM callbacks are registered before the registration request below, so that
	/// GCM_RegisteredCallback receives any new ID. Notifications count as allowed when no
	/// preference is saved. Analytics super properties record platform, OS and install date.
	/// </summary>
	void Start()
	{
		Debug.Log("Initializing GCM...");
		GCM.Initialize();
		Debug.Log("Registering GCM callbacks...");
		GCM.SetErrorCallback(GCM_ErrorCallback);
		GCM.SetMessageCallback(GCM_MessageCallback);
		GCM.SetRegisteredCallback(GCM_RegisteredCallback);
		GCM.SetUnregisteredCallback(GCM_UnregisteredCallback);
		GCM.SetDeleteMessagesCallback(GCM_DeleteMessagesCallback);

		foregroundHandshakeDisabled = false;
		simulatePause = false;
		simulatedPause = false;

		UpdateRemoteNotificationsRegistration(PlayerPrefs.GetInt("RemoteNotificationsAllowed", 1) == 1);

		TapjoyPlugin.RequestTapjoyConnect(tapJoyAppId, tapJoySecretKey);

		if (IsMixpanelAllowed())
		{
			Mixpanel.SuperProperties.Add("platform", Application.platform.ToString());
			Mixpanel.SuperProperties.Add("os_version", SystemInfo.operatingSystem);

			string installDateKey = "install_date";
			string installDateFormat = "yyyy-MM-dd";
			string installDate = string.Empty;
			if (PlayerPrefs.HasKey(installDateKey))
			{
				installDate = PlayerPrefs.GetString(installDateKey);
			}
			else
			{
				// The UTC install day is saved in yyyy-MM-dd form the first time, and later
				// launches report the same stored value.
				installDate = DateTime.Now.ToUniversalTime().ToString(installDateFormat);
				PlayerPrefs.SetString(installDateKey, installDate);
			}
			Mixpanel.SuperProperties.Add(installDateKey, installDate);
		}

		FacebookManager.dialogCompletedWithUrlEvent += OnFacebookDialogCompleted;

		DoSocialAuthentication(false);
	}
	
	public void DoSocialAuthentication(bool in_displayError)
	{

	}

	/// <summary>
	/// Asks PopupManager about popups relative to the Store priority; when one is reported,
	/// handshakes are deferred.
	/// </summary>
	private bool CanStartHandshake()
	{
		return !PopupManager.instance.PopupWithPriorityLowerThanExists(Popup.PopupPriorities.Store);
	}

	/// <summary>
	/// Set when a return to the foreground cannot start a handshake because of popups. Update
	/// starts it on the first frame CanStartHandshake allows.
	/// </summary>
	private bool serverHandshakeQueued = false;
	private float lastUserMusicCheckTime = 0.0f, checkUserMusicInterval = 2.0f;
	private bool wasUserMusicPlaying = false;
	private bool needToStartMusic = false;

	// Update is called once per frame
	void Update()
	{
		// Simulated pause changes take precedence, so on a frame where the flag flips, a queued
		// handshake waits one more frame.
		if (simulatePause != simulatedPause)
		{
			simulatedPause = simulatePause;
			OnApplicationPause(simulatedPause);	
		}
		else if (serverHandshakeQueued && CanStartHandshake())
		{
			serverHandshakeQueued = false;
			TryServerHandshake();
		}

		// These calls run every frame, whichever branch above was taken.
		GameServer.Instance.UpdateCurrency();
		RegisterDeviceForNotifications();
		HandleLatentUnloadRequests();
		
		// Unity reports the Android back button as the Escape key.
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			OnAndroidBackButton();
		}
	}

	// Attempts to do handshake with the server
	private void TryServerHandshake()
	{
		// Shows a connecting popup and starts the handshake coroutine. Keeping the popup reference
		// is what lets ServerHandshakeDone act on the result.
		StartHandshakeTiming();
		string strConnecting = Localization.instance.Get("Popup_Connecting");
		waitingPopup = PopupManager.instance.InsertWaitingPopup(strConnecting);
		StartCoroutine(GameServer.Instance.DoServerHandshake(ServerHandshakeDone));
	}

	/// <summary>
	/// Polled each frame. It sends the ID once per online period when an ID exists, no request is
	/// running and no error is pending. Being offline clears the sent flag, so the ID is registered
	/// again after reconnecting.
	/// </summary>
	private void RegisterDeviceForNotifications()
	{
		if (GameServer.Instance.IsOnline())
		{
			if (!gcmDeviceSent && !registeringDevice && !deviceRegistrationError && gcmRegistrationId != string.Empty)
			{
				AddDebugString("Sending registration id to server...");
				registeringDevice = true;
				StartCoroutine(GameServer.Instance.GCMRegisterId(GameServer.Instance.CurrentUser.id, 
					GameServer.Instance.CurrentUser.username, gcmRegistrationId, OnGCMIdRegistered));
			}
		}
		else
		{
			gcmDeviceSent = false;
		}
	}

	/// <summary>
	/// Retry action given to the error popup when registration fails.
	/// </summary>
	private void RetryRegisterDeviceForNotifications()
	{
		deviceRegistrationError = false;
		RegisterDeviceForNotifications();
	}

	/// <summary>
	/// Going to the background schedules the coins notification and saves. Coming back cancels any
	/// local notification that was scheduled.
	/// </summary>
	private void OnApplicationPause(bool in_paused)
	{
		Debug.Log("OnApplicationPause " + in_paused);
		if (in_paused)
		{
			OnEnteredBackground();
		}
		if (!in_paused)
		{
			Android.CancelLocalNotification();
		}
	}
	
	/// <summary>
	/// The first call, at app launch, is ignored, so only returns from the background do foreground
	/// work. A return ends any pending fullscreen-ad wait, which releases TryDisplayFullscreenAd,
	/// and drops a pending Facebook login wait along with its popup.
	/// </summary>
	private bool firstAndroidStart = true;
	public void OnAndroidStart()
	{
		Debug.Log("OnAndroidStart");
		if (firstAndroidStart)
		{
			firstAndroidStart = false;
			return;
		}

		if (waitingForFullscreenAd)
		{
			Debug.Log("Canceling Fullscreen Ad");
			waitingForFullscreenAd = false;
		}
		if (GameServer.Instance.waitingForFacebookLogin)
		{
			Debug.Log("Canceling Facebook Login");
			GameServer.Instance.RemoveWaitingPopup();
			GameServer.Instance.waitingForFacebookLogin = false;
		}

		OnEnteredForeground();
	}
	
	/// <summary>
	/// Only applies to a logged-in user. The handshake starts now if popups allow it; otherwise it
	/// is queued for Update.
	/// </summary>
	private void OnEnteredForeground()
	{
		if (!foregroundHandshakeDisabled && GameServer.Instance.CurrentUser != null)
		{
			if (CanStartHandshake())
			{
				TryServerHandshake();
			}
			else
			{
				serverHandshakeQueued = true;
			}
		}
	}
	
	/// <summary>
	/// Schedules a "coins full" local notification only when notifications are allowed and
	/// refilling takes at least the hour-long minimum. For example, 5400 s to full schedules one
	/// and 1800 s does not. All preference sections are then written to disk.
	/// </summary>
	private void OnEnteredBackground()
	{	
		if (PlayerPrefs.GetInt("RemoteNotificationsAllowed", 1) == 1)
		{
			float timeToFullCoins = GameServer.Instance.GetTimeToFullCoins();
			if (timeToFullCoins >= minimumTimeForFullCoinsNotification)
			{
				Android.ScheduleLocalNotification(timeToFullCoins, "Loco Motors", Localization.instance.Get("Notification_CoinsAreFull"));
			}
		}
		
		PlayerPrefs.SaveAllSections();
	}
	
	// Performance timing debug
	private void StartHandshakeTiming()
	{

	}
	
	// Performance timing debug
	private void PrintHandshakeTiming(bool in_success)
	{

	}

	/// <summary>
	/// Acts only while its own connecting popup is still up. Failure shows the server error popup
	/// with a retry that runs the handshake again; success moves on to server synchronization.
	/// </summary>
	private void ServerHandshakeDone(bool in_success)
	{
		PrintHandshakeTiming(in_success);

		if (waitingPopup != null)
		{
			waitingPopup.KillPopup();
			waitingPopup = null;

			if (!in_success)
			{
				HandleServerError(RequestErrorDetails.ServerError_Unknown, delegate() { TryServerHandshake(); } );
			}
			else
			{
				TryServerSynchronization();
			}
		}
	}

	private void TryServerSynchronization()
	{
		GameServer.Instance.TryHandleServerSynchronization();
	}

	/// <summary>
	/// Overload for callers that don't need the tie flag.
	/// </summary>
	public PlayerComparison ComparePlayer(int in_playerIndex, OnlineChallengeResult in_result1, OnlineChallengeResult in_result2)
	{
		bool scoresTied = false;
		return ComparePlayer(in_playerIndex, in_result1, in_result2, ref scoresTied);
	}
		
	/// <summary>
	/// A missing result on either side gives MissingScore. Otherwise the first current objective
	/// decides win or tie for the player index; on a tie, every objective except StayAlive breaks
	/// it by the lower time. Example: tied objective, player 32.1 s, opponent 33.0 s gives Winner
	/// with out_scoresTied still true. Anything that is neither a win nor a tie is Loser.
	/// </summary>
	public PlayerComparison ComparePlayer(int in_playerIndex, OnlineChallengeResult in_playerResult, OnlineChallengeResult in_opponentResult, ref bool out_scoresTied)
	{		
		out_scoresTied = false;
		
		if (in_playerResult == null || in_opponentResult == null)
		{
			return PlayerComparison.MissingScore;
		}
		
		if (ObjectiveManager.Instance.currentObjectives[0].IsWinner(in_playerIndex))
		{
			return PlayerComparison.Winner;
		}

		if (ObjectiveManager.Instance.currentObjectives[0].IsTied(in_playerIndex))
		{
			out_scoresTied = true;
		
			// For StayAlive objective, only compare score and return Tied if identical
			if (ObjectiveManager.Instance.currentObjectives[0].GetObjectiveType() != ObjectiveTypes.StayAlive)
			{
				// Compare the result time to break the tie.
				if (in_playerResult.time < in_opponentResult.time)
				{
					return PlayerComparison.Winner;
				}
				else if (in_opponentResult.time < in_playerResult.time)
				{
					return PlayerComparison.Loser;
				}
			}
			return PlayerComparison.Tied;
		}
		
		return PlayerComparison.Loser;
	}
	
	/// <summary>
	/// A result of "1" counts as sent and increments the SMS invite stat; any other value is
	/// ignored.
	/// </summary>
	public void MessageComposeViewClosed(string in_result)
	{
		if (in_result == "1")
		{
			StartCoroutine(GameServer.Instance.IncrementUserStat(
				GameServer.Instance.CurrentUser.id, UserStat.SMSInvitesSent));
		}
	}
		
	public void MailComposeViewClosed(string in_result)
	{
		if (in_result == "1")
		{
			StartCoroutine(GameServer.Instance.IncrementUserStat(
				GameServer.Instance.CurrentUser.id, UserStat.EmailInvitesSent));
		}
	}

	/// <summary>
	/// Times are rounded to the objective's decimal places on write and again on read, so
	/// comparisons always see the same precision.
	/// </summary>
	public void SetBestTimeForLevel(string in_levelName, float in_bestTime)
	{
		in_bestTime = MathUtil.Round(in_bestTime, ObjectiveManager.FloatDecimalPlaces);
		PlayerPrefs.SetFloat("BestTime_" + in_levelName, in_bestTime);
	}

	public float GetBestTimeForLevel(string in_levelName)
	{
		// -1 is returned when no best time has been recorded.
		float bestTime = PlayerPrefs.GetFloat("BestTime_" + in_levelName, -1.0f);
		return MathUtil.Round(bestTime, ObjectiveManager.FloatDecimalPlaces);
	}

	public bool HasBestTimeForLevel(string in_levelName)
	{
		return PlayerPrefs.HasKey("BestTime_" + in_levelName);
	}
	
	/// <summary>
	/// A dirty flag marks a best time the server has not yet settled; SendDirtyScoreToServer clears
	/// it.
	/// </summary>
	public void SetBestTimeDirty(string in_levelName, bool in_dirty)
	{
		PlayerPrefs.SetInt("BestDirty_" + in_levelName, in_dirty ? 1 : 0);
	}
	
	public bool IsBestTimeDirty(string in_levelName)
	{
		return PlayerPrefs.GetInt("BestDirty_" + in_levelName, 0) != 0;
	}
	
	/// <summary>
	/// Vehicle and replay are stored under two separate keys, and HasBestDataForLevel is true if
	/// either one exists.
	/// </summary>
	public void SetBestDataForLevel(string in_levelName, string in_vehicleData, string in_replayData)
	{
		PlayerPrefs.SetString("BestVehicle_" + in_levelName, in_vehicleData);
		PlayerPrefs.SetString("BestReplay_" + in_levelName, in_replayData);
	}
	
	public void GetBestDataForLevel(string in_levelName, out string out_vehicleString, out string out_replayString)
	{
		out_vehicleString = PlayerPrefs.GetString("BestVehicle_" + in_levelName, string.Empty);
		out_replayString = PlayerPrefs.GetString("BestReplay_" + in_levelName, string.Empty);
	}
	
	public bool HasBestDataForLevel(string in_levelName)
	{
		return PlayerPrefs.HasKey("BestVehicle_" + in_levelName) || PlayerPrefs.HasKey("BestReplay_" + in_levelName);
	}
	
	public void ClearBestDataForLevel(string in_levelName)
	{
		if (PlayerPrefs.HasKey("BestVehicle_" + in_levelName))
		{
			PlayerPrefs.DeleteKey("BestVehicle_" + in_levelName);
		}
		if (PlayerPrefs.HasKey("BestReplay_" + in_levelName))
		{
			PlayerPrefs.DeleteKey("BestReplay_" + in_levelName);
		}
	}

	public PerformanceHelper performanceHelper;

	public void RegisterPerformanceHelper(PerformanceHelper helper)
	{
		performanceHelper = helper;
	}

	/// <summary>
	/// Ignored while a confirmation popup is showing. Otherwise it plays the UI sound when the
	/// sound engine is initialized, opens the store and tracks that it was opened.
	/// </summary>
	private void OnAddCoinsButton(GameObject button)
	{
		if (PopupManager.instance.PopupWithPriorityExists(Popup.PopupPriorities.MenuConfirmation))
		{
			return;
		}

		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}

		PopupManager.instance.InsertStorePopup();
		TrackOpenStore();
	}

	/// <summary>
	/// Maps the error to a localized title and message, then picks one of three outcomes.
	/// Invalid-user errors only show an error popup. With a retry delegate, a Retry / Go Offline
	/// popup is added to retryPopups, with in_goOfflineDelegate as its second cancel action.
	/// Without one, all open retry popups are closed, the server may go offline, an error popup is
	/// shown, and the UI backs out.
	/// </summary>
	public void HandleServerError(RequestErrorDetails in_errorDetails, Action in_retryDelegate = null, Action in_goOfflineDelegate = null, bool in_allowRefresh = true)
	{
		// Removes popups destroyed since they were added.
		retryPopups.RemoveAll(delegate(Popup x)
		{
			return x == null;
		});
		
		string popupTitle = string.Empty;
		string popupMessage = string.Empty;
		bool invalidateUser = false;
		bool allowRetry = true;
		bool forceAppUpdate = false;
		
		if (in_errorDetails == RequestErrorDetails.WebError_NoConnection)
		{
			popupTitle = Localization.instance.Get("Popup_ConnectionError_Title");
			popupMessage = Localization.instance.Get("Popup_ConnectionError_Message");
		}
		else if (in_errorDetails == RequestErrorDetails.FacebookError_Unknown)
		{
			popupTitle = Localization.instance.Get("Popup_FacebookError_Title");
			popupMessage = Localization.instance.Get("Popup_FacebookError_Message");
		}
		else if (in_errorDetails == RequestErrorDetails.FacebookError_UserLoginCancelled)
		{
			allowRetry = false;
			popupTitle = Localization.instance.Get("Popup_FacebookLoginCancelled_Title");
			popupMessage = Localization.instance.Get("Popup_FacebookLoginCancelled_Message");
		}
		else if (in_errorDetails == RequestErrorDetails.FacebookError_SystemLoginDisallowedWithoutError)
		{
			allowRetry = false;
			popupTitle = Localization.instance.Get("Popup_FacebookDisabled_Title");
			popupMessage = Localization.instance.Get("Popup_FacebookDisabled_Message");
		}
		else if (in_errorDetails == RequestErrorDetails.ServerError_InvalidUser ||
				in_errorDetails == RequestErrorDetails.ServerError_DoesNotExist)
		{
			popupTitle = Localization.instance.Get("Popup_InvalidUser_Title");
			popupMessage = Localization.instance.Get("Popup_InvalidUser_Message");
			invalidateUser = true;
		}
		else if (in_errorDetails == RequestErrorDetails.ServerError_VersionMismatch)
		{
			forceAppUpdate = true;
			// Dropping the retry forces a version mismatch into the final branch, where the error
			// popup's action opens the store.
			in_retryDelegate = null;
			popupTitle = Localization.instance.Get("Popup_VersionMismatch_Title");
			popupMessage = Localization.instance.Get("Popup_VersionMismatch_Message");
		}
		else if (in_errorDetails == RequestErrorDetails.ServerError_MaintenanceMode)
		{
			popupTitle = Localization.instance.Get("Popup_MaintenanceMode_Title");
			popupMessage = Localization.instance.Get("Popup_MaintenanceMode_Message");			
		}
		else if (in_errorDetails == RequestErrorDetails.ServerError_ChallengeClosedOrDeleted)
		{
			popupTitle = Localization.instance.Get("Popup_Error");
			popupMessage = Localization.instance.Get("Popup_ChallengeStatusChanged");
			allowRetry = false;
		}
		else
		{
			popupTitle = Localization.instance.Get("Popup_ServerConnectionError_Title");
			popupMessage = Localization.instance.Get("Popup_ServerConnectionError_Message");			
		}
		
		if (invalidateUser)
		{
			PopupManager.instance.InsertErrorPopup(popupMessage, popupTitle);
		}
		else if (in_retryDelegate != null)
		{
			string buttonLeft = Localization.instance.Get("Button_Retry");
			string buttonRight = Localization.instance.Get("Button_GoOffline");
			Popup popup = PopupManager.instance.InsertYesNoPopup(popupMessage, popupTitle, buttonLeft, buttonRight, 
				in_retryDelegate, OnGoOfflineButton);
			popup.cancelDelegate2 = in_goOfflineDelegate;
			retryPopups.Add(popup);
		}
		else 
		{
			foreach (Popup popup in retryPopups)
			{
				popup.KillPopup();
			}
			retryPopups.Clear();

			// Errors that clear allowRetry (cancelled or disabled Facebook login, or a closed
			// challenge) leave the online state unchanged.
			if (allowRetry)
			{ 				
				GameServer.Instance.GoOffline();
			}
			if (forceAppUpdate)
			{
				PopupManager.instance.InsertErrorPopup(popupMessage, popupTitle, GoToStore);
			}
			else
			{
				PopupManager.instance.InsertErrorPopup(popupMessage, popupTitle);
			}

			
			// On the main or first panel, the panel is redrawn unless in_allowRefresh is false.
			// During a challenge, the game leaves the level or, from menus, shows the main menu
			// panel. In any other context the UI stays where it is.
			if (MainMenuManager.instance.currentPanel == MainMenuManager.instance.mainMenuPanel ||
				MainMenuManager.instance.currentPanel == MainMenuManager.instance.firstPanel)
			{
				if (in_allowRefresh)
				{
					MainMenuManager.instance.RefreshCurrentPanel();
				}
			}
			else if (gameType == GameType.Challenge)
			{
				if (gameStatus != GameStatus.Menus)
				{
					vehicle.BackToLevelSelect();
				}
				else
				{
					MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
				}
			}	
		}
	}	
	
	private void GoToStore()
	{
		Android.OpenPlayStore();
	}

	/// <summary>
	/// Same cleanup as the no-retry path of HandleServerError, except that it always refreshes a
	/// main or first panel and shows no popup.
	/// </summary>
	private void OnGoOfflineButton()
	{
		GameServer.Instance.GoOffline();
		retryPopups.RemoveAll(delegate(Popup x)
		{
			return x == null;
		});
		foreach (Popup popup in retryPopups)
		{
			popup.KillPopup();
		}
		retryPopups.Clear();
		if (MainMenuManager.instance.currentPanel == MainMenuManager.instance.mainMenuPanel ||
				MainMenuManager.instance.currentPanel == MainMenuManager.instance.firstPanel)
		{
			MainMenuManager.instance.RefreshCurrentPanel();
		}
		else if (gameType == GameType.Challenge  && gameStatus != GameStatus.Menus)
		{
			vehicle.BackToLevelSelect();
		}
	}

	/// <summary>
	/// Only logs the achievement ID.
	/// </summary>
	public void UnlockAchievement(string in_achievementId)
	{
		Debug.Log ("Unlocking achievement id : " + in_achievementId);
	}
	
	private void AchievementUnlocked(bool in_success, string in_achievementId)
	{
		if (in_success)
		{
			
		}
	}
	
	/// <summary>
	/// "d" formats the index as a plain decimal, so ("Wheel", 2) gives "Wheel_2", unlike the
	/// two-digit localization suffix. Prefixed with "unlocked_", this name forms the unlock key.
	/// </summary>
	public static string GetPartSerializationName(string in_partName, int in_variationIndex)
	{
		return in_partName + "_" + in_variationIndex.ToString("d");
	}
	/// <summary>
	/// The key's presence, not its value, is what marks a part as unlocked.
	/// </summary>
	public bool IsPartUnlocked(string in_partName, int in_variationIndex)
	{
		string partKey = GetPartSerializationName(in_partName, in_variationIndex);
		return PlayerPrefs.HasKey("unlocked_" + partKey);
	}
	
	/// <summary>
	/// A level with no part or no base prefab counts as not unlocked.
	/// </summary>
	public bool IsPartUnlockedForLevel(string in_levelName)
	{
		LevelData levelData = LevelsManager.Instance.GetLevelData(in_levelName);
		if (levelData == null || levelData.partUnlock == null || levelData.partUnlock.basePrefab == null)
		{
			return false;
		}

		return PlayerPrefs.HasKey("unlocked_" + levelData.partUnlock.SerializationName());
	}
	
	public void UnlockPart(string in_partName)
	{					
		PlayerPrefs.SetInt("unlocked_" + in_partName, 1);
	}

	/// <summary>
	/// Returns true only when it newly unlocks the level's part. Each new unlock raises the
	/// chapter's gift count, and the all-gifts achievement fires when the count equals the
	/// chapter's level count, e.g. on the 10th unlock in a 10-level chapter.
	/// </summary>
	public bool UnlockPartForLevel(string in_levelName)
	{
		if (IsPartUnlockedForLevel(in_levelName))
		{
			return false;
		}
		
		LevelData levelData = LevelsManager.Instance.GetLevelData(in_levelName);
		if (levelData != null && levelData.partUnlock != null)
		{
			int chapterIndex, levelIndex;
			LevelsManager.Instance.GetLevelIndices(in_levelName, out chapterIndex, out levelIndex);
			// The chapter index is zero-based in this key but one-based in the achievement ID.
			int currentUnlocks = PlayerPrefs.GetInt("GiftsChapter_" + chapterIndex, 0);
			++currentUnlocks;
			PlayerPrefs.SetInt("GiftsChapter_" + chapterIndex, currentUnlocks);
			if(currentUnlocks == LevelsManager.Instance.GetChapterData(in_levelName).levels.Count)
			{
				UnlockAchievement("all_gifts_chapter_" + (chapterIndex + 1).ToString());			
			}
			UnlockPart(levelData.partUnlock.SerializationName());
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Unlocks every level's part without changing the chapter gift counters or firing
	/// achievements.
	/// </summary>
	public void UnlockAllParts()
	{
		foreach (ChapterData chapterData in LevelsManager.Instance.chapters)
		{
			foreach (LevelData levelData in chapterData.levels)
			{
				if (levelData.partUnlock != null && levelData.partUnlock.basePrefab != null)
				{
					UnlockPart(levelData.partUnlock.SerializationName());
				}
			}
		}
	}

	public void UnlockDefaultParts()
	{
		foreach (PartToUnlock partToUnlock in defaultUnlockedParts)
		{
			UnlockPart(partToUnlock.SerializationName());
		}
	}

	/// <summary>
	/// prePauseTimeScale holds the speed to restore on resume; while paused, it is the only place a
	/// speed change is stored.
	/// </summary>
	private bool isGamePaused = false;
	private float prePauseTimeScale = 1.0f;
	
	/// <summary>
	/// The speed is saved only on the running-to-paused transition and restored only on the
	/// paused-to-running one, so repeated calls with the same value change nothing. Example: at 2x,
	/// pausing sets 0 and keeps 2, and unpausing sets 2 again.
	/// </summary>
	public void PauseGame(bool in_pause)
	{
		if (!isGamePaused && in_pause)
		{
			prePauseTimeScale = Time.timeScale;
			Time.timeScale = 0.0f;
		}
		else if (isGamePaused && !in_pause)
		{
			Time.timeScale = prePauseTimeScale;
		}

		isGamePaused = in_pause;
	}

	/// <summary>
	/// While paused, the new speed is stored and applied on resume, and timeScale stays at 0 until
	/// then.
	/// </summary>
	public void ChangeTimeScale(float in_newTimeScale)
	{
		if (isGamePaused)
		{
			prePauseTimeScale = in_newTimeScale;
		}
		else	// if the game is running at normal speed : change its ref speed directly
		{
			Time.timeScale = in_newTimeScale;
		}
	}
	
	public bool IsGamePaused()
	{
		return isGamePaused;
	}

	/// <summary>
	/// Saves the preference, then either reuses the existing GCM ID or registers for a new one,
	/// which arrives through GCM_RegisteredCallback. A null ID is treated as empty. Disallowing
	/// unregisters only when currently registered, and the unregister callback then clears the
	/// local ID.
	/// </summary>
	public void UpdateRemoteNotificationsRegistration(bool in_allowed)
	{
		if (in_allowed)
		{
			PlayerPrefs.SetInt("RemoteNotificationsAllowed", 1);

			AddDebugString("GCM calling GetRegistrationId...");
			gcmRegistrationId = GCM.GetRegistrationId();
			if (gcmRegistrationId == null)
			{
				gcmRegistrationId = string.Empty;
			}
			if (gcmRegistrationId == string.Empty)
			{
				AddDebugString("Registering GCM...");
				GCM.Register(gcmProjectNumber);	
			}
			else
			{
				AddDebugString("Will use existing registration id...");
			}
		}
		else
		{
			PlayerPrefs.SetInt("RemoteNotificationsAllowed", 0);
			if (GCM.IsRegistered())
			{
				AddDebugString("Unregistering GCM...");
				GCM.Unregister();
			}
		}			
	}

	/// <summary>
	/// The amount paid is rounded to cents, and the panel name is "None" when no panel is open.
	/// </summary>
	public void TrackStoreTransaction(StoreItemData in_storeItem)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["amount_paid"] = Math.Round(in_storeItem.costInCAD, 2);
		properties["coins_bought"] = in_storeItem.consumableValue;
		properties["product_id"] = in_storeItem.guid;
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		StartCoroutine(DoSimpleMixpanelEvent("store_transaction", properties));
	}

	public void TrackHTTPException(string in_url, string in_message)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		// With no analytics token nothing is sent. Without a logged-in user, the event is sent
		// without stats.
		if (string.IsNullOrEmpty(Mixpanel.Token))
		{
			return;
		}
		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["url"] = in_url;
		properties["message"] = in_message;
		if (GameServer.Instance.CurrentUser != null)
		{
			StartCoroutine(DoSimpleMixpanelEvent("http_exception", properties));
		}
		else
		{
			StartCoroutine(DoSimpleMixpanelEventNoUser("http_exception", properties));
		}
	}

	public void TrackNoMoreCoinsPopup(int in_coinsRequired, string in_action)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["action"] = in_action;
		properties["coins_required"] = in_coinsRequired;
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		// Whole minutes since the session started, truncated; for example, 12.9 minutes reports
		// 12.
		properties["session_length_minutes"] = (int)(System.DateTime.Now - sessionStartTime).TotalMinutes;
		StartCoroutine(DoSimpleMixpanelEvent("no_more_coins_popup", properties));
	}
	
	public void TrackAccessLobby(string in_previousPanelName)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["previous_panel"] = in_previousPanelName;
		StartCoroutine(DoSimpleMixpanelEvent("access_lobby", properties));
	}
	
	public void TrackOpenOfferWall(string in_offerWallType)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";	
		properties["offer_type"] = in_offerWallType;
		StartCoroutine(DoSimpleMixpanelEvent("open_offer_wall", properties));
	}
	
	public void TrackOpenStore()
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		StartCoroutine(DoSimpleMixpanelEvent("open_store", properties));
	}

	public void TrackChapterButton(string in_chapterName, int in_chapterIndex)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["chapter_name"] = in_chapterName;
		properties["chapter_index"] = in_chapterIndex;
		StartCoroutine(DoSimpleMixpanelEvent("click_chapter_play", properties));
	}
	
	public void TrackLevelButton(string in_levelName)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		// Level names are always reported in English, whatever the UI language.
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_levelName, "English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(in_levelName);
		
		StartCoroutine(DoSimpleMixpanelEvent("click_level_play", properties));
	}
	
	public void TrackLevelSkipped(string in_levelName)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_levelName, "English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(in_levelName);
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		StartCoroutine(DoSimpleMixpanelEvent("level_skipped", properties));
	}

	public void TrackWatchReplay(string in_levelName, int in_userId, float in_userTime)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_levelName, "English");
		// 0 for the player's own replay and 1 for anyone else's.
		properties["is_opponent_replay"] = in_userId == GameServer.Instance.CurrentUser.id ? 0 : 1;
		properties["replay_user_id"] = in_userId;
		// Sent as text with three decimals; for example, 41.5 becomes "41.500".
		properties["replay_user_time"] = in_userTime.ToString("0.000");
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		StartCoroutine(DoSimpleMixpanelEvent("click_watch_play", properties));
	}

	public void TrackEditorButton(string in_levelName, int in_ropePullCount)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_levelName, "English");
		properties["rope_was_pulled"] = in_ropePullCount > 0 ? 1 : 0;
		properties["rope_pull_count"] = in_ropePullCount;
		properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		properties["game_type"] = GameManager.Instance.gameType.ToString();
		StartCoroutine(DoSimpleMixpanelEvent("click_vehicle_editor_button", properties));
	}
	
	/// <summary>
	/// Counts the vehicle's parts by kind: engines by sound type, fuel tanks and wheels by sort
	/// index (0 small or racing, 1 medium or offroad, 2 large), plus hinges and chassis lines,
	/// along with totals for mass, starting fuel and force.
	/// </summary>
	private void TrackVehicleStats(TestVehicleInput in_vehicle, ref Dictionary<string, object> in_properties)
	{
		in_properties["urban_engines"] = in_vehicle.parts[typeof(Engine)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((Engine)x).engineSoundType == EngineSoundType.Urban;
		}).Count;
		in_properties["sport_engines"] = in_vehicle.parts[typeof(Engine)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((Engine)x).engineSoundType == EngineSoundType.Racer;
		}).Count;
		in_properties["muscle_engines"] = in_vehicle.parts[typeof(Engine)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((Engine)x).engineSoundType == EngineSoundType.Muscle;
		}).Count;
		in_properties["tractor_engines"] = in_vehicle.parts[typeof(Engine)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((Engine)x).engineSoundType == EngineSoundType.Tractor;
		}).Count;
		in_properties["small_fuel_tanks"] = in_vehicle.parts[typeof(EnergySource)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((EnergySource)x).sortIndex == 0; ;
		}).Count;
		in_properties["medium_fuel_tanks"] = in_vehicle.parts[typeof(EnergySource)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((EnergySource)x).sortIndex == 1; ;
		}).Count;
		in_properties["large_fuel_tanks"] = in_vehicle.parts[typeof(EnergySource)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((EnergySource)x).sortIndex == 2; ;
		}).Count;
		in_properties["racing_wheels"] = in_vehicle.parts[typeof(Wheel)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((Wheel)x).sortIndex == 0;
		}).Count;
		in_properties["offroad_wheels"] = in_vehicle.parts[typeof(Wheel)].FindAll(delegate(BaseVehiclePart x)
		{
			return ((Wheel)x).sortIndex == 1;
		}).Count;
		in_properties["hinges"] = in_vehicle.parts[typeof(RotatingJointConnector)].Count;
		in_properties["chassis_lines"] = in_vehicle.parts[typeof(ChassisPart)].Count;
		in_properties["total_weight"] = in_vehicle.GetTotalVehicleMass();
		in_properties["starting_fuel"] = in_vehicle.GetStartingEnergy();
		in_properties["maximum_force"] = in_vehicle.GetTotalVehiclePower();

		// Wheels
		float totalHrzSuspension = 0;
		// Averages wheel suspension using the summed absolute horizontal and vertical components
		// and the vector lengths, each divided by the wheel count. Example: vectors (0.3, 0.4) and
		// (0, 1) give an average of 0.75, a horizontal average of 0.15 and a vertical average of
		// 0.7.
		float totalVrtSuspension = 0;
		float totalSuspension = 0;
		int wheelCount = in_vehicle.parts[typeof(Wheel)].Count;
		foreach (Wheel wheel in in_vehicle.parts[typeof(Wheel)])
		{
			Vector2 suspensionVector = wheel.GetSuspensionVector();
			totalHrzSuspension += Mathf.Abs(suspensionVector.x);
			totalVrtSuspension += Mathf.Abs(suspensionVector.y);
			totalSuspension += suspensionVector.magnitude;
		}

		in_properties["avg_suspension"] = totalSuspension / wheelCount;
		in_properties["avg_suspension_hrz"] = totalHrzSuspension / wheelCount;
		in_properties["avg_suspension_vrt"] = totalVrtSuspension / wheelCount;
	}

	public void TrackPullRope(TestVehicleInput in_vehicle)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_vehicle.levelName, "English");
		// Launch ratio as a rounded percentage; for example, 0.736 gives (int)(73.6 + 0.5) = 74.
		properties["pull_percentage"] = (int)(in_vehicle.LaunchRatio * 100.0f + 0.5f);
		properties["game_type"] = GameManager.Instance.gameType.ToString();

		TrackVehicleStats(in_vehicle, ref properties);

		StartCoroutine(DoSimpleMixpanelEvent("pull_rope", properties));
	}

	public void TrackFinishBuilding(TestVehicleInput in_vehicle)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_vehicle.levelName, "English");
		properties["game_type"] = GameManager.Instance.gameType.ToString();

		TrackVehicleStats(in_vehicle, ref properties);

		StartCoroutine(DoSimpleMixpanelEvent("finish_building", properties));
	}
	
	public void TrackDailyFirstConnection(UserStatsRequest in_statsRequest)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		// 1 only when the lifetime connection count is exactly 1.
		properties["first_connection"] = in_statsRequest.stats.connections == 1 ? 1 : 0;
		StartCoroutine(DoSimpleMixpanelEvent("daily_first_connection", properties));
	}
		
	public void TrackLaunchApp(UserStatsRequest in_statsRequest)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		// The day's first connection also sends its own daily event, and the session start time is
		// reset here before launch tracking.
		if (in_statsRequest.stats.connections_today == 1)
		{
			TrackDailyFirstConnection(in_statsRequest);
		}
		
		sessionStartTime = DateTime.Now;

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["nb_connection_day"] = in_statsRequest.stats.connections_today;

		StartCoroutine(DoTrackLaunchApp(in_statsRequest, properties));
	}

	/// <summary>
	/// Adds challenge and invite stats from the supplied request instead of fetching new ones. The
	/// win ratio is won over completed, or 0 when none are completed; for example, 3 of 4 gives
	/// 0.75. The offline level counters are reported and then reset to zero, so each launch reports
	/// only the levels played offline since the last report.
	/// </summary>
	private System.Collections.IEnumerator DoTrackLaunchApp(UserStatsRequest in_statsRequest, 
		Dictionary<string, object> in_properties)
	{
		if (GameServer.Instance.CurrentUser == null)
		{
			yield break;
		}

		float winRatio = 0.0f;
		if (in_statsRequest.challenges.completed > 0)
		{
			winRatio = (float)in_statsRequest.challenges.won / in_statsRequest.challenges.completed;
		}
		
		in_properties["current_panel"] = MainMenuManager.instance.currentPanel != null ? MainMenuManager.instance.currentPanel.name : "None";
		in_properties["challenge_win_ratio"] = winRatio;
		in_properties["nb_active_challenges"] = in_statsRequest.activeChallenges;
		in_properties["nb_challenges_ready"] = in_statsRequest.challengesReady;
		in_properties["nb_overall_challenges_played"] = in_statsRequest.challenges.completed;
		in_properties["nb_sms_invites_sent"] = in_statsRequest.stats.sms;
		in_properties["nb_email_invites_sent"] = in_statsRequest.stats.email;
		in_properties["nb_facebook_invites_sent"] = in_statsRequest.stats.fb_inv;
		in_properties["nb_facebook_posts"] = in_statsRequest.stats.fb_posts;
		// Last unlocked level index in chapter one, made one-based.
		in_properties["chapter_1_level"] = LevelsManager.Instance.GetLastLevelUnlocked(LevelsManager.Instance.chapter1Index) + 1;
		in_properties["no_connection_level_started"] = offlineTrackingData.StoryLevelStarted;
		in_properties["no_connection_level_ended"] = offlineTrackingData.StoryLevelEnded;

		offlineTrackingData.PostLaunchApp();

		SendMixpanelEvent("launch_app", in_statsRequest, in_properties);
	}
	
	[HideInInspector]
	public StoryLevelStats storyLevelStats;
	
	/// <summary>
	/// Per-attempt story stats created by TrackStoryLevelStarted and read by the result and end
	/// events. Integer fields hold 0 or 1 so they can go straight into the analytics payload.
	/// </summary>
	public class StoryLevelStats
	{
		public int firstTime = 0;
		public int totalTries = 0;
		public int totalSuccess = 0;
		public int totalFailures = 0;
		public int hasNewBestTime = 0;
		public int isFirstBestTime = 0;
		public float bestTime = 0;
		public bool hadEasyGear = false;
		public bool hadMediumGear = false;
		public bool hadHardGear = false;
		public bool started = false;
		public bool ended = false;
		public string levelName = string.Empty;
	}

	/// <summary>
	/// Counts story levels started and ended while offline, kept in preferences so the counts
	/// survive restarts until DoTrackLaunchApp reports them and sets them back to zero. Each value
	/// is loaded from preferences on its first read and cached, and every write saves at once.
	/// </summary>
	public class OfflineTrackingData
	{
		private int? storyLevelStarted;
		public int StoryLevelStarted
		{
			get
			{
				if (storyLevelStarted.HasValue == false)
				{
					storyLevelStarted = PlayerPrefs.GetInt("Offline_StoryLevelStarted", 0);
				}
				return storyLevelStarted.Value;
			}
			private set
			{
				storyLevelStarted = value;
				PlayerPrefs.SetInt("Offline_StoryLevelStarted", storyLevelStarted.Value);
				PlayerPrefs.Save();
			}
		}

		/// <summary>
		/// Read-modify-write through the property, so the first increment also loads the stored
		/// count; for example, a stored 4 becomes 5 and is saved.
		/// </summary>
		public void OnStoryLevelStarted()
		{
			StoryLevelStarted = StoryLevelStarted + 1;
		}

		private int? storyLevelEnded;
		public int StoryLevelEnded
		{
			get
			{
				if (storyLevelEnded.HasValue == false)
				{
					storyLevelEnded = PlayerPrefs.GetInt("Offline_StoryLevelEnded", 0);
				}
				return storyLevelEnded.Value;
			}
			private set
			{
				storyLevelEnded = value;
				PlayerPrefs.SetInt("Offline_StoryLevelEnded", storyLevelEnded.Value);
				PlayerPrefs.Save();
			}
		}

		public void OnStoryLevelEnded()
		{
			StoryLevelEnded = StoryLevelEnded + 1;
		}

		public void PostLaunchApp()
		{
			StoryLevelStarted = 0;
			StoryLevelEnded = 0;
		}
	}

	[HideInInspector]
	public OfflineTrackingData offlineTrackingData = new OfflineTrackingData();
	
	/// <summary>
	/// Records whether this is the level's first start (keyed by level database ID) and which gears
	/// were already saved, so later events can report gears just collected. The stats object is
	/// created even offline, but an offline start only increases the offline counter and sends
	/// nothing.
	/// </summary>
	public void TrackStoryLevelStarted(string in_levelName, string in_action)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		// Check if first start
		string firstTimeKey = "started_once_" + LevelsManager.Instance.GetLevelData(in_levelName).levelDatabaseId;
		int startedOnce = PlayerPrefs.GetInt(firstTimeKey, 0);
		if (startedOnce == 0)
		{
			PlayerPrefs.SetInt(firstTimeKey, 1);
		}		

		// Start a new stats dictionary
		storyLevelStats = new StoryLevelStats();
		storyLevelStats.started = true;
		storyLevelStats.levelName = in_levelName;
		// startedOnce holds the value read before marking, so the very first start reports 1 and
		// later starts report 0.
		storyLevelStats.firstTime = (startedOnce == 1) ? 0 : 1;
		storyLevelStats.hadEasyGear = HasCollectible(in_levelName, CollectibleType.ReachTheEnd, 
			CollectibleDifficulty.Collectible_Gear_Easy);
		storyLevelStats.hadMediumGear = HasCollectible(in_levelName, CollectibleType.ReachTheEnd, 
			CollectibleDifficulty.Collectible_Gear_Med);
		storyLevelStats.hadHardGear = HasCollectible(in_levelName, CollectibleType.ReachTheEnd, 
			CollectibleDifficulty.Collectible_Gear_Hard);

		if (GameServer.Instance.HasInternetConnection() == false || GameServer.Instance.IsOnline() == false)
		{
			offlineTrackingData.OnStoryLevelStarted();
			return;
		}
		
		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(in_levelName, "English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(in_levelName);
		properties["first_time"] = storyLevelStats.firstTime;
		properties["start_action"] = in_action;
		StartCoroutine(DoSimpleMixpanelEvent("story_level_started", properties));
	}
	
	// Gathers all local tracking data
	public void TrackStoryLevelResults()
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		// Does nothing unless a start has created the stats object.
		if (storyLevelStats == null)
		{
			return;
		}

		bool hasEasyGear = HasCollectible(storyLevelStats.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Easy);
		bool hasMediumGear = HasCollectible(storyLevelStats.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Med);
		bool hasHardGear = HasCollectible(storyLevelStats.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Hard);
		
		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(storyLevelStats.levelName, "English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(storyLevelStats.levelName);
		properties["first_time"] = storyLevelStats.firstTime;
		properties["is_success"] = GameManager.Instance.gameStatus == GameStatus.Win ? 1 : 0;
		properties["is_new_best"] = vehicle.newBest ? 1 : 0;
		properties["nb_tries_used"] = storyLevelStats.totalTries;
		properties["nb_success"] = storyLevelStats.totalSuccess;
		properties["nb_failures"] = storyLevelStats.totalFailures;
		properties["new_best_time"] = storyLevelStats.hasNewBestTime;
		properties["first_best_time"] = storyLevelStats.isFirstBestTime;
		properties["best_time"] = storyLevelStats.bestTime;
		properties["current_time"] = vehicle.finishTime;
		// A gear counts as just collected when it was not saved at the start of the attempt but is
		// saved now.
		properties["easy_gear_just_collected"] = (!storyLevelStats.hadEasyGear && hasEasyGear) ? 1 : 0;
		properties["medium_gear_just_collected"] = (!storyLevelStats.hadMediumGear && hasMediumGear) ? 1 : 0;
		properties["hard_gear_just_collected"] = (!storyLevelStats.hadHardGear && hasHardGear) ? 1 : 0;
		// These report the gears grabbed in the current run from the level's gear slots, whatever
		// has been saved.
		properties["easy_gear"] = GameManager.Instance.allGearsInLevel[0] != null && GameManager.Instance.allGearsInLevel[0].IsGrabbed() ? 1 : 0;
		properties["medium_gear"] = GameManager.Instance.allGearsInLevel[1] != null && GameManager.Instance.allGearsInLevel[1].IsGrabbed() ? 1 : 0;
		properties["hard_gear"] = GameManager.Instance.allGearsInLevel[2] != null && GameManager.Instance.allGearsInLevel[2].IsGrabbed() ? 1 : 0;
		StartCoroutine(DoSimpleMixpanelEvent("story_level_result", properties));
	}
	
	// Used to handle failure to quit/abandon... do results events as well
	public void TrackStoryLevelEnded(string in_reason)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		// Marked as ended before the offline check, so the flag is set in both cases.
		storyLevelStats.ended = true;
	
		if (GameServer.Instance.HasInternetConnection() == false || GameServer.Instance.IsOnline() == false)
		{
			offlineTrackingData.OnStoryLevelEnded();
			return;
		}

		bool hasEasyGear = HasCollectible(storyLevelStats.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Easy);
		bool hasMediumGear = HasCollectible(storyLevelStats.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Med);
		bool hasHardGear = HasCollectible(storyLevelStats.levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Hard);
		
		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["level_name"] = LevelsManager.Instance.LocalizedLevelName(storyLevelStats.levelName, "English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(storyLevelStats.levelName);
		properties["first_time"] = storyLevelStats.firstTime;
		properties["reason"] = in_reason;
		properties["nb_tries_used"] = storyLevelStats.totalTries;
		properties["nb_success"] = storyLevelStats.totalSuccess;
		properties["nb_failures"] = storyLevelStats.totalFailures;
		properties["new_best_time"] = storyLevelStats.hasNewBestTime;
		properties["first_best_time"] = storyLevelStats.isFirstBestTime;
		properties["best_time"] = storyLevelStats.bestTime;
		properties["easy_gear_just_collected"] = (!storyLevelStats.hadEasyGear && hasEasyGear) ? 1 : 0;
		properties["medium_gear_just_collected"] = (!storyLevelStats.hadMediumGear && hasMediumGear) ? 1 : 0;
		properties["hard_gear_just_collected"] = (!storyLevelStats.hadHardGear && hasHardGear) ? 1 : 0;
		StartCoroutine(DoSimpleMixpanelEvent("story_level_ended", properties));
	}
	
	public void TrackChallengeAccept()
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["challenge_id"] = currentChallenge.data.id;
		properties["level_name"] = currentChallenge.LocalizedLevelName("English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(currentChallenge.LevelName());
		properties["objective_name"] = currentChallenge.ObjectiveType().ToString();
		properties["opponent_id"] = currentChallenge.GetOpponentGameUser().id;
		// The turn is reported one-based.
		properties["current_turn"] = currentChallenge.data.turnCounter + 1;

		StartCoroutine(DoSimpleMixpanelEvent("accept_challenge", properties));
	}

	public void TrackCreateChallenge()
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		int opponentId = currentChallenge.GetOpponentUserId();
		// The opponent counts as a friend when their user ID matches any Facebook friend.
		bool opponentIdAmongFriends = GameServer.Instance.facebookFriends.Exists(delegate(FacebookFriend x) { return x.userId == opponentId; });

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["challenge_id"] = currentChallenge.data.id;
		properties["level_name"] = currentChallenge.LocalizedLevelName("English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(currentChallenge.LevelName());
		properties["objective_name"] = currentChallenge.ObjectiveType().ToString();
		properties["opponent_id"] = opponentId;
		properties["opponent_type"] = opponentIdAmongFriends ? "Friend" : "Non-Friend";
		properties["is_rematch"] = currentChallenge.isRematch ? 1 : 0;
		
		StartCoroutine(DoTrackCreateChallenge(properties));
	}

	/// <summary>
	/// Fetches stats for both challenge users one after the other, and sends nothing if either
	/// fetch fails. Super properties come from the first user's stats, and the second user's won
	/// and lost counts go into the event as opponent stats.
	/// </summary>
	private System.Collections.IEnumerator DoTrackCreateChallenge(Dictionary<string, object> in_properties)
	{
		if (GameServer.Instance.CurrentUser == null)
		{
			yield break;
		}

		UserStatsRequest user1Stats = new UserStatsRequest();
		yield return StartCoroutine(GameServer.Instance.GetUserStats(
			currentChallenge.gameUser1.id, delegate(UserStatsRequest x) { user1Stats = x; }));
		if (!user1Stats.success)
		{
			yield break;
		}
		
		UserStatsRequest user2Stats = new UserStatsRequest();
		yield return StartCoroutine(GameServer.Instance.GetUserStats(
			currentChallenge.gameUser2.id, delegate(UserStatsRequest x) { user2Stats = x; }));
		if (!user2Stats.success)
		{
			yield break;
		}

		in_properties["opponent_challenges_won"] = user2Stats.challenges.won;
		in_properties["opponent_challenges_lost"] = user2Stats.challenges.lost;

		SendMixpanelEvent("create_challenge", user1Stats, in_properties);
	}

	public void TrackChallengeScoreSent(ChallengeRequest in_request)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		int opponentId = currentChallenge.GetOpponentUserId();
		OnlineChallengeResult opponentResult = currentChallenge.OpponentResult();
		// A missing opponent result is reported as 0 score and 0 time.
		float opponentBestScore = opponentResult != null ? opponentResult.score : 0.0f;
		float opponentBestTime = opponentResult != null ? opponentResult.time : 0.0f;
		
		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["challenge_id"] = currentChallenge.data.id;
		properties["level_name"] = currentChallenge.LocalizedLevelName("English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(currentChallenge.LevelName());
		properties["objective_name"] = currentChallenge.ObjectiveType().ToString();
		properties["opponent_id"] = opponentId;
		properties["nb_tries_used"] = currentChallenge.data.retryCounter;
		properties["user_best_score"] = currentChallenge.LocalResult().score;
		properties["user_best_time"] = currentChallenge.LocalResult().time;
		properties["opponent_best_score"] = opponentBestScore;
		properties["opponent_best_time"] = opponentBestTime;
		properties["duration_hours"] = Math.Round(in_request.duration_hours, 2);
		
		StartCoroutine(DoSimpleMixpanelEvent("challenge_score_sent", properties));
	}

	public void TrackChallengeClosed(int in_closeReward)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		int opponentId = currentChallenge.GetOpponentUserId();
		OnlineChallengeResult localResult = currentChallenge.LocalResult();
		OnlineChallengeResult opponentResult = currentChallenge.OpponentResult();
		float localScore = localResult != null ? localResult.score : 0.0f;
		float localTime = localResult != null ? localResult.time : 0.0f;
		float opponentScore = opponentResult != null ? opponentResult.score : 0.0f;
		float opponentTime = opponentResult != null ? opponentResult.time : 0.0f;
		// is_winner is 1 only for a strict win; ties that time does not break and missing scores
		// report 0.
		PlayerComparison result = ComparePlayer(currentChallenge.GetLocalPlayerIndex(), localResult, opponentResult);
		
		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["challenge_id"] = currentChallenge.data.id;
		properties["level_name"] = currentChallenge.LocalizedLevelName("English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(currentChallenge.LevelName());
		properties["objective_name"] = currentChallenge.ObjectiveType().ToString();
		properties["opponent_id"] = opponentId;
		properties["is_winner"] = result == PlayerComparison.Winner ? 1 : 0;
		properties["nb_turns_played"] = currentChallenge.data.turnCounter;
		properties["close_reward"] = in_closeReward;
		properties["user_best_score"] = localScore;
		properties["user_best_time"] = localTime;
		properties["opponent_best_score"] = opponentScore;
		properties["opponent_best_time"] = opponentTime;

		StartCoroutine(DoSimpleMixpanelEvent("challenge_closed", properties));
	}

	public void TrackChallengeDeleted(ChallengeRequest in_challengeRequest, OnlineChallenge in_onlineChallenge)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		int opponentId = in_onlineChallenge.GetOpponentUserId();

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["challenge_id"] = in_onlineChallenge.data.id;
		properties["level_name"] = in_onlineChallenge.LocalizedLevelName("English");
		properties["level_database_id"] = LevelsManager.Instance.GetLevelDatabaseId(in_onlineChallenge.LevelName());
		properties["objective_name"] = in_onlineChallenge.ObjectiveType().ToString();
		properties["opponent_id"] = opponentId;
		properties["challenge_closed"] = in_onlineChallenge.IsClosedLocally();
		properties["nb_turns_played"] = in_onlineChallenge.data.turnCounter;
		// Rounded to whole hours here, while the score-sent event keeps two decimals.
		properties["duration_hours"] = Math.Round(in_challengeRequest.duration_hours);
		
		StartCoroutine(DoTrackChallengeDeleted(in_onlineChallenge, properties));
	}

	/// <summary>
	/// Fetches the current user's stats, then loads the challenge results so the final scores can
	/// be reported. If either step fails, the event is dropped.
	/// </summary>
	private System.Collections.IEnumerator DoTrackChallengeDeleted(OnlineChallenge in_challenge, 
		Dictionary<string, object> in_properties)
	{
		if (GameServer.Instance.CurrentUser == null)
		{
			yield break;
		}

		UserStatsRequest result = new UserStatsRequest();
		yield return StartCoroutine(GameServer.Instance.GetUserStats(
			GameServer.Instance.CurrentUser.id, delegate (UserStatsRequest x) { result = x; }));
		if (!result.success)
		{
			yield break;
		}

		bool success = false;
		yield return StartCoroutine(GameServer.Instance.PopulateChallengeResults(0, 
			in_challenge, delegate(int x, bool y, RequestErrorDetails z) { success = y; }));
		if (!success)
		{
			yield break;
		}

		OnlineChallengeResult localResult = in_challenge.LocalResult();
		float localScore = localResult != null ? localResult.score : 0.0f;
		float localTime = localResult != null ? localResult.time : 0.0f;
		OnlineChallengeResult opponentResult = in_challenge.OpponentResult();
		float opponentScore = opponentResult != null ? opponentResult.score : 0.0f;
		float opponentTime = opponentResult != null ? opponentResult.time : 0.0f;

		in_properties["user_best_score"] = localScore;
		in_properties["user_best_time"] = localTime;
		in_properties["opponent_best_score"] = opponentScore;
		in_properties["opponent_best_time"] = opponentTime;
		
		SendMixpanelEvent("challenge_deleted", result, in_properties);
	}
	
	public void TrackBasicEvent(string in_eventName)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		StartCoroutine(DoSimpleMixpanelEvent(in_eventName, properties));
	}

	public void TrackSingleAction(string in_actionName, string in_value)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["value"] = in_value;
		StartCoroutine(DoSimpleMixpanelEvent(in_actionName, properties));
	}

	/// <summary>
	/// Sends only a tracking event with the achievement name; the argument is added only when it is
	/// non-null.
	/// </summary>
	public void TryCompletingAchievement(OnlineUserAchievement.AchievementType in_achievement, object in_argument)
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		Dictionary<string, object> properties = new Dictionary<string, object>();
		properties["achievement"] = in_achievement.ToString();
		if (in_argument != null)
		{
			properties["argument"] = in_argument;
		}
		StartCoroutine(DoSimpleMixpanelEvent("try_completing_achievement", properties));
	}

	/// <summary>
	/// Shared path for most tracking events. It skips when nobody is logged in, fetches fresh user
	/// stats, and drops the event if that request fails, so events raised while the server cannot
	/// be reached are never sent.
	/// </summary>
	private System.Collections.IEnumerator DoSimpleMixpanelEvent(string in_eventName, 

		Dictionary<string, object> in_properties)
	{
		if (GameServer.Instance.CurrentUser == null)
		{
			yield break;
		}

		UserStatsRequest result = new UserStatsRequest();
		yield return StartCoroutine(GameServer.Instance.GetUserStats(
			GameServer.Instance.CurrentUser.id, delegate (UserStatsRequest x) { result = x; }));
		if (!result.success)
		{
			yield break;
		}

		SendMixpanelEvent(in_eventName, result, in_properties);
	}	

	/// <summary>
	/// Sends immediately without stats; used when no user is logged in.
	/// </summary>
	private System.Collections.IEnumerator DoSimpleMixpanelEventNoUser(string in_eventName, 

		Dictionary<string, object> in_properties)
	{
		SendMixpanelEvent(in_eventName, null, in_properties);
		yield break;
	}	

	/// <summary>
	/// Super properties are global and kept across events, so each send overwrites them. Without
	/// stats, only is_wifi is refreshed and the rest keep their last values. is_wifi is 1 when the
	/// network is reached over the local area network.
	/// </summary>
	private static void SendMixpanelEvent(string eventName, UserStatsRequest stats, IDictionary<string, object> properties)
	{
		// Super props
		Mixpanel.SuperProperties["is_wifi"] = Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork ? 1 : 0;

		// Stats properties
		if (stats != null)
		{
			Mixpanel.SuperProperties["coins_balance"] = GameServer.Instance.availableCoins;
			Mixpanel.SuperProperties["total_spent_amount"] = Math.Round(stats.stats.money_spent, 2);
			Mixpanel.SuperProperties["store_transactions"] = stats.stats.store_tx;
			if (stats.stats.store_tx > 0)
			{
				// Spent divided by transactions, rounded to cents; for example, 9.98 over 2 gives
				// 4.99.
				Mixpanel.SuperProperties["average_transaction"] = Math.Round(stats.stats.money_spent / stats.stats.store_tx, 2);
			}
			else
			{
				Mixpanel.SuperProperties["average_transaction"] = 0.0f;
			}
			Mixpanel.SuperProperties["playing_friends"] = GameServer.Instance.facebookFriends.FindAll(delegate(FacebookFriend x) 
				{ return x.friendType == FacebookFriend.FriendType.PlayingFriend; }).Count;
			Mixpanel.SuperProperties["challenges_won"] = stats.challenges.won;
			Mixpanel.SuperProperties["challenges_lost"] = stats.challenges.lost;
			Mixpanel.SuperProperties["name"] = GameServer.Instance.CurrentUser.FullNameToDisplay();
			Mixpanel.SuperProperties["nb_overall_connection"] = stats.stats.connections;
		}

		Mixpanel.SendEvent(eventName, properties);
	}
	
	public void UpdateMixpanelPeopleProperties()
	{
		if (!IsMixpanelAllowed())
		{
			return;
		}

		StartCoroutine(DoUpdateMixpanelPeopleProperties());
	}
	
	private System.Collections.IEnumerator DoUpdateMixpanelPeopleProperties()
	{
		if (GameServer.Instance.CurrentUser == null)
		{
			yield break;
		}

		UserStatsRequest result = new UserStatsRequest();
		yield return StartCoroutine(GameServer.Instance.GetUserStats(
			GameServer.Instance.CurrentUser.id, delegate (UserStatsRequest x) { result = x; }));
		if (!result.success)
		{
			yield break;
		}
		
		SendMixpanelPeopleProperties(result);
	}

	/// <summary>
	/// Only paying users, with money spent above zero, get their people record updated. Facebook ID
	/// and gender are added only for non-guest users with a Facebook account.
	/// </summary>
	public void SendMixpanelPeopleProperties(UserStatsRequest in_stats)
	{
		// People props
		if (in_stats.success && in_stats.stats.money_spent > 0.0f)
		{
			// Update the people record
			Mixpanel.PeopleProperties["$first_name"] = GameServer.Instance.CurrentUser.first_name;
			Mixpanel.PeopleProperties["$last_name"] = GameServer.Instance.CurrentUser.last_name;
			Mixpanel.PeopleProperties["$username"] = GameServer.Instance.CurrentUser.username;
			Mixpanel.PeopleProperties["Total Spent Amount"] = Math.Round(in_stats.stats.money_spent, 2);
			Mixpanel.PeopleProperties["Store Transactions"] = in_stats.stats.store_tx;
			Mixpanel.PeopleProperties["Average Transaction"] = Math.Round(in_stats.stats.money_spent / in_stats.stats.store_tx, 2);
			Mixpanel.PeopleProperties["Highest Transaction"] = Math.Round(in_stats.stats.highest_tx, 2);
			Mixpanel.PeopleProperties["Lowest Transaction"] = Math.Round(in_stats.stats.lowest_tx, 2);
			Mixpanel.PeopleProperties["Number Of Logins"] = in_stats.stats.connections;
			Mixpanel.PeopleProperties["Date Joined"] = GameServer.Instance.CurrentUser.date_joined.ToString("yyyy-MM-dd");

			if (!GameServer.Instance.CurrentUser.profile.isGuest && GameServer.Instance.facebookUser != null)
			{
				Mixpanel.PeopleProperties["Facebook Id"] = GameServer.Instance.facebookUser.id;
				Mixpanel.PeopleProperties["Gender"] = GameServer.Instance.facebookUser.gender;
			}

			Mixpanel.SendPeopleProperties();
		}
	}

	/// <summary>
	/// Challenge IDs are kept as one comma-separated string; empty pieces are dropped when it is
	/// read, and an ID already present is not added again. Example: "12,40" plus 7 becomes
	/// "12,40,7".
	/// </summary>
	public void RegisterChallengeCar(int in_challengeId)
	{
		string challengeString = in_challengeId.ToString();
		string ids = PlayerPrefs.GetString("Challenge_Car_Ids", string.Empty);
		List<string> idList = new List<string>(ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
		if (!idList.Contains(challengeString))
		{
			idList.Add(challengeString);
			ids = String.Join(",", idList.ToArray());
			PlayerPrefs.SetString("Challenge_Car_Ids", ids);
		}	
	}

	/// <summary>
	/// Removes one occurrence, and rewrites the list only if the ID was present.
	/// </summary>
	public void UnregisterChallengeCar(int in_challengeId)
	{	
		string challengeString = in_challengeId.ToString();
		string ids = PlayerPrefs.GetString("Challenge_Car_Ids", string.Empty);
		List<string> idList = new List<string>(ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
		if (idList.Contains(challengeString))
		{
			idList.Remove(challengeString);
			ids = String.Join(",", idList.ToArray());
			PlayerPrefs.SetString("Challenge_Car_Ids", ids);
		}
	}
	
	/// <summary>
	/// Keeps only the entries that parse as integers and appear in in_challengeIds. The index
	/// advances only when an entry is kept, because removing one shifts the next into the same
	/// slot. Example: "3,x,9" with {3} leaves "3". The list is saved only if something was removed.
	/// </summary>
	public void CleanupChallengeCars(List<int> in_challengeIds)
	{	
		string ids = PlayerPrefs.GetString("Challenge_Car_Ids", string.Empty);
		List<string> idList = new List<string>(ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
		bool removedSomething = false;
		int i = 0;
		while (i < idList.Count)
		{
			string id = idList[i];
			int intId = 0;
			if (int.TryParse(id, out intId) && in_challengeIds.Contains(intId))
			{
				++i;
			}
			else
			{
				idList.Remove(id);
				removedSomething = true;
			}
		}

		if (removedSomething)
		{
			ids = String.Join(",", idList.ToArray());
			PlayerPrefs.SetString("Challenge_Car_Ids", ids);
		}
	}
	
	/// <summary>
	/// Challenges every friend collected by OnStoryLevelCompletedWithScores on this level, using
	/// the fastest-time objective. The level name is kept for the notification sent when the server
	/// answers.
	/// </summary>
	public void SendAutomaticChallenges(string in_levelName)
	{
		if (nonChallengedBeatenUserIds.Count > 0)
		{
			automaticChallengeLevelName = in_levelName;
			automaticChallengeLevelDatabaseId = LevelsManager.Instance.GetLevelDatabaseId(in_levelName);
			StartCoroutine(GameServer.Instance.StartStoryChallenge(GameServer.Instance.CurrentUser.id, 
				nonChallengedBeatenUserIds, automaticChallengeLevelDatabaseId, 
				LevelsManager.Instance.GetObjectiveDatabaseId(ObjectiveTypes.FastestTime), true, OnStoryChallengeStarted));
		}
	}
	
	/// <summary>
	/// Notifies the challenged users with a level-specific key, passing the sender's display name;
	/// for example, level "Canyon" gives "PN_CHAL_TURN_CANYON".
	/// </summary>
	private void OnStoryChallengeStarted(StoryChallengeRequest in_result)
	{
		if (in_result.success && in_result.userIds.Count > 0)
		{
			StartCoroutine(GameServer.Instance.SendLocalizedPushNotification(in_result.userIds, "PN_CHAL_TURN_" + automaticChallengeLevelName.ToUpper(), 
				new List<string>() { GameServer.Instance.CurrentUser.FullNameToDisplay() }));
		}
	}

	/// <summary>
	/// A missing key reads as 0, so an intro counts as not done until SetChapterIntroDone is
	/// called.
	/// </summary>
	public bool IsChapterIntroDone(string in_chapterName)
	{
		return PlayerPrefs.GetInt("IntroDone_" + in_chapterName, 0) != 0;
	}
	public void SetChapterIntroDone(string in_chapterName)
	{
		PlayerPrefs.SetInt("IntroDone_" + in_chapterName, 1);
	}
	
	/// <summary>
	/// Forwards only if a performance helper has been registered.
	/// </summary>
	public void LevelLoaded()
	{
		if (performanceHelper != null)
		{
			performanceHelper.LevelLoaded();
		}
	}

	public string standaloneBundleVersion = string.Empty;
	public string svnRevision = string.Empty;

	/// <summary>
	/// Loads version info from a resource prefab when it exists; without it, both strings stay
	/// empty.
	/// </summary>
	void InitExtraVersionInfo()
	{
		GameObject go = Resources.Load("Prefabs/Temp/VersionInfo") as GameObject;
		ExtraVersionInfo info = (go != null) ? go.GetComponent<ExtraVersionInfo>() : null;
		
		if (info)
		{
			standaloneBundleVersion = info.bundleVersion;
			svnRevision = info.svnRevision;
		}
	}


#region DebugStrings
	private class DebugString
	{
		public string text;
		public float time;
		public Color color;
	}
	#endregion

	/// <summary>
	/// Each entry is one pending unload request: false when just queued, true after one Update has
	/// seen it.
	/// </summary>
	private List<bool> latentUnloadRequests = new List<bool>();

	/// <summary>
	/// Queues an asset unload for a later frame instead of unloading now.
	/// </summary>
	public void LatentUnloadUnusedResources()
	{
		latentUnloadRequests.Add(false);
	}

	// Call this function only from Update !
	private void HandleLatentUnloadRequests()
	{
		// Two-step delay: the first Update after a request flips it to true, and the next one
		// removes it and unloads. Several requests maturing on the same frame cause a single
		// unload. Looping backwards keeps RemoveAt from shifting entries not yet visited.
		bool unloadAssets = false;

		for (int i = latentUnloadRequests.Count - 1 ; i >= 0 ; i--)
		{
			if (latentUnloadRequests[i])	// if the unload is processing its second time
			{
				unloadAssets = true;
				latentUnloadRequests.RemoveAt(i);
			}
			else	// at the next state, process it
			{
				latentUnloadRequests[i] = true;
			}
		}

		if (unloadAssets)
		{
			Resources.UnloadUnusedAssets();          
		}
	}

	/// <summary>
	/// Popups get the back press first; the current panel handles it only if no popup did.
	/// </summary>
	public void OnAndroidBackButton()
	{
		bool handled = PopupManager.instance.OnAndroidBackPressed();
		if (!handled && MainMenuManager.instance.currentPanel != null)
		{
			MainMenuManager.instance.currentPanel.OnAndroidBackButton();
		}
	}

	public void OnWillEnterForeground(string in_arg)
	{
	}

	// Challenge mode unlock handling

	public bool IsChallengeModeUnlocked()
	{
		// Subtracts one unlocked level per chapter from the unlocked total and compares the result
		// with the server's threshold; for example, 14 unlocked across 4 chapters gives 10.
		int totalLevelsExceptFirstLevelOfEachChapter = LevelsManager.Instance.GetTotalLevelsUnlockedCount() - LevelsManager.Instance.chapters.Count;
		return (totalLevelsExceptFirstLevelOfEachChapter >= GameServer.Instance.LevelsForChallengeModeUnlocked);
	}
}
