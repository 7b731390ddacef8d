// The game's Resources folder: a blank placeholder for every path that the code loads (the component and a child object
// for each field the code reads, made by the scene builder), and a blank texture for any texture path.
using System;
using System.Collections.Generic;
using System.IO;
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
		// The store's products: the coin packs that the game's server lists in its store items.
		Player.RegisterResource("unibillInventory", Named(new TextAsset("{ \"items\": [ " +
			"{ \"id\": \"com.gamestudio.locomotors.coins100\", \"localizedPrice\": \"$0.99\" }, { \"id\": \"com.gamestudio.locomotors.coins300\", \"localizedPrice\": \"$1.99\" }, " +
			"{ \"id\": \"com.gamestudio.locomotors.coins650\", \"localizedPrice\": \"$3.99\" }, { \"id\": \"com.gamestudio.locomotors.coins1500\", \"localizedPrice\": \"$6.99\" } ] }"), "unibillInventory"));
		// The game's text files (src/Assets/Resources, installed beside the player): a TextAsset each, by its path.
		string resources = Path.Combine(AppContext.BaseDirectory, "Resources");
		foreach (string file in Directory.GetFiles(resources, "*.txt", SearchOption.AllDirectories))
		{
			string path = Path.ChangeExtension(Path.GetRelativePath(resources, file), null).Replace('\\', '/');
			Player.RegisterResource(path, Named(new TextAsset(File.ReadAllText(file)), Path.GetFileName(path)));
		}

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
		in_scene.Buttons(storyLevel, "OnPlayLevelButton", "OnBackButton", "OnFriendsButton", "OnGlobalButton", "OnMyReplayButton");
		LevelButton levelButton = in_scene.Prefab<LevelButton>("LevelButton");
		Clickable(levelButton.gameObject, null, "OnLevelButton");
		levelButton.message = levelButton.GetComponent<UIButtonMessage>();
		storyLevel.levelButtonPrefab = levelButton.gameObject;
		// The cost shown beside the play button: the coin flies to it.
		storyLevel.costLabel = in_scene.Add<UILabel>("costLabel", in_scene.Child("Cost", storyLevel.transform).transform);
		storyLevel.storyLevelGroup = in_scene.Add<StoryLevelGroup>("storyLevelGroup", storyLevel.transform);
		storyLevel.storyLevelGroup.storyLeaderboard = StoryLeaderboard(in_scene, storyLevel.storyLevelGroup);

		StorePopup store = PopupPrefab<StorePopup>(in_scene, "Prefabs/UI/PopupStore", Popup.PopupPriorities.Store, null, "Popup_Cancel");
		store.androidBackPressedHandler = "OnCancel";
		// The offer wall and the video ad, hidden with the items while offline; an item is a button showing its pack and price.
		in_scene.Button("getMoreCoinsButton", store, "OnTapjoyButton");
		in_scene.Button("watchForMoreButton", store, "OnFlurryButton");
		store.spriteItemIcons = new List<string> { "store_coins_1", "store_coins_2", "store_coins_3", "store_coins_4" };
		StoreItem storeItem = in_scene.Prefab<StoreItem>("StoreItem");
		storeItem.button = Clickable(storeItem.gameObject, null, "OnStoreButtonPressed");
		storeItem.storeItemBonusParent = in_scene.Child("storeItemBonusParent", storeItem.transform);
		storeItem.storeItemBonusAmount = in_scene.Add<UILabel>("storeItemBonusAmount", storeItem.storeItemBonusParent.transform);
		store.storeItemPrefab = storeItem.gameObject;

		InvitePopup invite = PopupPrefab<InvitePopup>(in_scene, "Prefabs/UI/PopupInvite", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		invite.androidBackPressedHandler = "OnCancel";
		in_scene.Button("facebookButton", invite, "OnFacebookButtonPressed");
		// Sharing by e-mail and by SMS.
		SendEmailOnClick email = in_scene.Add<SendEmailOnClick>("emailButton", invite.transform);
		email.gameObject.AddComponent<BoxCollider>();
		email.subjectKey = "Share_Email_Subject";
		email.bodyKey = "Share_Email_Body";
		SendSMSOnClick sms = in_scene.Add<SendSMSOnClick>("smsButton", invite.transform);
		sms.gameObject.AddComponent<BoxCollider>();
		sms.bodyKey = "Share_SMS_Body";

		HtmlPopup html = PopupPrefab<HtmlPopup>(in_scene, "Prefabs/UI/PopupHtml", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		html.androidBackPressedHandler = "OnCancel";
		in_scene.Add<NGUIHTML>("Html", html.transform);

		PartInfoPopup partInfo = PopupPrefab<PartInfoPopup>(in_scene, "Prefabs/UI/PopupPartInfo", Popup.PopupPriorities.MenuGeneric, "Label_Ok", null);
		partInfo.androidBackPressedHandler = "OnAccept";
		// A line of the part's figures: its title, and a gauge or a text.
		partInfo.partInfoPrefab = in_scene.Prefab<PartInfoElement>("PartInfoElement");
		partInfo.partInfoPrefab.gameObject.layer = popupLayer;
		partInfo.partInfoPrefab.levelSlider = in_scene.Add<UISlider>("levelSlider", partInfo.partInfoPrefab.transform);
		partInfo.partInfoPrefab.levelSlider.foreground = in_scene.Add<UISprite>("Foreground", partInfo.partInfoPrefab.levelSlider.transform).transform;
		partInfo.partInfoPrefab.levelSlider.foreground.localScale = new Vector3(300f, 30f, 1f);

		Popup sendStoryChallenge = PopupPrefab<Popup>(in_scene, "Prefabs/UI/PopupSendStoryChallenge", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		sendStoryChallenge.androidBackPressedHandler = "OnCancel";
		StoryChallengeOpponentSelectionPanel friends = in_scene.Add<StoryChallengeOpponentSelectionPanel>("StoryChallengeOpponentSelectionPanel", sendStoryChallenge.transform);
		friends.createNewChallenge = false;
		friends.infiniteGridBoundsTarget = in_scene.Child("infiniteGridBoundsTarget", friends.transform);
		friends.infiniteGridBoundsTarget.AddComponent<MeshRenderer>();
		friends.infiniteGridBoundsTarget.transform.localScale = new Vector3(1600f, 1200f, 1f);
		friends.friendButtonPrefab = FriendButton(in_scene, popupLayer);

		SuccessPopup success = PopupPrefab<SuccessPopup>(in_scene, "Prefabs/UI/PopupSuccess", Popup.PopupPriorities.MenuGeneric, "Label_Ok", null);
		success.androidBackPressedHandler = "OnAccept";
		// The body's text comes in letter by letter.
		success.animLabel = in_scene.Add<SuccessPopupAnimation>("animLabel", success.transform);
		success.animLabel.refLabel = success.bodyTextLabel;
		success.bodyTextLabel.font = in_scene.Prefab<UIFont>("Font");

		TutorialSelectionPopup tutorials = PopupPrefab<TutorialSelectionPopup>(in_scene, "Prefabs/UI/Tutorials/TutorialSelectionPopup", Popup.PopupPriorities.MenuGeneric, null, "Popup_Cancel");
		tutorials.androidBackPressedHandler = "OnCancel";
		TutorialSelectionButton tutorialButton = in_scene.Prefab<TutorialSelectionButton>("TutorialSelectionButton");
		tutorialButton.viewButtonMessage = Clickable(tutorialButton.gameObject, null, "OnShowTutorialButton");
		tutorials.tutorialSelectionButtonPrefab = tutorialButton.gameObject;
		foreach (string tutorial in new string[] { "1", "2", "ChallengesUnlocked", "Rope" })
		{
			PopupPrefab<Popup>(in_scene, "Prefabs/UI/Tutorials/TutorialPopup_" + tutorial, Popup.PopupPriorities.MenuConfirmation, "Label_Ok", null).androidBackPressedHandler = "OnAccept";
		}
		// The coins tutorial: its reward is claimed, then the end of the level comes back.
		Popup coins = PopupPrefab<Popup>(in_scene, "Prefabs/UI/Tutorials/TutorialPopup_Coins", Popup.PopupPriorities.MenuGeneric, null, null);
		TutorialCoins coinsTutorial = in_scene.Add<TutorialCoins>(coins.gameObject);
		coinsTutorial.popupParent = coins;
		coinsTutorial.claimButton = in_scene.Button("claimButton", coinsTutorial, "OnCollectRewardButton");
		ButtonLabel(in_scene, coinsTutorial.claimButton, "Button_ClaimReward");
		// The dark cover with a hole around the hint, each side on its own anchor, and the hint's text.
		TutorialOverlay overlay = Resource<TutorialOverlay>(in_scene, "Prefabs/UI/Tutorials/TutorialHole");
		overlay.gameObject.layer = popupLayer;
		overlay.top = in_scene.Add<UISprite>("top", in_scene.Child("topAnchor", overlay.transform).transform).gameObject;
		overlay.bottom = in_scene.Add<UISprite>("bottom", in_scene.Child("bottomAnchor", overlay.transform).transform).gameObject;
		overlay.left = in_scene.Add<UISprite>("left", in_scene.Child("leftAnchor", overlay.transform).transform).gameObject;
		overlay.right = in_scene.Add<UISprite>("right", in_scene.Child("rightAnchor", overlay.transform).transform).gameObject;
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

	public static UILabel ButtonLabel(SceneBuilder in_scene, GameObject in_button, string in_key)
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

	// A friend's row: the name, the wins, the picture (a blank one until the friend's own comes, and when it can't be
	// fetched) and the action button.
	public static GameObject FriendButton(SceneBuilder in_scene, int in_layer)
	{
		FriendButton button = in_scene.Prefab<FriendButton>("FriendButton");
		button.gameObject.layer = in_layer;
		button.actionButton = in_scene.Child("actionButton", button.transform);
		button.friendButtonMessage = Clickable(button.actionButton, null, null);
		button.actionButtonLabel = in_scene.Add<UILabel>("actionButtonLabel", button.actionButton.transform);
		button.friendPicture = in_scene.Add<UITexture>("friendPicture", button.transform);
		button.friendPicture.mainTexture = (Texture)Load("Textures/UI/UnknownFriend", typeof(Texture));
		in_scene.Add<UISprite>("Background", button.transform);
		return button.gameObject;
	}

	// A leaderboard of a level's times, in a list that recycles its rows; each row's button plays its replay.
	public static StoryLeaderboard StoryLeaderboard(SceneBuilder in_scene, Component in_owner)
	{
		StoryLeaderboard leaderboard = in_scene.Add<StoryLeaderboard>("storyLeaderboard", in_owner.transform);
		leaderboard.targetForMessages = in_owner.gameObject;
		leaderboard.infiniteGridBoundsTarget = in_scene.Child("infiniteGridBoundsTarget", leaderboard.transform);
		leaderboard.infiniteGridBoundsTarget.AddComponent<MeshRenderer>();
		leaderboard.infiniteGridBoundsTarget.transform.localScale = new Vector3(1600f, 1200f, 1f);
		StoryLeaderboardScore score = in_scene.Prefab<StoryLeaderboardScore>("FriendScore");
		score.gameObject.layer = in_owner.gameObject.layer;
		score.button = Clickable(in_scene.Child("button", score.transform), null, "OnFriendReplayButton");
		leaderboard.friendScorePrefab = score.gameObject;
		return leaderboard;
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

		Part<Connector>(in_scene, "Connectors", "Connector", new Vector3(0.25f, 0.25f, 1f), 0.1f);
		// The hinge: an arm standing on the chassis, whose collider's centre is the joint that a new line starts from.
		CapsuleCollider hinge = Part<RotatingJointConnector>(in_scene, "Hinge", "RotatingJointConnector", Vector3.zero, 0.3f).gameObject.AddComponent<CapsuleCollider>();
		hinge.center = new Vector3(0f, 0.5f, 0f);
		hinge.radius = 0.2f;
		hinge.height = 1f;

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
			// Across the vehicle, a little wider than the chassis: a touch on the wheel finds it before the beam behind.
			wheelCollider.height = 1.2f;
			wheelCollider.direction = 2;
			wheel.suspensionPrefab = suspension;
			wheel.suspensionAttachDistance = 1.2f;
			wheel.minSuspensionForce = 50f;
			wheel.maxSuspensionForce = 200f;
			wheel.minSuspensionHz = 2f;
			wheel.maxSuspensionHz = 6f;
			wheel.B2DSpringDamping = 0.5f;
			wheel.sortIndex = i;
		}

		string[] engines = { "GoodEngine", "TractorEngine" };
		for (int i = 0; i < engines.Length; i++)
		{
			Engine engine = Part<Engine>(in_scene, "Engines", engines[i], new Vector3(0.5f, 0.4f, 1.2f), 2f + i);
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
			EnergySource tank = Part<EnergySource>(in_scene, "Energy", tanks[i], i == 0 ? new Vector3(0.6f, 0.6f, 1.5f) : new Vector3(0.4f, 0.4f, 1.2f), i == 0 ? 1.5f : 0.5f);
			tank.initialEnergy = i == 0 ? 30f : 10f;
			tank.sortIndex = i == 0 ? 2 : 0;
		}

		string[] cockpits = { "Cockpit_Racer", "Cockpit_Truck" };
		for (int i = 0; i < cockpits.Length; i++)
		{
			SimpleVehiclePart cockpit = Part<SimpleVehiclePart>(in_scene, "Cockpits", cockpits[i], new Vector3(0.6f, 0.6f, 1.2f), 1f + 0.5f * i);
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

	// A part of a category: its mass, its collider (a box of that size, none for a size of zero; a part mounted on a beam is
	// deeper than the beam, so that a touch finds it first), its renderer and the glow shown while it is valid; the first
	// of each category is unlocked from the start, the others are gifts.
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
			// Two looks (variations), each a model under Models/Cars.
			part.visualVariationCount = 1;
			for (int variation = 0; variation <= part.visualVariationCount; variation++)
			{
				GameObject model = in_scene.NewAsset(in_name + "_" + variation.ToString("00"));
				model.layer = carLayer;
				in_scene.Add<MeshRenderer>("Model", model.transform).sharedMaterial = mesh.sharedMaterial;
				Player.RegisterResource("Models/Cars/" + model.name, model);
			}
			if (Resources.LoadAll("Prefabs/CarParts/" + in_category).Length == 1)
				defaultParts.Add(part.gameObject);
			else
				giftParts.Add(part.gameObject);
		}
		return part;
	}

	#endregion
}
