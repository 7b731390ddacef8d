/*
 * Builds the chapter list on each activation: one ChapterButton per LevelsManager chapter,
 * numbered from 1, plus a coming-soon entry when its prefab is set, then lays out the grid and
 * resets the scroll. Picking a chapter passes its name to the level selection panel, shows that
 * panel and records the choice with GameManager; deactivation asks each button to unload its
 * assets.
 */
using UnityEngine;

public class ChapterSelectionPanel : BasePanel
{
	public GameObject chapterButtonPrefab;
    public GameObject chapterButtonComingSoonPrefab;
	public GameObject chapterButtonsParent;
	
	public GameObject clearAllButton;
	public GameObject clearScoresButton;
	public GameObject unlockAllButton;
	
	public UIGrid grid;
	public UIDraggablePanel draggablePanel;

	protected override void OnActivate()
	{
        // The clear and unlock buttons are destroyed before the menu is built, so they do not
        // appear in it.
        Destroy(clearAllButton);
        Destroy(clearScoresButton);
        Destroy(unlockAllButton);

        GameManager.Instance.vehicle.RequestMenuMusic(AK.EVENTS.MUSIC_MENU_ENTER, true);

		base.OnActivate();
		
		// Old buttons are removed first so repeated activations do not stack duplicates.
		Minority.Util.RemoveChildren(chapterButtonsParent.transform);
		
		int chapterNum = 0;
		foreach(ChapterData chapterData in LevelsManager.Instance.chapters)
		{
			string chapterName = chapterData.chapterName;
			GameObject buttonObject = NGUITools.AddChild(chapterButtonsParent, chapterButtonPrefab);
			ChapterButton chapterButton = buttonObject.GetComponent<ChapterButton>();
			chapterButton.Setup(this, chapterName, chapterNum+1);
			chapterNum++;
		}

        if (chapterButtonComingSoonPrefab != null)
        {
			GameObject buttonObject = NGUITools.AddChild(chapterButtonsParent, chapterButtonComingSoonPrefab);
			ChapterButton chapterButton = buttonObject.GetComponent<ChapterButton>();
			// The coming-soon entry gets the number -1 instead of a chapter count.
			chapterButton.Setup(this, "Chapter_ComingSoon", -1);
        }

		grid.Reposition();
		
		draggablePanel.ResetPosition();
	}

	protected override void OnDeactivate()
	{
		base.OnDeactivate();

		foreach(Transform child in chapterButtonsParent.transform)
		{
			ChapterButton childButton = child.GetComponent<ChapterButton>();
			if (childButton != null)
			{
				childButton.UnloadAssets();
			}
		}
	}

	public void OnChapterButton(GameObject button)
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);
		}
		
		ChapterButton chapterButton = button.GetComponent<ChapterButton>();
		if(chapterButton == null)
		{
			chapterButton = NGUITools.FindInParents<ChapterButton>(button);
		}
		
		// The name is set before ShowPanel is called for the level selection panel.
		MainMenuManager.instance.levelSelectionPanel.chapterName = chapterButton.chapterName;
		
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.levelSelectionPanel);

        int chapterIndex = LevelsManager.Instance.GetChapterIndex(chapterButton.chapterName);
        // The language is switched to English for one lookup so tracking gets the English chapter
        // name with a 1-based index, and the player's language is then restored.
        string prevLanguage = Localization.instance.currentLanguage;
        Localization.instance.currentLanguage = "English";
        GameManager.Instance.TrackChapterButton(Localization.instance.Get(chapterButton.chapterName), chapterIndex + 1);
        Localization.instance.currentLanguage = prevLanguage;
	}
	
	public void OnMainMenuButton(GameObject button)
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, this.gameObject);
		}
		
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
	}
		
	public override void OnAndroidBackButton()
	{
		OnMainMenuButton(null);
	}
	
	public override bool WantsMenuBackground()
	{
		return true;
	}
}
