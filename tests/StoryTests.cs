using static TestPlayer;
using static TestServer;
using System;
using System.IO;
using UnityEngine;
using Xunit;

// Jobs 3, 4, 7 and 8 through the host's scene and commands: a level chosen and paid for, run, won or lost, and the end
// of the level; online against the server stand-in, or offline.
public class StoryTests
{
	/// <summary>
	/// Set by each test's StartInLobby before any Restart reads it, so a restart reuses the same
	/// saved player.
	/// </summary>
	private static string folder;

	// A player who has finished the first level (a first start saved it) starts again, online as a guest or offline.
	private static void StartInLobby(bool in_online)
	{
		folder = TestPlayer.StartInLobby(in_online);
	}

	private static void Restart(bool in_online)
	{
		TestPlayer.Restart(folder, in_online);
	}

	// A vehicle as the editor builds it: a chassis line between two connectors, and on it a cockpit, an engine, a tank
	// and a driven wheel.
	internal static void BuildVehicle(TestVehicleInput in_vehicle)
	{
		Vector3 start = new Vector3(-2f, 1f, 0f);
		Vector3 end = new Vector3(2f, 1f, 0f);
		ChassisPart chassis = TestPlayer.BuildChassis(in_vehicle, start, end);
		string[,] parts = { { "Cockpit_Racer", "Cockpits" }, { "GoodEngine", "Engines" }, { "HugeGasTank", "Energy" }, { "Wheel", "Wheels" } };
		for (int i = 0; i < parts.GetLength(0); i++)
		{
			// The parts go at 0.2, 0.4, 0.6 and 0.8 of the chassis: from x -2 to 2, that is x
			// -1.2, -0.4, 0.4 and 1.2 at y 1.
			float ratio = 0.2f * (i + 1);
			Vector3 position = Vector3.Lerp(start, end, ratio);
			BaseVehiclePart part = VehicleData.NewObject(in_vehicle, parts[i, 0], parts[i, 1], 0, position);
			// The ratio and point are the ones the part was put at, so the connection lies where
			// the part already stands on the chassis line.
			part.ConnectToParent(chassis, 0, ratio, new Vector2(position.x, position.y));
			// A wheel left to move freely is not driven, and the vehicle would have no powered
			// wheel.
			if (part is Wheel)
			{
				((Wheel)part).wheelPower = WheelPower.Clockwise;
			}
		}
	}

	// Paid from the popup, the level loads; after its intro the vehicle is built in the editor, played and launched.
	private static void PlayAndLaunch()
	{
		Run("tap PlayLevelButton", "wait 1");
		// At most 20 more one-second waits; if the intro never ends, the check on the game status
		// below catches it.
		for (int i = 0; i < 20 && GameManager.Instance.gameStatus != GameStatus.LevelView; i++)
		{
			Run("wait 1");
		}
		Run("tap editorButton", "wait 0.5");
		// A popup may open with the editor, and while it is in front the editor's buttons can't be
		// touched.
		if (PopupManager.instance.HasPopup())
		{
			Run("tap Label_Ok", "wait 0.5");
		}
		BuildVehicle(GameManager.Instance.vehicle);
		// Dragging the rope slider is what launches the vehicle into the simulation.
		Run("wait 0.2", "tap VehicleEditorPanel/playButton", "wait 0.5", "drag RopeSlider 300 0", "wait 0.5");
		Assert.Equal(GameStatus.Simulation, GameManager.Instance.gameStatus);
	}

	// The success or failure popup (its text comes letter by letter) closed, the end of the level.
	private static void EndOfLevel(string in_popupText)
	{
		// The screen separates the letters with " | ", so the separators are dropped before the
		// whole text is looked for.
		Assert.Contains(in_popupText, Program.Screen().Replace(" | ", string.Empty));
		Run("tap Label_Ok", "wait 1");
		Assert.Equal(MainMenuManager.instance.endOfLevelStoryPanel, MainMenuManager.instance.currentPanel);
	}

	[Fact]
	public void PayingForALevelLoadsIt()
	{
		StartInLobby(true);
		int coins = GameServer.Instance.availableCoins;
		OpenLevel(1);
		Assert.Contains("2. Level_Chapter_01_Level_02 | ?", Program.Screen());
		Assert.Equal(GameServer.Instance.CoinsPerStory.ToString(), UnityEngine.Object.FindObjectOfType<StoryLevelPopup>().costLabel.text);

		Run("tap PlayLevelButton", "wait 0.2");
		// Looked for right after the tap, before the longer wait in which the level loads.
		Assert.NotNull(GameObject.Find("CostCoin(Clone)"));
		Run("wait 2");
		Assert.Equal(coins - GameServer.Instance.CoinsPerStory, GameServer.Instance.availableCoins);
		Assert.Equal(StartupScene.LevelName(0, 1), GameManager.Instance.vehicle.levelName);
		Assert.Equal(MainMenuManager.instance.interfacePanel, MainMenuManager.instance.currentPanel);
		Assert.False(PopupManager.instance.HasPopup());
	}

	[Fact]
	public void ASuccessfulRunKeepsTheBestTimeAndUnlocksTheNextLevel()
	{
		StartInLobby(true);
		OpenLevel(1);
		PlayAndLaunch();
		Run("contact Wheel GearEasy", "contact Wheel Gift", "wait 1");
		// The HUD: the time running, the energy the engine drew (no warning yet), the gear and the gift grabbed (the
		// gift's part unlocked).
		InterfacePanel hud = MainMenuManager.instance.interfacePanel;
		// The launch's half second plus this second puts the clock between 1 and 2 seconds.
		Assert.StartsWith("CurrentTime 1.", hud.currentTime.text);
		Assert.True(GameManager.Instance.vehicle.GetRemainingEnergy() < GameManager.Instance.vehicle.GetStartingEnergy());
		Assert.Equal(GameManager.Instance.vehicle.GetRemainingEnergy().ToString("0.000"), hud.vehicleEnergy.GetComponentInChildren<UpdateSliderWithValue>().valueLabel.text);
		Assert.False(hud.vehicleEnergy.GetComponentInChildren<ConditionalWidget>().widget.enabled);
		Assert.True(hud.collectibleEasy.isChecked && hud.gift.isChecked && !hud.collectibleHard.isChecked);
		Assert.True(MainMenuManager.instance.partUnlockedPanel.bannerObject.activeSelf);
		Run("contact Wheel LevelEnd", "wait 1");
		EndOfLevel("Label_Success");

		TestVehicleInput vehicle = GameManager.Instance.vehicle;
		EndOfLevelStoryPanel endOfLevel = MainMenuManager.instance.endOfLevelStoryPanel;
		string levelName = StartupScene.LevelName(0, 1);
		Assert.True(vehicle.newBest);
		// There was no earlier best time, which previousBestTime reports as -1.
		Assert.Equal(-1f, vehicle.previousBestTime);
		Assert.True(endOfLevel.newBestLabelObject.activeSelf);
		// Compared to 3 decimals, the precision the times are shown with.
		Assert.Equal(vehicle.finishTime, GameManager.Instance.GetBestTimeForLevel(levelName), 3);
		Assert.True(LevelsManager.Instance.IsLevelUnlocked(0, 2));
		Assert.True(endOfLevel.filledCollectibleEasy.gameObject.activeSelf && endOfLevel.filledGift.gameObject.activeSelf);
		Assert.False(endOfLevel.filledCollectibleMedium.gameObject.activeSelf);
		// The score, the vehicle and the replay went to the server, which ranks them.
		Assert.False(GameManager.Instance.IsBestTimeDirty(levelName));
		StoryLeaderboardScore score = endOfLevel.storyLeaderboard.GetComponentInChildren<StoryLeaderboardScore>();
		Assert.Equal(GameServer.Instance.CurrentUser.id, score.scoreData.user);
		Assert.True(score.scoreData.hasReplay);
		Assert.Contains(vehicle.finishTime.ToString("0.000s"), score.playerTime.text);

		// A slower run, retried from there, wins again, but the first time stays the best.
		float firstTime = vehicle.finishTime;
		// This time the vehicle reaches the end 2 seconds after the launch instead of about 1.5,
		// so the run is slower.
		Run("tap retryButton", "wait 1", "drag RopeSlider 300 0", "wait 2", "contact Wheel LevelEnd", "wait 1");
		EndOfLevel("Label_Success");
		Assert.False(vehicle.newBest);
		Assert.Equal(firstTime, vehicle.previousBestTime, 3);
		Assert.Equal(firstTime, GameManager.Instance.GetBestTimeForLevel(levelName), 3);

		Run("tap NextLevelButton", "wait 1");
		Assert.Contains("3. Level_Chapter_01_Level_03", Program.Screen());
	}

	[Fact]
	public void AFailedRunKeepsNoBestTimeAndUnlocksNothingButTheSkip()
	{
		// The server asks half the usual price for a skip, within what is left after paying for the level.
		StartWithSetting("SKIP_LEVEL_COST", 50, () => StartInLobby(true));
		OpenLevel(1);
		PlayAndLaunch();
		// With no contact the vehicle never reaches the end, and after 61 seconds the level has
		// failed as too long.
		Run("wait 61");
		Assert.True(GameManager.Instance.vehicle.failedBecauseTooLong);
		Assert.True(MainMenuManager.instance.interfacePanel.vehicleEnergy.GetComponentInChildren<ConditionalWidget>().widget.enabled);
		EndOfLevel("Label_TooLong");

		Assert.Contains("50 | Failure | ? | Label_DidNotFinish", Program.Screen());
		Assert.False(GameManager.Instance.HasBestTimeForLevel(StartupScene.LevelName(0, 1)));
		Assert.False(LevelsManager.Instance.IsLevelUnlocked(0, 2));

		// The end of the level offers the next level for coins.
		int coins = GameServer.Instance.availableCoins;
		Run("tap buttonSkipLevel", "wait 0.5", "tap Label_Yes", "wait 2");
		Assert.True(LevelsManager.Instance.IsLevelUnlocked(0, 2));
		Assert.Equal(coins - GameServer.Instance.CoinsPerSkip, GameServer.Instance.availableCoins);
		Assert.Contains("3. Level_Chapter_01_Level_03", Program.Screen());
	}

	[Fact]
	public void ARetryOfflineRebuildsTheVehicleAtOnce()
	{
		StartInLobby(false);
		OpenLevel(1);
		PlayAndLaunch();
		// The retry must rebuild exactly as many parts as the vehicle had.
		int parts = GameManager.Instance.vehicle.allParts.Count;
		// The coins are spent in the same frame: the parts replaced stop updating until they are gone.
		int exceptions = 0;
		// Only logs of type "Exception" are counted; every other log is ignored.
		Action<string, string> listener = delegate(string in_type, string in_text) { exceptions += in_type == "Exception" ? 1 : 0; };
		Debug.logged += listener;
		Run("tap retryButton", "wait 0.5");
		// Debug.logged is static, so the listener is removed before it can count logs from later
		// commands or tests.
		Debug.logged -= listener;
		Assert.Equal(0, exceptions);
		Assert.Equal(GameStatus.Start, GameManager.Instance.gameStatus);
		Assert.Equal(parts, GameManager.Instance.vehicle.allParts.Count);
	}

	[Fact]
	public void ALockedLevelIsUnlockedWithCoins()
	{
		StartInLobby(true);
		int coins = GameServer.Instance.availableCoins;
		OpenLevel(2);
		// A locked level opens a confirmation that names the skip's price instead of the level
		// popup.
		Assert.Contains("Popup_ConfirmLevelSkip_Description " + GameServer.Instance.CoinsPerSkip, Program.Screen());
		Run("tap Label_Yes", "wait 1");

		Assert.True(LevelsManager.Instance.IsLevelUnlocked(0, 2));
		Assert.Equal(coins - GameServer.Instance.CoinsPerSkip, GameServer.Instance.availableCoins);
		Assert.Contains("popup PopupStoryLevel", Program.Screen());
	}

	[Fact]
	public void ABestTimeMadeOfflineIsSentOnTheNextConnection()
	{
		StartInLobby(false);
		OpenLevel(1);
		PlayAndLaunch();
		Run("contact Wheel LevelEnd", "wait 1");
		EndOfLevel("Label_Success");
		string levelName = StartupScene.LevelName(0, 1);
		string time = GameManager.Instance.vehicle.finishTime.ToString("0.000s");
		Assert.True(GameManager.Instance.IsBestTimeDirty(levelName));
		Assert.Contains("Label_OfflineLeaderboard", Program.Screen());

		// Online again, the best time left dirty offline is sent at the start.
		Restart(true);
		Assert.False(GameManager.Instance.IsBestTimeDirty(levelName));
		OpenLevel(1);
		Assert.Contains(GameServer.Instance.CurrentUser.NameToDisplay() + " | " + time, Program.Screen());

		// The network goes as the level is paid: offline, a run; online again from the end of the level, its leaderboard
		// is asked for.
		Application.internetReachability = NetworkReachability.NotReachable;
		// The first tap fails to pay and brings up the connection error; once offline, the second
		// tap loads the level, whose intro takes the 8 seconds.
		Run("tap PlayLevelButton", "wait 3", "tap Button_GoOffline", "wait 1", "tap PlayLevelButton", "wait 8");
		Run("tap editorButton", "wait 0.5", "tap VehicleEditorPanel/playButton", "wait 0.5", "drag RopeSlider 300 0", "wait 0.5");
		Run("contact Wheel LevelEnd", "wait 1");
		EndOfLevel("Label_Success");
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		Run("tap GoOnlineButton", "wait 5");
		Assert.True(GameServer.Instance.IsOnline());
		Assert.Contains(GameServer.Instance.CurrentUser.NameToDisplay() + " | " + time, Program.Screen());
	}
}
