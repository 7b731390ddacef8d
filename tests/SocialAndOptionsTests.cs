using static TestPlayer;
using System;
using System.IO;
using UnityEngine;
using Xunit;

// Jobs 13, 14 and 15 through the host's own scene and commands: the Facebook log-in, the friends and the log-out; the
// options' volumes and language; the editor's hand-holding tutorial.
public class SocialAndOptionsTests
{
	[Fact]
	public void LoggingInShowsTheFriendsAndLoggingOutGoesBackToAGuest()
	{
		// Eight characters of a new guid keep the ids of this run apart from those of other runs
		// on the same server.
		string id = Guid.NewGuid().ToString("N").Substring(0, 8);
		try
		{
			// A friend who plays, logged in on her own device.
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "g" + id + ":Grace Hopper");
			// This first log-in makes the friend known to the server as a player. The third entry
			// below never logs in, so she is offered an invitation instead.
			StartInLobby(true);
			Run("tap Button_Login", "wait 2");
			Assert.Equal("g" + id, GameServer.Instance.CurrentUser.facebookId);

			// The player logs in from the lobby: the guest becomes the Facebook user, with his friends.
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "a" + id + ":Ada Lovelace,g" + id + ":Grace Hopper,m" + id + ":Mary Somerville");
			StartInLobby(true);
			LevelsManager.Instance.UnlockAllLevels();
			int guestId = GameServer.Instance.CurrentUser.id;
			Run("tap Button_Login", "wait 2");
			// The id is unchanged: the guest account itself becomes the logged-in user.
			Assert.Equal(guestId, GameServer.Instance.CurrentUser.id);
			Assert.False(GameServer.Instance.CurrentUser.profile.isGuest);
			// "\r" is removed so the line break matches whatever the platform's line ending.
			Assert.Contains("panel PlayerInfoPanel\n  Ada Lovelace", Program.Screen().Replace("\r", string.Empty));

			// The friends to challenge: Grace plays (her wins shown), Mary is to be invited.
			Run("tap Button_CreateChallenge", "wait 1");
			string screen = Program.Screen();
			Assert.Contains("Grace Hopper | Label_Wins 0", screen);
			Assert.Contains("Button_Invite | Mary Somerville", screen);

			// Logged out from the options, the player goes on as a new guest.
			Run("tap BackButton", "wait 0.5", "tap OptionsButton", "wait 0.5", "tap Button_LogOut", "wait 0.5", "tap Label_Yes", "wait 2");
			Run("tap Button_PlayAsGuest", "wait 2");
			Assert.True(GameServer.Instance.CurrentUser.profile.isGuest);
			Assert.NotEqual(guestId, GameServer.Instance.CurrentUser.id);
			Assert.False(FacebookAndroid.isSessionValid());
			Assert.Contains("Button_Login", Program.Screen());

			// Logged in again from the options, the user is found on the server.
			Run("tap Button_Login", "wait 2");
			Assert.Contains("Popup_ExistingFacebookAccount", Program.Screen());
			Run("tap Label_Yes", "wait 2");
			// Logging in again gives back the id of the account that was logged out.
			Assert.Equal(guestId, GameServer.Instance.CurrentUser.id);
			Assert.Contains("Button_LogOut", Program.Screen());
		}
		finally
		{
			// Cleared in finally, so no later test starts with a user set here.
			Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
		}
	}

	[Fact]
	public void VolumesAreKeptAcrossARestart()
	{
		string folder = StartInLobby(false);
		OptionsPanel options = MainMenuManager.instance.optionsPanel;
		Run("tap OptionsButton", "wait 0.5", "drag musicVolumeSlider -50 0", "drag sfxVolumeSlider -100 0", "tap BackButton", "wait 0.5");
		// Slider values from 0 to 1 are floored to tenths, and the RTPC is expected at ten times
		// that: a slider at 0.73 gives 7, and 70.
		int music = Mathf.FloorToInt(options.musicVolumeSlider.sliderValue * 10f);
		int sfx = Mathf.FloorToInt(options.sfxVolumeSlider.sliderValue * 10f);
		// Both drags lower the volume, and the sfx drag goes twice as far, so sfx ends below
		// music.
		Assert.True(music < 10 && sfx < music, music + " " + sfx);
		Assert.Equal(music * 10f, AkSoundEngine.globalRtpcValues[AK.GAME_PARAMETERS.MASTER_VOLUME_MUSIC]);
		Assert.Equal(sfx * 10f, AkSoundEngine.globalRtpcValues[AK.GAME_PARAMETERS.MASTER_VOLUME_SFX]);

		// The next start applies them, and the options show them.
		AkSoundEngine.globalRtpcValues.Clear();
		Restart(folder, false);
		Assert.Equal(music * 10f, AkSoundEngine.globalRtpcValues[AK.GAME_PARAMETERS.MASTER_VOLUME_MUSIC]);
		Assert.Equal(sfx * 10f, AkSoundEngine.globalRtpcValues[AK.GAME_PARAMETERS.MASTER_VOLUME_SFX]);
		Run("tap OptionsButton", "wait 0.5");
		// The sliders come back at the saved tenth, compared to three decimal places.
		Assert.Equal(music / 10f, MainMenuManager.instance.optionsPanel.musicVolumeSlider.sliderValue, 3);
		Assert.Equal(sfx / 10f, MainMenuManager.instance.optionsPanel.sfxVolumeSlider.sliderValue, 3);
	}

	[Fact]
	public void SwitchingTheLanguageRelocalisesTheLabelsAndTheHelp()
	{
		string folder = StartInLobby(false);
		Run("tap OptionsButton", "wait 0.5");
		// In English, the labels show their localisation keys.
		Assert.Contains("facebookButton \"Button_GoOnline\", BackButton \"Button_Back\", CreditsButton \"Button_Credits\"", Program.Screen());
		Run("tap languageFrench", "wait 0.5");
		Assert.Contains("facebookButton \"Jouer en ligne\", BackButton \"Retour\", CreditsButton \"Crédits\"", Program.Screen());

		// The help page of the language, or its error text when it can't be loaded.
		Run("tap Aide", "wait 0.5");
		Assert.Contains("Aide  Construisez un véhicule", Program.Screen());
		// simulateOffline makes the help page fail to load, so its error text is shown.
		GameServer.Instance.simulateOffline = true;
		Run("tap Annuler", "wait 0.5", "tap Aide", "wait 0.5");
		Assert.Contains("La page d'aide n'a pas pu être chargée.", Program.Screen());
		GameServer.Instance.simulateOffline = false;
		Run("tap Annuler", "wait 0.5");
		Run("tap Retour", "wait 0.5");
		Assert.Contains("ActionButton \"Mode histoire\"", Program.Screen());

		// Kept for the next start; English again.
		Program.Start(folder);
		Run("wait 5", "tap Jouer hors ligne", "wait 1", "tap OptionsButton", "wait 0.5");
		Assert.True(MainMenuManager.instance.optionsPanel.languageFrench.isChecked);
		Run("tap languageEnglish", "wait 0.5");
		Assert.Contains("BackButton \"Button_Back\"", Program.Screen());
	}

	// Two plain wheels hung under a beam, put by the game's own calls: the editor takes no drawing while a tutorial holds a button.
	private static void BuildWheels(TestVehicleInput in_vehicle)
	{
		// Beam from x = -2 to 2 at height 1. The wheels sit at ratios 0.1 and 0.9 of it, x = -1.6
		// and 1.6, each hung one unit below its joint.
		Vector3 start = new Vector3(-2f, 1f, 0f);
		Vector3 end = new Vector3(2f, 1f, 0f);
		ChassisPart chassis = TestPlayer.BuildChassis(in_vehicle, start, end);
		foreach (float ratio in new float[] { 0.1f, 0.9f })
		{
			Vector3 joint = Vector3.Lerp(start, end, ratio);
			VehicleData.NewObject(in_vehicle, "Wheel", "Wheels", 0, joint - Vector3.up).ConnectToParent(chassis, 0, ratio, new Vector2(joint.x, joint.y));
		}
	}

	[Fact]
	public void TheHandHoldingTutorialAdvancesOnItsConditionsAndEnds()
	{
		StartInLobby(false);
		LevelsManager.Instance.UnlockAllLevels();
		GameManager.Instance.UnlockPart("OffroadWheel");
		HandHoldingTutorial tutorial = LevelsManager.Instance.chapters[1].levels[1].handHoldingTutorial;
		VehicleEditorPanel panel = MainMenuManager.instance.vehicleEditorPanel;
		Run("tap Button_StoryMode", "wait 0.5", "tap Chapter 2 - Chapter_02", "wait 0.5", "tap 2. Level_Chapter_02_Level_02", "wait 1");
		Run("tap PlayLevelButton", "wait 8", "tap editorButton", "wait 1");

		// Already drawing, the first step is skipped; only the wheels' list can be touched.
		Assert.Equal(1, tutorial.currentStepIndex);
		Assert.Contains("HandHoldingTutorial_OpenWheels", Program.Screen());
		BuildWheels(GameManager.Instance.vehicle);
		// The command output is captured to read the refusal of a tap on a button the tutorial
		// blocks.
		Commands.output = new StringWriter();
		Run("tap eraseButton");
		Assert.Contains("can't be touched", Commands.output.ToString());
		Run("tap 3PartButton/subListArrow", "wait 0.5");
		Assert.Equal(2, tutorial.currentStepIndex);
		Run("tap subPartsSelectionList/1PartButton", "wait 0.5");
		Assert.Equal("OffroadWheel", panel.GetSavedPrefabForCategory("Wheels"));

		// The vehicle has plain wheels: erase mode, then only they can be erased.
		Assert.Equal(3, tutorial.currentStepIndex);
		Run("tap eraseButton", "wait 0.5", "tap Chassis", "wait 0.5");
		Assert.Equal(4, tutorial.currentStepIndex);
		// The tap on the chassis advances the tutorial but does not erase it: the chassis stays.
		Assert.Single(GameManager.Instance.vehicle.parts[typeof(ChassisPart)]);
		// Two taps erase both wheels.
		Run("tap Wheel", "wait 0.5", "tap Wheel", "wait 0.5");
		Assert.Empty(GameManager.Instance.vehicle.parts[typeof(Wheel)]);

		// Back to drawing, the tutorial ends and is not shown again.
		Assert.Equal(5, tutorial.currentStepIndex);
		Run("tap drawButton", "wait 0.5");
		Assert.True(tutorial.isDone);
		Assert.Null(panel.handHoldingTutorial);
		Assert.True(LevelsManager.Instance.IsHandHoldingDone(tutorial.name));
		// Once the tutorial ends, the camera takes events from the UI layer alone; 1 << layer is
		// that layer's bit.
		Assert.Equal(1 << LayerMask.NameToLayer("UI"), (int)PopupManager.instance.mainCamera.eventReceiverMask);
		Assert.DoesNotContain("HandHoldingTutorial_", Program.Screen());
	}
}
