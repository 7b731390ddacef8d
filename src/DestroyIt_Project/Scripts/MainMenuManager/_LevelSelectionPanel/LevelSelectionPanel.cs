/*
 * Builds the level list for one chapter: OnActivate returns the game to menu state, unloads the
 * current level, and rebuilds one button per level in a grid. Tapping an unlocked level opens its
 * popup. Tapping a level that can be bought shows a confirmation, spends coins on the game server,
 * and on success unlocks it and refreshes it and the next button. The chapter's intro panel is
 * chosen here and given the chapter name.
 */
using UnityEngine;
using System.Collections.Generic;

public class LevelSelectionPanel : BasePanel 
{
    public GameObject       levelButtonPrefab;
    public GameObject       levelButtonsParent;
    public GameObject       playIntroButton;
    public UIGrid           grid;
    public UIDraggablePanel draggablePanel;
    private IntroPanel      introPanel;
    public UILabel          titleName;

    /// <summary>
    /// Holds the tapped button between the confirmation popup and the coin spend callback.
    /// </summary>
    private LevelSelectionButton levelButtonToUnlock = null;
    //In which chapter is the player (used when the level panel is activated)
    [HideInInspector]
    public string chapterName;

    protected override void OnActivate()
    {
        // An empty chapter name falls back to the first chapter.
        if (chapterName == string.Empty)
        {
            chapterName = "Chapter_01";
        }

        GameManager.Instance.vehicle.SetGameStatus(GameStatus.Menus);
        GameManager.Instance.vehicle.UnloadLevel();

        // Called after the level is unloaded so its assets can be freed.
        Resources.UnloadUnusedAssets();
        
        GameManager.Instance.vehicle.RequestMenuMusic(AK.EVENTS.MUSIC_MENU_ENTER);

        base.OnActivate();

        int chapterID = LevelsManager.Instance.GetChapterIndex(chapterName);

        titleName.text = string.Format(Localization.instance.Get("Label_LevelSelectionHeader"), (chapterID + 1).ToString(), Localization.instance.Get(chapterName));

        // Chapters without their own intro panel reuse the first one.
        if (chapterID < MainMenuManager.instance.chapterIntros.Count){
            introPanel = MainMenuManager.instance.chapterIntros[chapterID];
        }
        else
            introPanel = MainMenuManager.instance.chapterIntros[0];
        introPanel.chapterName = chapterName;

        

        // Old buttons are removed first so reactivation doesn't duplicate them.
        Minority.Util.RemoveChildren(levelButtonsParent.transform);

        //fill and reposition
        List<LevelData> levelsInChapter = LevelsManager.Instance.levelsPerChapter[chapterName];
        foreach (LevelData level in levelsInChapter)
        {
            GameObject         newButton = NGUITools.AddChild(levelButtonsParent, levelButtonPrefab);
            LevelSelectionButton buttonComponent = newButton.GetComponent<LevelSelectionButton>();

            buttonComponent.Setup(this, level.levelName);
        }

        // Reposition lays out the new buttons, and ResetPosition scrolls back to the start.
        grid.Reposition();
        draggablePanel.ResetPosition();       
    }


    public void OnLevelButton(GameObject button)
    {
        if (AkSoundEngine.IsInitialized())
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        

        // The tap may hit a child of the button, so the component is searched in parents when
        // absent.
        LevelSelectionButton script = button.GetComponent<LevelSelectionButton>();
        
        if (script == null)
        {
            script = NGUITools.FindInParents<LevelSelectionButton>(button);
        }


        if (script.state == LevelButtonState.Unlocked)
        {
            PopupManager.instance.InsertStoryLevelPopup(script.levelName);
            GameManager.Instance.TrackLevelButton(script.levelName);
        }
        else if (script.state == LevelButtonState.CanBeUnlocked)
        {
            string title   = Localization.instance.Get("Popup_Warning");
            // CoinsPerSkip is shown in the confirmation text and spent later in OnUnlockNextLevel.
            string message = string.Format(Localization.instance.Get("Popup_ConfirmLevelSkip_Description"), GameServer.Instance.CoinsPerSkip);
            string yes     = Localization.instance.Get("Label_Yes");
            string no      = Localization.instance.Get("Label_No");

            levelButtonToUnlock = script;
            PopupManager.instance.InsertYesNoPopup(message, title, yes, no, OnUnlockNextLevel);
        }
    }

    private void OnUnlockNextLevel()
    {
        waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Updating"));
        // OnSpendCoinsForUnlockLevel handles the result; OnUnlockNextLevel itself is passed as the
        // final callback argument.
        StartCoroutine(GameServer.Instance.SpendCoins(GameServer.Instance.CoinsPerSkip, false, "story_skip_level", OnSpendCoinsForUnlockLevel, OnUnlockNextLevel));
    }

    private void OnSpendCoinsForUnlockLevel(bool in_success)
    {
        RemoveWaitingPopup();
        // On failure only the waiting popup is removed and the button keeps its state.
        if (in_success)
        {
            LevelsManager.Instance.UnlockLevel(levelButtonToUnlock.levelName);

            levelButtonToUnlock.state = LevelButtonState.Unlocked;

            string previousLevelName = LevelsManager.Instance.GetPrevLevelName(levelButtonToUnlock.levelName);
            GameManager.Instance.TrackLevelSkipped(previousLevelName);
            // Progress is saved right after the unlock so the paid skip persists.
            Minority.SerializeToFile.PlayerPrefs.Save();
            levelButtonToUnlock.Setup(this);

            //change next level button
            for (int childId = 0; childId < grid.transform.childCount; childId++)
            {
                if (grid.transform.GetChild(childId) == levelButtonToUnlock.transform)
                {
                    if (childId < grid.transform.childCount - 1)
                    {
                        Transform nextChild = grid.transform.GetChild(childId + 1);
                        nextChild.GetComponent<LevelSelectionButton>().Setup(this);
                    }
                    break;
                }
            }
           
            PopupManager.instance.InsertStoryLevelPopup(levelButtonToUnlock.levelName);
        }
    }


    public void OnBackButton(GameObject button)
    {


        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
        }

        //go back to the chapter
        MainMenuManager.instance.ShowPanel(MainMenuManager.instance.chapterSelectionPanel);
    }

    public void OnShowIntroButton(GameObject in_button)
    {
        if (AkSoundEngine.IsInitialized())
        {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
        }
        MainMenuManager.instance.ShowPanel(introPanel);
    }

    public override void OnAndroidBackButton()
    {
        OnBackButton(null);
    }
    public override bool WantsMenuBackground()
    {
        return true;
    }

}
