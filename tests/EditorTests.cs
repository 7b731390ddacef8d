using static TestPlayer;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// Jobs 5 and 6, through the host's own scene and commands: the first level's vehicle editor, its checks, its undo, and
// the vehicle saved for the level. The finger goes to the screen points where the camera shows places of the world.
public class EditorTests
{
	/// <summary>
	/// Kept between calls, so OpenEditor(false) starts the program again on the data folder of the
	/// last OpenEditor(true).
	/// </summary>
	private static string folder;

	// The screen point "X,Y" where the camera shows that place of the editor's plane.
	private static string At(float in_x, float in_y)
	{
		Vector3 point = Camera.main.WorldToScreenPoint(new Vector3(in_x, in_y, 0f));
		// Rounded to whole pixels, because the commands take the point as the text "X,Y".
		return Mathf.Round(point.x) + "," + Mathf.Round(point.y);
	}

	private static VehicleEditor Editor
	{
		get { return GameManager.Instance.vehicle.editor; }
	}

	// The first level's editor, offline: a new player's, or on the data folder of the last one.
	private static void OpenEditor(bool in_newPlayer)
	{
		// Only a new player gets a fresh folder. Otherwise the saved vehicle and unlocks of the
		// run before are read back.
		if (in_newPlayer)
			folder = Path.Combine(Path.GetTempPath(), "editor-tests-" + Guid.NewGuid().ToString("N"));
		TestServer.Unreachable();
		Commands.realTime = false;
		Commands.output = new StringWriter();
		Program.Start(folder);
		// The waits give each panel time to appear before the next tap looks for its button.
		Run("wait 5", "tap Button_GoOffline", "wait 6", "tap editorButton", "wait 1", "tap Label_Ok", "wait 0.5");
		Assert.Equal(GameStatus.Editor, GameManager.Instance.gameStatus);
		Assert.Equal(MainMenuManager.instance.vehicleEditorPanel, MainMenuManager.instance.currentPanel);
	}

	// A beam from (-1.5, 1) to (1.5, 1), split in its middle by a line drawn down to (0, -0.3); then the parts dropped
	// from the panel's categories: the cockpit at (-1, 1), the engine at (0.8, 1), the tank on the upright and a wheel
	// under each end.
	private static void BuildVehicle(bool in_withCockpit)
	{
		// The second drag starts on the beam's middle, so the one beam becomes two halves joined
		// to the upright.
		Run("drag " + At(-1.5f, 1f) + " " + At(1.5f, 1f), "wait 0.5", "drag " + At(0f, 1f) + " " + At(0f, -0.3f), "wait 0.5");
		if (in_withCockpit)
			Run("drag 0PartButton " + At(-1f, 1f), "wait 0.5");
		Run("drag 1PartButton " + At(0.8f, 1f), "wait 0.5", "drag 2PartButton " + At(0f, 0.4f), "wait 0.5");
		Run("drag 3PartButton " + At(-1.5f, 0.2f), "wait 0.5", "drag 3PartButton " + At(1.5f, 0.2f), "wait 0.5");
	}

	// A tap on the wheel at that end of the beam.
	private static string TapWheel(float in_x)
	{
		// Just under the wheels' drop point at y 0.2 and well below the beam at y 1, so the tap
		// lands on a wheel.
		return "tap " + At(in_x, 0.1f);
	}

	// Each part: its name, id, place, parent and, for a wheel, its drive direction.
	private static List<string> Parts()
	{
		List<string> parts = new List<string>();
		foreach (BaseVehiclePart part in GameManager.Instance.vehicle.allParts)
		{
			Vector3 position = part.transform.position;
			// "-" for a part with no parent connection, such as a connector.
			string parent = part.HasParent() && part.parentConnection != null ? part.parentConnection.parentPart.partId.ToString() : "-";
			Wheel wheel = part as Wheel;
			// Places are written to the hundredth, so two lists match when every part sits at the
			// same place to 0.01.
			parts.Add(part.name + " " + part.partId + " " + position.x.ToString("0.00") + "," + position.y.ToString("0.00") + " on " + parent + (wheel != null ? " " + wheel.wheelPower : string.Empty));
		}
		// Sorted, so the comparison ignores the order of allParts, which a reload need not keep.
		parts.Sort(StringComparer.Ordinal);
		return parts;
	}

	private static int Count<T>() where T : BaseVehiclePart
	{
		return GameManager.Instance.vehicle.parts[typeof(T)].Count;
	}

	[Fact]
	public void DrawingAChassisAndPlacingPartsGivesAVehicleThatPlayAccepts()
	{
		OpenEditor(true);
		Assert.Equal(VehicleEditor.EditorMode.Draw, Editor.mode);
		BuildVehicle(true);
		Run("drag 4PartButton " + At(-0.3f, 1.2f), "wait 0.5");

		// Three beams on four connectors, every part on the chassis and valid.
		Assert.Equal(3, Count<ChassisPart>());
		Assert.Equal(4, Count<Connector>());
		Assert.Equal(1, Count<SimpleVehiclePart>());
		Assert.Equal(1, Count<Engine>());
		Assert.Equal(1, Count<EnergySource>());
		Assert.Equal(2, Count<Wheel>());
		Assert.Equal(1, Count<RotatingJointConnector>());
		foreach (BaseVehiclePart part in GameManager.Instance.vehicle.allParts)
		{
			Assert.True(part.IsValid(), part.name);
			// Connectors are the only parts allowed to have no parent.
			Assert.True(part is Connector || part.HasParent(), part.name);
		}
		Assert.True(Editor.CanPlay());
		Assert.Contains("playButton", Program.Screen());

		Run("tap playButton", "wait 1");
		Assert.Equal(GameStatus.Start, GameManager.Instance.gameStatus);
		Assert.Equal(MainMenuManager.instance.interfacePanel, MainMenuManager.instance.currentPanel);
		// Playing stores the vehicle's screenshot under the level's name in the "Vehicles" store.
		Assert.True(Minority.SerializeToFile.PlayerPrefs.HasKey("CarScreenshot_" + StartupScene.LevelName(0, 0), "Vehicles"));
	}

	[Fact]
	public void AnInvalidVehicleIsRefusedWithItsReason()
	{
		OpenEditor(true);
		BuildVehicle(false);
		Assert.False(Editor.CanPlay());
		Run("tap disabledPlayButton");
		Assert.Contains("DisabledPlay_MissingCockpits_Body", Program.Screen());
		Run("tap Label_Ok", "wait 0.2");

		// With a cockpit but both wheels turning free (a tap turns a wheel's drive: counter-clockwise, then free).
		Run("drag 0PartButton " + At(-1f, 1f), "wait 0.5");
		Run(TapWheel(-1.5f), "wait 0.2", TapWheel(-1.5f), "wait 0.2", TapWheel(1.5f), "wait 0.2", TapWheel(1.5f), "wait 0.5");
		Assert.False(GameManager.Instance.vehicle.HasPoweredWheel());
		Run("tap disabledPlayButton");
		Assert.Contains("DisabledPlay_NoPoweredWheel_Body", Program.Screen());
		Run("tap Label_Ok", "wait 0.2");

		// A wheel driven again, and a beam apart from the rest.
		Run(TapWheel(1.5f), "wait 0.2", "tap drawButton", "drag " + At(-2f, 4f) + " " + At(-1f, 4f), "wait 0.5");
		Assert.True(Editor.hasSeparateBodies);
		Run("tap disabledPlayButton");
		Assert.Contains("DisabledPlay_SeparateBodies_Body", Program.Screen());
		Run("tap Label_Ok", "wait 0.2");
		// Called directly, past the button. The refusal still holds and the editor stays open.
		Editor.TryPlay();
		Run("wait 0.5");
		Assert.Equal(GameStatus.Editor, GameManager.Instance.gameStatus);
	}

	[Fact]
	public void SaveUnloadAndLoadGivesBackTheSamePartsAtTheSamePlaces()
	{
		OpenEditor(true);
		// The engine's second look, unlocked, picked in the engines' list.
		GameManager.Instance.UnlockPart(GameManager.GetPartSerializationName("GoodEngine", 1));
		// The look is picked before BuildVehicle, so the engine it drops uses look 1.
		Run("tap 1PartButton/subListArrow", "tap subPartsSelectionList/0PartButton/variationsButton", "tap UI_TextDescription_GoodEngine_01", "wait 0.2");
		BuildVehicle(true);
		// One wheel's drive is changed, so the reload must also bring back a drive other than the
		// one it was dropped with.
		Run(TapWheel(1.5f), "wait 0.5");
		Assert.Equal(1, GameManager.Instance.vehicle.parts[typeof(Engine)][0].visualVariationIndex);
		List<string> built = Parts();
		// Play saves the vehicle that the restart below reads.
		Run("tap playButton", "wait 1");

		// The program starts again on the same data: the level's editor shows the same vehicle.
		OpenEditor(false);
		Assert.Equal(built, Parts());
		Assert.Equal(1, GameManager.Instance.vehicle.parts[typeof(Engine)][0].visualVariationIndex);

		// The next level, never edited, starts with this vehicle.
		LevelsManager.Instance.LoadLevel(1, true, null);
		Run("wait 6", "tap Label_Ok", "wait 0.5", "tap editorButton", "wait 1");
		Assert.Equal(StartupScene.LevelName(0, 1), GameManager.Instance.vehicle.levelName);
		Assert.Equal(GameStatus.Editor, GameManager.Instance.gameStatus);
		Assert.Equal(built, Parts());
	}

	[Fact]
	public void UndoRestoresThePreviousVehicle()
	{
		OpenEditor(true);
		BuildVehicle(true);
		List<string> built = Parts();

		// A part on a beam erased by a tap (the beam stays), then one moved along its beam: each undone.
		Run("tap eraseButton", "tap GoodEngine", "wait 0.5");
		Assert.Equal(0, Count<Engine>());
		Assert.Equal(3, Count<ChassisPart>());
		Run("tap undoButton", "wait 0.5");
		Assert.Equal(built, Parts());
		Run("tap moveButton", "drag GoodEngine 40 0", "wait 0.5");
		Assert.NotEqual(built, Parts());
		Run("tap undoButton", "wait 0.5");
		Assert.Equal(built, Parts());
	}

	[Fact]
	public void APartMovedBesideADiagonalBeamLeavesItInPlace()
	{
		OpenEditor(true);
		Run("drag " + At(-1.5f, 1f) + " " + At(1.5f, 1f), "wait 0.5", "drag " + At(1.5f, 1f) + " " + At(0.5f, 2f), "wait 0.5");
		Run("drag 1PartButton " + At(0f, 1f), "wait 0.5", "tap moveButton", "drag GoodEngine " + At(0.8f, 1f), "wait 0.5");
		// The engine's box and the diagonal's are apart, though the boxes around them overlap.
		Assert.Equal(2, Count<ChassisPart>());
		// Dropped at x 0 and moved to 0.8, the engine stays past 0.6 unless the diagonal pushes it
		// back.
		Assert.True(GameManager.Instance.vehicle.parts[typeof(Engine)][0].transform.position.x > 0.6f);
	}
}
