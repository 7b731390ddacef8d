using static TestPlayer;
using System;
using System.IO;
using UnityEngine.Hosting;
using Xunit;

// Jobs 1 (offline) and 2, through the host's own start and commands: the splash, the lobby, its panels, popups and the back key.
public class StartTests
{
	/// <summary>
	/// The server address is set before the folder is made, so the next Program.Start finds nothing
	/// answering and shows the connection error.
	/// </summary>
	private static string NewDataFolder()
	{
		TestServer.Unreachable();
		return NewFolder();
	}

	/// <summary>
	/// Returns what the commands wrote since the last call and starts a new writer, so each check
	/// sees only the output of the commands after it.
	/// </summary>
	private static string Output()
	{
		string text = Commands.output.ToString();
		Commands.output = new StringWriter();
		return text;
	}

	// The server can't be reached: the connection error offers to retry or to go offline.
	private static void GoOffline()
	{
		// The connection attempt needs time to fail before its error popup is on the screen.
		Run("wait 5");
		Assert.Contains("Popup_ServerConnectionError_Message", Program.Screen());
		Run("tap Button_GoOffline", "wait 1");
		Assert.True(GameServer.Instance.IsOffline());
	}

	[Fact]
	public void SplashGoesOfflineToTheFirstLevelThenToTheLobby()
	{
		string folder = NewDataFolder();
		Program.Start(folder);
		Assert.Equal(MainMenuManager.instance.firstPanel, MainMenuManager.instance.currentPanel);
		GoOffline();
		// A new player starts with the first level.
		Assert.Equal(StartupScene.LevelName(0, 0), GameManager.Instance.vehicle.levelName);
		Assert.Equal(MainMenuManager.instance.interfacePanel, MainMenuManager.instance.currentPanel);
		// Unlocked and saved to PlayerPrefs, so the second Program.Start on the same folder reads
		// the first level as done.
		LevelsManager.Instance.UnlockNextLevel();
		Minority.SerializeToFile.PlayerPrefs.Save();

		// The second start finds the first level done and goes to the lobby.
		Program.Start(folder);
		GoOffline();
		Assert.Equal(MainMenuManager.instance.mainMenuPanel, MainMenuManager.instance.currentPanel);
		Assert.Contains("Button_StoryMode", Program.Screen());
	}

	[Fact]
	public void LobbyOpensChapterSelectionAndOptionsAndComesBack()
	{
		StartInLobby(false);
		Run("tap Button_StoryMode");
		Assert.Equal(MainMenuManager.instance.chapterSelectionPanel, MainMenuManager.instance.currentPanel);
		Assert.Equal(3, MainMenuManager.instance.chapterSelectionPanel.chapterButtonsParent.transform.childCount);
		Run("tap MainMenuButton");
		Assert.Equal(MainMenuManager.instance.mainMenuPanel, MainMenuManager.instance.currentPanel);
		Run("tap OptionsButton");
		Assert.Equal(MainMenuManager.instance.optionsPanel, MainMenuManager.instance.currentPanel);
		Run("tap BackButton");
		Assert.Equal(MainMenuManager.instance.mainMenuPanel, MainMenuManager.instance.currentPanel);
	}

	[Fact]
	public void YesNoPopupAcceptsAndCancels()
	{
		StartInLobby(false);
		int accepted = 0;
		int cancelled = 0;
		PopupManager.instance.InsertYesNoPopup("Body", "Title", "Yes", "No", () => accepted++, () => cancelled++);
		Run("wait 0.1");
		Assert.Contains("popup PopupYesNo (MenuConfirmation, front)", Program.Screen());
		Run("tap OptionsButton");
		// Run passes because the tap counts as a command that ran, but the popup in front keeps
		// the button from being touched, and only the output says so.
		Assert.Contains("can't be touched", Output());
		Run("tap Yes", "wait 0.1");
		Assert.Equal(1, accepted);
		Assert.False(PopupManager.instance.HasPopup());

		PopupManager.instance.InsertYesNoPopup("Body", "Title", "Yes", "No", () => accepted++, () => cancelled++);
		Run("wait 0.1");
		// a popup queued behind it and closed first leaves it in front
		PopupManager.instance.InsertOkPopup("Later").KillPopup();
		Run("wait 0.1");
		Assert.True(PopupManager.instance.HasPopup());
		Run("tap No", "wait 0.1");
		Assert.Equal(1, accepted);
		Assert.Equal(1, cancelled);
		Assert.False(PopupManager.instance.HasPopup());
	}

	[Fact]
	public void BackKeyOnTheLobbyAsksToQuit()
	{
		StartInLobby(false);
		Run("key Escape");
		Assert.Contains("Popup_QuitGame", Program.Screen());
		Run("tap Label_No", "wait 0.1");
		Assert.False(PopupManager.instance.HasPopup());
		Assert.Equal(MainMenuManager.instance.mainMenuPanel, MainMenuManager.instance.currentPanel);

		Run("key Escape");
		// Accepting the quit makes Execute return false, so it is called directly rather than
		// through Run, which would fail the test.
		Assert.False(Program.Execute("tap Label_Yes"));
		Assert.True(Player.quitRequested);
	}
}
