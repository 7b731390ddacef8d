using static TestPlayer;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

// Job 9 through the host's scene and commands: a run recorded frame by frame with its events, kept and sent with the
// score, then watched from the end of the level and from the story popup, to its end or skipped by a tap.
public class ReplayTests
{
	// The chapter's third level, whose leaderboard no other test reads.
	private static readonly string levelName = StartupScene.LevelName(0, 2);

	private static TestVehicleInput Vehicle
	{
		get { return GameManager.Instance.vehicle; }
	}

	// A new guest who has finished the first two levels (or the player of that folder again), in the lobby online or
	// offline.
	private static string StartInLobby(bool in_online, string in_folder = null)
	{
		if (in_folder == null)
			return TestPlayer.StartInLobby(in_online, 2);
		Restart(in_folder, in_online);
		return in_folder;
	}

	// The level's story popup.
	private static void OpenLevel()
	{
		TestPlayer.OpenLevel(2);
	}

	// Paid from the popup (or accepted from the round results), built in the editor and launched.
	private static void Launch(string in_button = "PlayLevelButton")
	{
		Run("tap " + in_button, "wait 1");
		// The loop waits for the level view, taking at most twenty "wait 1" steps, because the
		// editor button is tapped next.
		for (int i = 0; i < 20 && GameManager.Instance.gameStatus != GameStatus.LevelView; i++)
		{
			Run("wait 1");
		}
		Run("tap editorButton", "wait 0.5");
		// The level's tutorial, the first time.
		if (PopupManager.instance.HasPopup())
		{
			Run("tap Label_Ok", "wait 0.5");
		}
		StoryTests.BuildVehicle(Vehicle);
		Run("wait 0.2", "tap VehicleEditorPanel/playButton", "wait 0.5", "drag RopeSlider 300 0");
		Assert.Equal(GameStatus.Simulation, GameManager.Instance.gameStatus);
	}

	// The level's end reached, the success popup closed: the end of the level (or the round results).
	private static void ReachTheEnd()
	{
		Run("contact Wheel LevelEnd", "wait 1", "tap Label_Ok", "wait 2");
		// The two panels have different types, so the cast gives the conditional a common type. A
		// challenge ends in the round results and a story level ends in its end-of-level panel.
		Assert.Equal(GameManager.Instance.gameType == GameType.Challenge ? MainMenuManager.instance.roundResultsPanel : (BasePanel)MainMenuManager.instance.endOfLevelStoryPanel, MainMenuManager.instance.currentPanel);
	}

	// Every public field, down through lists and structures, floats to the last bit.
	private static string Dump(object in_value)
	{
		if (in_value is float)
		{
			// "R" writes floats so that two values differing in the last bit give different text.
			// The invariant culture keeps the decimal point the same on every machine.
			return ((float)in_value).ToString("R", CultureInfo.InvariantCulture);
		}
		// Null is handled before GetType is called on the value. Strings are IEnumerable, so they
		// are caught here, before the branch below would list their characters.
		if (in_value == null || in_value is string || in_value.GetType().IsPrimitive || in_value.GetType().IsEnum)
		{
			return Convert.ToString(in_value, CultureInfo.InvariantCulture);
		}
		StringBuilder text = new StringBuilder(in_value.GetType().Name + "(");
		// Lists show their items only, not their own fields.
		if (in_value is IEnumerable)
		{
			foreach (object item in (IEnumerable)in_value)
			{
				text.Append(Dump(item) + " ");
			}
		}
		else
		{
			// Only public instance fields are compared: properties and private state are left out.
			foreach (FieldInfo field in in_value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				text.Append(field.Name + "=" + Dump(field.GetValue(in_value)) + " ");
			}
		}
		return text.Append(")").ToString();
	}

	// During the replay the vehicle's first body is where the frames put it: between two following frames.
	private static void AssertOnTrack(ReplayData in_replay)
	{
		Rigidbody body = Vehicle.rigidbodies[0].rigidbody;
		// The body is expected to be kinematic, since the frames place it rather than the physics.
		Assert.True(body.isKinematic);
		Vector3 position = body.transform.position;
		bool onTrack = false;
		// The search stops at the first segment that is close enough. With fewer than two frames
		// there is no segment, and the assertion fails.
		for (int i = 0; i + 1 < in_replay.frames.Count && !onTrack; i++)
		{
			Vector3 from = in_replay.frames[i].transforms[0].position;
			Vector3 segment = in_replay.frames[i + 1].transforms[0].position - from;
			// ratio projects the body onto the segment, clamped to 0..1 so the nearest point stays
			// on it. The 1e-6 floor avoids a division by zero when two frames share a position.
			// Example: from (0,0,0), segment (2,0,0), body at (1,0.0005,0): ratio 0.5, distance
			// 0.0005 < 1e-3, on track.
			float ratio = Mathf.Clamp01(Vector3.Dot(position - from, segment) / Mathf.Max(segment.sqrMagnitude, 1e-6f));
			onTrack = (position - from - segment * ratio).magnitude < 1e-3f;
		}
		Assert.True(onTrack, position.ToString());
	}

	// The replay shown ends as the recorded run ended: a success in its time.
	private static void AssertEndedAs(float in_finishTime)
	{
		Assert.Equal(GameStatus.Win, GameManager.Instance.gameStatus);
		// Compared exactly: the replay must end at the recorded finish time to the bit.
		Assert.Equal(in_finishTime, Vehicle.finishTime);
		Run("wait 1");
		// The " | " separators are dropped so the label is found whatever stands next to it on the
		// screen.
		Assert.Contains("Label_Success", Program.Screen().Replace(" | ", string.Empty));
		Run("tap Label_Ok", "wait 1");
	}

	[Fact]
	public void ARecordedRunWrittenAndReadBackGivesTheSameFramesAndEvents()
	{
		string folder = StartInLobby(false);
		OpenLevel();
		Launch();
		// On the way the wheel lands and turns, the cockpit scrapes the ground and the easy gear is grabbed.
		Collider ground = GameObject.Find("Ground").GetComponent<Collider>();
		Run("wait 0.2");
		Contacts.CollisionEnter(Vehicle.parts[typeof(Wheel)][0].GetComponentInChildren<Collider>(), ground);
		Run("wait 0.3");
		Contacts.CollisionEnter(Vehicle.GetCockpit().GetComponentInChildren<Collider>(), ground);
		Run("contact Wheel GearEasy", "wait 0.5");
		ReachTheEnd();
		ReplayData recorded = Vehicle.replayManager.replayData;

		// Offline, the best run is kept with its vehicle until it can be sent with the score.
		string vehicleString;
		string replayString;
		GameManager.Instance.GetBestDataForLevel(levelName, out vehicleString, out replayString);
		byte[] stored = Convert.FromBase64String(replayString);
		// The stored string is the base64 of exactly the bytes that ToByteArray_ORIGINAL gives for
		// the recorded run.
		Assert.Equal(recorded.ToByteArray_ORIGINAL(), stored);
		ReplayData read = new ReplayData();
		Assert.True(read.ReadFromStream(new MemoryStream(stored)));
		Assert.Equal(Dump(recorded), Dump(read));

		// The run's frames hold its events, its scraping and the wheel's turns.
		foreach (ReplayEventType type in new ReplayEventType[] { ReplayEventType.VehicleImpact, ReplayEventType.WheelGroundedChanged, ReplayEventType.EngineStateChanged, ReplayEventType.VehicleSoundEvent, ReplayEventType.CollectibleGrabbed })
		{
			Assert.True(read.frames.Exists(x => x.events.Exists(y => y.eventType == type)), type.ToString());
		}
		Assert.Contains(read.frames, x => x.contacts.Exists(y => y.contactType == ContactType.Grinding));
		Assert.Contains(read.frames, x => x.wheelRotationSpeed[0] != 0f);
		Assert.True(read.isSuccess);
		Assert.Equal(Vehicle.finishTime, read.finishTime);

		// Online again, it goes to the server with the score, which gives back the same frames and events.
		StartInLobby(true, folder);
		// Once online, the best data kept on the device is gone, because it was sent with the
		// score.
		Assert.False(GameManager.Instance.HasBestDataForLevel(levelName));
		OpenLevel();
		Run("tap MyReplayButton", "wait 0.1");
		Assert.Equal(Dump(recorded), Dump(Vehicle.replayManager.replayData));
	}

	[Fact]
	public void ReplaysAreWatchedFromTheEndOfTheLevelAndFromThePopupAndATapSkipsThem()
	{
		// A first player reaches the end in a second: the wheel lands and turns, then the easy gear is grabbed.
		StartInLobby(true);
		OpenLevel();
		Launch();
		Run("wait 0.2");
		Contacts.CollisionEnter(Vehicle.parts[typeof(Wheel)][0].GetComponentInChildren<Collider>(), GameObject.Find("Ground").GetComponent<Collider>());
		Run("wait 0.3", "contact Wheel GearEasy", "wait 0.5");
		ReachTheEnd();
		ReplayData recorded = Vehicle.replayManager.replayData;
		float finishTime = Vehicle.finishTime;
		string name = GameServer.Instance.CurrentUser.NameToDisplay();
		// Sent with the score, the best run is no longer kept on the device.
		Assert.False(GameManager.Instance.HasBestDataForLevel(levelName));

		// Watched from the end of the level, the run plays back to its end, and the end of the level comes back.
		Run("tap seeReplayButton", "wait 0.5");
		AssertOnTrack(recorded);
		Run("wait 1");
		AssertEndedAs(finishTime);
		Assert.Equal(MainMenuManager.instance.endOfLevelStoryPanel, MainMenuManager.instance.currentPanel);

		// A slower run with a wheel more is not a new best: its replay shows the vehicle that made it.
		Run("tap EditorButton", "wait 0.5");
		ChassisPart chassis = (ChassisPart)Vehicle.parts[typeof(ChassisPart)][0];
		Vector3 place = new Vector3(1.6f, 1f, 0f);
		VehicleData.NewObject(Vehicle, "Wheel", "Wheels", 0, place).ConnectToParent(chassis, 0, 0.9f, new Vector2(place.x, place.y));
		Run("wait 0.2", "tap VehicleEditorPanel/playButton", "wait 0.5", "drag RopeSlider 300 0", "wait 2");
		ReachTheEnd();
		Run("tap seeReplayButton", "wait 0.5");
		// The replay of the slower run shows two wheels: it builds the vehicle of that run, not
		// the one with the best time.
		Assert.Equal(2, Vehicle.parts[typeof(Wheel)].Count);

		// A second one, faster, finds him in the leaderboard of the end of the level, and watches him to the end: the
		// frames move the vehicle and turn its wheel; the events land it and grab the gear again.
		StartInLobby(true);
		OpenLevel();
		Launch();
		Run("wait 0.3");
		ReachTheEnd();
		Assert.True(Vehicle.finishTime < finishTime);
		// The events posted so far are counted so that only those posted by the replay are
		// searched below.
		int posted = AkSoundEngine.postedEvents.Count;
		Run("tap " + name, "wait 0.1");
		Assert.True(Vehicle.replayManager.ArePhysicsControlledByReplay());
		Collectible gear = GameManager.Instance.allGearsInLevel[0];
		// The gear grabbed in the live run is ungrabbed when the replay starts, and an event of
		// the replay grabs it again.
		Assert.False(gear.IsGrabbed());
		Run("wait 0.6");
		Assert.Contains("| Replay |", Program.Screen());
		AssertOnTrack(recorded);
		Assert.NotEqual(0f, ((Wheel)Vehicle.parts[typeof(Wheel)][0]).rotationSpeed);
		Assert.Contains(AkSoundEngine.postedEvents.GetRange(posted, AkSoundEngine.postedEvents.Count - posted), x => x.eventId == AK.EVENTS.IMPACT_WHEEL);
		Assert.True(gear.IsGrabbed());
		Run("wait 1");
		AssertEndedAs(finishTime);
		Assert.Equal(MainMenuManager.instance.endOfLevelStoryPanel, MainMenuManager.instance.currentPanel);

		// Then from the level's popup, where a tap ends it at once and leads back to the popup.
		Run("tap MenuButton", "wait 0.5", "tap AcceptButton", "wait 1");
		OpenLevel();
		Run("tap " + name, "wait 0.3");
		AssertOnTrack(recorded);
		// A tap anywhere ends the replay at once.
		Run("tap 100,100");
		AssertEndedAs(finishTime);
		Assert.Equal(MainMenuManager.instance.levelSelectionPanel, MainMenuManager.instance.currentPanel);
		Assert.Contains("popup PopupStoryLevel", Program.Screen());
		Assert.False(Vehicle.replayManager.ArePhysicsControlledByReplay());
	}

	// A guest who has finished the first level of each chapter and the second of the first one offline, online in the
	// lobby: the best times (slow ones, behind the other tests' players) go to the server, which then offers the guest
	// as a random opponent.
	private static void StartChallenger()
	{
		string folder = Path.Combine(Path.GetTempPath(), "replay-tests-" + Guid.NewGuid().ToString("N"));
		TestServer.Unreachable();
		Program.Start(folder);
		foreach (string level in new string[] { StartupScene.LevelName(0, 0), StartupScene.LevelName(0, 1), StartupScene.LevelName(1, 0) })
		{
			LevelsManager.Instance.UnlockLevel(LevelsManager.Instance.GetNextLevelName(level));
			// 50 is a slow time, so these guests rank behind the players of the other tests.
			GameManager.Instance.SetBestTimeForLevel(level, 50f);
			// Marked dirty, the times are sent at the next start online.
			GameManager.Instance.SetBestTimeDirty(level, true);
		}
		Minority.SerializeToFile.PlayerPrefs.Save();
		StartInLobby(true, folder);
	}

	[Fact]
	public void AChallengeTurnsReplayComesFromTheServerAndEndsInTheRoundResults()
	{
		// A player challenges another one (the random opponent) on the first level offered, and plays the first turn.
		StartChallenger();
		// Two guests are started, so the second has the first to be offered as a random opponent.
		StartChallenger();
		Run("tap Button_CreateChallenge", "wait 1", "tap Button_RandomPlayer", "wait 2");
		// The label of the first level button is its name on the screen, so tapping it chooses
		// that level.
		Run("tap " + MainMenuManager.instance.challengeLevelSelectionPanel.levelsParent.GetComponentInChildren<LevelButton>().label.text, "wait 2");
		Launch("acceptChallengeButton");
		Run("wait 1");
		ReachTheEnd();
		ReplayData recorded = Vehicle.replayManager.replayData;
		float finishTime = Vehicle.finishTime;

		// The round results offer the turn's replay: it comes from the server as it was sent with the result, and its end
		// leads back to them.
		ChallengeRoundResult results = MainMenuManager.instance.roundResultsPanel;
		Assert.True(results.seeReplayButton.activeSelf);
		Run("tap seeReplayButton", "wait 0.3");
		Assert.True(Vehicle.replayManager.ArePhysicsControlledByReplay());
		Assert.Equal(Dump(recorded), Dump(Vehicle.replayManager.replayData));
		AssertOnTrack(recorded);
		Run("wait 1");
		AssertEndedAs(finishTime);
		Assert.Equal(results, MainMenuManager.instance.currentPanel);
		// Both flags record that the panel was reached from a game and through the replay.
		Assert.True(results.wasInGame && results.fromReplay);
	}
}
