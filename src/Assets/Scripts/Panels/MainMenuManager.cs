/*
 * Switches the main menu between panels and is found through a lazy singleton. Start destroys the
 * debug panel and keeps the manager across scene loads. It then collects the BasePanel components
 * that are direct children of panelsParent and picks a first-run language. Next it activates and
 * force-updates every collected panel once, with dynamic texture loading off, and finally shows
 * firstPanel. ShowPanel hides each other active panel that is not in alwaysActivePanels, then
 * shows and lays out the target. The allow queries defer to the current panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MainMenuManager : MonoBehaviour
{
	public UIAnchor panelsParent;
	public BasePanel firstPanel;
	// Useful to know in what panel we were prior to getting... where we are
	[HideInInspector]
	public BasePanel currentPanel;

	// Panels
	public MainMenuPanel mainMenuPanel;
	public LevelSelectionPanel levelSelectionPanel;
	public InterfacePanel interfacePanel;
	public OpponentSelectionPanel opponentSelectionPanel;
	public VehicleEditorPanel vehicleEditorPanel;
	public ChallengeLevelSelectionPanel challengeLevelSelectionPanel;
	public ChallengeRoundResult roundResultsPanel;
	public NotificationCenterPanel notificationCenterPanel;
	public EndOfLevelStoryPanel endOfLevelStoryPanel;
	public ChapterSelectionPanel chapterSelectionPanel;
	public OptionsPanel optionsPanel;
	public FacebookFriendInvitePanel facebookFriendInvitePanel;
	public CreditsPanel creditsPanel;
	public BasePanel debugPanel;
	// Popup panels
	public PartUnlockedPanel partUnlockedPanel;
	
	// Always active panels, default has debugPanel
	public List<BasePanel> alwaysActivePanels = new List<BasePanel>();

	// All panels are stored here and can't be modified
	private List<BasePanel> allPanels = new List<BasePanel>();
	
	// Action item prefabs
	public GameObject genericActionItemPrefab;
	public GameObject loginToFacebookActionItemPrefab;
	public GameObject challengeYourTurnActionItemPrefab;
	public GameObject challengeWaitingActionItemPrefab;
	public GameObject unlockChallengesActionItemPrefab;
	
	public List<IntroPanel> chapterIntros;
	// Selected chapter from chapter selection menu (used to request info from server)
	[HideInInspector]
	public int selectedChapter;

	private static MainMenuManager mInst = null;
	public static MainMenuManager instance
	{
		get
		{
			if(mInst == null) {
				// A manager created here has no inspector fields set, so it holds no panels.
				mInst = FindObjectOfType(typeof(MainMenuManager)) as MainMenuManager;
				
				if(mInst == null) {
					GameObject go = new GameObject("MainMenuManager");
					mInst = go.AddComponent<MainMenuManager>();
				}
			}
			return mInst;
		}
	}

	// Use this for initialization
	void Start () 
	{
		if (debugPanel != null)
		{
			alwaysActivePanels.Remove(debugPanel);
			// Destroy takes effect only at the end of the frame, so detaching the panel first
			// keeps the loop below from adding it to allPanels.
			debugPanel.transform.parent = null;
			Destroy(debugPanel.gameObject);
		}

		DontDestroyOnLoad(this.gameObject);

		// Fill panels list
		if (panelsParent != null)
		{
			// Only direct children are checked; a panel nested deeper is never shown or hidden by
			// this manager.
			foreach (Transform t in panelsParent.transform)
			{
				BasePanel basePan = t.GetComponent<BasePanel>();
				if (basePan != null)
				{
					allPanels.Add(basePan);
				}
			}
		}
		
		// Set language
		if (!PlayerPrefs.HasKey("Language"))
		{
			bool foundLanguage = false;
			if (Localization.instance.languages != null)
			{
				foreach (TextAsset lang in Localization.instance.languages)
				{
					if (lang.name == Application.systemLanguage.ToString())
					{
						foundLanguage = true;
						Localization.instance.currentLanguage = lang.name;
						break;
					}
				}
				if (!foundLanguage)
				{
					Localization.instance.currentLanguage = Localization.instance.languages[0].name;
				}
			}
		}
		
		// The flag is off only while every panel is activated and force-updated. It is back on
		// before ShowPanel hides all but firstPanel.
		UITexture.allowLoadDynamicTextures = false;
        List<BasePanel>.Enumerator enumerator = allPanels.GetEnumerator();
        while (enumerator.MoveNext())
		{
            BasePanel pan = enumerator.Current;
			pan.gameObject.SetActive(true);
			pan.ForceUpdate();
		}
        enumerator.Dispose();

		UITexture.allowLoadDynamicTextures = true;

		ShowPanel(firstPanel);
	}

	public void ShowPanel(BasePanel basePanel)
	{
		BasePanel oldPanel = currentPanel;
		
		// Hide all panels
        List<BasePanel>.Enumerator enumerator = allPanels.GetEnumerator();
		while (enumerator.MoveNext())
		{
            BasePanel pan = enumerator.Current;
            // Only visible panels get Deactivate, and the target and always-active panels stay
            // untouched.
            if (pan.gameObject.activeInHierarchy && pan != basePanel && !alwaysActivePanels.Contains(pan))
			{
					pan.Deactivate();
					pan.gameObject.SetActive(false);
			}
		}
        enumerator.Dispose();
		
		// A null target hides everything but the always-active panels. It also makes
		// CurrencyPanelAllowed true and PlayerInfoPanelAllowed false.
		currentPanel = basePanel;
		// Show target panel
		if (basePanel != null)
		{
			basePanel.gameObject.SetActive(true);
			basePanel.Activate();

			// Stretchers and UIPanels are refreshed right after activation so the layout applies
			// immediately; null entries are skipped.
			foreach( UIStretch stretchObject in basePanel.stretchers )
            {
                if( null != stretchObject )
                {
                    stretchObject.Update( );
                }
            }
            
            foreach( UIPanel panelObject in basePanel.panels )
            {
                if( null != panelObject )
                {
                    panelObject.Refresh( );
                }
            }
		}

		if (basePanel == mainMenuPanel)
		{
			// The old panel was captured before currentPanel changed; "undefined" is reported when
			// there was none, as on the first show.
			GameManager.Instance.TrackAccessLobby(oldPanel != null ? oldPanel.name : "undefined");
		}
	}
	
	// Used in case of end of level story mode, where custom logic is necessary
	public void ShowEndOfStoryLevelPanel(bool in_keepLeaderboard)
	{
		// Set before ShowPanel so that the value is already in place when the panel's Activate
		// runs.
		endOfLevelStoryPanel.keepLeaderboard = in_keepLeaderboard;
		ShowPanel(endOfLevelStoryPanel);
	}

	public void RefreshCurrentPanel()
	{
		if (currentPanel != null)
		{
			currentPanel.Refresh();
		}
	}

	public bool CurrencyPanelAllowed()
	{
		return (currentPanel == null || currentPanel.AllowCurrencyPanel());
	}

	public bool PlayerInfoPanelAllowed()
	{
		return (currentPanel != null && currentPanel.AllowPlayerInfoPanel());
	}

	// One frame delay to always refresh the first time after loading
	private IEnumerator OneFrameDelayedAction(System.Action afterOneFrameAction)
	{
		// Yielding null suspends the coroutine for one frame before the action runs.
		yield return null;
		afterOneFrameAction();
	}
}
