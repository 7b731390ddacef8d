// The game's Resources folder: a blank placeholder for every path that the code loads (the component and a child object
// for each field the code reads, made by the scene builder), and a blank texture for any texture path.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Hosting;

public static class Prefabs
{
	public const string VersionNumber = "1.0.0";

	private static readonly int popupLayer = LayerMask.NameToLayer("UI PopUp");
	private static readonly int uiLayer = LayerMask.NameToLayer("UI");
	private static readonly int carLayer = LayerMask.NameToLayer("Car");
	private static readonly int wheelLayer = LayerMask.NameToLayer("CarWheels");

	// The first part of each category is unlocked from the start; the others are the levels' gifts.
	public static readonly List<GameObject> defaultParts = new List<GameObject>();
	public static readonly List<GameObject> giftParts = new List<GameObject>();

	public static void Register(SceneBuilder in_scene)
	{
		defaultParts.Clear();
		giftParts.Clear();
		Player.resourceLoader = Load;

		GameManager gameManager = Resource<GameManager>(in_scene, "Prefabs/Game/GameManager");
		in_scene.Leave(gameManager, "b2dWorld");
		Resource<GUIText>(in_scene, "Prefabs/Game/WwiseBankNames");
		ExtraVersionInfo versionInfo = Resource<ExtraVersionInfo>(in_scene, "Prefabs/Temp/VersionInfo");
		versionInfo.bundleVersion = VersionNumber;
		versionInfo.svnRevision = "0";
		Player.RegisterResource("unibillInventory", Named(new TextAsset("{ \"items\": [ { \"id\": \"coins_small\", \"localizedPrice\": \"$0.99\" }, { \"id\": \"coins_large\", \"localizedPrice\": \"$4.99\" } ] }"), "unibillInventory"));
		Player.RegisterResource("Credits/Credits", Named(new TextAsset("!Credits_Title\n*Credits_Studio\n"), "Credits"));

		RegisterPopups(in_scene);
		RegisterActionItems(in_scene);
		RegisterCarParts(in_scene);
		in_scene.Fill();
	}

	// Any texture the art would hold: a blank one.
	public static UnityEngine.Object Load(string in_path, Type in_type)
	{
		if (!in_path.StartsWith("Textures/") && !typeof(Texture).IsAssignableFrom(in_type))
			return null;
		Texture2D texture = new Texture2D(64, 64);
		texture.name = in_path.Substring(in_path.LastIndexOf('/') + 1);
		return texture;
	}

	private static UnityEngine.Object Named(UnityEngine.Object in_asset, string in_name)
	{
		in_asset.name = in_name;
		return in_asset;
	}

	private static T Resource<T>(SceneBuilder in_scene, string in_path) where T : Component
	{
		T component = in_scene.Prefab<T>(in_path.Substring(in_path.LastIndexOf('/') + 1));
		Player.RegisterResource(in_path, component.gameObject);
		return component;
	}

	#region Popups

	private static void RegisterPopups(SceneBuilder in_scene)
	{
		Popup yesNo = PopupPrefab<Popup>(in_scene, "Prefabs/UI/PopupYesNo", Popup.PopupPriorities.MenuConfirmation, "Label_Yes", "Label_No");
		yesNo.androidBackPressedHandler = "OnCancel";
		Popup ok = PopupPrefab<Popup>(in_scene, "Prefabs/UI/PopupOk", Popup.PopupPriorities.MenuConfirmation, "Label_Ok", null);
		ok.androidBackPressedHandler = "OnAccept";
		PopupPrefab<Popup>(in_scene, "Prefabs/UI/PopupWaiting", Popup.PopupPriorities.LoadingAndWaiting, null, null);
		PopupPrefab<Popup>(in_scene, "Prefabs/UI/PopupWaitingBottomRight", Popup.PopupPriorities.LoadingAndWaiting, null, null);

		StoryLevelPopup storyLevel = PopupPrefab<StoryLevelPopup>(in_scene, "Prefabs/UI/PopupStoryLevel", Popup.PopupPriorities.MenuGeneric, null, null);
		storyLevel.androidBackPressedHandler = "OnBackButton";
		in_scene.Buttons(storyLevel, "OnPlayLevelButton", "OnBackButton", "OnFriendsButton", "OnGlobalButton", "OnMyReplayButton", "OnOtherReplayButton");
		LevelButton levelButton = in_scene.Prefab<LevelButton>("LevelButton");
		Clickable(levelButton.gameObject, null, "OnLevelButton");
		levelButton.message = levelButton.GetComponent<UIButtonMessage>();
		storyLevel.levelButtonPrefab = levelButton.gameObject;

		StorePopup store = PopupPrefab<StorePopup>(in_scene, "Prefabs/UI/PopupStore", Popup.PopupPriorities.Store, null, "Popup_Cancel");
		store.androidBackPressedHandler = "OnCancel";
		in_scene.Buttons(store, "OnTapjoyButton", "OnFlurryButton");
		GameObject storeItem = in_scene.Prefab<StoreItem>("StoreItem").gameObject;
		Clickable(storeItem, null, "OnStoreButtonPressed");
		store.storeItemPrefab = storeItem;

		InvitePopup invite = PopupPrefab<InvitePopup>(in_scene, "Prefabs/UI/PopupInvite", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		invite.androidBackPressedHandler = "OnCancel";
		in_scene.Button("facebookButton", invite, "OnFacebookButtonPressed");

		HtmlPopup html = PopupPrefab<HtmlPopup>(in_scene, "Prefabs/UI/PopupHtml", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		html.androidBackPressedHandler = "OnCancel";
		in_scene.Add<NGUIHTML>("Html", html.transform);

		PartInfoPopup partInfo = PopupPrefab<PartInfoPopup>(in_scene, "Prefabs/UI/PopupPartInfo", Popup.PopupPriorities.MenuGeneric, "Label_Ok", null);
		partInfo.androidBackPressedHandler = "OnAccept";

		Popup sendStoryChallenge = PopupPrefab<Popup>(in_scene, "Prefabs/UI/PopupSendStoryChallenge", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		sendStoryChallenge.androidBackPressedHandler = "OnCancel";
		StoryChallengeOpponentSelectionPanel friends = in_scene.Add<StoryChallengeOpponentSelectionPanel>("StoryChallengeOpponentSelectionPanel", sendStoryChallenge.transform);
		friends.createNewChallenge = false;

		SuccessPopup success = PopupPrefab<SuccessPopup>(in_scene, "Prefabs/UI/PopupSuccess", Popup.PopupPriorities.MenuGeneric, "Label_Ok", null);
		success.androidBackPressedHandler = "OnAccept";

		TutorialSelectionPopup tutorials = PopupPrefab<TutorialSelectionPopup>(in_scene, "Prefabs/UI/Tutorials/TutorialSelectionPopup", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		tutorials.androidBackPressedHandler = "OnCancel";
		TutorialSelectionButton tutorialButton = in_scene.Prefab<TutorialSelectionButton>("TutorialSelectionButton");
		tutorialButton.viewButtonMessage = Clickable(tutorialButton.gameObject, null, "OnShowTutorialButton");
		tutorials.tutorialSelectionButtonPrefab = tutorialButton.gameObject;
		foreach (string tutorial in new string[] { "1", "2", "ChallengesUnlocked", "Rope", "Coins" })
		{
			PopupPrefab<Popup>(in_scene, "Prefabs/UI/Tutorials/TutorialPopup_" + tutorial, Popup.PopupPriorities.MenuGeneric, "Label_Ok", null).androidBackPressedHandler = "OnAccept";
		}
		Resource<TutorialOverlay>(in_scene, "Prefabs/UI/Tutorials/TutorialHole").gameObject.layer = popupLayer;
	}

	// A popup on the popup layer with its own panel, its title and body labels, and an accept and a cancel button
	// (when they have a label key) holding their labels.
	private static T PopupPrefab<T>(SceneBuilder in_scene, string in_path, Popup.PopupPriorities in_priority, string in_acceptKey, string in_cancelKey) where T : Popup
	{
		T popup = in_scene.Prefab<T>(in_path.Substring(in_path.LastIndexOf('/') + 1));
		popup.gameObject.layer = popupLayer;
		popup.popupPriority = in_priority;
		popup.gameObject.AddComponent<UIPanel>();
		popup.titleLabel = in_scene.Add<UILabel>("titleLabel", popup.transform);
		popup.bodyTextLabel = in_scene.Add<UILabel>("bodyTextLabel", popup.transform);
		if (in_acceptKey != null)
			popup.acceptButtonLabel = ButtonLabel(in_scene, in_scene.Button("AcceptButton", popup, "OnAccept"), in_acceptKey);
		else
			in_scene.Leave(popup, "acceptButtonLabel");
		if (in_cancelKey != null)
			popup.cancelButtonLabel = ButtonLabel(in_scene, in_scene.Button("CancelButton", popup, "OnCancel"), in_cancelKey);
		else
			in_scene.Leave(popup, "cancelButtonLabel");
		Player.RegisterResource(in_path, popup.gameObject);
		return popup;
	}

	private static UILabel ButtonLabel(SceneBuilder in_scene, GameObject in_button, string in_key)
	{
		UILabel label = in_scene.Add<UILabel>("Label", in_button.transform);
		label.text = in_key;
		label.gameObject.AddComponent<UILocalize>().key = in_key;
		return label;
	}

	// A touch target sending the handler to its target (the object whose message the code sets, when none).
	private static UIButtonMessage Clickable(GameObject in_object, GameObject in_target, string in_handler)
	{
		in_object.AddComponent<BoxCollider>();
		UIButtonMessage message = in_object.AddComponent<UIButtonMessage>();
		message.target = in_target;
		message.functionName = in_handler;
		return message;
	}

	#endregion

	#region Action items

	private static void RegisterActionItems(SceneBuilder in_scene)
	{
		ActionItem<BaseActionItem>(in_scene, "Prefabs/UI/ActionItems/GenericActionItem");
		ActionItem<LoginToFacebookActionItem>(in_scene, "Prefabs/UI/ActionItems/LoginToFacebookActionItem");
		ActionItem<ChallengeModeYourTurnActionItem>(in_scene, "Prefabs/UI/ActionItems/ChallengeYourTurnActionItem").canDelete = true;
		ActionItem<ChallengeModeWaitingActionItem>(in_scene, "Prefabs/UI/ActionItems/ChallengeWaitingActionItem").canDelete = true;
		ActionItem<BaseActionItem>(in_scene, "Prefabs/UI/ActionItems/UnlockChallengesActionItem").actionButtonObject.SetActive(false);
		GameObject costIcon = in_scene.NewAsset("CostIcon");
		costIcon.layer = uiLayer;
		in_scene.Add<UISprite>("Coin", costIcon.transform);
		in_scene.Add<UILabel>("Cost", costIcon.transform);
		Player.RegisterResource("Prefabs/UI/ActionItems/CostIcon", costIcon);

		SpendCoinAnimation spendCoins = Resource<SpendCoinAnimation>(in_scene, "Prefabs/UI/SpendCoinAnimation");
		spendCoins.costCoinPrefab = CostCoin(in_scene);
	}

	// A row of the lobby's list: a background, its texts and icon, and an action button and a delete button that the
	// row's script answers; the row itself takes the swipes.
	private static T ActionItem<T>(SceneBuilder in_scene, string in_path) where T : BaseActionItem
	{
		T item = Resource<T>(in_scene, in_path);
		item.gameObject.layer = uiLayer;
		item.gameObject.AddComponent<BoxCollider>();
		in_scene.Add<UISprite>("Background", item.transform);
		item.mainTextLabel = in_scene.Add<UILabel>("mainTextLabel", item.transform);
		item.actionButtonObject = in_scene.Button("ActionButton", item, "OnActionButton");
		item.actionButtonLabel = in_scene.Add<UILabel>("actionButtonLabel", item.actionButtonObject.transform);
		item.deleteButtonObject = in_scene.Button("DeleteButton", item, "OnDeleteButton");
		in_scene.Add<UILabel>("Label", item.deleteButtonObject.transform).text = "Button_Delete";
		item.cameraDragger = item.gameObject.AddComponent<UIDragCamera>();
		return item;
	}

	// The coin that flies to the gauge: a sprite with its value label.
	public static GameObject CostCoin(SceneBuilder in_scene)
	{
		GameObject coin = in_scene.NewAsset("CostCoin");
		coin.layer = uiLayer;
		coin.AddComponent<UISprite>().spriteName = "coin";
		in_scene.Add<UILabel>("Value", coin.transform);
		return coin;
	}

	#endregion

	#region Car parts

	private static void RegisterCarParts(SceneBuilder in_scene)
	{
		ChassisPart chassis = Part<ChassisPart>(in_scene, "Chassis", "Chassis", new Vector3(1f, 0.2f, 0.2f), 0.5f);
		chassis.frameCap1 = in_scene.Child("frameCap1", chassis.transform).transform;
		chassis.frameCap1.localPosition = new Vector3(-0.5f, 0f, 0f);
		chassis.frameCap2 = in_scene.Child("frameCap2", chassis.transform).transform;
		chassis.frameCap2.localPosition = new Vector3(0.5f, 0f, 0f);
		chassis.frameCenter = in_scene.Child("frameCenter", chassis.transform).transform;

		Part<Connector>(in_scene, "Connectors", "Connector", new Vector3(0.25f, 0.25f, 0.25f), 0.1f);
		Part<RotatingJointConnector>(in_scene, "Hinge", "RotatingJointConnector", new Vector3(0.3f, 0.3f, 0.3f), 0.3f);

		GameObject suspension = in_scene.NewAsset("Suspension");
		suspension.layer = carLayer;
		Suspension suspensionScript = in_scene.Add<Suspension>(suspension);
		suspensionScript.suspensionCap1 = in_scene.Child("suspensionCap1", suspension.transform).transform;
		suspensionScript.suspensionCap2 = in_scene.Child("suspensionCap2", suspension.transform).transform;
		suspensionScript.suspensionCenter = in_scene.Child("suspensionCenter", suspension.transform).transform;
		in_scene.Add<MeshRenderer>("SuspensionMesh", suspensionScript.suspensionCenter);
		string[] wheels = { "Wheel", "OffroadWheel" };
		for (int i = 0; i < wheels.Length; i++)
		{
			Wheel wheel = Part<Wheel>(in_scene, "Wheels", wheels[i], Vector3.zero, 0.5f + 0.25f * i);
			wheel.gameObject.layer = wheelLayer;
			CapsuleCollider wheelCollider = wheel.gameObject.AddComponent<CapsuleCollider>();
			wheelCollider.radius = 0.4f + 0.1f * i;
			wheelCollider.height = 2f * wheelCollider.radius;
			wheelCollider.direction = 2;
			wheel.suspensionPrefab = suspension;
			wheel.sortIndex = i;
		}

		string[] engines = { "GoodEngine", "TractorEngine" };
		for (int i = 0; i < engines.Length; i++)
		{
			Engine engine = Part<Engine>(in_scene, "Engines", engines[i], new Vector3(0.5f, 0.4f, 0.4f), 2f + i);
			engine.engineSoundType = i == 0 ? EngineSoundType.Racer : EngineSoundType.Tractor;
			engine.maxForce = 30f - 10f * i;
			engine.maxSpeed = 15f - 5f * i;
			engine.consumptionPerSecond = 2f - i;
			engine.rampUpDuration = 0.2f;
			engine.rampDownDuration = 0.2f;
			engine.sortIndex = i;
		}

		string[] tanks = { "HugeGasTank", "SmallGasTank" };
		for (int i = 0; i < tanks.Length; i++)
		{
			EnergySource tank = Part<EnergySource>(in_scene, "Energy", tanks[i], new Vector3(0.4f, 0.4f, 0.4f) * (i == 0 ? 1.5f : 1f), i == 0 ? 1.5f : 0.5f);
			tank.initialEnergy = i == 0 ? 30f : 10f;
			tank.sortIndex = i == 0 ? 2 : 0;
		}

		string[] cockpits = { "Cockpit_Racer", "Cockpit_Truck" };
		for (int i = 0; i < cockpits.Length; i++)
		{
			SimpleVehiclePart cockpit = Part<SimpleVehiclePart>(in_scene, "Cockpits", cockpits[i], new Vector3(0.6f, 0.6f, 0.4f), 1f + 0.5f * i);
			cockpit.categoryName = "Cockpits";
			cockpit.sortIndex = i;
			Animation animation = in_scene.Add<Animation>("Model", cockpit.transform);
			foreach (string clipName in new string[] { "IdleLoop", "EditorLoop", "PropulsionLoop", "DrivingLoop", "WinLoop", "FailLoop" })
			{
				AnimationClip clip = new AnimationClip();
				clip.name = clipName;
				clip.length = 1f;
				clip.wrapMode = WrapMode.Loop;
				animation.AddClip(clip, clipName);
			}
		}
	}

	// A part of a category: its mass, its collider (a box of that size, none for a size of zero), its renderer and the
	// glow shown while it is valid; the first of each category is unlocked from the start, the others are gifts.
	private static T Part<T>(SceneBuilder in_scene, string in_category, string in_name, Vector3 in_size, float in_mass) where T : BaseVehiclePart
	{
		T part = Resource<T>(in_scene, "Prefabs/CarParts/" + in_category + "/" + in_name);
		part.massType = BaseVehiclePart.ValueType.Fixed;
		part.massOrDensity = in_mass;
		part.gameObject.layer = carLayer;
		if (in_size != Vector3.zero)
			part.gameObject.AddComponent<BoxCollider>().size = in_size;
		MeshRenderer mesh = in_scene.Add<MeshRenderer>("Mesh", part.transform);
		mesh.sharedMaterial = new Material(Shader.Find("Diffuse"));
		mesh.transform.localScale = in_size != Vector3.zero ? in_size : new Vector3(0.8f, 0.8f, 0.2f);
		in_scene.Add<MeshRenderer>("light_Glow", part.transform).sharedMaterial = new Material(Shader.Find("Particles/Additive"));
		part.uiDisplayTexture = (Texture)Load("Textures/UI/CarParts/" + in_name, typeof(Texture));
		part.visualVariationName = in_name;
		in_scene.Leave(part, "assignedRigidbody", "assignedB2DBody");
		if (typeof(T) != typeof(ChassisPart) && typeof(T) != typeof(Connector) && typeof(T) != typeof(RotatingJointConnector))
		{
			if (Resources.LoadAll("Prefabs/CarParts/" + in_category).Length == 1)
				defaultParts.Add(part.gameObject);
			else
				giftParts.Add(part.gameObject);
		}
		return part;
	}

	#endregion
}
