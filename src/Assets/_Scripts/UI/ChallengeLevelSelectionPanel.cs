/*
 * Lets the player pick a level and objective for a challenge against an opponent. On activation it
 * shows the opponent's name and starts two async jobs: a download of the opponent's Facebook
 * picture and a server request for the levels both users have completed. When that reply arrives,
 * it builds numberOfLevels level buttons, each with random objectives. A paid randomize spends
 * coins, reseeds and rebuilds the buttons. Sending writes the chosen level and first objective
 * into the current challenge, posts it to the server and, on success, opens the round results
 * panel. Level button assets and any downloaded picture are released on deactivation.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ChallengeLevelSelectionPanel : BasePanel 
{
	public int numberOfLevels = 3;
	public GameObject levelsParent;
	public GameObject levelButtonPrefab;
	
	/// <summary>
	/// Level database ids returned by the server; replaced on every fetch.
	/// </summary>
	public List<int> levelsCompleted = new List<int>();
	
	public UILabel challengeWithLabel;
	
	public UILabel opponentTitleLabel;
	
	Vector3 objectiveLabelOffset;
	Vector3 objectiveIconOffset;
	
	public UITexture opponentFaceTexture;
		
	public Texture2D defaultTexture;
	
	public GameObject coinValueObject;
	
	public Transform startObjectCoins;
	public Transform rootCoinsCreated;
	
	/// <summary>
	/// True only while the material holds a downloaded texture, so UnloadOpponentTexture destroys
	/// that texture and never defaultTexture.
	/// </summary>
	bool opponentTextureLoaded = false;
	
	private int levelId;
	
	/// <summary>
	/// Zero means no seed has been picked yet. It is set when a challenge is sent, kept across
	/// retries of UpdateChallenge, and reset to zero after a successful update.
	/// </summary>
	private int levelVariationSeed;
	
	/// <summary>
	/// Stays true only after a successful coin spend, so the coin animation plays once, after the
	/// paid rebuild.
	/// </summary>
	private bool randomizedButtonClicked;
	
	protected override void OnActivate()
	{
		
		GameManager.Instance.vehicle.RequestMenuMusic(AK.EVENTS.MUSIC_MENU_ENTER, true, false);
		
		string challengeWithString = Localization.instance.Get("Title_ChallengeWith");
		
		challengeWithLabel.text = challengeWithString;
		
		opponentTitleLabel.text = GameManager.Instance.currentChallenge.OpponentName();
		
		GameManager.Instance.SetLevelSelectionSeed();
		
		GetCompletedLevels();
		
		GameUser otherUser = GameManager.Instance.currentChallenge.GetOpponentGameUser();
		
		// The default picture stays in place when the opponent has no Facebook id or the download
		// fails.
		opponentFaceTexture.mainTexture = defaultTexture;
		
		if (!string.IsNullOrEmpty(otherUser.facebookId))
		{
			StartCoroutine(LoadPicture(otherUser.facebookId, opponentFaceTexture));
		}
	}
	
	protected override void OnDeactivate()
	{
		base.OnDeactivate();
		UnloadOpponentTexture();
		
		// Each LevelButton releases its assets before the children are destroyed.
		foreach (Transform child in levelsParent.transform)
		{
			LevelButton levelScript = child.GetComponent<LevelButton>();
			if (levelScript != null)
			{
				levelScript.UnloadAssets();
			}
		}
		Minority.Util.RemoveChildren(levelsParent.transform);
	}
	
	private IEnumerator LoadPicture (string in_facebookId, UITexture in_pictureTexture)
	{
		WWW www = new WWW("http://graph.facebook.com/" + in_facebookId + "/picture?type=large&width=100&height=100");
		
		yield return www;
		
		// On error nothing changes and the default texture remains.
		if (www.error == null)
		{				
			// Destroys any earlier downloaded texture before assigning the new one, so repeated
			// loads do not leave it behind.
			UnloadOpponentTexture();
			in_pictureTexture.material.mainTexture = www.texture;
			
			opponentTextureLoaded = true;
		}
	}
	
	void UnloadOpponentTexture()
	{
		if (opponentTextureLoaded)
		{
			Destroy(opponentFaceTexture.material.mainTexture);
			opponentTextureLoaded = false;
		}
	}
	
	void GetCompletedLevels()
	{
		levelsCompleted = new List<int>();
		
		// The waiting popup is removed in OnCompletedLevelsReceived.
		waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Loading"));
		
		StartCoroutine(GameServer.Instance.GetCompletedLevels(GameManager.Instance.currentChallenge.gameUser1.id, GameManager.Instance.currentChallenge.gameUser2.id, OnCompletedLevelsReceived));
	}
	
	void OnCompletedLevelsReceived(LevelsCompletedRequest in_result)
	{
		RemoveWaitingPopup();
		if (in_result.success)
		{
			levelsCompleted = new List<int>(in_result.levelsCompleted);
			RandomizeLevelSelection();
		}
		else
		{
			// HandleServerError receives GetCompletedLevels as the retry, which re-opens the
			// waiting popup and fetches again.
			GameManager.Instance.HandleServerError(in_result.errorDetails, GetCompletedLevels );
		}
	}
	
	void RandomizeLevelSelection()
	{
		List<int> levelsToPick = new List<int>();
		List<ObjectiveTypes> objectivesPerLevel = new List<ObjectiveTypes>();
		
		// Works on a copy, so removing picks leaves levelsCompleted intact for later randomizes.
		foreach (int levelDatabaseId in levelsCompleted)
		{
			levelsToPick.Add(levelDatabaseId);
		}
		
		int firstLevelDatabaseId = LevelsManager.Instance.chapters[0].levels[0].levelDatabaseId;
		
		// With no completed levels, every button offers the first level of the first chapter.
		if (levelsToPick.Count == 0)
		{
			levelsToPick.Add(firstLevelDatabaseId);
		}
		
		foreach (Transform child in levelsParent.transform)
		{
			LevelButton levelScript = child.GetComponent<LevelButton>();
			if (levelScript != null)
			{
				levelScript.UnloadAssets();
			}
		}
		Minority.Util.RemoveChildren(levelsParent.transform);
		
		// With three or more candidates, each pick is removed so the buttons show distinct levels.
		// With fewer, picks repeat: completed [7] gives three buttons for level 7.
		int startValue = levelsToPick.Count;
		
		for (int i=0; i < numberOfLevels; i++)
		{
			int levelIndex = Random.Range(0, levelsToPick.Count);
			int levelDatabaseId = levelsToPick[levelIndex];
			string levelName = LevelsManager.Instance.GetLevelNameFromDatabaseId(levelDatabaseId);
			GameObject newLevel = NGUITools.AddChild(levelsParent, levelButtonPrefab);
			LevelButton button = newLevel.GetComponent<LevelButton>();
			button.Setup(this, levelName, true);
			
			if (startValue >= 3)
			{
				levelsToPick.RemoveAt(levelIndex);
			}
			
			// Receives the first-objective types already chosen for earlier buttons in this pass.
			button.objectives.AddRange(ObjectiveManager.Instance.CreateRandomObjectives(ObjectiveManager.MaxObjectives, LevelsManager.Instance.GetLevelData(levelName), objectivesPerLevel));
			
			// Only the first objective is shown on the button and recorded in objectivesPerLevel.
			if (button.objectives[0] != null)
			{
				button.objectiveLabel.text = button.objectives[0].GetObjectiveTitle();
				button.objectiveIcon.spriteName = button.objectives[0].GetObjectiveIconName();
				button.objectiveIcon.MakePixelPerfect();
				
				objectivesPerLevel.Add(button.objectives[0].GetObjectiveType());
			}
		}
		// The grid is laid out once, after all buttons exist.
		levelsParent.GetComponent<UIGrid>().Reposition();
		
		if (randomizedButtonClicked)
		{
			randomizedButtonClicked = false;
			SpendCoinAnimation.Instance.PlayCoinAnim(GameServer.Instance.CoinsPerRandomize, gameObject, coinValueObject, startObjectCoins, rootCoinsCreated);
		}
	}
	
	void OnBackButton()
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
		}
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
	}
	
	void OnRandomizeButton()
	{
		randomizedButtonClicked = true;
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		}
		
		waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_Updating"));
		// The charge is made before any rebuild. OnRandomizeButton is also handed over as the
		// second callback, so invoking it re-enters this handler and sets the flag again.
		StartCoroutine(GameServer.Instance.SpendCoins(GameServer.Instance.CoinsPerRandomize, false, "challenge_randomize", OnSpendCoinsForRandomize, OnRandomizeButton));
	}
	
	void OnSpendCoinsForRandomize(bool in_success)
	{
		RemoveWaitingPopup();
		// A failed spend clears the flag and leaves the current buttons unchanged.
		randomizedButtonClicked = in_success;
		if (in_success)
		{
			GameManager.Instance.RandomizeLevelSelectionSeed();
		
			RandomizeLevelSelection();
		}
	}
	
	void OnSendChallengeButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}
		
		// The send button sits inside a LevelButton, so the level is found by searching its
		// parents.
		LevelButton button = NGUITools.FindInParents<LevelButton>(in_button);
		// The objective list is cleared, then only the chosen button's first objective is added.
		ObjectiveManager.Instance.RemoveAllObjectives();
		
		ObjectiveTypes chosenObjective = button.objectives[0].GetObjectiveType();
		
		ObjectiveManager.Instance.AddObjective(ObjectiveManager.Instance.CreateObjective(chosenObjective));
		
		int levelDatabaseId = LevelsManager.Instance.GetLevelDatabaseId(button.levelName);
		
		GameManager.Instance.currentChallenge.data.level = levelDatabaseId;
		
		int objectiveDatabaseId = LevelsManager.Instance.GetObjectiveDatabaseId(chosenObjective);
		
		GameManager.Instance.currentChallenge.data.objective = objectiveDatabaseId;
		
		// Loops because the truncated tick count can be zero, and zero means no seed. An existing
		// nonzero seed is kept, so a retried send reuses it.
		while(levelVariationSeed == 0)
		{
			levelVariationSeed = (int)System.DateTime.Now.Ticks;
		}
		
		UpdateChallenge();
	}
	
	void UpdateChallenge()
	{
		string popupMsg = Localization.instance.Get("Popup_Updating");
		waitingPopup = PopupManager.instance.InsertWaitingPopup( popupMsg);
		// Sends the challenge id, objective, level and seed. The reply arrives in
		// OnChallengeUpdated.
		StartCoroutine(GameServer.Instance.UpdateChallenge(GameManager.Instance.currentChallenge.data.id, GameManager.Instance.currentChallenge.data.objective, GameManager.Instance.currentChallenge.data.level, levelVariationSeed, OnChallengeUpdated));
	}
	
	void OnChallengeUpdated(ChallengeRequest in_result)
	{
		RemoveWaitingPopup();
		if (in_result.success)
		{
			GameManager.Instance.currentChallenge.data = in_result.challenge;
			// Clearing the seed makes the next sent challenge draw a fresh one.
			levelVariationSeed = 0;
			
			GameManager.Instance.RandomizeLevelSelectionSeed();
			
			GameManager.Instance.TrackCreateChallenge();
			
			// Tells the results panel it is opened from the menu, neither after a game nor from a
			// replay.
			MainMenuManager.instance.roundResultsPanel.wasInGame = false;
			MainMenuManager.instance.roundResultsPanel.fromReplay = false;
			
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.roundResultsPanel);
		}
		else if (in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeAlreadyUpdated)
		{
			PopupManager.instance.InsertErrorPopup(Localization.instance.Get("Popup_ChallengeAlreadyUpdated"), Localization.instance.Get("Popup_Error"), OnErrorClosed);
		}
		else
		{
			GameManager.Instance.HandleServerError(in_result.errorDetails, UpdateChallenge);
		}
	}
	
	void OnErrorClosed()
	{
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
	}
	
	public override void OnAndroidBackButton()
	{	
		OnBackButton();
	}
	
	public override bool WantsMenuBackground()
	{
		return true;
	}
}
