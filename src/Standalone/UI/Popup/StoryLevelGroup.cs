/*
 * Displays one story level in the level popup: a single level button, the player's best time,
 * collectible and gift check marks, and a leaderboard. SetupGroup fills in the local data.
 * StoryLevelPopup then calls SetupScores, SetupNoScores or SetupOffline depending on how the score
 * request turns out. Replay clicks from leaderboard rows are forwarded to the parent popup.
 */
using UnityEngine;
using System.Collections.Generic;

public class StoryLevelGroup : MonoBehaviour
{
	[HideInInspector]
	public string levelName;
	
	public GameObject levelParent;
	public UILabel playerBestScore;
	StoryLevelPopup parentPopup;
	public StoryLeaderboard storyLeaderboard;
	public UILabel noScoreYet;
	public UICheckbox collectibleEasy;
	public UICheckbox collectibleMedium;
	public UICheckbox collectibleHard;
    public UICheckbox gift; 
		public GameObject collectibleEasyPrefab;
		public GameObject collectibleMediumPrefab;
		public GameObject collectibleHardPrefab;
	
	/// <summary>
	/// Holds the player's time as found in the server scores; if the player is absent from the
	/// list, it keeps its last value (0 at the start).
	/// </summary>
	float bestUserTime = 0;
	
	public void SetupGroup(string in_levelName, GameObject in_levelButtonPrefab, StoryLevelPopup in_parentPopup)
	{
		levelName = in_levelName;
		parentPopup = in_parentPopup;

		// Assets of the previous button are released before the children are removed and a fresh
		// button is added.
		UnloadAssets();
		
		Minority.Util.RemoveChildren(levelParent.transform);
		GameObject levelButton = NGUITools.AddChild(levelParent, in_levelButtonPrefab);
		Minority.Util.SetLayerRecursively(levelButton, gameObject.layer);
		LevelButton levelButtonScript = levelButton.GetComponent<LevelButton>();
		levelButtonScript.Setup(null, in_levelName, false);
		levelButtonScript.transform.localPosition = Vector3.zero;
		
		storyLeaderboard.ClearGrid();
		float bestTime = GameManager.Instance.GetBestTimeForLevel(in_levelName);
		
		// A stored time of 0 or less means no completed run and shows as "?"; otherwise 12.5, for
		// example, shows as "12.500s".
		if (bestTime > 0) {
			playerBestScore.text = bestTime.ToString("0.000s");
		}
		else {
			playerBestScore.text = "?";
		}
		
		noScoreYet.gameObject.SetActive(false);
		
		collectibleEasy.isChecked = GameManager.Instance.HasCollectible(levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Easy);
		collectibleMedium.isChecked = GameManager.Instance.HasCollectible(levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Med);
		collectibleHard.isChecked = GameManager.Instance.HasCollectible(levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Hard);
        gift.isChecked = GameManager.Instance.IsPartUnlockedForLevel(levelName);
	}
	
	public void SetupNoScores()
	{
		noScoreYet.gameObject.SetActive(true);
		noScoreYet.text = Localization.instance.Get("Label_NoScoreYet");
	}
	
	public void SetupOffline()
	{
		if (GameServer.Instance.IsOffline()) {
			noScoreYet.gameObject.SetActive(true);
			noScoreYet.text = Localization.instance.Get("Label_OfflineLeaderboard");
		}
	}
	
	public void SetupScores()
	{
		noScoreYet.gameObject.SetActive(false);
		List<StoryScoreData> scores;
		// Scores are looked up by the level's database id; nothing changes when offline or when no
		// list is cached for this level.
		if (GameServer.Instance.IsOnline() && GameServer.Instance.storyLevelToScoresListMap.TryGetValue(LevelsManager.Instance.GetLevelDatabaseId(levelName), out scores)) {
			foreach(StoryScoreData score in scores) {
				// The player's own server entry replaces the locally stored best time in the label
				// before the leaderboard is built.
				if (score.gameUser != null && GameServer.Instance.CurrentUser != null && score.gameUser.id == GameServer.Instance.CurrentUser.id) {
					bestUserTime = score.seconds;
					playerBestScore.text = bestUserTime.ToString("0.000s");
					break;
				}
			}
			storyLeaderboard.SetupScores(bestUserTime, scores);
		}
	}
	
	void OnFriendReplayButton(GameObject in_button)
	{
		parentPopup.OnOtherReplayButton(in_button);
	}
	
	public void UnloadAssets()
	{
		foreach (Transform child in levelParent.transform) {
			LevelButton levelButtonScript = child.GetComponent<LevelButton>();
			if (levelButtonScript != null) {
				levelButtonScript.UnloadAssets();
			}
		}
	}
}
