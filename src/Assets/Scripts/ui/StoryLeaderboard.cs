/*
 * Leaderboard list that shows at most maxElements score rows at a time, starting near the current
 * user's entry. Rows are refilled from the scores list as they are recycled while scrolling.
 * SetupScores clears the grid, picks the first index to show, creates the rows and centres on the
 * user's row. Start repeats the centring shortly after, and the shift handlers refill recycled
 * rows from the indexes the base class keeps.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class StoryLeaderboard :  BaseInfiniteListPanel
{
	public GameObject friendScorePrefab;
	List<StoryScoreData> scores;
	float bestUserTime;
	
	public GameObject targetForMessages;
	public UIDraggablePanel draggablePanel;
	public UICenterOnChild centerOnChild;
	GameObject centerTarget;

	protected override void Start()
	{
		base.Start();
		StartCoroutine(CenterOnPlayerScore());
	}

	IEnumerator CenterOnPlayerScore()
	{
		// Waits 0.1 seconds before centring on the row remembered by SetupScores, then clears it
		// so it is used only once.
		yield return new WaitForSeconds(0.1f);
		if(centerTarget != null)
		{
			centerOnChild.CenterOnObject(centerTarget);
			centerTarget = null;
		}
	}
	
	public void Cleanup()
	{
		infiniteGrid.Reposition();
		draggablePanel.ResetPosition();
		ClearGrid();
	}
	
	public void SetupScores(float in_bestUserTime, List<StoryScoreData> in_scores)
	{
		Cleanup();
		scores = in_scores;
		bestUserTime = in_bestUserTime;
		
		int firstElementIndex = 0;
		
		if(scores != null)
		{
			int indexOfUserScore = -1;
			
			if(bestUserTime > 0f)
			{
				indexOfUserScore = scores.FindIndex(p => p.user == GameServer.Instance.CurrentUser.id);
				if(indexOfUserScore >= 0)
				{
					// Places the user's row near the middle of the window without running past the
					// end of the list. With maxElements 10 and 40 scores, user index 25 gives
					// min(21, 30) = 21. With 12 scores, user index 10 gives min(6, 2) = 2. A list
					// shorter than maxElements clamps to 0.
					firstElementIndex = Mathf.Min(indexOfUserScore - ((maxElements/2)-1), scores.Count - maxElements);
					firstElementIndex = Mathf.Clamp(firstElementIndex, 0, scores.Count - 1);
				}
				else
				{
                    Debug.LogWarning("User [" + GameServer.Instance.CurrentUser.id + "] has a score but it's not in the leaderboard.");
                }
				
			}
			
			
			for(int i = firstElementIndex; i < scores.Count; i++)
			{
				StoryScoreData scoreData = scores[i];
				
				// Only the first maxElements entries from the start index get rows; later entries
				// are filled in as rows are recycled.
				if(i-firstElementIndex < maxElements) {
					// Add and setup objects
					GameObject newObject = NGUITools.AddChild(infiniteGrid.gameObject, friendScorePrefab);
				
					Minority.Util.SetLayerRecursively(newObject, this.gameObject.layer);
					
					SetupWithScoreValues(newObject, scoreData);
					
					buttons.Add(newObject);
					
					if(indexOfUserScore >= 0 && indexOfUserScore == i) {
						centerTarget = newObject;
					}
				}
			}
		}
		
		topMostObjectIndex = firstElementIndex;
		// Kept at 0 or above even when no rows were created.
		bottomMostObjectIndex = Mathf.Max(firstElementIndex+buttons.Count-1, 0);
		infiniteGrid.Reposition();
		
		if(centerTarget != null)
		{
			centerOnChild.CenterOnObject(centerTarget);
		}
	}
	
	private void SetupWithScoreValues(GameObject in_object, StoryScoreData in_score) {
		bool isUserScore = in_score.user == GameServer.Instance.CurrentUser.id;
		
		StoryLeaderboardScore leaderboardScoreItem = in_object.GetComponent<StoryLeaderboardScore>();
		
		leaderboardScoreItem.button.target = gameObject;
		
		leaderboardScoreItem.playerName.text = in_score.gameUser != null ? in_score.gameUser.NameToDisplay() : "InvalidUser";
		leaderboardScoreItem.playerName.color = isUserScore ? Color.black : Color.white;
		
		leaderboardScoreItem.playerTime.text = in_score.seconds.ToString("0.000s");
		leaderboardScoreItem.playerTime.color = isUserScore ? Color.black : Color.white;
		
		leaderboardScoreItem.userScoreHighlight.gameObject.SetActive(isUserScore);
		
		leaderboardScoreItem.scoreData = in_score;
		
		// The replay button shows only when the user has a time and the score has a replay. The
		// score must also be the user's own or no faster than the user's best: with a best of
		// 30.0, a 31.2 row shows it and a 28.5 row does not.
		leaderboardScoreItem.button.gameObject.SetActive(bestUserTime > 0 && in_score.hasReplay && (bestUserTime <= in_score.seconds || in_score.user == GameServer.Instance.CurrentUser.id));
		
		// Overrides the target set above, so the button's messages go to targetForMessages.
		leaderboardScoreItem.button.target = targetForMessages;
		
		leaderboardScoreItem.boundsNotifier.boundsToMonitor = infiniteGridBoundsTarget.transform;
		leaderboardScoreItem.boundsNotifier.objectToNotify = gameObject;
		
		leaderboardScoreItem.facebookPicture.facebookId = in_score.gameUser != null ? in_score.gameUser.facebookId : string.Empty;
		// A picture that is not yet initialised is not reloaded here.
		if(leaderboardScoreItem.facebookPicture.inited) {
			leaderboardScoreItem.facebookPicture.ReloadPicture();
		}
	}
	
	protected override int GetMaxAllowedIndex() {
		// A null list gives 0; an empty list gives -1.
		return scores == null ? 0 : scores.Count - 1;
	}
	
	protected override void OnObjectShiftedUp(GameObject in_object) {
		base.OnObjectShiftedUp(in_object);
		
		// A recycled row takes the score at the index the panel now tracks for the top, or for the
		// bottom in the handler below.
		SetupWithScoreValues(in_object, scores[topMostObjectIndex]);
	}
	
	protected override void OnObjectShiftedDown(GameObject in_object) {
		base.OnObjectShiftedDown(in_object);
		
		SetupWithScoreValues(in_object, scores[bottomMostObjectIndex]);
	}
}
