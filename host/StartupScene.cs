// The game's first scene, as Unity would load it: the objects that the code finds by name or type, with the inspector
// values they read. Everything else (each panel's widgets, labels, grids...) is filled in by the scene builder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Hosting;

/// <summary>
/// Builds the first scene into the builder that Program.Start passes in, after the prefabs are
/// registered and while the player is loading. Objects wired by hand here keep their values.
/// Objects handed to Share become the value of every still-empty field whose type matches exactly
/// one of them. Everything else stays empty until Build calls Fill.
/// </summary>
public static class StartupScene
{
	/// <summary>
	/// Read by FillCatalogue, LevelName and the intro panels, which get one IntroPanel per entry.
	/// Its length times LevelsPerChapter gives the number of levels: 2 × 3 = 6.
	/// </summary>
	public static readonly string[] chapterNames = { "Chapter_01", "Chapter_02" };
	public const int LevelsPerChapter = 3;

	/// <summary>
	/// Layer indices are looked up once, when the class is first used. Camera culling masks are
	/// built from them with 1 &lt;&lt; layer.
	/// </summary>
	private static readonly int uiLayer = LayerMask.NameToLayer("UI");
	private static readonly int popupLayer = LayerMask.NameToLayer("UI PopUp");
	private static readonly int creditsLayer = LayerMask.NameToLayer("UI Credits");

	/// <summary>
	/// Both indices are zero-based and only the level number is shifted and padded to two digits.
	/// For example, (0, 2) gives "Chapter_01_Level_03" and (1, 0) gives "Chapter_02_Level_01".
	/// </summary>
	public static string LevelName(int in_chapterIndex, int in_levelIndex)
	{
		return chapterNames[in_chapterIndex] + "_Level_" + (in_levelIndex + 1).ToString("00");
	}

	/// <summary>
	/// Order matters. Managers and other single objects are shared before Fill, so Fill can hand
	/// them to every field of their type. Hand-set fields must be set before Fill, because Fill
	/// only touches empty ones. AfterFill and the tutorial use objects that Fill made. The UI root
	/// is scaled last.
	/// </summary>
	public static void Build(SceneBuilder in_scene)
	{
		// The managers.
		GameManager gameManager = in_scene.Add<GameManager>("GameManager", null);
		// Kept out of Fill, so no placeholder child named after the field is made for it.
		in_scene.Leave(gameManager, "b2dWorld");
		// One unlocked entry per default part. The variationIndex is left at its default, unlike
		// the catalogue's fallback unlocks, which set 1.
		foreach (GameObject part in Prefabs.defaultParts)
		{
			PartToUnlock unlocked = new PartToUnlock();
			unlocked.basePrefab = part;
			gameManager.defaultUnlockedParts.Add(unlocked);
		}
		GameServer gameServer = in_scene.Add<GameServer>("GameServer", null);
		LevelsManager levelsManager = in_scene.Add<LevelsManager>("LevelsManager", null);
		// The catalogue goes into the manager's lists before Fill and before the tutorial, which
		// reads chapters[1].levels[1].
		FillCatalogue(levelsManager);
		ObjectiveManager objectiveManager = in_scene.Add<ObjectiveManager>("ObjectiveManager", null);
		objectiveManager.handleObjectives = true;
		Localization localization = in_scene.Add<Localization>("Localization", null);
		// The game's languages, each with its help page where the player installs it (the game's streaming assets).
		localization.languages = new TextAsset[] { Resources.Load<TextAsset>("English"), Resources.Load<TextAsset>("French") };
		// Each language is added under its asset name, with a Link_Help entry. For "English" this
		// is the file URI of StreamingAssets/Help/English.html. Program.Start sets
		// streamingAssetsPath before Build, so the path is already known here.
		foreach (TextAsset language in localization.languages)
			Localization.AddLanguage(language.name, new Dictionary<string, string> { { "Link_Help", new Uri(Path.Combine(Application.streamingAssetsPath, "Help", language.name + ".html")).AbsoluteUri } });
		PopupManager popupManager = in_scene.Add<PopupManager>("PopupManager", null);
		// These five become the value of fields of their types. Matching uses IsInstanceOfType, so
		// a field whose type fits two shared objects is left empty by Fill.
		foreach (Component manager in new Component[] { gameManager, gameServer, levelsManager, objectiveManager, popupManager })
			in_scene.Share(manager);

		// The world: the camera that follows the vehicle, and the vehicle with its editor and replays.
		GameObject mainCamera = in_scene.Child("Main Camera", null);
		// Code that looks the camera up by the MainCamera tag finds this one.
		mainCamera.tag = "MainCamera";
		mainCamera.transform.position = new Vector3(0f, 2f, -15f);
		Camera worldCamera = mainCamera.AddComponent<Camera>();
		// Sees every layer except the five UI layers (menus, popups, inactive popups, the
		// tutorial's limited layer and credits), so the world camera never draws the interface.
		worldCamera.cullingMask = ~((1 << uiLayer) | (1 << popupLayer) | (1 << LayerMask.NameToLayer("UIPopUpInactive")) | (1 << LayerMask.NameToLayer("UI Limited")) | (1 << creditsLayer));
		// The follower and its camera target live on the camera object. Its target field is set at
		// run time, so Fill must not make a child for it.
		TestCameraFollower cameraFollower = in_scene.Add<TestCameraFollower>(mainCamera);
		in_scene.Leave(cameraFollower, "target");
		in_scene.Share(cameraFollower);
		cameraFollower.cameraTarget = in_scene.Add<CarCameraTarget>(mainCamera);
		// Dragged and zoomed in the level view once the HUD turns them on, within the drag limits that the zoom sets.
		CameraPinchZoom cameraZoomer = in_scene.Add<CameraPinchZoom>(mainCamera);
		cameraZoomer.enabled = false;
		cameraZoomer.targetCamera = worldCamera;
		cameraZoomer.targetDraggableCamera = mainCamera.AddComponent<UIDraggableCamera>();
		// Left empty here and set in AfterFill to the HUD's camera dragger, which Fill has made by
		// then.
		in_scene.Leave(cameraZoomer, "dragScriptToDisable");
		in_scene.Share(cameraZoomer);

		// One object carries the vehicle input, replays and editor. The kinematic body is added
		// directly, since Fill never makes rigidbodies.
		GameObject carBody = in_scene.Child("CarBody", null);
		TestVehicleInput vehicle = in_scene.Add<TestVehicleInput>(carBody);
		ReplayManager replayManager = in_scene.Add<ReplayManager>(carBody);
		VehicleEditor editor = in_scene.Add<VehicleEditor>(carBody);
		carBody.AddComponent<Rigidbody>().isKinematic = true;
		foreach (Component component in new Component[] { vehicle, replayManager, editor })
			in_scene.Share(component);
		AddPartTypes(vehicle);
		// The bottom-right limit is made a child of the top-left one, so the single transform
		// given as the drag camera's rootForBounds holds both corners.
		vehicle.topLeftDragScreenLimit = in_scene.Child("TopLeftDragScreenLimit", null);
		vehicle.bottomRightDragScreenLimit = in_scene.Child("BottomRightDragScreenLimit", vehicle.topLeftDragScreenLimit.transform);
		cameraZoomer.targetDraggableCamera.rootForBounds = vehicle.topLeftDragScreenLimit.transform;
		// Added through Add under the car body, then deactivated. The vehicle keeps the GameObject
		// and not the Camera.
		vehicle.screenShotCamera = in_scene.Add<Camera>("ScreenShotCamera", carBody.transform).gameObject;
		vehicle.screenShotCamera.SetActive(false);
		BuildEditor(in_scene, editor);

		// The UI: its root, the camera of the menus and the one of the popups, the menus and the coin animation.
		GameObject uiRoot = in_scene.Child("UI Root", null);
		// The root is on the UI layer. Objects made with Child under it inherit that layer when
		// they are created.
		uiRoot.layer = uiLayer;
		uiRoot.AddComponent<UIRoot>();
		uiRoot.AddComponent<UIPanel>();
		// Depth 1 for menus and 2 for popups, so the popup camera renders after the menus and
		// draws over them.
		UICamera uiCamera = UICamera(in_scene, "Camera", uiRoot.transform, uiLayer, 1f);
		UICamera popupCamera = UICamera(in_scene, "PopupCamera", uiRoot.transform, popupLayer, 2f);
		// The menus' camera also shows the one button that a hand-holding tutorial leaves to the touch.
		uiCamera.GetComponent<Camera>().cullingMask |= 1 << LayerMask.NameToLayer("UI Limited");
		// Both UICameras are set here because neither is shared. Without these lines Fill would
		// give each field a new child carrying a fresh UICamera.
		popupManager.mainCamera = uiCamera;
		popupManager.popupCamera = popupCamera;

		// Shared so panels and other components find the menu manager. Panels created by Panel sit
		// under panelsParent.
		MainMenuManager mainMenu = in_scene.Add<MainMenuManager>("MainMenuManager", uiRoot.transform);
		in_scene.Share(mainMenu);
		mainMenu.panelsParent = in_scene.Add<UIAnchor>("Panels", mainMenu.transform);
		BuildPanels(in_scene, mainMenu, vehicle, gameManager);

		SpendCoinAnimation spendCoins = in_scene.Add<SpendCoinAnimation>("SpendCoinAnimation", uiRoot.transform);
		spendCoins.costCoinPrefab = Prefabs.CostCoin(in_scene);

		// Every component added so far, and every one this creates, gets its remaining empty
		// fields filled. Values already set above are kept.
		in_scene.Fill();
		AfterFill(in_scene, mainMenu);
		// The second chapter's second level is "Chapter_02_Level_02", with database id 5. The
		// editor panel here is the shared one that Fill put into the menu manager.
		BuildHandHoldingTutorial(in_scene, mainMenu.vehicleEditorPanel, levelsManager.chapters[1].levels[1]);
		// Scaled as the saved scene has it (UIRoot scales its object in the editor too), its children keeping their own scale.
		uiRoot.transform.localScale = Vector3.one * (2f / uiRoot.GetComponent<UIRoot>().activeHeight);
	}

	// Two chapters of three levels, each level with its database id, its allowed objectives and a part to unlock.
	private static void FillCatalogue(LevelsManager in_levels)
	{
		// Covers every objective type up to StayAlive inclusive. Database ids start at 1, so
		// objective 0 gets id 1.
		for (int objective = 0; objective <= (int)ObjectiveTypes.StayAlive; objective++)
		{
			ObjectiveData objectiveData = new ObjectiveData();
			objectiveData.objectiveDatabaseId = objective + 1;
			objectiveData.objectiveType = objective;
			in_levels.objectives.Add(objectiveData);
		}
		// Counts levels across all chapters, so the ids run from 1 to 6 and do not restart per
		// chapter.
		int levelCount = 0;
		for (int chapterIndex = 0; chapterIndex < chapterNames.Length; chapterIndex++)
		{
			ChapterData chapter = new ChapterData();
			chapter.chapterName = chapterNames[chapterIndex];
			for (int levelIndex = 0; levelIndex < LevelsPerChapter; levelIndex++)
			{
				LevelData level = new LevelData();
				level.levelDatabaseId = levelCount + 1;
				level.levelName = LevelName(chapterIndex, levelIndex);
				// Only the first two levels of the whole catalogue get an automatic tutorial, with
				// indices 1 and 2. Every later level gets 0.
				level.autoTutorialIndex = levelCount < 2 ? levelCount + 1 : 0;
				// Runs from FastestTime up to, but not including, StayAlive, so StayAlive is never
				// in a level's allowed list.
				for (ObjectiveTypes objective = ObjectiveTypes.FastestTime; objective < ObjectiveTypes.StayAlive; objective++)
				{
					AllowedObjectiveData allowed = new AllowedObjectiveData();
					allowed.objectiveName = objective.ToString();
					// The two collectible objectives are barred on the first level of each chapter
					// (levelIndex 0) and allowed on the others. Every other objective is always
					// allowed.
					allowed.allowed = (objective != ObjectiveTypes.MostCollectibles && objective != ObjectiveTypes.LeastCollectibles) || levelIndex > 0;
					level.allowedObjectives.Add(allowed);
				}
				level.partUnlock = new PartToUnlock();
				// The first giftParts.Count levels unlock the gift parts in order. Later levels
				// cycle through the default parts by the running count, with variation 1. For
				// example, with two gift parts and three default parts, the third level (count 2)
				// unlocks defaultParts[2].
				if (levelCount < Prefabs.giftParts.Count)
				{
					level.partUnlock.basePrefab = Prefabs.giftParts[levelCount];
				}
				else
				{
					level.partUnlock.basePrefab = Prefabs.defaultParts[levelCount % Prefabs.defaultParts.Count];
					level.partUnlock.variationIndex = 1;
				}
				chapter.levels.Add(level);
				levelCount++;
			}
			in_levels.chapters.Add(chapter);
		}
	}

	// The part types, each keeping its parts under a child of the vehicle named after it.
	private static void AddPartTypes(TestVehicleInput in_vehicle)
	{
		// Parallel arrays: entry i of names goes with entry i of requirements. Wheels, Engines and
		// Energy are required and Cockpits is required once; the first three are optional.
		string[] names = { "Chassis", "Connectors", "Hinge", "Wheels", "Engines", "Energy", "Cockpits" };
		PartRequirement[] requirements = { PartRequirement.NotRequired, PartRequirement.NotRequired, PartRequirement.NotRequired, PartRequirement.Required, PartRequirement.Required, PartRequirement.Required, PartRequirement.RequiredOnce };
		for (int i = 0; i < names.Length; i++)
		{
			VehiclePartType partType = new VehiclePartType();
			partType.name = names[i];
			partType.requirement = requirements[i];
			in_vehicle.partTypes.Add(partType);
		}
	}

	// The editor's background (its texture shows the mode), its guide lines and the four limits of the building area.
	private static void BuildEditor(SceneBuilder in_scene, VehicleEditor in_editor)
	{
		// Textures come through Prefabs.Load under "Textures/" and are cast to Texture.
		in_editor.drawModeTexture = Texture("EditorDraw");
		in_editor.moveModeTexture = Texture("EditorMove");
		in_editor.eraseModeTexture = Texture("EditorErase");
		in_editor.checkTexture = Texture("Check");
		in_editor.redXTexture = Texture("RedX");
		// The background sits 2.5 units up and 2 units behind the editor, 14 × 8 units in size.
		in_editor.editorBackgroundRenderer = in_scene.Add<MeshRenderer>("EditorBackground", in_editor.transform);
		in_editor.editorBackgroundRenderer.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
		in_editor.editorBackgroundRenderer.transform.localPosition = new Vector3(0f, 2.5f, 2f);
		in_editor.editorBackgroundRenderer.transform.localScale = new Vector3(14f, 8f, 1f);

		// One good and one bad material, both shared by all four limits.
		Material good = new Material(Shader.Find("Transparent/Diffuse"));
		good.name = "EditorLimitGood";
		Material bad = new Material(Shader.Find("Transparent/Diffuse"));
		bad.name = "EditorLimitBad";
		GameObject limits = in_scene.Child("EditorLimits", in_editor.transform);
		string[] names = { "EditorLimitBottom", "EditorLimitTop", "EditorLimitLeft", "EditorLimitRight" };
		// The walls frame the area centred at height 2.5. The bottom is at -1.25 and the top at
		// 6.25, 7.5 apart; left and right are at ±6.25. Bars 13 wide and posts 8 tall overlap at
		// the corners: -6.5 to 6.5 across and -1.5 to 6.5 up.
		Vector3[] positions = { new Vector3(0f, -1.25f, 0f), new Vector3(0f, 6.25f, 0f), new Vector3(-6.25f, 2.5f, 0f), new Vector3(6.25f, 2.5f, 0f) };
		Vector3[] scales = { new Vector3(13f, 0.5f, 1f), new Vector3(13f, 0.5f, 1f), new Vector3(0.5f, 8f, 1f), new Vector3(0.5f, 8f, 1f) };
		for (int i = 0; i < names.Length; i++)
		{
			TestEditorLimit limit = in_scene.Add<TestEditorLimit>(names[i], limits.transform);
			limit.transform.localPosition = positions[i];
			limit.transform.localScale = scales[i];
			// Each limit's collider is a trigger, so parts pass through it instead of colliding.
			limit.gameObject.AddComponent<BoxCollider>().isTrigger = true;
			limit.gameObject.AddComponent<MeshRenderer>();
			limit.goodMaterial = good;
			limit.badMaterial = bad;
		}
	}

	private static Texture Texture(string in_name)
	{
		return (Texture)Prefabs.Load("Textures/" + in_name, typeof(Texture));
	}

	/// <summary>
	/// An orthographic view 2 units tall, matching the UI root scale set at the end of Build. The
	/// near plane of -10 lets widgets in front of the camera's z be drawn. The culling mask shows
	/// only the given layer; the menus' camera widens it after this returns.
	/// </summary>
	private static UICamera UICamera(SceneBuilder in_scene, string in_name, Transform in_parent, int in_layer, float in_depth)
	{
		GameObject cameraObject = in_scene.Child(in_name, in_parent);
		cameraObject.layer = in_layer;
		Camera camera = cameraObject.AddComponent<Camera>();
		camera.orthographic = true;
		camera.orthographicSize = 1f;
		camera.nearClipPlane = -10f;
		camera.farClipPlane = 10f;
		camera.cullingMask = 1 << in_layer;
		camera.depth = in_depth;
		return cameraObject.AddComponent<UICamera>();
	}

	// A panel of the menus: under the panels' parent, inactive until MainMenuManager shows it, shared with the fields of its type.
	private static T Panel<T>(SceneBuilder in_scene, MainMenuManager in_mainMenu, string in_name) where T : BasePanel
	{
		// Every panel is made inactive and shared. A panel field anywhere therefore gets the
		// panel, provided no second shared panel fits the field's type.
		T panel = in_scene.Add<T>(in_name, in_mainMenu.panelsParent.transform);
		panel.gameObject.SetActive(false);
		in_scene.Share(panel);
		return panel;
	}

	// A clipped list that the finger drags, holding a grid.
	private static UIGrid ScrollList(SceneBuilder in_scene, Component in_panel, out UIDraggablePanel out_draggablePanel)
	{
		// The clipping is set on the UIPanel found on the draggable panel's object. The clip range
		// is 1600 × 900, centred on the object.
		out_draggablePanel = in_scene.Add<UIDraggablePanel>("draggablePanel", in_panel.transform);
		UIPanel clipping = out_draggablePanel.GetComponent<UIPanel>();
		clipping.clipping = UIPanel.Clipping.SoftClip;
		clipping.clipRange = new Vector4(0f, 0f, 1600f, 900f);
		UIGrid grid = in_scene.Add<UIGrid>("grid", out_draggablePanel.transform);
		grid.arrangement = UIGrid.Arrangement.Vertical;
		return grid;
	}

	private static void BuildPanels(SceneBuilder in_scene, MainMenuManager in_mainMenu, TestVehicleInput in_vehicle, GameManager in_gameManager)
	{
		// The splash panel is the first shown, and its next panel is the lobby.
		SplashScreenPanel splash = Panel<SplashScreenPanel>(in_scene, in_mainMenu, "SplashScreenPanel");
		in_mainMenu.firstPanel = splash;

		MainMenuPanel lobby = Panel<MainMenuPanel>(in_scene, in_mainMenu, "MainMenuPanel");
		splash.nextPanel = lobby;
		lobby.infiniteGrid = in_scene.Add<UIGrid>("infiniteGrid", lobby.transform);
		lobby.infiniteGrid.arrangement = UIGrid.Arrangement.Vertical;
		// The list's view: a camera that the rows drag, carrying the area its rows are kept in.
		lobby.infiniteGridDraggableCamera = in_scene.Add<UIDraggableCamera>("infiniteGridDraggableCamera", lobby.transform);
		// The lobby's list bounds are a child of its draggable camera, not of the panel.
		lobby.infiniteGridBoundsTarget = ListBounds(in_scene, lobby.infiniteGridDraggableCamera);
		// Pulled down past the mark near the area's bottom edge and let go, the list asks the server again.
		CheckForListRefresh refresh = in_scene.Add<CheckForListRefresh>("CheckForListRefresh", lobby.transform);
		// refreshIcon is a list, so the sprite is appended rather than assigned.
		refresh.refreshIcon.Add(in_scene.Add<UISprite>("refreshIcon", refresh.transform));
		refresh.draggedTargetCamera = lobby.infiniteGridDraggableCamera;
		refresh.targetForRefresh = lobby.gameObject;
		refresh.boundsNotifier = in_scene.Add<NotifyOnExitBounds>("pullMark", lobby.transform);
		// The bounds object is 1200 tall, so -450 lies 150 above its bottom edge at -600.
		refresh.boundsNotifier.transform.localPosition = new Vector3(0f, -450f, 0f);
		refresh.boundsNotifier.boundsToMonitor = lobby.infiniteGridBoundsTarget.transform;
		refresh.boundsNotifier.objectToNotify = refresh.gameObject;
		// The handler gives the name "OptionsButton". The replays button is named explicitly
		// because its name does not follow the handler.
		in_scene.Buttons(lobby, "OnOptionsButton");
		in_scene.Button("replaysButton", lobby, "OnReplaysButton");
		lobby.storyModeSpriteName = "icon_story_mode";
		lobby.onlineChallengeSpriteName = "icon_online_challenge";
		// Set before Fill. If a load gives null, the field is still empty when Fill runs, and if
		// Fill fills it, it gets an empty asset named after the field, because these names contain
		// "prefab".
		in_mainMenu.genericActionItemPrefab = Resources.Load("Prefabs/UI/ActionItems/GenericActionItem") as GameObject;
		in_mainMenu.loginToFacebookActionItemPrefab = Resources.Load("Prefabs/UI/ActionItems/LoginToFacebookActionItem") as GameObject;
		in_mainMenu.challengeYourTurnActionItemPrefab = Resources.Load("Prefabs/UI/ActionItems/ChallengeYourTurnActionItem") as GameObject;
		in_mainMenu.challengeWaitingActionItemPrefab = Resources.Load("Prefabs/UI/ActionItems/ChallengeWaitingActionItem") as GameObject;
		in_mainMenu.unlockChallengesActionItemPrefab = Resources.Load("Prefabs/UI/ActionItems/UnlockChallengesActionItem") as GameObject;

		ChapterSelectionPanel chapters = Panel<ChapterSelectionPanel>(in_scene, in_mainMenu, "ChapterSelectionPanel");
		// ScrollList writes the draggable panel straight into the panel's field and returns the
		// grid. The chapter buttons are parented to that grid.
		chapters.grid = ScrollList(in_scene, chapters, out chapters.draggablePanel);
		chapters.chapterButtonsParent = chapters.grid.gameObject;
		chapters.chapterButtonPrefab = ChapterButton(in_scene, "ChapterButton");
		chapters.chapterButtonComingSoonPrefab = ChapterButton(in_scene, "ChapterButtonComingSoon");
		in_scene.Buttons(chapters, "OnMainMenuButton");

		LevelSelectionPanel levels = Panel<LevelSelectionPanel>(in_scene, in_mainMenu, "LevelSelectionPanel");
		levels.grid = ScrollList(in_scene, levels, out levels.draggablePanel);
		levels.levelButtonsParent = levels.grid.gameObject;
		LevelSelectionButton levelButton = in_scene.Prefab<LevelSelectionButton>("LevelSelectionButton");
		// Title and label are the same UILabel, which shows either the level name or the locked
		// text.
		levelButton.title = levelButton.label = in_scene.Add<UILabel>("label", levelButton.transform); // the name, or the locked text
		levelButton.gameObject.layer = uiLayer;
		// Children made after the layer is set, like the play button, take uiLayer from it through
		// Child.
		levelButton.playButton = in_scene.Child("playButton", levelButton.transform);
		levelButton.message = Clickable(levelButton.playButton, "OnLevelButton");
		levelButton.playButtonSprite = in_scene.Add<UISprite>("playButtonSprite", levelButton.playButton.transform);
		levelButton.playButtonLabel = in_scene.Add<UILabel>("playButtonLabel", levelButton.playButton.transform);
		// The text starts as the localisation key itself. UILocalize carries the same key.
		levelButton.playButtonLabel.text = "Button_Play";
		levelButton.playButtonLabel.gameObject.AddComponent<UILocalize>().key = "Button_Play";
		// CostLabel returns the label. Its parent is the "Cost" holder, and that holder is what
		// the button keeps.
		levelButton.unlockCost = CostLabel(in_scene, "unlockCostLabel", levelButton.playButton.transform, UpdateLabelWithValue.LabelValueTypes.coinsForSkipLevel).transform.parent.gameObject;
		levels.levelButtonPrefab = levelButton.gameObject;
		in_scene.Buttons(levels, "OnBackButton");
		in_scene.Button("playIntroButton", levels, "OnShowIntroButton");

		// Intros are appended in chapter order, so chapterIntros[i] belongs to chapterNames[i].
		for (int i = 0; i < chapterNames.Length; i++)
		{
			IntroPanel intro = Panel<IntroPanel>(in_scene, in_mainMenu, "IntroPanel_" + chapterNames[i]);
			intro.anim = in_scene.Add<Animation>("anim", intro.transform);
			// Each intro gets an empty 3-second clip named "Intro_" plus the chapter name, added
			// to the Animation and set as its default clip.
			AnimationClip clip = new AnimationClip();
			clip.name = "Intro_" + chapterNames[i];
			clip.length = 3f;
			intro.anim.AddClip(clip, clip.name);
			intro.anim.clip = clip;
			in_scene.Buttons(intro, "OnSkipButton");
			in_mainMenu.chapterIntros.Add(intro);
		}

		InterfacePanel hud = Panel<InterfacePanel>(in_scene, in_mainMenu, "InterfacePanel");
		in_scene.Button("editorButton", hud, "OnEditorButton");
		in_scene.Button("retryButton", hud, "OnRetryButton");
		// Clickable leaves the message's target unset, so the target is pointed at the HUD here.
		// It fires on press, not on click.
		hud.cameraDragger = in_scene.Add<UIDragCamera>("cameraDragger", hud.transform);
		Clickable(hud.cameraDragger.gameObject, "OnCameraDraggerTouched").trigger = UIButtonMessage.Trigger.OnPress;
		hud.cameraDragger.GetComponent<UIButtonMessage>().target = hud.gameObject;
		// The slider reports changes to the HUD's OnSliderChange and starts at 0. Its press
		// message goes to the HUD too. The vehicle holds the same slider.
		UISlider rope = in_scene.Add<UISlider>("RopeSlider", hud.transform);
		rope.foreground = in_scene.Add<UISprite>("Foreground", rope.transform).transform;
		rope.foreground.localScale = new Vector3(600f, 60f, 1f);
		rope.eventReceiver = hud.gameObject;
		rope.functionName = "OnSliderChange";
		rope.sliderValue = 0f;
		Clickable(rope.gameObject, "OnSliderTouched").trigger = UIButtonMessage.Trigger.OnPress;
		rope.GetComponent<UIButtonMessage>().target = hud.gameObject;
		in_vehicle.ropeSlider = rope;
		hud.titleHolderTweener = in_scene.Add<TweenPosition>("titleHolder", hud.transform);
		hud.titleHolderTweener.gameObject.AddComponent<BoxCollider>();
		hud.title = in_scene.Add<UILabel>("title", hud.titleHolderTweener.transform);
		// The mark shown over a replay.
		UILabel replayMark = in_scene.Add<UILabel>("showingReplay", hud.transform);
		replayMark.text = "Replay";
		hud.showingReplay = replayMark.gameObject;
		hud.accumulatableCollectibleObject = in_scene.Child("accumulatableCollectibleObject", hud.transform);
		hud.accumulatableCollectiblesLabel = in_scene.Add<UILabel>("accumulatableCollectiblesLabel", hud.accumulatableCollectibleObject.transform);
		// The energy left and the warning when it is out, the gears and gift of the run, the retry's cost.
		hud.vehicleEnergy = in_scene.Child("vehicleEnergy", hud.transform);
		// UpdateSliderWithValue is added directly, so the builder never fills it. Its slider,
		// foreground, value type, maximum of 30 and label are all set by hand.
		UpdateSliderWithValue energy = in_scene.Add<UISlider>("energySlider", hud.vehicleEnergy.transform).gameObject.AddComponent<UpdateSliderWithValue>();
		energy.slider = energy.GetComponent<UISlider>();
		energy.slider.foreground = in_scene.Add<UISprite>("Foreground", energy.transform).transform;
		energy.valueType = UpdateSliderWithValue.SliderValueTypes.vehicleRemainingEnergy;
		energy.maxValue = 30f;
		energy.valueLabel = in_scene.Add<UILabel>("energyLabel", energy.transform);
		// The warning's tween is added disabled. The ConditionalWidget gets its own anchor child.
		ConditionalWidget noEnergy = in_scene.Child("noEnergy", hud.vehicleEnergy.transform).AddComponent<ConditionalWidget>();
		in_scene.Add<UIAnchor>("anchor", noEnergy.transform);
		noEnergy.widget = in_scene.Add<UISprite>("noEnergyWarning", noEnergy.transform);
		noEnergy.widget.gameObject.AddComponent<TweenPosition>().enabled = false;
		hud.collectiblesParent = in_scene.Child("collectiblesParent", hud.transform);
		// GetField with only a name searches public fields. Each string must therefore name a
		// public field of InterfacePanel, and the checkbox is stored there.
		foreach (string checkbox in new string[] { "collectibleEasy", "collectibleMedium", "collectibleHard", "gift" })
		{
			UICheckbox box = in_scene.Add<UICheckbox>(checkbox, hud.collectiblesParent.transform);
			box.checkSprite = in_scene.Add<UISprite>("Checkmark", box.transform);
			typeof(InterfacePanel).GetField(checkbox).SetValue(hud, box);
		}
		hud.coinValueObject = CostLabel(in_scene, "coinValueLabel", hud.transform, UpdateLabelWithValue.LabelValueTypes.coinsForRetry).transform.parent.gameObject;

		// The editor panel is built and shared like the others. Its buttons, lists and part button
		// come from BuildEditorPanel.
		BuildEditorPanel(in_scene, Panel<VehicleEditorPanel>(in_scene, in_mainMenu, "VehicleEditorPanel"));

		OpponentSelectionPanel opponents = Panel<OpponentSelectionPanel>(in_scene, in_mainMenu, "OpponentSelectionPanel");
		opponents.infiniteGridBoundsTarget = ListBounds(in_scene, opponents);
		opponents.friendButtonPrefab = Prefabs.FriendButton(in_scene, uiLayer);
		in_scene.Buttons(opponents, "OnBackButton");

		ChallengeLevelSelectionPanel challengeLevels = Panel<ChallengeLevelSelectionPanel>(in_scene, in_mainMenu, "ChallengeLevelSelectionPanel");
		challengeLevels.levelsParent = in_scene.Add<UIGrid>("levelsParent", challengeLevels.transform).gameObject;
		LevelButton challengeLevelButton = in_scene.Prefab<LevelButton>("LevelButton");
		challengeLevelButton.gameObject.layer = uiLayer;
		// A level with its objective: touched, the challenge is sent on it.
		challengeLevelButton.message = Clickable(challengeLevelButton.gameObject, "OnSendChallengeButton");
		challengeLevels.levelButtonPrefab = challengeLevelButton.gameObject;
		challengeLevels.defaultTexture = (Texture2D)Texture("UI/DefaultFace");
		// The handlers produce "BackButton" and "RandomizeButton". The randomize cost below looks
		// up "RandomizeButton" by exact name, so it must come after this call.
		in_scene.Buttons(challengeLevels, "OnBackButton", "OnRandomizeButton");
		challengeLevels.coinValueObject = CostLabel(in_scene, "randomizeCostLabel", challengeLevels.transform.Find("RandomizeButton"), UpdateLabelWithValue.LabelValueTypes.coinsForRandomize).transform.parent.gameObject;

		ChallengeRoundResult roundResults = Panel<ChallengeRoundResult>(in_scene, in_mainMenu, "ChallengeRoundResult");
		roundResults.gameObject.AddComponent<ShakeObject>();
		in_scene.Button("rematchButton", roundResults, "OnRematchButton");
		in_scene.Button("giveUpButton", roundResults, "OnGiveUpButton");
		in_scene.Buttons(roundResults, "OnBackButton");
		// Accepting pays for the turn and plays it, as the retry does once it is accepted; the winner's continue leaves.
		GameObject accept = in_scene.Button("acceptChallengeButton", roundResults, "OnRetryButton");
		roundResults.coinValueObjectAcceptCost = CostLabel(in_scene, "acceptCostLabel", accept.transform, UpdateLabelWithValue.LabelValueTypes.coinsForChallenge).transform.parent.gameObject;
		// The retry button is made inside the call. Its label is made as its child and kept by the
		// panel.
		roundResults.retryButtonLabel = in_scene.Add<UILabel>("retryButtonLabel", in_scene.Button("retryButton", roundResults, "OnRetryButton").transform);
		in_scene.Button("editorButton", roundResults, "OnEditorButton");
		in_scene.Button("continueButton", roundResults, "OnBackButton");
		in_scene.Button("bragButtonObject", roundResults, "OnBragButton");
		in_scene.Button("seeReplayButton", roundResults, "OnMyReplayButton");
		in_scene.Button("seeOpponentReplayButton", roundResults, "OnOpponentReplayButton");
		// The objective's icon follows its label, measured in a holder of its own; the panel turns the following on.
		roundResults.objectiveLabel = in_scene.Add<UILabel>("objectiveLabel", in_scene.Child("objective", roundResults.transform).transform);
		roundResults.objectiveIcon = in_scene.Add<UISprite>("objectiveIcon", roundResults.transform);
		// Disabled here. Once enabled, it offsets the icon 10 to the right of the label's size
		// along x.
		OffsetTransformOnWidgetSize iconFollower = roundResults.objectiveIcon.gameObject.AddComponent<OffsetTransformOnWidgetSize>();
		iconFollower.enabled = false;
		iconFollower.labelTarget = roundResults.objectiveLabel;
		iconFollower.offsetPosition = new Vector2(10f, 0f);
		iconFollower.multiplierDirection = new Vector3(1f, 0f, 0f);
		roundResults.resultLabel = in_scene.Add<UILabel>("resultLabel", roundResults.transform);
		roundResults.resultLabel.gameObject.AddComponent<CollectibleAnimation>();
		roundResults.opponentWinnerObject = in_scene.Child("opponentWinnerObject", roundResults.transform);
		roundResults.opponentWinnerLabel = in_scene.Add<UILabel>("opponentWinnerLabel", roundResults.opponentWinnerObject.transform);

		NotificationCenterPanel notifications = Panel<NotificationCenterPanel>(in_scene, in_mainMenu, "NotificationCenterPanel");
		notifications.bannerObject = in_scene.Child("bannerObject", notifications.transform);
		notifications.bannerLabel = in_scene.Add<UILabel>("bannerLabel", notifications.bannerObject.transform);

		EndOfLevelStoryPanel endOfLevel = Panel<EndOfLevelStoryPanel>(in_scene, in_mainMenu, "EndOfLevelStoryPanel");
		endOfLevel.gameObject.AddComponent<ShakeObject>();
		// Prefabs.StoryLeaderboard makes the leaderboard for this panel. Its result is stored
		// before Fill, so Fill leaves the field alone.
		endOfLevel.storyLeaderboard = Prefabs.StoryLeaderboard(in_scene, endOfLevel);
		// Like the HUD's checkboxes, each name must be a public field of EndOfLevelStoryPanel. The
		// sprite, with its CollectibleAnimation, goes into it.
		foreach (string widget in new string[] { "filledCollectibleEasy", "filledCollectibleMedium", "filledCollectibleHard", "filledGift" })
		{
			UISprite sprite = in_scene.Add<UISprite>(widget, endOfLevel.transform);
			sprite.gameObject.AddComponent<CollectibleAnimation>();
			typeof(EndOfLevelStoryPanel).GetField(widget).SetValue(endOfLevel, sprite);
		}
		// The buttons of each case: the first flow's continue, or its retry after a failure; the next level, or its unlock for coins.
		endOfLevel.buttonGroupContinueConfig = in_scene.Child("buttonGroupContinueConfig", endOfLevel.transform);
		in_scene.Button("continueButton", endOfLevel, "OnContinueButton", endOfLevel.buttonGroupContinueConfig.transform);
		// Button looks for an existing child only under the group, so each group gets its own
		// "EditorButton" and "RetryButton". A GameObject field on the panel named after one of
		// them takes only the first one made, because Button sets it only while empty.
		endOfLevel.buttonGroupFirstFlowConfig = ButtonGroup(in_scene, endOfLevel, "buttonGroupFirstFlowConfig", "OnEditorButton", "OnRetryButton");
		endOfLevel.buttonGroupNextUnlockedConfig = ButtonGroup(in_scene, endOfLevel, "buttonGroupNextUnlockedConfig", "OnMenuButton", "OnEditorButton", "OnRetryButton", "OnNextLevelButton");
		endOfLevel.buttonGroupNextNotUnlockedConfig = ButtonGroup(in_scene, endOfLevel, "buttonGroupNextNotUnlockedConfig", "OnMenuButton", "OnEditorButton", "OnRetryButton");
		// Button also fills the panel's empty GameObject field named "buttonSkipLevel", ignoring
		// case. The next line depends on that field being set.
		in_scene.Button("buttonSkipLevel", endOfLevel, "OnSkipLevelButton", endOfLevel.buttonGroupNextNotUnlockedConfig.transform);
		endOfLevel.skipLevelCostLabel = CostLabel(in_scene, "skipLevelCostLabel", endOfLevel.buttonSkipLevel.transform, UpdateLabelWithValue.LabelValueTypes.coinsForSkipLevel);
		in_scene.Button("bragButton", endOfLevel, "OnBragButton");
		in_scene.Button("seeReplayButton", endOfLevel, "OnReplayButton");
		in_scene.Button("inviteFriendsButton", endOfLevel, "OnInviteFriendsButton");
		// The handler only sets where the invites return to: the button also opens the invite popup, as the lobby's does.
		in_scene.Button("inviteFriendsButton", GameObject.Find("PopupManager").GetComponent<PopupManager>(), "InsertInvitePopup", endOfLevel.transform);
		in_scene.Button("facebookLoginObject", endOfLevel, "OnFacebookLoginButton");
		in_scene.Buttons(endOfLevel, "OnRecordReplayButton", "OnGoOnlineButton", "OnGoOfflineButton");
		// These two ask for their list when clicked, not when the panel sets which one is checked.
		endOfLevel.friendsButton = Checkbox(in_scene, endOfLevel, "friendsButton", null, endOfLevel.transform);
		endOfLevel.globalButton = Checkbox(in_scene, endOfLevel, "globalButton", null, endOfLevel.transform);
		in_scene.Buttons(endOfLevel, "OnFriendsButton", "OnGlobalButton");
		// Sharing a radio root, the two checkboxes act as a pair where only one is checked.
		endOfLevel.friendsButton.radioButtonRoot = endOfLevel.globalButton.radioButtonRoot = endOfLevel.transform;

		OptionsPanel options = Panel<OptionsPanel>(in_scene, in_mainMenu, "OptionsPanel");
		options.isNewUI = true;
		options.musicVolumeSlider = Slider(in_scene, options, "musicVolumeSlider", "OnMusicSliderChange");
		options.sfxVolumeSlider = Slider(in_scene, options, "sfxVolumeSlider", "OnSFXSliderChange");
		in_scene.Button("facebookButton", options, "OnFacebookButton");
		// Transform.Find needs the exact name "facebookButton", made by the button just above.
		options.facebookButtonLabel = in_scene.Add<UILabel>("facebookButtonLabel", options.transform.Find("facebookButton"));
		in_scene.Buttons(options, "OnBackButton", "OnCreditsButton", "OnHelpButton");
		in_scene.Button("EmailSupportButton", options, "OnEmailSupportRequested");
		// Finds the buttons named "BackButton", "CreditsButton" and "HelpButton", which Buttons
		// made from their handlers. Each gets the label for its localisation key.
		foreach (string button in new string[] { "Back", "Credits", "Help" })
			Prefabs.ButtonLabel(in_scene, options.transform.Find(button + "Button").gameObject, "Button_" + button);
		Prefabs.ButtonLabel(in_scene, options.transform.Find("EmailSupportButton").gameObject, "Button_Support");
		// Each pair of checkboxes shares a group object that becomes its radio root. Notification
		// on/off and English/French each allow one choice.
		Transform notificationGroup = in_scene.Child("Notifications", options.transform).transform;
		options.notificationOn = Checkbox(in_scene, options, "notificationOn", "OnEnableNotificationsButton", notificationGroup);
		options.notificationOff = Checkbox(in_scene, options, "notificationOff", "OnDisableNotificationsButton", notificationGroup);
		Transform languageGroup = in_scene.Child("Languages", options.transform).transform;
		options.languageEnglish = Checkbox(in_scene, options, "languageEnglish", "OnEnglishButton", languageGroup);
		options.languageFrench = Checkbox(in_scene, options, "languageFrench", "OnFrenchButton", languageGroup);
		foreach (UICheckbox checkbox in new UICheckbox[] { options.notificationOn, options.notificationOff })
			checkbox.radioButtonRoot = notificationGroup;
		foreach (UICheckbox checkbox in new UICheckbox[] { options.languageEnglish, options.languageFrench })
			checkbox.radioButtonRoot = languageGroup;

		FacebookFriendInvitePanel invites = Panel<FacebookFriendInvitePanel>(in_scene, in_mainMenu, "FacebookFriendInvitePanel");
		invites.infiniteGridBoundsTarget = ListBounds(in_scene, invites);
		invites.friendButtonPrefab = Prefabs.FriendButton(in_scene, uiLayer);
		in_scene.Buttons(invites, "OnBackButton");

		CreditsPanel credits = Panel<CreditsPanel>(in_scene, in_mainMenu, "CreditsPanel");
		// The credits content and camera are on the credits layer, which the world camera
		// excludes. Only this camera draws it.
		in_scene.Child("ScrollRoot", credits.transform).layer = creditsLayer;
		in_scene.Child("PictureRoot", credits.transform).layer = creditsLayer;
		GameObject creditsCamera = in_scene.Child("creditsCamera", credits.transform);
		creditsCamera.layer = creditsLayer;
		Camera creditsView = creditsCamera.AddComponent<Camera>();
		creditsView.orthographic = true;
		creditsView.cullingMask = 1 << creditsLayer;
		credits.creditsCamera = creditsCamera;
		in_scene.Buttons(credits, "OnBackButton");
		Prefabs.ButtonLabel(in_scene, credits.transform.Find("BackButton").gameObject, "Button_Back");

		PartUnlockedPanel partUnlocked = Panel<PartUnlockedPanel>(in_scene, in_mainMenu, "PartUnlockedPanel");
		partUnlocked.bannerObject = in_scene.Child("bannerObject", partUnlocked.transform);
		partUnlocked.bodyLabel = in_scene.Add<UILabel>("bodyLabel", partUnlocked.bannerObject.transform);
		partUnlocked.displayTexture = in_scene.Add<UITexture>("displayTexture", partUnlocked.bannerObject.transform);
		// The tween in runs on the banner and the tween out on a child, which starts 2 seconds
		// late. Both start disabled and call back to the panel when they finish.
		TweenPosition tweenIn = partUnlocked.bannerObject.AddComponent<TweenPosition>();
		tweenIn.enabled = false;
		tweenIn.eventReceiver = partUnlocked.gameObject;
		tweenIn.callWhenFinished = "TweenInDone";
		TweenPosition tweenOut = in_scene.Child("TweenOut", partUnlocked.bannerObject.transform).AddComponent<TweenPosition>();
		tweenOut.enabled = false;
		tweenOut.delay = 2f;
		tweenOut.eventReceiver = partUnlocked.gameObject;
		tweenOut.callWhenFinished = "TweenOutDone";

		MainMenuBackgroundPanel background = Panel<MainMenuBackgroundPanel>(in_scene, in_mainMenu, "MainMenuBackgroundPanel");
		background.backgroundTexture = in_scene.Add<UITexture>("backgroundTexture", background.transform).gameObject;

		CurrencyPanel currency = Panel<CurrencyPanel>(in_scene, in_mainMenu, "CurrencyPanel");
		currency.parentObject = in_scene.Child("parentObject", currency.transform);
		// The gauge's script stays active (the lobby finds it to start the gauge); its coins and labels are shown with the panel.
		CoinGenerator coins = in_scene.Add<CoinGenerator>("CoinGenerator", currency.transform);
		in_scene.Share(coins);
		coins.rootCoins = in_scene.Child("rootCoins", currency.parentObject.transform).transform;
		coins.coinValueLabel = in_scene.Add<UILabel>("coinValueLabel", currency.parentObject.transform);
		currency.nextCoinObject = in_scene.Child("nextCoinObject", currency.parentObject.transform);
		coins.nextCoinTitle = in_scene.Add<UILabel>("nextCoinTitle", currency.nextCoinObject.transform);
		coins.nextCoinLabel = in_scene.Add<UILabel>("nextCoinLabel", currency.nextCoinObject.transform);
		// Added directly, so its label and value type are set by hand rather than by Fill.
		UpdateLabelWithValue nextCoin = coins.nextCoinLabel.gameObject.AddComponent<UpdateLabelWithValue>();
		nextCoin.label = coins.nextCoinLabel;
		nextCoin.valueType = UpdateLabelWithValue.LabelValueTypes.nextCoin;
		// The coin is an asset, not part of the scene, so it gets no messages. The generator keeps
		// its UISprite.
		UISprite coinSprite = in_scene.Prefab<UISprite>("Coin");
		coinSprite.spriteName = "coin";
		coinSprite.gameObject.layer = uiLayer;
		coins.coinPrefab = coinSprite;
		// This button's handler is on the game manager, not on the panel. The button sits under
		// the panel's parent object.
		currency.addCoinsObject = in_scene.Button("addCoinsObject", in_gameManager, "OnAddCoinsButton", currency.parentObject.transform);

		PlayerInfoPanel playerInfo = Panel<PlayerInfoPanel>(in_scene, in_mainMenu, "PlayerInfoPanel");
		playerInfo.parentObject = in_scene.Child("parentObject", playerInfo.transform);
		UpdateLabelWithValue playerName = in_scene.Add<UILabel>("playerName", playerInfo.parentObject.transform).gameObject.AddComponent<UpdateLabelWithValue>();
		playerName.valueType = UpdateLabelWithValue.LabelValueTypes.playerName;
		playerName.label = playerName.GetComponent<UILabel>();
		LoadPlayerFacebookPicture playerPicture = in_scene.Add<LoadPlayerFacebookPicture>("playerPicture", playerInfo.parentObject.transform);
		// The picture's UITexture is on the same object. It starts with the unknown-friend
		// texture.
		playerPicture.friendPicture = playerPicture.gameObject.AddComponent<UITexture>();
		playerPicture.friendPicture.mainTexture = Texture("UI/UnknownFriend");

		// The debug panel: always shown by default, removed by MainMenuManager.Start.
		DebugPanel debug = Panel<DebugPanel>(in_scene, in_mainMenu, "DebugPanel");
		in_scene.Buttons(debug, "OnSimulateOfflineButton", "OnSimulateLongQueriesButton", "OnForegroundHandshakeButton");
		in_mainMenu.debugPanel = debug;

		// These six panels are registered as always active. The other panels depend on
		// MainMenuManager to be shown.
		in_mainMenu.alwaysActivePanels.AddRange(new BasePanel[] { background, currency, playerInfo, notifications, partUnlocked, debug });
	}

	// The editor's panel: its mode and play buttons, the wheel of the five part categories (a spot and a decoration for
	// each), the lists of a category's parts and of a part's variations, and the part button they are made of.
	private static void BuildEditorPanel(SceneBuilder in_scene, VehicleEditorPanel in_panel)
	{
		// Stays empty, so Fill does not make a placeholder. The tutorial built later is attached
		// to the level, not to this field.
		in_scene.Leave(in_panel, "handHoldingTutorial");
		foreach (string handler in new string[] { "OnMenuButton", "OnDrawButton", "OnMoveButton", "OnEraseButton", "OnUndoButton", "OnPlayButton", "OnDisabledPlayButton" })
			in_scene.Button(char.ToLower(handler[2]) + handler.Substring(3), in_panel, handler);
		in_scene.Buttons(in_panel, "OnShowLevelButton", "OnShowTutorialSelectionButton");
		// The mode buttons down the right edge.
		string[] modes = { "drawButton", "moveButton", "eraseButton" };
		for (int i = 0; i < modes.Length; i++)
			in_panel.transform.Find(modes[i]).localPosition = new Vector3(850f, 650f - 150f * i, 0f);
		in_panel.objectiveIcon = in_scene.Add<UISprite>("objectiveIcon", in_scene.Child("Objective", in_panel.transform).transform);
		in_panel.objectiveLabel = in_scene.Add<UILabel>("objectiveLabel", in_panel.objectiveIcon.transform.parent);

		// The wheel of categories along the screen's left edge (it slides out of the screen while there is no part).
		in_panel.availableSpotsListParent = in_scene.Child("availableSpotsListParent", in_panel.transform).transform;
		// The wheel's list parent starts at x -900.
		in_panel.availableSpotsListParent.localPosition = new Vector3(-900f, 0f, 0f);
		in_panel.availableSpotsParent = in_scene.Child("availableSpotsParent", in_panel.availableSpotsListParent).transform;
		in_panel.rootLeftDecoration = in_scene.Child("rootLeftDecoration", in_panel.transform).transform;
		// Five spots named "0" to "4", from y 300 down to -300. Five decorations named "1" to "5"
		// use the same button background sprite.
		for (int i = 0; i < 5; i++)
		{
			in_scene.Child(i.ToString(), in_panel.availableSpotsParent).transform.localPosition = new Vector3(0f, 300f - 150f * i, 0f);
			in_scene.Add<UISprite>((i + 1).ToString(), in_panel.rootLeftDecoration).spriteName = "vehiculeeditor_btn_background";
		}
		in_panel.subPartsListAnchor = in_scene.Add<UIAnchor>("subPartsListAnchor", in_panel.transform);
		in_panel.subPartsSelectionList = in_scene.Add<UIGrid>("subPartsSelectionList", in_panel.subPartsListAnchor.transform);
		in_panel.subPartTitleLabel = in_scene.Add<UILabel>("subPartTitleLabel", in_panel.subPartsListAnchor.transform);
		in_panel.variationsSelectionListAnchor = in_scene.Child("variationsSelectionListAnchor", in_panel.transform);
		in_panel.variationsSelectionList = in_scene.Add<UIGrid>("variationsSelectionList", in_panel.variationsSelectionListAnchor.transform);
		in_scene.Button("CloseVariationsList", in_panel, "OnCloseVariationsList", in_panel.variationsSelectionListAnchor.transform);

		PartButton partButton = in_scene.Prefab<PartButton>("PartButton");
		partButton.gameObject.layer = uiLayer;
		partButton.gameObject.AddComponent<BoxCollider>();
		// Target and parent are both the part button, so these become its children. Any of its
		// empty GameObject fields named like them is filled too.
		partButton.infoButton = in_scene.Button("infoButton", partButton, "OnInfoButton");
		partButton.variationsButton = in_scene.Button("variationsButton", partButton, "OnVariationsButton");
		partButton.subListArrow = in_scene.Button("subListArrow", partButton, "OnSubpartsButton");
		// The small buttons sit on the part button's corners and side, apart from it.
		partButton.infoButton.transform.localPosition = new Vector3(-60f, 60f, 0f);
		partButton.variationsButton.transform.localPosition = new Vector3(60f, 60f, 0f);
		partButton.subListArrow.transform.localPosition = new Vector3(90f, 0f, 0f);
		in_panel.partButtonPrefab = partButton.gameObject;
	}

	// The hand-holding tutorial of the second chapter's second level, on the editor's panel: the off-road wheel chosen in
	// the wheels' list, then the vehicle's plain wheels erased (when it has some) to make room for it; the draw mode first
	// when it is off, and last. Each step's hint is where its button is (the off-road wheel is the second of the wheels' list).
	private static void BuildHandHoldingTutorial(SceneBuilder in_scene, VehicleEditorPanel in_panel, LevelData in_level)
	{
		// The hint objects are extra children placed where the buttons they point at are. Step
		// adds a TutorialOverlayHint to each.
		HandHoldingTutorial tutorial = in_scene.Child("HandHoldingTutorial_Wheels", in_panel.transform).AddComponent<HandHoldingTutorial>();
		tutorial.steps = new List<HandHoldingStep>();
		Transform wheelsList = in_scene.Child("WheelsListHint", in_panel.availableSpotsListParent).transform;
		// availableSpotsParent stays at the local zero that Child gives it. Spot "3" is at (0,
		// -150), so the hint lands at (90, -150) in the list parent.
		wheelsList.localPosition = in_panel.availableSpotsParent.localPosition + in_panel.availableSpotsParent.Find("3").localPosition + new Vector3(90f, 0f, 0f);
		Transform offroadWheel = in_scene.Child("OffroadWheelHint", in_panel.subPartsListAnchor.transform).transform;
		// One cell width to the right of the grid's position is where the grid's second cell goes.
		offroadWheel.localPosition = in_panel.subPartsSelectionList.transform.localPosition + new Vector3(in_panel.subPartsSelectionList.cellWidth, 0f, 0f);
		Transform draw = in_panel.transform.Find("drawButton");
		// The pre-condition is the post-condition inverted: the same mode check on Draw with
		// invertCondition set.
		Step(tutorial, "Draw", draw, Condition(HandHoldingConditionType.Editor_Mode, VehicleEditor.EditorMode.Draw, null)).preConditions.Add(Condition(HandHoldingConditionType.Editor_Mode, VehicleEditor.EditorMode.Draw, null, true));
		Step(tutorial, "OpenWheels", wheelsList, Condition(HandHoldingConditionType.EditorPartListOpened_Name, VehicleEditor.EditorMode.None, null));
		// Two post-conditions: the off-road wheel selected and no touch. completionFrameDelay is
		// 5.
		Step(tutorial, "PickWheel", offroadWheel, Condition(HandHoldingConditionType.EditorPartSelected_Name, VehicleEditor.EditorMode.None, "OffroadWheel"), Condition(HandHoldingConditionType.NoTouch, VehicleEditor.EditorMode.None, null)).completionFrameDelay = 5;
		Step(tutorial, "Erase", in_panel.transform.Find("eraseButton"), Condition(HandHoldingConditionType.Editor_Mode, VehicleEditor.EditorMode.Erase, null)).preConditions.Add(Condition(HandHoldingConditionType.VehicleHasPart_Name, VehicleEditor.EditorMode.None, "Wheel"));
		// No hint object, so overlayHint stays unset. Its post-condition is the inverted "has
		// Wheel" check, and erasablePartName names the part.
		HandHoldingStep erase = Step(tutorial, "EraseWheel", null, Condition(HandHoldingConditionType.VehicleHasPart_Name, VehicleEditor.EditorMode.None, "Wheel", true));
		erase.preConditions.Add(Condition(HandHoldingConditionType.VehicleHasPart_Name, VehicleEditor.EditorMode.None, "Wheel"));
		erase.erasablePartName = "Wheel";
		// Uses the same draw button as the first step. Step reuses the TutorialOverlayHint already
		// on it instead of adding another.
		Step(tutorial, "Draw", draw, Condition(HandHoldingConditionType.Editor_Mode, VehicleEditor.EditorMode.Draw, null)).preConditions.Add(Condition(HandHoldingConditionType.Editor_Mode, VehicleEditor.EditorMode.Draw, null, true));
		// The tutorial belongs to the level passed in, not to the editor panel.
		in_level.handHoldingTutorial = tutorial;
	}

	/// <summary>
	/// Steps run in the order they are appended. The hint's existing TutorialOverlayHint is reused
	/// when there is one.
	/// </summary>
	private static HandHoldingStep Step(HandHoldingTutorial in_tutorial, string in_suffix, Transform in_hint, params HandHoldingCondition[] in_postConditions)
	{
		HandHoldingStep step = new HandHoldingStep();
		step.localizationSuffix = in_suffix;
		if (in_hint != null)
		{
			step.overlayHint = in_hint.GetComponent<TutorialOverlayHint>();
			if (step.overlayHint == null)
				step.overlayHint = in_hint.gameObject.AddComponent<TutorialOverlayHint>();
		}
		step.postConditions.AddRange(in_postConditions);
		in_tutorial.steps.Add(step);
		return step;
	}

	// A condition on the editor's mode, or on a part of the wheels.
	private static HandHoldingCondition Condition(HandHoldingConditionType in_type, VehicleEditor.EditorMode in_mode, string in_part, bool in_invert = false)
	{
		HandHoldingCondition condition = new HandHoldingCondition();
		condition.type = in_type;
		condition.editorModeParameter = in_mode;
		condition.partCategory = "Wheels";
		condition.partName = in_part ?? string.Empty;
		condition.invertCondition = in_invert;
		return condition;
	}

	// What needs the widgets that the builder made.
	private static void AfterFill(SceneBuilder in_scene, MainMenuManager in_mainMenu)
	{
		// Every field here was filled by Fill, either with shared objects or with children made
		// for it. This is why it runs after Fill.
		in_mainMenu.mainMenuPanel.infiniteGridDraggableCamera.rootForBounds = in_mainMenu.mainMenuPanel.infiniteGrid.transform;
		// The two are wired both ways: the zoomer turns the dragger off, and the dragger moves the
		// zoomer's draggable camera.
		in_mainMenu.interfacePanel.cameraZoomer.dragScriptToDisable = in_mainMenu.interfacePanel.cameraDragger;
		in_mainMenu.interfacePanel.cameraDragger.draggableCamera = in_mainMenu.interfacePanel.cameraZoomer.targetDraggableCamera;
		// The volume labels Fill made under the options panel are moved under their sliders.
		in_mainMenu.optionsPanel.musicVolumeLabel.transform.parent = in_mainMenu.optionsPanel.musicVolumeSlider.transform;
		in_mainMenu.optionsPanel.sfxVolumeLabel.transform.parent = in_mainMenu.optionsPanel.sfxVolumeSlider.transform;
	}

	// The area that a list's rows are kept in: rows leaving it are recycled.
	private static GameObject ListBounds(SceneBuilder in_scene, Component in_panel)
	{
		// Each call makes a new child named infiniteGridBoundsTarget under the given object,
		// scaled to 1600 × 1200.
		GameObject bounds = in_scene.Child("infiniteGridBoundsTarget", in_panel.transform);
		bounds.AddComponent<MeshRenderer>();
		bounds.transform.localScale = new Vector3(1600f, 1200f, 1f);
		return bounds;
	}

	/// <summary>
	/// Adds a collider and a message. The target is left unset; two callers set it afterwards and
	/// the others leave it.
	/// </summary>
	private static UIButtonMessage Clickable(GameObject in_object, string in_handler)
	{
		in_object.AddComponent<BoxCollider>();
		UIButtonMessage message = in_object.AddComponent<UIButtonMessage>();
		message.functionName = in_handler;
		return message;
	}

	private static GameObject ChapterButton(SceneBuilder in_scene, string in_name)
	{
		ChapterButton button = in_scene.Prefab<ChapterButton>(in_name);
		button.gameObject.layer = uiLayer;
		button.message = Clickable(button.gameObject, "OnChapterButton");
		return button.gameObject;
	}

	// A group of buttons, each named after its handler.
	private static GameObject ButtonGroup(SceneBuilder in_scene, Component in_target, string in_name, params string[] in_handlers)
	{
		// Button names are the handlers without their first two letters: "OnNextLevelButton" gives
		// "NextLevelButton". Every caller passes names starting with "On".
		GameObject group = in_scene.Child(in_name, in_target.transform);
		foreach (string handler in in_handlers)
			in_scene.Button(handler.Substring(2), in_target, handler, group.transform);
		return group;
	}

	// A cost in coins, kept up to date, under a holder that the spent coins fly to.
	private static UILabel CostLabel(SceneBuilder in_scene, string in_name, Transform in_parent, UpdateLabelWithValue.LabelValueTypes in_cost)
	{
		// The structure is parent, then "Cost" with UpdateLabelWithValue, then the named label.
		// Callers reach the holder through the label's parent.
		UpdateLabelWithValue cost = in_scene.Child("Cost", in_parent).AddComponent<UpdateLabelWithValue>();
		cost.valueType = in_cost;
		cost.label = in_scene.Add<UILabel>(in_name, cost.transform);
		return cost.label;
	}

	private static UISlider Slider(SceneBuilder in_scene, Component in_receiver, string in_name, string in_handler)
	{
		// The foreground is 400 × 40. The slider sends its changes to the receiver under the given
		// handler.
		UISlider slider = in_scene.Add<UISlider>(in_name, in_receiver.transform);
		slider.gameObject.AddComponent<BoxCollider>();
		slider.foreground = in_scene.Add<UISprite>("Foreground", slider.transform).transform;
		slider.foreground.localScale = new Vector3(400f, 40f, 1f);
		slider.eventReceiver = in_receiver.gameObject;
		slider.functionName = in_handler;
		return slider;
	}

	private static UICheckbox Checkbox(SceneBuilder in_scene, Component in_receiver, string in_name, string in_handler, Transform in_parent)
	{
		// The handler may be null, as for the leaderboard's two checkboxes, which get their own
		// button messages instead.
		UICheckbox checkbox = in_scene.Add<UICheckbox>(in_name, in_parent);
		checkbox.gameObject.AddComponent<BoxCollider>();
		checkbox.checkSprite = in_scene.Add<UISprite>("Checkmark", checkbox.transform);
		checkbox.eventReceiver = in_receiver.gameObject;
		checkbox.functionName = in_handler;
		return checkbox;
	}
}
