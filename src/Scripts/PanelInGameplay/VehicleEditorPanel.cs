/*
 * Drives the in-game vehicle editor screen: it builds a wheel of part-category buttons, opens
 * pop-up lists of parts and their visual variations, and passes the chosen part and mode to a
 * VehicleEditor. OnActivate rebuilds the wheel from the category list and the player's saved
 * choices, and Update keeps the buttons, the sliding parts list, tutorials and timed hints in step
 * with the editor and vehicle. Chosen prefabs and variations are stored per category and per
 * prefab in the "Vehicles" section of Minority.SerializeToFile.PlayerPrefs, which is saved before
 * leaving for play, the menu or the level view. A Wwise sound bank is loaded on activation and
 * unloaded on deactivation or destruction.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using Holoville.HOTween;

public class VehicleEditorPanel : BasePanel
{
    /// <summary>
    /// Pairs a part category with the prefab its wheel button shows when the player has saved no
    /// choice; prefabTexture is filled in Awake.
    /// </summary>
    public class PartDefinition
    {
        public PartDefinition(string in_defaultPartPrefabName, string in_categoryName)
        {
            defaultPartPrefabName = in_defaultPartPrefabName;
            categoryName = in_categoryName;
        }
        public string defaultPartPrefabName;
        public string categoryName;
        public Texture prefabTexture;
    }

	// properties
	/// <summary>
	/// Editor this panel is operating on.
	/// </summary>
	public VehicleEditor editor;

    /// <summary>
    /// What's the vehicle attached to the display?
    /// </summary>
    public TestVehicleInput vehicle;

    public TweenAlpha titleTween;
    public TweenScale commonGlowScale;

    // public - buttons
    public GameObject disabledPlayButton;
    public GameObject playButton;
    public TweenScale playButtonTween;
    public GameObject undoButton;
    public GameObject drawButton;
    public GameObject moveButton;
    public GameObject eraseButton;
    public UILabel objectiveLabel;
    public UISprite objectiveIcon;
    public GameObject hiddenOnShowLevel;
    public GameObject dropIndicatorPosition;
	public GameObject menuButton;
    public Transform titleHeaderBGParent;

	/// <summary>
	/// Where the list of draggable prefabs is placed by the editor.
	/// </summary>
	public Transform availableSpotsParent;
    public Transform availableSpotsListParent;
    public Transform rootLeftDecoration;

	// runtime data
	// stores transforms in the wheel spots where you can select your prefabs
	List<Transform> availableListSpots = new List<Transform>();
	
	private GameObject tempListParent;

	// stuff for handling pressing of a modal-list of parts to choose from
	/// <summary>
	/// This is an instance of a button meant for a selection list. Allows for seeing very 
	/// simple information but not interacted on directly with the mouse, awaiting results
	/// from the list.
	/// </summary>
	public GameObject partButtonPrefab;

	public UIGrid	subPartsSelectionList;

	public UIAnchor subPartsListAnchor;

    public UILabel subPartTitleLabel;

	private GameObject subPartsListAnchorObject;

    public UIWidget subSelectionListArea;

    public GameObject variationsSelectionListAnchor;
    public UIGrid variationsSelectionList;

    private Texture blackTexture;

	/// <summary>
	/// The last chosen part, will be null controlling whether the list is shown or not.
	/// </summary>
    [HideInInspector]
	public PartButton			lastPressedCategoryButton;
	private PartButton			lastPressedSubPartButton;

    // properties
    bool showingPartsList = true;
    Vector3 partsListVisiblePosition;
    Vector3 partsListHiddenPosition;

    Vector3 rootLeftDecorationVisiblePosition;
    Vector3 rootLeftDecorationHiddenPosition;
    bool wasShowingLevel = false;

    // hints
    public TweenPosition drawChassisHint;
    private float timeSinceLastDrawChassisHint = 0f;
    public float timeForDrawChassisHint = 3f;

    public TweenPosition partPlacementHint;
    private float timeSinceLastPartPlacementHint = 0f;
    public float timeForPartPlacementHint = 3f;

    private bool soundBankLoaded = false;    

    private bool didUndo = false;

    public GameObject copyToClipboardButton;
    public GameObject pasteFromClipboardButton;

	/// <summary>
	/// The order of this list sets each category's order index, and so which wheel spot its button
	/// lands in; PositionOnWheelSelector needs at least this many spots (five) or the extra buttons
	/// stay unplaced.
	/// </summary>
	List<PartDefinition> partDefinitions = new List<PartDefinition> 
	{
		new PartDefinition("Cockpit_Racer", "Cockpits"),
		new PartDefinition("GoodEngine", "Engines"),
		new PartDefinition("HugeGasTank", "Energy"),
		new PartDefinition("Wheel", "Wheels"),
		new PartDefinition("RotatingJointConnector", "Hinge"),
	};

    /// <summary>
    /// Useful little function for comparing names of a transform.
    /// </summary>
    /// <returns>The spots comparer.</returns>
    /// <param name="a">The left side.</param>
    /// <param name="b">The right side.</param>
    int SortSpots(Transform a, Transform b)
    {
        // Spot names are read as integers so that "10" sorts after "2"; a name that does not parse
        // counts as 0. Example: a = "3", b = "1" gives 3 - 1 = 2, so "1" comes first.
        int aInt = 0;
        int bInt = 0;
        int.TryParse(a.name, out aInt);
        int.TryParse(b.name, out bInt);

        return aInt - bInt;
    }

	public override bool AllowCurrencyPanel()
	{
		return false;
	}

    public override bool AllowPlayerInfoPanel()
    {
        return false;
    }
	
	/// <summary>
	/// The key is "SavedPrefab_" plus the category, e.g. "SavedPrefab_Engines"; it is written to
	/// the "Vehicles" section, which is saved to file by the play, menu and show-level handlers.
	/// </summary>
	public void SavePrefabForCategory(string in_category, string in_prefab)
	{
		// save it
		Minority.SerializeToFile.PlayerPrefs.SetString("SavedPrefab_" + in_category, in_prefab, "Vehicles");
	}

	public void SaveVariationForPrefab(string in_prefab, int in_variation)
	{
		// Variations are keyed by prefab name rather than by category, so each prefab remembers
		// its own look.
		Minority.SerializeToFile.PlayerPrefs.SetInt("SavedVariation_" + in_prefab, in_variation, "Vehicles");
	}

    public string GetSavedPrefabForCategory(string in_category)
    {
		// in_category must be one of the categories in partDefinitions, because without a saved
		// value the default is looked up there.
		if (Minority.SerializeToFile.PlayerPrefs.HasKey("SavedPrefab_" + in_category, "Vehicles"))
		{
			return Minority.SerializeToFile.PlayerPrefs.GetStringForSection("SavedPrefab_" + in_category, "Vehicles");
		}
		else
		{
			// there is nothing saved, restore to the default value of prefab used for the category
			PartDefinition pd = partDefinitions.Find(x => x.categoryName == in_category);
			return pd.defaultPartPrefabName;
		}
    }

	public int GetSavedVariationForPrefab(string in_prefab)
	{
		// With no saved value the first variation, index 0, is used.
		if (Minority.SerializeToFile.PlayerPrefs.HasKey("SavedVariation_" + in_prefab, "Vehicles"))
		{
			return Minority.SerializeToFile.PlayerPrefs.GetInt("SavedVariation_" + in_prefab, "Vehicles");
		}
		else
		{
			return 0;
		}
	}

    protected override void Awake()
    {
        // base.Awake runs first so the panel's base setup is done before this class reads its own
        // references.
        base.Awake();

        // Preload textures
        blackTexture = (Texture)Resources.Load("Textures/BlackTexture");
        foreach (PartDefinition pd in partDefinitions)
        {
            // Textures are looked up by each category's default prefab name under
            // Textures/UI/CarParts; a missing texture falls back to the black texture so
            // prefabTexture is never left null.
            pd.prefabTexture = (Texture)Resources.Load("Textures/UI/CarParts/" + pd.defaultPartPrefabName);

            if (pd.prefabTexture == null)
            {
                pd.prefabTexture = blackTexture;
            }
        }
        // The list's layout position is taken as the visible one; the hidden one is 400 units to
        // the left, and Update slides between the two.
        partsListVisiblePosition = availableSpotsListParent.localPosition;
        partsListHiddenPosition = partsListVisiblePosition - new Vector3(400, 0, 0);

        // rootLeftDecoration is optional; without it only the parts list slides and category
        // buttons get no spot position.
        if (rootLeftDecoration != null)
        {
            rootLeftDecorationVisiblePosition = rootLeftDecoration.transform.localPosition;
            rootLeftDecorationHiddenPosition = rootLeftDecorationVisiblePosition - Vector3.right * 400;
        }
    }

    protected override void Start()
    {
        base.Start();
        
        // Both clipboard buttons are switched off at start, and nothing else in this class turns
        // them back on.
        copyToClipboardButton.SetActive(false);
        pasteFromClipboardButton.SetActive(false);
    }

    /// <summary>
    /// Creates a part prefab, positions it in the place component specified.
    /// </summary>
    /// <returns>The part prefab instance.</returns>
    /// <param name="in_prefabName">The prefab name, not including folder structure.</param>
    /// <param name="in_parentName">The parent category folder.</param>
    /// <param name="in_parent">The parent to put the created part under.</param>
    GameObject CreateAndAddPartButton(string in_prefabName, string in_parentName, int in_variation, Transform in_parent, int in_order = -1, bool in_subSelectionList = false, bool in_variationSelection = false)
    {
        // vehicle must already be set, since its level name picks the chapter; OnActivate assigns
        // it before building any button.
        ChapterData chapterData = LevelsManager.Instance.GetChapterData(vehicle.levelName);
		// the chapter may override the cockpit prefab to use
		if ((in_parentName == "Cockpits") && (chapterData != null) && (chapterData.cockpitPrefabToUse != null))
		{
			in_prefabName = chapterData.cockpitPrefabToUse.name;
		}
		
        GameObject buttonObject = Instantiate(partButtonPrefab) as GameObject;
        PartButton partButton = buttonObject.GetComponent<PartButton>();

        // The parent is set before scale and position so both are applied relative to the new
        // parent.
        buttonObject.transform.parent = in_parent;
        buttonObject.transform.localScale = Vector3.one;
        buttonObject.transform.localPosition = Vector3.zero;

        Transform categorySelectionSpotPosition = null;
        // Only main wheel buttons get a spot from rootLeftDecoration; the child looked up is named
        // one above the order, so order 0 looks for a child named "1".
        if (!in_subSelectionList && !in_variationSelection && rootLeftDecoration != null)
        {
            categorySelectionSpotPosition = rootLeftDecoration.FindChild((in_order + 1).ToString());
        }
        partButton.Setup(this, in_prefabName, in_parentName, in_variation, in_subSelectionList, in_variationSelection, categorySelectionSpotPosition);
        
        // Buttons with an order get a name that starts with it, e.g. order 2 gives "2" followed by
        // the prefab's name; buttons built with the default -1 keep the instantiated name.
        if (in_order != -1)
        {
            buttonObject.name = in_order.ToString() + partButtonPrefab.name;
        }
        return buttonObject;
    }
	
	
	protected override void OnDeactivate()
	{
		// The sound bank is only unloaded while the sound engine is up; the hand-holding tutorial
		// is ended and dropped so the next activation can start a new one.
		base.OnDeactivate();

        if (AkSoundEngine.IsInitialized())
        {
            Term();
        }

        if (handHoldingTutorial != null)
        {
            handHoldingTutorial.EndTutorial();
            handHoldingTutorial = null;
        }
	}

    private void OnDestroy()
    {
        // Destruction goes through the same cleanup as deactivation, so the bank and tutorial are
        // released even if the panel is never deactivated first.
        OnDeactivate();
    }

    void Term()
    {
        // The flag is cleared before unloading, so a second call does nothing until LoadSoundbanks
        // sets it again.
        if (soundBankLoaded)
        {
            soundBankLoaded = false;
            if (AkSoundEngine.IsInitialized())
            {
                System.IntPtr bankPtr = System.IntPtr.Zero;
                MinorityWwise.UnloadBank("Editor", bankPtr);
            }
        }

    }

    public void LoadSoundbanks()
    {
        // The flag stops the bank being loaded twice across repeated activations; Term clears it.
        if (!soundBankLoaded)
        {
            uint bankID;
            MinorityWwise.LoadBank("Editor", -1, out bankID);

            soundBankLoaded = true;
        }
    }

	protected override void OnActivate()
	{
		base.OnActivate();

        // Update uses this time to delay the automatic tutorial by timeForTutorialCheck seconds.
        onActivateTime = Time.realtimeSinceStartup;

        if (AkSoundEngine.IsInitialized())
        {
            LoadSoundbanks();
        }

        // The holder for the wheel buttons and the sorted spot list are built only on the first
        // activation; later activations reuse them.
        if (tempListParent == null)
        {
            // build the list of selectable parts
            tempListParent = new GameObject();
            tempListParent.transform.parent = this.transform;
            tempListParent.transform.localPosition = Vector3.zero;
            tempListParent.transform.localScale = Vector3.one;

            Minority.Util.GetAllDirectChildren(availableSpotsParent, ref availableListSpots);

            availableListSpots.Sort(SortSpots);
        }

        // Coming back from the level view skips the title animation; the flag is then cleared so
        // the next normal activation plays it again.
        if (!wasShowingLevel)
        {
            titleTween.Reset();
            titleTween.Play(true);
        }
        wasShowingLevel = false;

		menuButton.SetActive (LevelsManager.Instance.InitialFlowCompleted ());
        hiddenOnShowLevel.SetActive(true);

        // hook into the singletons
        if (!editor)
        {
            editor = (VehicleEditor)FindObjectOfType(typeof(VehicleEditor));
        }
        if (!vehicle)
        {
            vehicle = editor.vehicle;
        }

        //remove all children segments
        foreach (Transform spot in availableListSpots)
        {
            Minority.Util.RemoveChildren(spot);
        }

        Minority.Util.RemoveChildren(subPartsSelectionList.transform);

        // Both pop-up lists start closed on each activation.
        subPartsListAnchorObject = subPartsListAnchor.gameObject;
        subPartsListAnchorObject.SetActive(false);
        variationsSelectionListAnchor.SetActive(false);

        int orderIndex = 0;
        // Each category button shows the player's saved prefab and that prefab's saved variation,
        // or the defaults when nothing is saved.
        foreach (PartDefinition part in partDefinitions)
        {
            
			// get the prefab that should be used
			string prefabName = GetSavedPrefabForCategory(part.categoryName);
			// get the saved prefab-variation (graphic) to use for the prefab
			int variation = GetSavedVariationForPrefab(prefabName);
			// create and add this to the hierarchy
            CreateAndAddPartButton(prefabName, part.categoryName, variation, tempListParent.transform, orderIndex);

			orderIndex++;
        }

        // The new buttons are made under tempListParent and then moved into the wheel spots, in
        // partDefinitions order.
        PositionOnWheelSelector();

        UpdateAvailableButtons();

        // Challenge games show the first current objective, so currentObjectives must hold at
        // least one entry there; other game types hide the objective row.
        if (GameManager.Instance.gameType == GameType.Challenge)
        {
            objectiveIcon.transform.parent.gameObject.SetActive(true);
            objectiveIcon.spriteName = ObjectiveManager.Instance.currentObjectives[0].GetObjectiveIconName();
            objectiveLabel.text = ObjectiveManager.Instance.currentObjectives[0].GetObjectiveTitle();
        }
        else
        {
            objectiveIcon.transform.parent.gameObject.SetActive(false);
        }

        // The old drop indicator is cleared first so indicators do not pile up across activations.
        Minority.Util.RemoveChildren(dropIndicatorPosition.transform);
        if (vehicle.levelDropZone != null)
        {   
            GameObject indicator = vehicle.levelDropZone.SpawnDropIndicator();
            if (indicator != null)
            {
                indicator.transform.parent = dropIndicatorPosition.transform;
                indicator.transform.localPosition = Vector3.zero;
            }
        }

        // With no parts placed, the list starts off-screen; Update slides it in once a part
        // exists.
        if (vehicle.allParts.Count == 0)
        {
            availableSpotsListParent.localPosition = partsListHiddenPosition;
        }

        drawChassisHint.gameObject.SetActive(false);
        partPlacementHint.gameObject.SetActive(false);
        // After the initial flow the chassis hint waits the full timeForDrawChassisHint; before
        // it, it appears after 0.5 seconds.
        timeSinceLastDrawChassisHint = LevelsManager.Instance.InitialFlowCompleted() ? timeForDrawChassisHint : 0.5f;
        timeSinceLastPartPlacementHint = timeForPartPlacementHint;

        string localizedLevelName = LevelsManager.Instance.LocalizedLevelName(GameManager.Instance.vehicle.levelName);
        int levelIndex, chapterIndex;
        LevelsManager.Instance.GetLevelIndices(GameManager.Instance.vehicle.levelName, out chapterIndex, out levelIndex);
        // Level indices count from zero, so the title shows them one higher: index 0 of "Canyon"
        // reads "1. Canyon".
        levelIndex++;
        levelTitle.text = string.Format("{0}. {1}", levelIndex, localizedLevelName);

        // The undo button is placed at once here, without the tween UpdateAvailableButtons uses
        // for later changes: at 0 when undo is possible, otherwise offsetUndoButttonHidden
        // (default -300).
        undoButton.transform.localPosition = new Vector3(undoButton.transform.localPosition.x, editor.CanUndo() ? 0 : offsetUndoButttonHidden);

        // Campaign and other game types use different vertical scales for the title background: 1
        // and 1.75.
        if (GameManager.Instance.gameType == GameType.Campaign)
        {
            titleHeaderBGParent.localScale = new Vector3(1.5f, 1f, 1f);
        }
        else
        {
            titleHeaderBGParent.localScale = new Vector3(1.5f, 1.75f, 1f);
        }

        SetTutorialButtonTweenActive(shouldTweenTutorialButton);
        handHoldingTutorial = null;
	}

    /// <summary>
    /// When the tween is switched off the sprite is set back to white, so it does not stay at
    /// whatever tint the tween last gave it.
    /// </summary>
    void SetTutorialButtonTweenActive(bool in_active)
    {
        tutorialButtonTween.enabled = in_active;

        if (!in_active)
        {
            tutorialButtonSprite.color = Color.white;
        }
    }

    /// <summary>
    /// Positions the part prefabs evenly distributed across the wheel selector area.
    /// </summary>
    private void PositionOnWheelSelector()
    {
        // The children are first copied to a list because reparenting them changes
        // tempListParent's own child list during the loop.
        List<Transform> buttonList = new List<Transform>();
        Minority.Util.GetAllDirectChildren(tempListParent.transform, ref buttonList);

        int availableListSpotsParentIndex = 0;
        foreach (Transform button in buttonList)
        {
            // The i-th button goes to the i-th sorted spot; once spots run out, the rest stay
            // under tempListParent and a warning is logged for each.
            if (availableListSpotsParentIndex < availableListSpots.Count)
            {
                button.parent = availableListSpots[availableListSpotsParentIndex];
                button.localPosition = Vector3.zero;
                button.localScale = Vector3.one;

                availableListSpotsParentIndex++;
            }
            else
            {
                Debug.LogWarning("There are too many object types for the selector wheel.");
            }
        }
    }

    public void HandleMenuRequest()
    {
        // In a campaign, leaving asks for confirmation: the yes button calls RequestBackToMenu and
        // the no button has no callback. Other game types leave at once.
        if (GameManager.Instance.gameType == GameType.Campaign)
        {
            string title = Localization.instance.Get("Popup_Warning");
            string description = Localization.instance.Get("Popup_ConfirmLostOfCoins_Description");

            string yes = Localization.instance.Get("Button_BackToMenu");
            string no = Localization.instance.Get("Popup_Cancel");

            PopupManager.instance.InsertYesNoPopup(description, title, yes, no, RequestBackToMenu, null);
        }
        else
        {
            RequestBackToMenu();
        }
    }

    public override void OnAndroidBackButton()
    {
        // The back key does nothing while a hand-holding tutorial runs; otherwise it closes the
        // innermost open list first, variations before sub-parts, and only then asks for the menu.
        if (handHoldingTutorial != null)
        {
            return;
        }

        if (variationsSelectionListAnchor.activeInHierarchy)
        {
            HideVariationsList();
        }
        else if (subPartsListAnchorObject.activeInHierarchy)
        {
            HideSubPartsList();
        }
        else if (menuButton.activeInHierarchy)
        {      
            HandleMenuRequest();
        }
    }

    public void OnMenuButton(GameObject in_button)
    {
        HandleMenuRequest();
    }

    void RequestBackToMenu()
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
        }

        // save prefs
        Minority.SerializeToFile.PlayerPrefs.SaveSection("Vehicles");
		editor.TryMenu();
    }

    public void OnDrawButton(GameObject in_button)
    {
		// The selection sound plays only when the editor accepts the mode change.
		if (editor.TrySetMode(VehicleEditor.EditorMode.Draw))
		{
            if (AkSoundEngine.IsInitialized())
            {
                AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SELECTION, gameObject);
            }
		}
    }

    public void OnMoveButton(GameObject in_button)
    {
		if (editor.TrySetMode(VehicleEditor.EditorMode.Move))
		{
            if (AkSoundEngine.IsInitialized())
            {
                AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SELECTION, gameObject);
            }
		}
    }

    public void OnEraseButton(GameObject in_button)
    {
		if (editor.TrySetMode(VehicleEditor.EditorMode.Erase))
		{
            if (AkSoundEngine.IsInitialized())
            {
                AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SELECTION, gameObject);
            }
		}
    }

    public void OnUndoButton(GameObject in_button)
    {
		if (editor.TryUndo())
		{
            // The flag makes the next Update skip the parts-list slide sound, since an undo can
            // add or remove the last part.
            didUndo = true;
		}
    }

    public void OnPlayButton(GameObject in_button)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_START_GAMEPLAY, gameObject);
        }

        // save prefs :D
        Minority.SerializeToFile.PlayerPrefs.SaveSection("Vehicles");
        
        editor.TryPlay();
    }

    public void OnDisabledPlayButton(GameObject in_button)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
        }

        string desc = string.Empty;

        // Explains why play is off, checking in order: nothing placed, then each part type's
        // requirement, then cockpit, separate bodies and a powered wheel; only the first problem
        // found is shown.
        if (vehicle.allParts.Count == 0)
        {
            desc = "NothingPlaced";
        }
        else
        {
            bool okay = true;

            foreach (VehiclePartType type in vehicle.partTypes)
            {
                // Required types need at least one placed child; RequiredOnce types need exactly
                // one. Example: a RequiredOnce type with two children gives "Missing" plus the
                // type's name.
                if ((type.requirement == PartRequirement.Required
                        && type.parent.transform.childCount == 0)
                    || (type.requirement == PartRequirement.RequiredOnce
                        && type.parent.transform.childCount != 1))
                {
                    desc = "Missing" + type.name;
                    okay = false;
                    
                    break;
                }
            }

            if (okay)
            {
                if (!vehicle.HasCockpit())
                {
                    desc = "MissingCockpit";
                }
                else if (vehicle.editor.hasSeparateBodies)
                {
                    desc = "SeparateBodies";
                }
                else if (!vehicle.HasPoweredWheel())
                {
                    desc = "NoPoweredWheel";
                }
            }
        }

        // The found reason selects localization keys such as "DisabledPlay_NoPoweredWheel_Body"
        // and "_Title"; if nothing is found, no popup appears.
        if (desc != string.Empty)
        {
            PopupManager.instance.InsertOkPopup(Localization.instance.Get("DisabledPlay_" + desc + "_Body"), 
                Localization.instance.Get("DisabledPlay_" + desc + "_Title"));
        }
    }

    public void OnShowLevelButton(GameObject in_button)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }

		// save prefs :D
		Minority.SerializeToFile.PlayerPrefs.SaveSection("Vehicles");

        // The flag tells the next OnActivate that the player is returning from the level view, so
        // the title animation is skipped.
        wasShowingLevel = true;
        hiddenOnShowLevel.SetActive(false);
        vehicle.RequestLevelView();
        MainMenuManager.instance.ShowPanel(MainMenuManager.instance.interfacePanel);
    }

    /// <summary>
    /// Clearing lastPressedCategoryButton marks the sub-parts list as closed; the category button
    /// is told it is no longer active first.
    /// </summary>
    public void HideSubPartsList()
    {
        Minority.Util.RemoveChildren(subPartsSelectionList.transform);
        subPartsListAnchorObject.SetActive(false);
        if (lastPressedCategoryButton != null)
        {
            lastPressedCategoryButton.PartCategoryActivated(false);
        }
        lastPressedCategoryButton = null;
    }

    /// <summary>
    /// Clearing lastPressedSubPartButton makes later variation clicks do nothing until
    /// ShowVariations sets it again.
    /// </summary>
    public void HideVariationsList()
    {
        Minority.Util.RemoveChildren(variationsSelectionList.transform);
        
        variationsSelectionListAnchor.SetActive(false);

        lastPressedSubPartButton = null;
    }

	/// <summary>
	/// Called when a part is picked from the pop-up list of options. This should close the modal list
	/// then assigned the part to the spot it was closed from.
	/// </summary>
	/// <param name="in_button">Game object.</param>
    public void OnPartButtonClick(GameObject in_button)
    {
        PartButton partButton = in_button.GetComponent<PartButton>();

        // A pick counts only while a category list is open; it saves the prefab for the category
        // and shows it on that category's wheel button.
        if (partButton && lastPressedCategoryButton)
        {
            SavePrefabForCategory(partButton.parentName, partButton.prefabName);
            lastPressedCategoryButton.Setup(this, partButton.prefabName, partButton.parentName, partButton.variationIndex, false, false, null);
			HideSubPartsList();
		}
    }

	/// <summary>
    /// Pops up a selection list of parts that wouldn't conflict their to reasonable results.
	/// </summary>
	/// <param name="in_button">Game object.</param>
    public void OnPartCategoryButtonClick(GameObject in_button)
    {
        PartButton partButton = in_button.GetComponent<PartButton>();

        if (partButton)
        {
            // Any previously active category is deactivated and the sub-parts list emptied,
            // whether the list is then reopened or closed.
            if (lastPressedCategoryButton != null)
            {
                lastPressedCategoryButton.PartCategoryActivated(false);
            }
            Minority.Util.RemoveChildren(subPartsSelectionList.transform);
            // This toggles: pressing the open category again, a cockpit or a category without
            // sub-parts closes the list; any other category opens its own list.
            if (lastPressedCategoryButton == partButton || partButton.isCockpit || !partButton.hasSubParts)
            {
                partButton.PartCategoryActivated(false);
                if (lastPressedCategoryButton == partButton)
                {
                    //Remove 
                    AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SUBLIST_CLOSE, gameObject);
                }
                subPartsListAnchorObject.SetActive(false);
                lastPressedCategoryButton = null;
            }
            else
            {
                // add
                partButton.PartCategoryActivated(true);

                if (AkSoundEngine.IsInitialized())
                {
                    AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SUBLIST_OPEN, gameObject);
                }

                subPartsListAnchorObject.SetActive(true);
                subPartsListAnchor.widgetContainer = partButton.subPartsListAnchor;

                if (subPartTitleLabel != null)
                {
                    subPartTitleLabel.text = Localization.instance.Get("Label_" + partButton.parentName);
                }

                // Every prefab in the category's Resources folder becomes a button, ordered by its
                // sortIndex, and also feeds the maximum part stats.
                Object[] parts = Resources.LoadAll("Prefabs/CarParts/" + partButton.parentName);

                foreach (GameObject part in parts)
                {
                    BaseVehiclePart vehiclePart = part.GetComponent<BaseVehiclePart>();
                    UpdateMaxValues(vehiclePart);
                    string prefabName = part.name;
                    int variationIndex = GetSavedVariationForPrefab(prefabName);
                    CreateAndAddPartButton(prefabName, partButton.parentName, variationIndex, subPartsSelectionList.transform, vehiclePart.sortIndex, true);
                }

                subPartsSelectionList.Reposition();
                lastPressedCategoryButton = partButton;
            }
        }
    }

    /// <summary>
    /// Keeps running maximums of engine and energy stats over every part listed; starting at -1,
    /// the first non-negative value replaces it. Example: engine forces 50 then 80 leave
    /// maxEngineForce at 80. Within this class the values only grow.
    /// </summary>
    void UpdateMaxValues(BaseVehiclePart in_part)
    {
        Engine engine = in_part as Engine;
        if (engine != null)
        {
            if (engine.maxForce > maxEngineForce)
                 maxEngineForce = engine.maxForce;
            
            if (engine.maxSpeed > maxEngineSpeed)
                 maxEngineSpeed = engine.maxSpeed;
            
            if (engine.massOrDensity > maxEngineMass)
                 maxEngineMass = engine.massOrDensity;
            
            if (engine.consumptionPerSecond > maxEngineEnergyConsumption)
                 maxEngineEnergyConsumption = engine.consumptionPerSecond;
        }

        EnergySource energy = in_part as EnergySource;
        if (energy != null)
        {
            if (energy.initialEnergy > maxEnergyAmount)
                maxEnergyAmount = energy.initialEnergy;

            if (energy.massOrDensity > maxEnergyMass)
                maxEnergyMass = energy.massOrDensity;
        }
    }

    public static string GetStrippedPartName(string in_partName)
    {
        // Drops everything from the first underscore on: "Cockpit_Racer" gives "Cockpit". A name
        // with no underscore, or one starting with it, is returned unchanged.
        int firstIndexOf = in_partName.IndexOf('_');
        return firstIndexOf > 0 ? in_partName.Substring(0, firstIndexOf) : in_partName;
    }

    public void OnPartVariationButtonClick(GameObject in_button)
    {
        PartButton partButton = in_button.GetComponent<PartButton>();

        // Works only while a variations list is open; the sub-part button is updated before
        // HideVariationsList clears it, then the same button is handed to OnPartButtonClick to
        // save the prefab for the category.
        if (partButton && lastPressedSubPartButton)
        {
			SaveVariationForPrefab(partButton.prefabName, partButton.variationIndex);
            lastPressedSubPartButton.Setup(this, partButton.prefabName, partButton.parentName, partButton.variationIndex, true, false, null);
            HideVariationsList();
            OnPartButtonClick(in_button);
        }
    }

    public void OnPartButtonMovedOutOfSelectionArea(GameObject in_button)
    {
        PartButton partButton = in_button.GetComponent<PartButton>();

        // Dragging a button out of its list makes it the editor's current part right away.
        editor.TrySetCurrentPrefab(partButton.prefabName, partButton.parentName, partButton.variationIndex);

        // A drag from a pop-up list also commits the choice: sub-part buttons commit the prefab,
        // variation buttons commit the variation and prefab. Both lists are then closed either
        // way.
        if (partButton.subPartSelection)
        {
            OnPartButtonClick(in_button);
        }
        else if (partButton.variationSelection)
        {
            OnPartVariationButtonClick(in_button);
            OnPartButtonClick(in_button);
        }

        HideSubPartsList();
        HideVariationsList();
    }

	void UpdateAvailableButtons()
	{
        bool canPlay = editor.CanPlay();

        // The undo button is tweened only when its state changes; any running tween on it is
        // stopped first so two moves do not fight. It slides to 0 or offsetUndoButttonHidden over
        // 0.75 seconds.
        if (editor.CanUndo() != previousUndoButtonState)
        {
            HOTween.Kill(undoButton.transform);
            HOTween.To(undoButton.transform, 0.75f, new TweenParms()
                .Prop("localPosition", new Vector3(undoButton.transform.localPosition.x, editor.CanUndo() ? 0 : offsetUndoButttonHidden, undoButton.transform.localPosition.z))
            );
        }

        previousUndoButtonState = editor.CanUndo();

        // The play button's pop animation restarts only when it changes from off to on, not every
        // frame; the disabled play button always takes the opposite state.
        if (playButton.activeSelf != canPlay)
        {
            playButton.SetActive(canPlay);
            if (canPlay)
            {
                playButtonTween.Reset();
                playButtonTween.Play(true);
            }
		}
        disabledPlayButton.SetActive(!canPlay);

        UICheckbox checkBox = null;
        // Only the checkbox for the current mode is checked here; a mode other than these three
        // checks none.
        switch (editor.mode)
        {
            case VehicleEditor.EditorMode.Draw:
                checkBox = drawButton.GetComponent<UICheckbox>();
                break;
            case VehicleEditor.EditorMode.Move:
                checkBox = moveButton.GetComponent<UICheckbox>();
                break;
            case VehicleEditor.EditorMode.Erase:
                checkBox = eraseButton.GetComponent<UICheckbox>();
                break;
        }

        if (checkBox)
        {
            checkBox.isChecked = true;
        }
	}

    void Update()
    {
        // Buttons are refreshed only when firstTouchId is -1, so they do not change while a touch
        // is in progress.
        if (editor.firstTouchId == -1)
        {
            UpdateAvailableButtons();
        }

        var nothingGrabbed = editor.grabbedPart == null;

        // The shared glow is only toggled when its state changes: on with nothing grabbed, off
        // while a part is held.
        if (nothingGrabbed != commonGlowScale.enabled)
        {
            commonGlowScale.enabled = nothingGrabbed;
        }

        // The parts list is shown once at least one part is placed; the slide waits while
        // firstTouchId is not -1, and showingPartsList remembers the last state used.
        bool showPartsList = vehicle.allParts.Count > 0;
        
        if (showPartsList != showingPartsList && editor.firstTouchId == -1)
        {
            if (showPartsList)
            {
                TweenPosition.Begin(availableSpotsListParent.gameObject, 0.2f, partsListVisiblePosition);

                if (rootLeftDecoration != null)
                {
                    // The slide sound is skipped on the frame after an undo; didUndo is cleared
                    // every frame below, so it only mutes that one frame.
                    if (!didUndo)
                    {
                        if (AkSoundEngine.IsInitialized())
                        {
                            AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SUBLIST_IN, gameObject);
                        }
                    }

                    TweenPosition.Begin(rootLeftDecoration.gameObject, 0.2f, rootLeftDecorationVisiblePosition);
                }
            }
            else
            {
                if (!didUndo)
                {
                    if (AkSoundEngine.IsInitialized())
                    {
                        AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_SUBLIST_OUT, gameObject);
                    }
                }

                TweenPosition.Begin(availableSpotsListParent.gameObject, 0.2f, partsListHiddenPosition);

                if (rootLeftDecoration != null)
                {
                    TweenPosition.Begin(rootLeftDecoration.gameObject, 0.2f, rootLeftDecorationHiddenPosition);
                }
            }

            showingPartsList = showPartsList;
        }
        didUndo = false;


		// tutorial dialog
        if (!vehicle.editorLevelTutorialDone && Time.realtimeSinceStartup > onActivateTime + timeForTutorialCheck)
        {
            vehicle.editorLevelTutorialDone = true;
            // autoTutorialIndex above 0 names a tutorial; it is shown only if not already done and
            // is marked done at once.
            if (vehicle.levelData.autoTutorialIndex > 0 && !LevelsManager.Instance.IsLevelTutorialDone(vehicle.levelData.autoTutorialIndex))
            {
                PopupManager.instance.InsertTutorialPopup(vehicle.levelData.autoTutorialIndex);
                LevelsManager.Instance.SetLevelTutorialDone(vehicle.levelData.autoTutorialIndex);
            }
        }


        // hand holding tutorial
		if (vehicle.editorLevelTutorialDone && handHoldingTutorial == null && vehicle.levelData.handHoldingTutorial != null
            && !PopupManager.instance.PopupWithPriorityExists(Popup.PopupPriorities.MenuConfirmation)
            && !LevelsManager.Instance.IsHandHoldingDone(vehicle.levelData.handHoldingTutorial.gameObject.name))
		{
            handHoldingTutorial = vehicle.levelData.handHoldingTutorial;
            handHoldingTutorial.StartTutorial();
		}

        // A finished tutorial is recorded by its object's name, so the check above will not start
        // it again.
        if (handHoldingTutorial != null && handHoldingTutorial.isDone)
        {
            LevelsManager.Instance.SetHandHoldingDone(handHoldingTutorial.gameObject.name);
            handHoldingTutorial = null;
        }

        //hints
        if (!PopupManager.instance.HasPopup())
        {
            int chassisCount = vehicle.parts[typeof(ChassisPart)].Count;
           
            // With no chassis, the part-placement hint is hidden and the chassis hint counts down;
            // at zero it is shown and the timer held at 0 so it starts once, until
            // OnDrawChassisHintFinished resets it.
            if (chassisCount == 0)
            {
                if (partPlacementHint.gameObject.activeSelf)
                {
                    OnPartPlacementHintFinished();
                }
               
                if (timeSinceLastDrawChassisHint > 0)
                {
                    timeSinceLastDrawChassisHint -= Time.deltaTime;
                    if (timeSinceLastDrawChassisHint <= 0)
                    {
                        drawChassisHint.gameObject.SetActive(true);
                        drawChassisHint.Reset();
                        drawChassisHint.Play(true);
                        timeSinceLastDrawChassisHint = 0;
                    }
                }
            }
            else
            {
                if (drawChassisHint.gameObject.activeSelf)
                {
                    OnDrawChassisHintFinished();
                }

                // Counts parts that are neither chassis nor connectors. Example: 5 parts, 3
                // chassis and 1 connector leaves 1, so the placement hint is hidden; with 0 it
                // counts down instead.
                if (vehicle.allParts.Count - chassisCount - (vehicle.parts[typeof(Connector)]).Count > 0)
                {
                    if (partPlacementHint.gameObject.activeSelf)
                    {
                        OnPartPlacementHintFinished();
                    }
                }
                else
                {
                    // After the placement hint shows, its timer stays at or below zero, so it does
                    // not fire again until OnPartPlacementHintFinished resets it.
                    if (timeSinceLastPartPlacementHint > 0)
                    {
                        timeSinceLastPartPlacementHint -= Time.deltaTime;
                        if (timeSinceLastPartPlacementHint <= 0)
                        {
                            
                            partPlacementHint.gameObject.SetActive(true);
                            partPlacementHint.Reset();
                            partPlacementHint.Play(true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hiding the hint also restarts its wait, so it returns after the full timeForDrawChassisHint
    /// if still needed.
    /// </summary>
    void OnDrawChassisHintFinished()
    {
        drawChassisHint.gameObject.SetActive(false);
        timeSinceLastDrawChassisHint = timeForDrawChassisHint;
    }

    void OnPartPlacementHintFinished()
    {
        partPlacementHint.gameObject.SetActive(false);
        timeSinceLastPartPlacementHint = timeForPartPlacementHint;
    }

    public void ShowVariations(PartButton in_subListButton)
    {
        // While a variations list is open, further requests are ignored; it must be closed first.
        if (variationsSelectionListAnchor.activeSelf)
        {
            return;
        }

        Minority.Util.RemoveChildren(variationsSelectionList.transform);

        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_VARIATION_LIST_OPEN, gameObject);
        }
        

        string prefabPath = "Prefabs/CarParts/" + in_subListButton.parentName + "/" + in_subListButton.prefabName;

        GameObject part = Resources.Load(prefabPath) as GameObject;

        // If the prefab is not found at Prefabs/CarParts/category/name, nothing opens and
        // lastPressedSubPartButton is left as it was.
        if (part == null)
        {
            Debug.Log("No part part prefab at : " + prefabPath);
            return;
        }

        BaseVehiclePart vehiclePart = part.GetComponent<BaseVehiclePart>();

        lastPressedSubPartButton = in_subListButton;

        variationsSelectionListAnchor.SetActive(true);
        // Builds visualVariationCount + 1 buttons, indices 0 through the count: a count of 2 gives
        // 0, 1 and 2.
        for (int modelIndex = 0; modelIndex <= vehiclePart.visualVariationCount; modelIndex++)
        {
            CreateAndAddPartButton(in_subListButton.prefabName, in_subListButton.parentName, modelIndex, variationsSelectionList.transform, -1, false, true);
        }

        variationsSelectionList.Reposition();

    }

    void OnCloseVariationsList(GameObject in_button)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.EDITOR_VARIATION_LIST_CLOSE, gameObject);
        }

        HideVariationsList();
    }


    #region tutorials

    /// <summary>
    /// Not read anywhere in this class.
    /// </summary>
    private string tutorialCheckLevel = string.Empty;

    /// <summary>
    /// Seconds after activation before the automatic tutorial is checked; at 0 the check runs on
    /// the first Update after activation.
    /// </summary>
    private float timeForTutorialCheck = 0f;

    private float onActivateTime;

 
    private IEnumerator WaitAndExecuteAction(System.Action action)
    {
        // The action waits until the end of the current frame before it runs.
        yield return new WaitForEndOfFrame();
        action();
    }

    void OnShowTutorialSelectionButton(GameObject in_button)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }
        SetTutorialButtonTweenActive(false);
        PopupManager.instance.InsertTutorialSelectionPopup();

        // If the level has an automatic tutorial, its popup is added too, but only at the end of
        // the frame, after the selection popup has been inserted.
        if (vehicle.levelData.autoTutorialIndex > 0)
        {
            StartCoroutine(WaitAndExecuteAction(() => PopupManager.instance.InsertTutorialPopup(vehicle.levelData.autoTutorialIndex)));
        }

    }

    #endregion


    #region UI Elements

    public UILabel levelTitle;
    public TweenColor tutorialButtonTween;
    public UISprite tutorialButtonSprite;
    [HideInInspector]
    public bool shouldTweenTutorialButton = false;

    #endregion

    #region Hand holding tutorial

    /// <summary>
    /// Set while a hand-holding tutorial runs and cleared when it ends; while set, the Android back
    /// key is ignored.
    /// </summary>
    public HandHoldingTutorial handHoldingTutorial;

    #endregion

    #region Part info

    [HideInInspector]
    public float maxEngineForce = -1;
    [HideInInspector]
    public float maxEngineSpeed = -1;
    [HideInInspector]
    public float maxEngineMass = -1;
    [HideInInspector]
    public float maxEngineEnergyConsumption = -1;

    [HideInInspector]
    public float maxEnergyAmount = -1;
    [HideInInspector]
    public float maxEnergyMass = -1;

    #endregion	

    #region Undo Button

    /// <summary>
    /// The undo state last applied to the button, so UpdateAvailableButtons starts a tween only
    /// when it changes.
    /// </summary>
    bool previousUndoButtonState = false;

    /// <summary>
    /// Vertical position of the undo button while nothing can be undone; 0 is its shown position.
    /// </summary>
    public float offsetUndoButttonHidden = -300f;

    #endregion
}
