extern alias backend;
using static TestPlayer;
using static TestServer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;
using Call = backend::Backend.Call;
using ServerChallenge = backend::OnlineChallengeData;
using ServerTurn = backend::OnlineChallengeResult;

// Jobs 10 and 11 through the host's scene and commands, online against the server stand-in: two players (two data
// folders, two guests) create, accept, play, give up and close a challenge; the lobby lists, refreshes and deletes
// challenges; an objective of each scoring class scores a run and decides the winner.
public class ChallengeTests : IDisposable
{
	/// <summary>
	/// Same order as the values given to SetSettings: cost to accept, reward for the winner, reward
	/// for the loser.
	/// </summary>
	private static readonly string[] settings = { "COINS_PER_CHALLENGE", "REWARD_FOR_WINNER", "REWARD_FOR_LOSER" };

	// Accepting a turn costs 5 coins; closing a challenge rewards the winner with 20, the loser with 5.
	public ChallengeTests()
	{
		// xUnit builds a new instance for each test, so these costs and rewards are set before
		// every test here.
		SetSettings(5, 20, 5);
	}

	public void Dispose()
	{
		SetSettings(0, 0, 0);
	}

	private static void SetSettings(params int[] in_values)
	{
		// Every direct use of Server in these tests holds its lock.
		lock (Server)
		{
			for (int i = 0; i < settings.Length; i++)
			{
				// in_values needs at least as many items as settings, or this throws.
				Server.settings[settings[i]] = in_values[i];
			}
		}
	}

	private static OnlineChallenge Challenge
	{
		get { return GameManager.Instance.currentChallenge; }
	}

	private static ChallengeRoundResult Results
	{
		get { return MainMenuManager.instance.roundResultsPanel; }
	}

	// A guest who has finished the first level of each chapter and the second of the first one offline; their best
	// times (slow ones, behind the other tests' players in the leaderboards) go to the server with the first connection,
	// so that it knows the levels they can be challenged on.
	private static string NewPlayer()
	{
		string folder = NewFolder();
		// The first start is offline so the best times below stay local and dirty, ready for the
		// first online connection.
		TestServer.Unreachable();
		Program.Start(folder);
		string[] levels = { StartupScene.LevelName(0, 0), StartupScene.LevelName(0, 1), StartupScene.LevelName(1, 0) };
		for (int i = 0; i < levels.Length; i++)
		{
			LevelsManager.Instance.UnlockLevel(LevelsManager.Instance.GetNextLevelName(levels[i]));
			// 50, 51 and 52 seconds.
			GameManager.Instance.SetBestTimeForLevel(levels[i], 50f + i);
			GameManager.Instance.SetBestTimeDirty(levels[i], true);
		}
		// Saved before the restart, which reads them back from the folder.
		Minority.SerializeToFile.PlayerPrefs.Save();
		Play(folder);
		return folder;
	}

	// The player starts again, online, and is taken to the lobby.
	private static void Play(string in_folder)
	{
		Restart(in_folder, true);
	}

	// Accepted from the round results, the level loads; after its intro the vehicle is built in the
	// editor, played and launched, and reaches the level's end after that many seconds.
	private static void PlayTurn(float in_seconds, Action in_duringRun = null)
	{
		Run("tap acceptChallengeButton", "wait 1");
		// Up to 20 one-second waits while the level loads and its intro plays.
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
		StoryTests.BuildVehicle(GameManager.Instance.vehicle);
		Run("wait 0.2", "tap VehicleEditorPanel/playButton", "wait 0.5", "drag RopeSlider 300 0");
		Assert.Equal(GameStatus.Simulation, GameManager.Instance.gameStatus);
		if (in_duringRun != null)
		{
			in_duringRun();
		}
		// The run's time is set by how long the test waits before the wheel touches the level's
		// end.
		Run("wait " + in_seconds.ToString(CultureInfo.InvariantCulture), "contact Wheel LevelEnd", "wait 1");
		Assert.Equal(GameStatus.Win, GameManager.Instance.gameStatus);
		Run("tap Label_Ok", "wait 2");
		Assert.Equal(Results, MainMenuManager.instance.currentPanel);
		Assert.True(Results.wasInGame);
	}

	private static Call Call(params object[] in_pairs)
	{
		Dictionary<string, string> values = new Dictionary<string, string>();
		// Arguments alternate key, value; an odd count throws on the missing value. Values are
		// written with the invariant culture, so 8f gives "8".
		for (int i = 0; i < in_pairs.Length; i += 2)
		{
			values[(string)in_pairs[i]] = Convert.ToString(in_pairs[i + 1], CultureInfo.InvariantCulture);
		}
		return new Call(values, "http://127.0.0.1");
	}

	private static int SeededUser(string in_username)
	{
		lock (Server)
		{
			return Server.GetUserByUsername(Call("username", in_username)).user.id;
		}
	}

	// What the other player's phone would do: a challenge on a level and objective, and its first turn played.
	private static int ChallengeWithFirstTurn(int in_user1, int in_user2, ObjectiveTypes in_objective, float in_score, float in_time)
	{
		lock (Server)
		{
			int id = Server.StartChallenge(Call("user1Id", in_user1, "user2Id", in_user2)).challenge.id;
			// Always the second level of the first chapter, with seed 7.
			Server.UpdateChallenge(Call("challengeId", id, "objectiveId", LevelsManager.Instance.GetObjectiveDatabaseId(in_objective), "levelId", LevelsManager.Instance.GetLevelDatabaseId(StartupScene.LevelName(0, 1)), "seed", 7));
			// Turn 0 is played by user index 0, the challenger.
			Server.SendChallengeResult(Call("challengeId", id, "challengeTurn", 0, "userIndex", 0, "score", in_score, "time", in_time));
			Server.EndChallengeTurn(Call("challengeId", id, "challengeTurn", 0));
			return id;
		}
	}

	// The challenges the server lists for the user, by id.
	private static Dictionary<int, ServerChallenge> ServerChallenges(int in_userId)
	{
		Dictionary<int, ServerChallenge> challenges = new Dictionary<int, ServerChallenge>();
		lock (Server)
		{
			foreach (ServerChallenge data in Server.GetChallengesForUser(Call("userId", in_userId)).challenges)
			{
				// Keyed by id; a repeated id keeps the last one listed.
				challenges[data.id] = data;
			}
		}
		return challenges;
	}

	private static ServerTurn ServerResult(int in_challengeId, int in_userIndex)
	{
		lock (Server)
		{
			return Server.GetChallengeResult(Call("challengeId", in_challengeId, "userIndex", in_userIndex)).turn;
		}
	}

	private static string Time()
	{
		// Three decimals with a dot, the form the result labels show and the tests compare
		// against.
		return GameManager.Instance.vehicle.finishTime.ToString("0.000", CultureInfo.InvariantCulture);
	}

	// B, then A, who challenges B (the random opponent) to a race (the levels' draw from this seed offers one) and
	// plays the first turn. Returns A's folder, and B's in out_b.
	private static string StartRace(float in_seconds, out string out_b)
	{
		// B first, so B exists on the server when A looks for a random opponent.
		out_b = NewPlayer();
		string a = NewPlayer();
		// Set in A's prefs after A's start, before the challenge is created.
		Minority.SerializeToFile.PlayerPrefs.SetInt("LevelSelectionSeed", 2);
		Run("tap Button_CreateChallenge", "wait 1", "tap Button_RandomPlayer", "wait 2");
		Run("tap ObjectiveTitle_FastestTime", "wait 2");
		Assert.Equal(ObjectiveTypes.FastestTime, Challenge.ObjectiveType());
		PlayTurn(in_seconds);
		Run("tap BackButton", "wait 2");
		return a;
	}

	// The player opens the challenge of the lobby's list whose turn it is.
	private static void OpenYourTurn()
	{
		Run("tap ChallengeYourTurnActionItem(Clone)/ActionButton", "wait 2");
		Assert.Equal(Results, MainMenuManager.instance.currentPanel);
	}

	[Fact]
	public void CreatingAChallengeOffersLevelsWithObjectivesAndSendsItAfterTheFirstTurn()
	{
		NewPlayer();
		int opponentId = GameServer.Instance.CurrentUser.id;
		NewPlayer();
		int playerId = GameServer.Instance.CurrentUser.id;
		// Read before the randomize below, which is the only paid step before the comparison.
		int coins = GameServer.Instance.availableCoins;

		// A guest has no friends to list: the list offers the log-in, the invite and a random opponent.
		Run("tap Button_CreateChallenge", "wait 1");
		Assert.Contains("Button_LoginToFacebook | Button_Login | Button_InviteFriends | Button_Invite | Button_RandomPlayer | Button_Play", Program.Screen());
		Run("tap Button_InviteFriends", "wait 0.5");
		Assert.Contains("popup PopupInvite", Program.Screen());
		Run("tap CancelButton", "wait 0.5");
		Run("tap Button_RandomPlayer", "wait 2");

		// The random opponent is the other player; three of the levels both have completed, each with its objective.
		Assert.Equal(opponentId, Challenge.gameUser2.id);
		Assert.Contains("Title_ChallengeWith | Guest" + opponentId, Program.Screen());
		LevelButton[] buttons = MainMenuManager.instance.challengeLevelSelectionPanel.levelsParent.GetComponentsInChildren<LevelButton>();
		Assert.Equal(3, buttons.Length);
		HashSet<string> levels = new HashSet<string>();
		foreach (LevelButton button in buttons)
		{
			levels.Add(button.levelName);
			Assert.Equal(button.objectives[0].GetObjectiveTitle(), button.objectiveLabel.text);
		}
		Assert.Equal(new HashSet<string> { StartupScene.LevelName(0, 0), StartupScene.LevelName(0, 1), StartupScene.LevelName(1, 0) }, levels);

		// Another draw costs coins.
		Run("tap RandomizeButton", "wait 3");
		// The randomize costs the server's CoinsPerRandomize.
		Assert.Equal(coins - GameServer.Instance.CoinsPerRandomize, GameServer.Instance.availableCoins);
		buttons = MainMenuManager.instance.challengeLevelSelectionPanel.levelsParent.GetComponentsInChildren<LevelButton>();
		Assert.Equal(3, buttons.Length);

		// The first level is chosen: the challenge is on it, with its objective and a seed; the challenger plays first.
		LevelButton chosen = buttons[0];
		ObjectiveTypes objective = chosen.objectives[0].GetObjectiveType();
		Run("tap " + chosen.label.text, "wait 2");
		Assert.Equal(Results, MainMenuManager.instance.currentPanel);
		int challengeId = Challenge.data.id;
		Assert.Equal(chosen.levelName, Challenge.LevelName());
		Assert.Equal(objective, Challenge.ObjectiveType());
		// A seed of 0 would mean none was drawn.
		Assert.NotEqual(0, Challenge.data.seed);
		Assert.Equal(playerId, Challenge.data.currentUser);
		Assert.Contains("acceptChallengeButton", Program.Screen());

		PlayTurn(1f);
		Assert.Contains("Label_ResultsLeader", Program.Screen());
		Run("tap BackButton", "wait 2");

		// The turn is over: the run's result is on the server and the opponent plays next; the lobby shows the
		// challenge waiting for them.
		ServerChallenge sent = ServerChallenges(playerId)[challengeId];
		Assert.Equal(opponentId, sent.currentUser);
		// One turn played; the lobby then shows round 2.
		Assert.Equal(1, sent.turnCounter);
		// Compared to three decimals, as the server keeps a float.
		Assert.Equal(GameManager.Instance.vehicle.finishTime, ServerResult(challengeId, 0).time, 3);
		Assert.True(ServerResult(challengeId, 0).hasReplay);
		Assert.Contains("Button_OpponentTurn | Guest" + opponentId + " | Level_" + chosen.levelName + " | Challenge_RoundNumber 2", Program.Screen());
	}

	[Fact]
	public void TheOpponentAcceptsPlaysAndBothSeeTheResult()
	{
		string b;
		// A takes 2 s, B later takes 1 s, so in a fastest-time race B leads.
		string a = StartRace(2f, out b);
		string timeA = Time();
		int idA = GameServer.Instance.CurrentUser.id;

		// B's turn: the challenge is in B's list; opened, it shows A's result, A leading, and the price to accept.
		Play(b);
		int idB = GameServer.Instance.CurrentUser.id;
		Assert.Contains("Button_Play | Guest" + idA + " | Level_" + StartupScene.LevelName(0, 1) + " | Challenge_RoundNumber 2", Program.Screen());
		OpenYourTurn();
		Assert.Contains("ObjectiveTitle_FastestTime", Program.Screen());
		Assert.Contains("ObjectiveResult_FastestTime " + timeA, Program.Screen());
		Assert.Equal("?", Results.myBestResultLabel.text);
		Assert.True(Results.opponentLeaderArrow.activeSelf);
		// 5 is the cost to accept set in the constructor.
		Assert.Equal("5", Results.coinValueObjectAcceptCost.GetComponentInChildren<UILabel>().text);

		// Accepted for its coins, the race is run faster: B leads, with a new best; the result is on the server.
		int coins = GameServer.Instance.availableCoins;
		PlayTurn(1f);
		string timeB = Time();
		Assert.Equal(coins - 5, GameServer.Instance.availableCoins);
		Assert.Contains("Label_ResultsLeader", Program.Screen());
		Assert.Equal("ObjectiveResult_FastestTime " + timeB, Results.myBestResultLabel.text);
		Assert.Equal("ObjectiveResult_FastestTime " + timeA, Results.opponentResultLabel.text);
		Assert.True(Results.myLeaderArrow.activeSelf && Results.newBestLabelObject.activeSelf);
		Assert.False(Results.giveUpButton.activeSelf);
		// B is user index 1; A is 0 (see the Loser check for A below).
		Assert.Equal(PlayerComparison.Winner, GameManager.Instance.ComparePlayer(1, Challenge.LocalResult(), Challenge.OpponentResult()));
		int challengeId = Challenge.data.id;
		Assert.Equal(timeB, ServerResult(challengeId, 1).time.ToString("0.000", CultureInfo.InvariantCulture));
		Run("tap BackButton", "wait 2");
		Assert.Contains("Button_OpponentTurn | Guest" + idA + " | Level_" + StartupScene.LevelName(0, 1) + " | Challenge_RoundNumber 3", Program.Screen());

		// A's turn: A sees both results and B leading.
		Play(a);
		Assert.Contains("Button_Play | Guest" + idB + " | Level_" + StartupScene.LevelName(0, 1) + " | Challenge_RoundNumber 3", Program.Screen());
		OpenYourTurn();
		Assert.Equal("ObjectiveResult_FastestTime " + timeA, Results.myBestResultLabel.text);
		Assert.Equal("ObjectiveResult_FastestTime " + timeB, Results.opponentResultLabel.text);
		Assert.True(Results.opponentLeaderArrow.activeSelf);
		Assert.False(Results.myLeaderArrow.activeSelf);
		Assert.Contains("acceptChallengeButton", Program.Screen());
		Assert.Equal(PlayerComparison.Loser, GameManager.Instance.ComparePlayer(0, Challenge.LocalResult(), Challenge.OpponentResult()));
	}

	[Fact]
	public void TheLoserGivesUpAndTheWinnerClosesTheChallengeWithItsRewardThenARematch()
	{
		string b;
		string a = StartRace(2f, out b);
		int idA = GameServer.Instance.CurrentUser.id;
		Play(b);
		int idB = GameServer.Instance.CurrentUser.id;
		OpenYourTurn();
		PlayTurn(1f);
		int challengeId = Challenge.data.id;
		Run("tap BackButton", "wait 2");

		// A plays again, slower, then retries (for a pull's coin), slower still: behind, A may give up; the reward for the
		// loser comes with it.
		Play(a);
		OpenYourTurn();
		// A's 3 s and the retry's 4 s wait are both slower than B's 1 s, so A stays behind.
		PlayTurn(3f);
		int coins = GameServer.Instance.availableCoins;
		Run("tap retryButton", "wait 1", "drag RopeSlider 300 0", "wait 4", "contact Wheel LevelEnd", "wait 1", "tap Label_Ok", "wait 2");
		// A retry costs one coin.
		Assert.Equal(coins - 1, GameServer.Instance.availableCoins);
		Assert.Contains("Label_ResultsLosing", Program.Screen());
		Assert.True(Results.giveUpButton.activeSelf);
		coins = GameServer.Instance.availableCoins;
		Run("tap giveUpButton", "wait 2");
		// The loser's reward set in the constructor.
		Assert.Equal(coins + 5, GameServer.Instance.availableCoins);
		Assert.False(Challenge.IsActive());
		Assert.True(Results.opponentWinnerObject.activeSelf);
		Assert.Equal("Challenge_Winner", Results.opponentWinnerLabel.text);
		Assert.False(Results.myWinnerObject.activeSelf || Results.bragButtonObject.activeSelf);
		Assert.True(Results.rematchButton.activeSelf);
		Run("tap BackButton", "wait 2");
		Assert.Contains("Button_SeeResults | Guest" + idB, Program.Screen());

		// B's list offers the reward; opened, the challenge closes for the winner by itself and pays it.
		Play(b);
		// The winner's reward from the constructor, shown in the list before it is paid.
		Assert.Contains("Button_ClaimReward | Guest" + idA + " | Level_" + StartupScene.LevelName(0, 1) + " | Challenge_RoundNumber 3 | +20", Program.Screen());
		coins = GameServer.Instance.availableCoins;
		OpenYourTurn();
		Assert.Equal(coins + 20, GameServer.Instance.availableCoins);
		Assert.True(Challenge.IsClosedLocally());
		Assert.True(Results.myWinnerObject.activeSelf && Results.bragButtonObject.activeSelf && Results.rematchButton.activeSelf);
		Assert.False(Results.opponentWinnerObject.activeSelf);
		Run("tap BackButton", "wait 2");
		Assert.Contains("Button_SeeResults | Guest" + idA, Program.Screen());

		// From the finished challenge, a rematch: a new challenge against the same opponent, its level to choose.
		Run("tap ChallengeWaitingActionItem(Clone)/ActionButton", "wait 2", "tap rematchButton", "wait 2");
		Assert.Equal(MainMenuManager.instance.challengeLevelSelectionPanel, MainMenuManager.instance.currentPanel);
		Assert.Contains("Title_ChallengeWith | Guest" + idA, Program.Screen());
		Assert.True(Challenge.isRematch);
		Assert.NotEqual(challengeId, Challenge.data.id);
		Assert.Equal(idA, Challenge.data.user2);
	}

	[Fact]
	public void TheLobbyListsChallengesByTurnRefreshesWhenToldOrPulledAndDeletesThem()
	{
		NewPlayer();
		int me = GameServer.Instance.CurrentUser.id;
		int ada = SeededUser("ada.lovelace");
		int alan = SeededUser("alan.turing");
		int grace = SeededUser("grace.hopper");
		// A new player has no challenges, so no round numbers are listed.
		Assert.DoesNotContain("Challenge_RoundNumber", Program.Screen());

		// While the list is shown: Ada challenges the player, the player's challenge waits for Alan, and Grace's is over
		// (she gave up, the player closed it). A push notification comes and the list is fetched again.
		int fromAda = ChallengeWithFirstTurn(ada, me, ObjectiveTypes.FastestTime, 20f, 20f);
		// Here the player is user index 0 and has played the first turn, so it is Alan's turn.
		int toAlan = ChallengeWithFirstTurn(me, alan, ObjectiveTypes.HeaviestVehicle, 6f, 12f);
		int fromGrace = ChallengeWithFirstTurn(grace, me, ObjectiveTypes.MostFlips, 1f, 15f);
		lock (Server)
		{
			// Both sides close Grace's challenge, the second noting that user 1 has closed it, so
			// it is over for both.
			Server.CloseChallenge(Call("challengeId", fromGrace, "userIndex", 0));
			Server.CloseChallenge(Call("challengeId", fromGrace, "userIndex", 1, "user1Closed", 1));
		}
		Run("send NotificationCenterPanel QueueNotification PN_CHAL_NEW", "wait 1");
		Assert.True(MainMenuManager.instance.notificationCenterPanel.bannerObject.activeSelf);
		string screen = Program.Screen();
		Assert.Contains("PN_CHAL_NEW", screen);
		Assert.Contains("Button_Play | Ada Lovelace | Level_" + StartupScene.LevelName(0, 1) + " | Challenge_RoundNumber 2", screen);
		Assert.Contains("Button_OpponentTurn | Alan Turing", screen);
		Assert.Contains("Button_SeeResults | Grace Hopper", screen);

		// Swiped, Ada's challenge shows its delete button; deleted, it leaves the list and the server's.
		Run("drag ChallengeYourTurnActionItem(Clone) 200 0", "wait 0.5");
		Assert.Contains("DeleteButton", Program.Screen());
		Run("tap ChallengeYourTurnActionItem(Clone)/DeleteButton", "wait 1");
		Assert.DoesNotContain("Ada Lovelace", Program.Screen());
		Assert.False(ServerChallenges(me).ContainsKey(fromAda));

		// Alan plays his turn; the list, pulled down a little, stays; pulled past its mark and let go, it is fetched
		// again: the player's turn.
		lock (Server)
		{
			// Alan is user index 1 and plays turn 1; the player's next turn is round 3.
			Server.SendChallengeResult(Call("challengeId", toAlan, "challengeTurn", 1, "userIndex", 1, "score", 8f, "time", 10f));
			Server.EndChallengeTurn(Call("challengeId", toAlan, "challengeTurn", 1));
		}
		// The refresh mark lies between 100 and 300 pixels: the first pull keeps the old list, the
		// second fetches it.
		Run("drag GenericActionItem(Clone) 0 -100", "wait 1");
		Assert.Contains("Button_OpponentTurn | Alan Turing", Program.Screen());
		Run("drag GenericActionItem(Clone) 0 -300", "wait 1");
		screen = Program.Screen();
		Assert.Contains("Button_Play | Alan Turing | Level_" + StartupScene.LevelName(0, 1) + " | Challenge_RoundNumber 3", screen);
		Assert.DoesNotContain("Ada Lovelace", screen);
		Assert.Contains("Button_SeeResults | Grace Hopper", screen);
	}

	// What the vehicle measured during its run, for each objective kind.
	private static float Measured(ObjectiveTypes in_kind)
	{
		TestVehicleInput vehicle = GameManager.Instance.vehicle;
		switch (in_kind)
		{
			case ObjectiveTypes.FastestTime:
				return vehicle.finishTime;
			case ObjectiveTypes.HeaviestVehicle:
				return vehicle.GetTotalVehicleMass();
			case ObjectiveTypes.MostCollectibles:
				return GameManager.Instance.collectiblesGrabbedInCurrentLevel;
			default:
				// Every other kind, LeastNumberOfWheels among them, is scored by the number of
				// Wheel parts.
				return vehicle.parts[typeof(Wheel)].Count;
		}
	}

	// One kind for each scoring class (smallest or largest, float or int), two of them following the run and two given
	// only its end. Ada's first turn is beaten by any run; the player's run (grabbing two gears, which are points in a
	// collectibles challenge) scores what the vehicle measures: a running value during the run for the kinds that
	// follow it, the final one kept as the player's best and sent.
	[Theory]
	[InlineData(ObjectiveTypes.FastestTime, false, true)]
	[InlineData(ObjectiveTypes.HeaviestVehicle, true, false)]
	[InlineData(ObjectiveTypes.MostCollectibles, true, true)]
	[InlineData(ObjectiveTypes.LeastNumberOfWheels, false, false)]
	public void AnObjectiveOfEachScoringClassScoresTheRunAndComparePlayerNamesTheWinner(ObjectiveTypes in_kind, bool in_largerWins, bool in_running)
	{
		NewPlayer();
		int me = GameServer.Instance.CurrentUser.id;
		// Ada's score is 0 where larger wins and 1000 where smaller wins, so any run beats it.
		int challengeId = ChallengeWithFirstTurn(SeededUser("ada.lovelace"), me, in_kind, in_largerWins ? 0f : 1000f, 30f);
		// The notification makes the lobby fetch the new challenge before the player opens it.
		Run("send NotificationCenterPanel QueueNotification PN_CHAL_NEW", "wait 1");
		OpenYourTurn();
		Assert.Equal(in_kind, ObjectiveManager.Instance.currentObjectives[0].GetObjectiveType());

		PlayTurn(1f, delegate
		{
			if (in_kind == ObjectiveTypes.MostCollectibles)
			{
				Run("contact Wheel GearEasy", "contact Wheel GearMedium");
			}
			Run("wait 0.5");
			BaseObjective running = ObjectiveManager.Instance.currentObjectives[0];
			// Only kinds that follow the run have a value above 0 mid-run; nothing is kept as best
			// or marked updated until the end.
			Assert.Equal(in_running, running.GetCurrentValueAsFloat() > 0f);
			Assert.False(running.WasUpdated());
			Assert.Equal(0f, running.GetBestValueAsFloat(1));
		});

		BaseObjective objective = ObjectiveManager.Instance.currentObjectives[0];
		float best = objective.GetBestValueAsFloat(1);
		Assert.True(best > 0f);
		// The best is the measured value rounded to ObjectiveManager.FloatDecimalPlaces.
		Assert.Equal(Minority.MathUtil.Round(Measured(in_kind), ObjectiveManager.FloatDecimalPlaces), best, 3);
		Assert.True(objective.WasUpdated());
		Assert.Equal(best, ServerResult(challengeId, 1).score, 3);
		Assert.Equal(objective.GetFormattedValue(1, true), Results.myBestResultLabel.text);

		// Ahead of Ada: the leader; had Ada done better, she would lead.
		Assert.Contains("Label_ResultsLeader", Program.Screen());
		Assert.True(Results.myLeaderArrow.activeSelf);
		Assert.Equal(PlayerComparison.Winner, GameManager.Instance.ComparePlayer(1, Challenge.LocalResult(), Challenge.OpponentResult()));
		// Index 0 is Ada's side: she is given a value 1 better than the player's best, so the
		// player now loses.
		objective.ForceValueFromFloat(0, in_largerWins ? best + 1f : best - 1f);
		Assert.Equal(PlayerComparison.Loser, GameManager.Instance.ComparePlayer(1, Challenge.LocalResult(), Challenge.OpponentResult()));
	}
}
