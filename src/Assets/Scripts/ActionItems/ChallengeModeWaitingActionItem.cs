/*
 * Fills a challenge row for a challenge where the opponent is playing or that has ended. Setup
 * files it as WaitingForTurn or CompletedChallenge and tints it to match. Pressing the action
 * button stores the challenge and Challenge game type in GameManager and replaces the objectives
 * with the challenge's own. It then requests a results update. On success, or when the server says
 * there is no result yet, the round results panel opens. Any other error goes to GameManager with
 * a retry that repeats the request.
 */
using UnityEngine;

/// <summary>
/// Action item meant for the 'Challenge Mode Waiting' category.
/// </summary>
public class ChallengeModeWaitingActionItem : BaseActionItem
{
	[HideInInspector]
	public OnlineChallenge challengeData;
	public LoadFacebookPicture facebookPicture;
	public UILabel friendName;
	public UILabel levelName;
	public UISprite objectiveIcon;
	public UILabel roundNumber;
	public UISprite background;
	public Color seeResultColor = Color.white;
	public Color opponentTurn = Color.white;

	public void SetupWithChallenge(OnlineChallenge in_challengeData)
	{
		challengeData = in_challengeData;
		facebookPicture.facebookId = in_challengeData.GetOpponentGameUser().facebookId;
		friendName.text = in_challengeData.OpponentName();
		levelName.text = in_challengeData.LocalizedLevelName();
		objectiveIcon.spriteName = ObjectiveManager.GetObjectiveIconName(challengeData.ObjectiveType());
		// The turn counter starts at zero, so a counter of 0 shows as round 1.
		roundNumber.text = string.Format(Localization.instance.Get("Challenge_RoundNumber"), (in_challengeData.data.turnCounter + 1).ToString());

		if (!in_challengeData.IsActive())
		{
			actionItemOrder = ActionItemOrder.CompletedChallenge;
			// The scale multiplies the current value, so each setup call shrinks the label again:
			// 0.75, then 0.5625.
			actionButtonLabel.transform.localScale = actionButtonLabel.transform.localScale * .75f;
			actionButtonLabel.text = Localization.instance.Get("Button_SeeResults");
			if (background != null)
			{
				background.color = seeResultColor;
			}
		}
		else
		{
			actionItemOrder = ActionItemOrder.WaitingForTurn;
			actionButtonLabel.text = Localization.instance.Get("Button_OpponentTurn");
			actionButtonLabel.transform.localScale = actionButtonLabel.transform.localScale * .75f;
			if (background != null)
			{
				background.color = opponentTurn;
			}
		}
	}
    	public override void UnloadAssets()
    	{
		base.UnloadAssets();
		facebookPicture.UnloadAssets();
    	}

	protected override void OnActionButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);

		// The challenge is stored globally before the request, because the callback only opens
		// panels and does not pass the challenge on.
		GameManager.Instance.currentChallenge = challengeData;
		GameManager.Instance.gameType = GameType.Challenge;

		// Set objectives game data
		ObjectiveManager.Instance.RemoveAllObjectives();
		ObjectiveManager.Instance.AddObjective(ObjectiveManager.Instance.CreateObjective(challengeData.ObjectiveType()));

        TryLoadChallenge();
	}

	private void TryLoadChallenge()
   {
        // Retrying through HandleServerError calls this method again, so the request repeats until
        // it succeeds or the player cancels.
        GameManager.Instance.vehicle.RequestChallengeResultsUpdate(new System.Action<bool, RequestErrorDetails>(OnChallengeResultsUpdateDone));
    }

    public void OnChallengeResultsUpdateDone(bool in_success, RequestErrorDetails in_errorDetails)
    {
        // "No result yet" still opens the results panel, like a success.
        if (in_success || in_errorDetails == RequestErrorDetails.ServerError_ChallengeNoResultYet)
        {
            MainMenuManager.instance.roundResultsPanel.wasInGame = false;
            MainMenuManager.instance.roundResultsPanel.fromReplay = false;
            MainMenuManager.instance.ShowPanel(MainMenuManager.instance.roundResultsPanel);
        }
        else
        {
            // Retry and cancel must do different things. Passing null as the cancel action
            // lets GameManager use its default exit method, which depends on the GameType.
            GameManager.Instance.HandleServerError(in_errorDetails, TryLoadChallenge, null, true);
        }
    }
}
