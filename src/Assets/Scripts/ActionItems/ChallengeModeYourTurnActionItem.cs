/*
 * Fills a challenge row for a challenge where the local player must act. Setup picks the category
 * from the challenge state. An active challenge with a level becomes YourTurn or AcceptChallenge,
 * depending on whether it was accepted. An active challenge without a level becomes FinishSetup.
 * An ended challenge not yet closed locally becomes ClaimReward. Pressing the action button stores
 * the challenge in GameManager, resets the objectives and requests a results update. On success,
 * or when there is no result yet, the callback opens level selection if no level is chosen, and
 * otherwise opens round results.
 */
using UnityEngine;

/// <summary>
/// Action item meant for the 'Challenge Mode Your Turn' category.
/// </summary>
public class ChallengeModeYourTurnActionItem : BaseActionItem
{
	[HideInInspector]
	public OnlineChallenge challengeData;
	public LoadFacebookPicture facebookPicture;
	public UILabel friendName;
	public UILabel levelName;
	public UISprite objectiveIcon;
	public UILabel roundNumber;
	public UISprite background;
	public Color claimRewardColor = Color.white;
	public Color seeResultsColor = Color.white;
	public Color playColor = Color.white;

	public void SetupWithChallenge(OnlineChallenge in_challengeData)
	{
		challengeData = in_challengeData;
		facebookPicture.facebookId = in_challengeData.GetOpponentGameUser().facebookId;
		friendName.text = in_challengeData.OpponentName();
		if (background != null)
		{
			// Play color is the default tint; only the ClaimReward branches below replace it.
			background.color = playColor;
		}
		if (in_challengeData.IsActive())
		{
			if (in_challengeData.IsLevelSelected())
			{
				levelName.text = in_challengeData.LocalizedLevelName();
				objectiveIcon.spriteName = ObjectiveManager.GetObjectiveIconName(challengeData.ObjectiveType());
				roundNumber.text = string.Format(Localization.instance.Get("Challenge_RoundNumber"), (in_challengeData.data.turnCounter + 1).ToString());
				// Both branches show the same Play label; only the sort category differs.
				if (in_challengeData.data.accepted)
				{
					actionItemOrder = ActionItemOrder.YourTurn;
					actionButtonLabel.text = Localization.instance.Get("Button_Play");
				}
				else
				{
					actionItemOrder = ActionItemOrder.AcceptChallenge;
					actionButtonLabel.text = Localization.instance.Get("Button_Play");
				}
			}
			else
			{
				levelName.text = Localization.instance.Get("Button_SetupChallengeLevel");
				// Without a chosen level there is no objective to show, so the icon is hidden and
				// the round is always 1.
				objectiveIcon.gameObject.SetActive(false);
				roundNumber.text = string.Format(Localization.instance.Get("Challenge_RoundNumber"), "1");
				actionItemOrder = ActionItemOrder.FinishSetup;
				actionButtonLabel.text = Localization.instance.Get("Button_Play");
			}
		}
		else
		{
			levelName.text = in_challengeData.LocalizedLevelName();
			objectiveIcon.spriteName = ObjectiveManager.GetObjectiveIconName(challengeData.ObjectiveType());
			roundNumber.text = string.Format(Localization.instance.Get("Challenge_RoundNumber"), (in_challengeData.data.turnCounter + 1).ToString());

			// An ended challenge already closed locally keeps whatever category and button label
			// the row had.
			if (!in_challengeData.IsClosedLocally())
			{
				actionItemOrder = ActionItemOrder.ClaimReward;
				
				// The reward depends on the final turn counter. A positive reward makes the row
				// non-deletable and adds a "+N" icon via AddValueIcon. A reward of 0 just offers
				// the results.
				int rewardForWinner = GameServer.Instance.GetRewardForWinner(challengeData.data.turnCounter);
				if (rewardForWinner > 0)
				{
					// With canDelete false, OnPress ignores swipes, so the reward cannot be swiped
					// away.
					canDelete = false;
					actionButtonLabel.transform.localScale = actionButtonLabel.transform.localScale * .7f;
					AddValueIcon(GameServer.Instance.GetRewardForWinner(challengeData.data.turnCounter), false);
					actionButtonLabel.text = Localization.instance.Get("Button_ClaimReward");
					if (background != null)
					{
						background.color = claimRewardColor;
					}
				}
				else
				{
					actionButtonLabel.transform.localScale = actionButtonLabel.transform.localScale * .75f;
					actionButtonLabel.text = Localization.instance.Get("Button_SeeResults");
					if (background != null)
					{
						background.color = seeResultsColor;
					}
				}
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

		GameManager.Instance.currentChallenge = challengeData;
		GameManager.Instance.gameType = GameType.Challenge;

		// Set objectives game data
		ObjectiveManager.Instance.RemoveAllObjectives();
		ObjectiveManager.Instance.AddObjective(ObjectiveManager.Instance.CreateObjective(challengeData.ObjectiveType()));

        TryLoadChallenge();
	}

	private void TryLoadChallenge()
    {
        GameManager.Instance.vehicle.RequestChallengeResultsUpdate(new System.Action<bool, RequestErrorDetails>(OnChallengeResultsUpdateDone));
    }

    public void OnChallengeResultsUpdateDone(bool in_success, RequestErrorDetails in_errorDetails)
    {
        if (in_success || in_errorDetails == RequestErrorDetails.ServerError_ChallengeNoResultYet)
        {
            // Reads the challenge stored by OnActionButton, not a callback argument.
            if (!GameManager.Instance.currentChallenge.IsLevelSelected())
            {
                MainMenuManager.instance.ShowPanel(MainMenuManager.instance.challengeLevelSelectionPanel);
            }
            else
            {
                MainMenuManager.instance.roundResultsPanel.wasInGame = false;
                MainMenuManager.instance.roundResultsPanel.fromReplay = false;
                MainMenuManager.instance.ShowPanel(MainMenuManager.instance.roundResultsPanel);
            }
        }
        else
        {
            // Retry and cancel must do different things. Passing null as the cancel action
            // lets GameManager use its default exit method, which depends on the GameType.
            GameManager.Instance.HandleServerError(in_errorDetails, TryLoadChallenge, null, true);
        }
    }
}
