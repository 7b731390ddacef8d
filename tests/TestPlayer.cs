using System;
using System.IO;
using UnityEngine;
using Xunit;

// A player of the tests, through the host's own start and commands.
internal static class TestPlayer
{
	/// <summary>
	/// The failing line is the assertion's message, so a failure names its command.
	/// </summary>
	internal static void Run(params string[] in_lines)
	{
		foreach (string line in in_lines)
			Assert.True(Program.Execute(line), line);
	}

	// The data folder of a new player; the frames run as fast as they can.
	internal static string NewFolder()
	{
		Commands.realTime = false;
		// A new writer, so no text from an earlier test reaches this one's checks.
		Commands.output = new StringWriter();
		// The Guid makes each folder new; it is only named here, not created.
		return Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
	}

	// The player of that folder starts again and is taken to the lobby: online as a guest (who is asked, at the start and
	// in the lobby, whether to log in to Facebook), or offline when the server can't be reached.
	internal static void Restart(string in_folder, bool in_online)
	{
		if (in_online)
			TestServer.Online();
		else
			TestServer.Unreachable();
		Program.Start(in_folder);
		Run("wait 5");
		if (!in_online)
			Run("tap Button_GoOffline", "wait 1");
		// At most two popups, the Facebook question at the start and the one in the lobby; the
		// loop stops as soon as none is left.
		for (int i = 0; i < 2 && PopupManager.instance.HasPopup(); i++)
			Run("tap CancelButton", "wait 1");
		Assert.Equal(in_online, GameServer.Instance.IsOnline());
		Assert.Equal(MainMenuManager.instance.mainMenuPanel, MainMenuManager.instance.currentPanel);
	}

	// A new player who has finished the first levels of chapter 1 (a first start saved them), in the lobby.
	internal static string StartInLobby(bool in_online, int in_levelsDone = 1)
	{
		string folder = NewFolder();
		// The first start is always offline, whatever in_online says; only the restart goes
		// online.
		TestServer.Unreachable();
		Program.Start(folder);
		// Levels 1 to in_levelsDone are unlocked: with the default 1, the second level opens, so
		// the first counts as done.
		for (int i = 1; i <= in_levelsDone; i++)
			LevelsManager.Instance.UnlockLevel(0, i);
		Minority.SerializeToFile.PlayerPrefs.Save();
		Restart(folder, in_online);
		return folder;
	}

	// A chassis line between two connectors, put by the game's own calls as the editor puts them.
	internal static ChassisPart BuildChassis(TestVehicleInput in_vehicle, Vector3 in_start, Vector3 in_end)
	{
		Connector first = (Connector)VehicleData.NewObject(in_vehicle, "Connector", "Connectors", 0, in_start);
		Connector second = (Connector)VehicleData.NewObject(in_vehicle, "Connector", "Connectors", 0, in_end);
		ChassisPart chassis = (ChassisPart)VehicleData.NewObject(in_vehicle, "Chassis", "Chassis", 0, in_start);
		chassis.AssignConnectors(first, second);
		return chassis;
	}

	// From the lobby to the story popup of a level of chapter 1.
	internal static void OpenLevel(int in_levelIndex)
	{
		Run("tap Button_StoryMode", "wait 0.5", "tap Chapter 1 - Chapter_01", "wait 0.5");
		// The button names the level by its 1-based number and by its name or the locked label:
		// index 1 gives "2. Level_…" or "2. Label_LevelLocked".
		string text = LevelsManager.Instance.IsLevelUnlocked(0, in_levelIndex) ? "Level_" + StartupScene.LevelName(0, in_levelIndex) : "Label_LevelLocked";
		Run("tap " + (in_levelIndex + 1) + ". " + text, "wait 1");
	}
}
