/*
 * Builds the challenge round-results panel from the current online challenge and handles its
 * buttons. On activation it reads the local and opponent results, derives the winner, loser and
 * leader flags, hides every widget, and moves the info blocks to their in-game or menu anchors. It
 * then turns on the widgets for the challenge state: complete, your turn, awaiting accept with or
 * without results, or waiting for the other player. Buttons start server coroutines (spend coins
 * and accept, close as winner or loser, rematch) whose callbacks remove the waiting popup, store
 * the returned challenge data and switch panels. Downloaded face pictures and the level thumbnail
 * are tracked by flags so that OnDeactivate frees only what this panel loaded.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Panel lifecycle goes through the BasePanel overrides: Awake caches layout, OnActivate rebuilds
/// everything from the challenge, and OnDeactivate resets the per-visit flags and frees textures.
/// </summary>
public class ChallengeRoundResult : BasePanel
{
	/// <summary>
	/// Used for in-game actions (retry, editor, back to menu, replays), for the current run's
	/// lastResult, and for its levelName, which decides whether a replay must load the level first.
	/// </summary>
	public TestVehicleInput			vehicle;
	public UILabel					challengeWithLabel;
	public UILabel					opponentTitleLabel;
	public UILabel					objectiveLabel;
	public UILabel					levelName;
	public UISprite					objectiveIcon;
	public UITexture				levelPreviewImage;
	
	/// <summary>
	/// Headline text (try again, leader or losing); it is shown and animated only when wasInGame is
	/// true.
	/// </summary>
	public UILabel					resultLabel;
	
	public UITexture				opponentFaceTexture;
	public UILabel					opponentResultLabel;
	public UILabel					opponentTimeLabel;
	public	GameObject				seeOpponentReplayButton;
	public	GameObject				opponentResultObject;
	public	GameObject				opponentLeaderArrow;
	
	public UITexture				myFaceTexture;
	public UILabel					myBestResultLabel;
	public UILabel					myBestTimeLabel;
	public	GameObject				seeReplayButton;
	public	GameObject				myBestResultObject;
	/// <summary>
	/// Moved to x = 0 in Awake on every platform except iPhone; y and z keep their authored values.
	/// </summary>
	public	GameObject				seeReplayObjectToMove;
	public	GameObject				myLeaderArrow;
	
	public	GameObject				myResultObject;
	public UILabel					myResultLabel;
	public UILabel					myTimeLabel;
	public GameObject				newBestLabelObject;
	
	public	GameObject				retryButton;
	public	UILabel					retryButtonLabel;
	public	GameObject				editorButton;
	public	GameObject				giveUpButton;
	public	GameObject				rematchButton;
	public	GameObject				acceptChallengeButton;
	public	GameObject				continueButton;
	public	GameObject				bragButtonObject;
	public	GameObject				myWinnerObject;
	public	GameObject				opponentWinnerObject;
	public UILabel					opponentWinnerLabel;
	
	public GameObject				roundInfoAnchor;
	/// <summary>
	/// Added to the cached original position by ApplyOffsetOnRoundInfoAnchor when its argument is
	/// true.
	/// </summary>
	public Vector3					offsetRoundInfoAnchor;
	public GameObject				myInfoParent;
	public GameObject				opponentInfoParent;
	public GameObject				objectiveInfoParent;
	/// <summary>
	/// The *Position objects are parents that the info blocks are moved under in OnActivate; after
	/// each move the local position is zeroed so the block sits exactly on its anchor.
	/// </summary>
	public GameObject				myInfoInGamePosition;
	public GameObject				myInfoInMenuPosition;
	public GameObject				myInfoNoResultAcceptPosition;
	public GameObject				opponentInfoInGamePosition;
	public GameObject				opponentInfoInMenuPosition;
	public GameObject				opponentInfoNoResultAcceptPosition;
	public GameObject				objectiveInGamePosition;
	public GameObject				objectiveInMenuPosition;
	
	public	GameObject				separatorSprite;
	public	GameObject				vsLabelObject;
	
	/// <summary>
	/// Passed to the coin animation played after a paid accept succeeds.
	/// </summary>
	public GameObject				coinValueObjectAcceptCost;
	
	public	Transform				startObjectCoins;
	public	Transform				rootCoinsCreated;
	
	/// <summary>
	/// Overwritten from the challenge on every activation and cleared in OnDeactivate; null means
	/// the local player has no recorded result.
	/// </summary>
	[HideInInspector] public	OnlineChallengeResult	myResult;
	/// <summary>
	/// Also reloaded on every activation; null means the opponent has no recorded result yet.
	/// </summary>
	OnlineChallengeResult			opponentResult;
	[HideInInspector] public	bool	wasInGame;	// true when coming from in game round results
	/// <summary>
	/// Together with wasInGame, picks the Retry or Try label and decides whether the menu
	/// background and player info panel are allowed.
	/// </summary>
	[HideInInspector] public	bool	fromReplay;
	/// <summary>
	/// Shows the new-best label in ConfigureYourTurn; reset to false on deactivation.
	/// </summary>
	[HideInInspector] public	bool	improvedScore;
	/// <summary>
	/// When true on Android or iPhone, the back button tries an interstitial ad before returning to
	/// the menu; reset on deactivation.
	/// </summary>
	[HideInInspector] public	bool	justBeatOpponent;
	
	/// <summary>
	/// Captured from myFaceTexture on the first activation, before any picture replaces it, and
	/// reused as the placeholder for both faces.
	/// </summary>
	Texture2D						defaultTexture;
	Shader							transparentColoredShader;
	Shader							unlitTextureShader;
	
	/// <summary>
	/// Rewards are kept in fields so that a server-error retry of CloseChallengeForWinner or
	/// CloseChallengeForLoser sends the same amount again.
	/// </summary>
	int								rewardForWinner;
	int								rewardForLoser;
	
	Color							negativeColor = new Color(0.5f, 0f, 0f);
	Color							positiveColor = new Color(0f, 0.717f, 0f);
	
	/// <summary>
	/// Polled each frame by LaunchResultLabelAnimation; the animation callback sets it to false,
	/// and the coroutine sets it back to true so the next activation waits again.
	/// </summary>
	bool							isWaitingForLabelEndAnimation = true;
	public float									onCollectibleShakeIntensity = 30.0f;
	
	
	Vector3							roundInfoAnchorOriginalLocalPosition;
	
	
	protected override void Awake()
	{
		base.Awake();
		
		// Cached once so that ApplyOffsetOnRoundInfoAnchor always offsets from the authored
		// position instead of adding to an earlier offset.
		roundInfoAnchorOriginalLocalPosition = roundInfoAnchor.transform.localPosition;
	
		if( Application.platform != RuntimePlatform.IPhonePlayer )
		{
			// Since there is no editor button that shift the position...
			Vector3 seeReplayButtonPosition = seeReplayObjectToMove.transform.localPosition;
			seeReplayButtonPosition.x = 0.0f;
			seeReplayObjectToMove.transform.localPosition = seeReplayButtonPosition;
		}
	}
	
	protected override void Start()
	{
		base.Start();
	}
	
	/// <summary>
	/// Fills the title, opponent name, level name, thumbnail, objective text and icon, and the
	/// headline; isWinner must already be computed, which OnActivate does before calling this.
	/// </summary>
	void		ConfigureGeneralInfo(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		string challengeWithText = Localization.instance.Get("Title_ChallengeWith");
		if( challengeWithLabel != null )
		{
			challengeWithLabel.text = challengeWithText;
		}
		
		opponentTitleLabel.text = GameManager.Instance.currentChallenge.OpponentName();
		
		levelName.text = LevelsManager.Instance.LocalizedLevelName( GameManager.Instance.currentChallenge.LevelName() );
		
		// A thumbnail that cannot be found makes Resources.Load return null, and the fallback
		// texture is used instead.
		levelPreviewImage.mainTexture = Resources.Load("Textures/UI/Thumbnails/" + GameManager.Instance.currentChallenge.LevelName()) as Texture;
		if( levelPreviewImage.mainTexture )
		{
			// Only the level's own thumbnail is flagged, so UnloadLevelTexture never unloads the
			// shared fallback texture.
			levelTextureLoaded = true;
		}
		else
		{
			levelPreviewImage.mainTexture = Resources.Load("Textures/UI/Thumbnails/Missing") as Texture;
		}
		
		// Only the first current objective is used, here and elsewhere, so the objective list must
		// not be empty.
		objectiveLabel.text = ObjectiveManager.Instance.currentObjectives[0].GetObjectiveTitle();
		
		objectiveIcon.spriteName = ObjectiveManager.Instance.currentObjectives[0].GetObjectiveIconName();
		OffsetTransformOnWidgetSize otows = objectiveIcon.GetComponent<OffsetTransformOnWidgetSize>();
		if( otows != null )
		{
			otows.enabled = true;
		}
		
		// A failed run shows the try-again text whatever isWinner says; the leader or losing text
		// applies only when the run did not fail.
		if( GameManager.Instance.gameStatus == GameStatus.Fail )
		{
			resultLabel.text = Localization.instance.Get("Label_ResultsTryAgain");

		}
		else
		{
			if( isWinner )
			{
				resultLabel.text = Localization.instance.Get("Label_ResultsLeader");
				
			}
			else
			{
				resultLabel.text = Localization.instance.Get("Label_ResultsLosing");
			}
		}
	}
	
	void ConfigureBestResultsInfo(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		// A best value is shown only when a result exists with a positive time, otherwise "?"; the
		// time label shows "?" only for a null result.
		myBestResultLabel.text = myResult == null	|| myResult.time <= 0	? "?" : in_currentObjective.GetFormattedValue(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), true);
		// The time is formatted with three decimals, e.g. 12.3456 becomes "12.346s".
		myBestTimeLabel.text = myResult == null ? "?" : myResult.time.ToString("0.000s");
			
		opponentResultLabel.text = opponentResult == null || opponentResult.time <= 0	? "?" : in_currentObjective.GetFormattedValue(GameManager.Instance.currentChallenge.GetOpponentPlayerIndex(), true);
		opponentTimeLabel.text = opponentResult == null ? "?" : opponentResult.time.ToString("0.000s");
		
		// Time labels are shown only when a positive time exists and the objective is not
		// FastestTime.
		if (myResult != null && myResult.time > 0 && in_currentObjective.GetObjectiveType() != ObjectiveTypes.FastestTime) myBestTimeLabel.gameObject.SetActive(true); else myBestTimeLabel.gameObject.SetActive(false);
		if (opponentResult != null && opponentResult.time > 0 && in_currentObjective.GetObjectiveType() != ObjectiveTypes.FastestTime) opponentTimeLabel.gameObject.SetActive(true); else opponentTimeLabel.gameObject.SetActive(false);
		
		// Colors reset to white here; ConfigureResultsColors runs right after in OnActivate and
		// recolors them.
		myBestTimeLabel.color = Color.white;
		opponentTimeLabel.color = Color.white;
	}
	
	void SetRetryToAcceptChallengeButton()
	{
		acceptChallengeButton.SetActive(true);
	}
	
	void ConfigureCurrentResult(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		// The current-run row appears only after an in-game round in which the local player is not
		// the winner; its time also needs a Win status.
		myResultObject.SetActive(wasInGame && !isWinner);
		myResultLabel.gameObject.SetActive(wasInGame && !isWinner);
		myTimeLabel.gameObject.SetActive(wasInGame && GameManager.Instance.gameStatus == GameStatus.Win && !isWinner);

		if( GameManager.Instance.gameStatus == GameStatus.Win)
		{
			// This run's value comes from vehicle.lastResult and GetFormattedValue with false,
			// while the best-results row uses myResult and true.
			myResultLabel.text = vehicle.lastResult == null || vehicle.lastResult.time <= 0	? "?" : in_currentObjective.GetFormattedValue(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), false);
			myTimeLabel.text = vehicle.lastResult == null	? "?" : vehicle.lastResult.time.ToString("0.000s");
			
			myResultLabel.color = Color.white;
		}
		else
		{
			// Any non-win status shows the did-not-finish text in negativeColor.
			myResultLabel.text = Localization.instance.Get("Label_DidNotFinish");
			myResultLabel.color = negativeColor;
		}
	}
	
	void ConfigureResultsColors(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		bool resultsAreEqual = false;
		// resultsAreEqual is filled by ComparePlayer, separately from the returned comparison, and
		// later lets the value labels stay yellow while the time labels still take winner or loser
		// colors.
		PlayerComparison comparison = GameManager.Instance.ComparePlayer(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), myResult, opponentResult, ref resultsAreEqual);
		// While the challenge is open and a score is missing or the scores tie, all four labels
		// are yellow, with no winner or loser coloring.
		if( !GameManager.Instance.currentChallenge.IsClosed()  && 
			(comparison == PlayerComparison.MissingScore || comparison == PlayerComparison.Equal) )
		{
			myBestResultLabel.color = Color.yellow;
			opponentResultLabel.color = Color.yellow;
			myBestTimeLabel.color = Color.yellow;
			opponentTimeLabel.color = Color.yellow;
		}
		else
		{
			if( isWinner )
			{
				// The winner's labels are green and the other side's are negativeColor, except
				// that equal values keep both value labels yellow.
				myBestResultLabel.color = resultsAreEqual ? Color.yellow : Color.green;
				myBestTimeLabel.color = Color.green;
				opponentResultLabel.color = resultsAreEqual ? Color.yellow : negativeColor;
				opponentTimeLabel.color = negativeColor;
			}
			else
			{
				myBestResultLabel.color = resultsAreEqual ? Color.yellow : negativeColor;
				myBestTimeLabel.color = negativeColor;
				opponentResultLabel.color = resultsAreEqual ? Color.yellow : Color.green;
				opponentTimeLabel.color = Color.green;
			}
		}
	}
	
	/// <summary>
	/// Moves both info blocks to the no-result anchors. This runs after OnActivate has placed them,
	/// so these positions win.
	/// </summary>
	void ConfigureWaitingForAcceptNoResults(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		myInfoParent.transform.parent = myInfoNoResultAcceptPosition.transform;
		myInfoParent.transform.localPosition = Vector3.zero;
		opponentInfoParent.transform.parent = opponentInfoNoResultAcceptPosition.transform;
		opponentInfoParent.transform.localPosition = Vector3.zero;
		
		// The "vs" object is shown here, where no scores exist yet.
		vsLabelObject.SetActive(true);
		
		SetRetryToAcceptChallengeButton();
		
		return;
	}
	
	/// <summary>
	/// The challenge is not accepted yet but turns have been played, so the accept button appears
	/// together with both best results.
	/// </summary>
	void ConfigureWaitingForAcceptWithResults(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		SetRetryToAcceptChallengeButton();
		
		myBestResultLabel.gameObject.SetActive(true);
		opponentResultLabel.gameObject.SetActive(true);
		
		myBestResultObject.SetActive(true);
		opponentResultObject.SetActive(true);
		
		seeReplayButton.SetActive(myResult != null && myResult.hasReplay);
		// The opponent's replay button needs a closed challenge and an opponent replay; the same
		// rule is used in every state below.
		seeOpponentReplayButton.SetActive(GameManager.Instance.currentChallenge.IsClosed() && opponentResult != null && opponentResult.hasReplay);
		
		if( isWinner )
			myLeaderArrow.SetActive(true);
		else if( isLoser )
			opponentLeaderArrow.SetActive(true);
	}
	
	/// <summary>
	/// Allowed when the local player has no result, a tie, or is behind; a player who leads on
	/// score cannot give up.
	/// </summary>
	bool CanGiveUp()
	{
		// This overload of ComparePlayer takes no ref flag; equality shows up as
		// PlayerComparison.Equal.
		PlayerComparison comparison = GameManager.Instance.ComparePlayer(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), myResult, opponentResult);
		
		return myResult == null || 
		       comparison == PlayerComparison.Equal ||
		       comparison == PlayerComparison.Loser;
		
	}
	
	/// <summary>
	/// It is the local player's turn on an accepted challenge, so results, retry and, after an
	/// in-game round, the editor button are shown.
	/// </summary>
	void ConfigureYourTurn(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		myBestResultObject.SetActive(true);
		opponentResultObject.SetActive(true);
		
		myBestResultLabel.gameObject.SetActive(true);
		opponentResultLabel.gameObject.SetActive(true);
		
		seeReplayButton.SetActive(myResult != null && myResult.hasReplay);
		seeOpponentReplayButton.SetActive(GameManager.Instance.currentChallenge.IsClosed() && opponentResult != null && opponentResult.hasReplay);
		
		newBestLabelObject.SetActive(improvedScore);
		
		retryButton.SetActive(true);
		
		if( wasInGame )
		{
			editorButton.SetActive(true);
		}
		
		// "Retry" appears only right after a live round; from the menu or after a replay the label
		// reads "Try".
		if( wasInGame && fromReplay == false )
		{
			retryButtonLabel.text = Localization.instance.Get("Button_Retry");
		}
		else
		{
			retryButtonLabel.text = Localization.instance.Get("Button_Try");
		}

		if( isWinner )
			myLeaderArrow.SetActive(true);
		else if( isLoser )
			opponentLeaderArrow.SetActive(true);
		
		// CanGiveUp also guards OnGiveUpButton, so the rule is checked again when the button is
		// pressed.
		giveUpButton.SetActive(CanGiveUp());
	}
	
	/// <summary>
	/// The opponent has to play; continue is offered only to the current winner coming from a
	/// round.
	/// </summary>
	void ConfigureWaitingForOtherTurn(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		myBestResultObject.SetActive(true);
		opponentResultObject.SetActive(true);
		
		myBestResultLabel.gameObject.SetActive(true);
		opponentResultLabel.gameObject.SetActive(true);
		
		seeReplayButton.SetActive(myResult != null && myResult.hasReplay);
		seeOpponentReplayButton.SetActive(GameManager.Instance.currentChallenge.IsClosed() && opponentResult != null && opponentResult.hasReplay);
		
		if( isWinner )
		{
			continueButton.SetActive(wasInGame);
			
			myLeaderArrow.SetActive(true);
		}
		else if( isLoser )
		{
			opponentLeaderArrow.SetActive(true);
		}
	}
	
	/// <summary>
	/// Shows the final results, the winner markers and rematch, and closes the challenge on the
	/// local side if that has not happened yet.
	/// </summary>
	void ConfigureChallengeComplete(BaseObjective in_currentObjective, GameUser in_localUser, GameUser in_opponentUser)
	{
		myBestResultObject.SetActive(true);
		opponentResultObject.SetActive(true);
		myBestResultLabel.gameObject.SetActive(true);
		opponentResultLabel.gameObject.SetActive(true);
		
		seeReplayButton.SetActive(myResult != null && myResult.hasReplay);
		seeOpponentReplayButton.SetActive(GameManager.Instance.currentChallenge.IsClosed() && opponentResult != null && opponentResult.hasReplay);
		
		bragButtonObject.SetActive(isWinner);
		
		myWinnerObject.SetActive(isWinner);
		rematchButton.SetActive(true);
		
		// A winner who does not lead on score means the opponent gave up, so the opponent gets the
		// gave-up label; a local loss shows the opponent as winner.
		if( isWinner && isLeader == false)
		{
			opponentWinnerObject.SetActive(true);
			opponentWinnerLabel.text = Localization.instance.Get("Label_GaveUp");
			opponentWinnerLabel.color = Color.yellow;
		}
		else if( isWinner == false )
		{
			opponentWinnerObject.SetActive(true);
			opponentWinnerLabel.text = Localization.instance.Get("Challenge_Winner");
			opponentWinnerLabel.color = positiveColor;
		}
		else
		{
			opponentWinnerObject.SetActive(false);
		}
		
		// The reward depends on the turn counter read here; it is stored in rewardForWinner before
		// the close request.
		if( GameManager.Instance.currentChallenge.IsClosedLocally() == false )
		{
			// we need to close the challenge from our side
			int turnCounter = GameManager.Instance.currentChallenge.data.turnCounter;
			rewardForWinner = GameServer.Instance.GetRewardForWinner(turnCounter);
			CloseChallengeForWinner();
		}
		
		return;
	}

	/// <summary>
	/// Also passed as the retry callback to HandleServerError, so each attempt inserts a fresh
	/// waiting popup and resends the stored rewardForWinner.
	/// </summary>
	void CloseChallengeForWinner()
	{
		waitingPopup = PopupManager.instance.InsertWaitingPopup( Localization.instance.Get("Popup_Updating") );
		StartCoroutine(GameServer.Instance.CloseChallenge(GameManager.Instance.currentChallenge, rewardForWinner, OnChallengeClosedForWinner));
	}

	void OnChallengeClosedForWinner(CloseChallengeRequest in_result)
	{
		RemoveWaitingPopup();
		
		// Returned challenge data is stored even when the close failed, so the local copy follows
		// the server.
		if (in_result.challenge != null)
		{
			GameManager.Instance.currentChallenge.data = in_result.challenge;
		}
		
		if (in_result.success == true)
		{
			GameManager.Instance.TrackChallengeClosed(rewardForWinner);
			GameManager.Instance.UnlockAchievement( "first_challenge_win" );
			
			// won and completed are the player's totals returned by the server; they drive the
			// tiered achievements.
			CheckForChallengeAchievement(in_result.won, in_result.completed);
		}
		else
		{
			// Already-closed and closed-or-deleted errors show a popup whose dismissal returns to
			// the main menu; other errors go to HandleServerError with a retry.
			if( in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeAlreadyClosed )
			{
				PopupManager.instance.InsertErrorPopup( Localization.instance.Get("Popup_ChallengeAlreadyClosed"), Localization.instance.Get("Popup_Error"), OnErrorClosed );
			}
			else if( in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeClosedOrDeleted )
			{
				PopupManager.instance.InsertErrorPopup( Localization.instance.Get("Popup_ChallengeStatusChanged"), Localization.instance.Get("Popup_Error"), OnErrorClosed );
			}
			else
			{
				GameManager.Instance.HandleServerError(in_result.errorDetails, CloseChallengeForWinner);
			}
			
			// Returning here skips the currency refresh, which happens only after a successful
			// close.
			return;
		}
		
		GameServer.Instance.RequestRefreshCurrency();
	}
	
	protected override void OnDeactivate()
	{
		base.OnDeactivate();
		
		// Only the public per-visit state is reset; opponentResult and the winner flags are
		// recomputed on the next OnActivate.
		myResult = null;
		improvedScore = false;
		justBeatOpponent = false;
		
		// Frees only textures this panel loaded, as tracked by the loaded flags.
		UnloadMyTexture();
		UnloadOpponentTexture();
		UnloadLevelTexture();
	}

	/// <summary>
	/// Sets the baseline before each configuration so that the state-specific methods only have to
	/// enable widgets; OnActivate calls it before any of them.
	/// </summary>
	void HideAll()
	{
		acceptChallengeButton.gameObject.SetActive(false);
		continueButton.SetActive(false);
		
		opponentResultLabel.gameObject.SetActive(false);
		opponentTimeLabel.gameObject.SetActive(false);
		opponentResultObject.SetActive(false);
		
		myBestResultLabel.gameObject.SetActive(false);
		myBestTimeLabel.gameObject.SetActive(false);
		myResultObject.gameObject.SetActive(false);
		myResultLabel.gameObject.SetActive(false);
		myTimeLabel.gameObject.SetActive(false);
		newBestLabelObject.SetActive(false);
		myBestResultObject.SetActive(false);
				
		resultLabel.gameObject.SetActive(false);
		myLeaderArrow.SetActive(false);
		opponentLeaderArrow.SetActive(false);
		
		separatorSprite.SetActive(false);
		
		vsLabelObject.SetActive(false);
		retryButton.SetActive(false);
		editorButton.SetActive(false);
		giveUpButton.SetActive(false);
		rematchButton.SetActive(false);
		bragButtonObject.SetActive(false);
		myWinnerObject.SetActive(false);
		opponentWinnerObject.SetActive(false);
		
		seeReplayButton.SetActive(false);
		seeOpponentReplayButton.SetActive(false);
	}
	
	/// <summary>
	/// For example, true puts the anchor at original + offsetRoundInfoAnchor and false puts it back
	/// at the original, so repeated calls never add up.
	/// </summary>
	void ApplyOffsetOnRoundInfoAnchor(bool apply)
	{
		// The offsets we change depending on the number of lines for description...
		roundInfoAnchor.transform.localPosition = roundInfoAnchorOriginalLocalPosition + (apply ? offsetRoundInfoAnchor : Vector3.zero);
	}

	protected override void OnActivate()
	{
		// The placeholder is taken once, before OnActivate assigns new materials or downloaded
		// pictures.
		if (myFaceTexture != null && defaultTexture == null)
		{
			defaultTexture = (myFaceTexture.mainTexture as Texture2D);
		}
		
		if (transparentColoredShader == null)
		{
			// Shader lookups by name are done once and cached for later activations.
			transparentColoredShader = Shader.Find("Unlit/Transparent Colored");
		}
		
		if (unlitTextureShader == null)
		{
			unlitTextureShader = Shader.Find("Unlit/Texture");
		}
		
		BaseObjective	currentObjective = ObjectiveManager.Instance.currentObjectives[0];
		
		OnlineChallengeData	currentChallengeData = GameManager.Instance.currentChallenge.data;
		
		GameUser		localUser = GameManager.Instance.currentChallenge.GetLocalGameUser();
		GameUser		opponentUser = GameManager.Instance.currentChallenge.GetOpponentGameUser();
			
		myResult = GameManager.Instance.currentChallenge.LocalResult();
		opponentResult = GameManager.Instance.currentChallenge.OpponentResult();
		
		PlayerComparison comparison = GameManager.Instance.ComparePlayer(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), myResult, opponentResult);
		
		// A winner of 0 means no winner is recorded, so the flags come from the score comparison
		// and from which sides have closed.
		if( GameManager.Instance.currentChallenge.data.winner == 0 )
		{
			if( GameManager.Instance.currentChallenge.IsClosedLocally() == false ||
				GameManager.Instance.currentChallenge.IsClosedRemotely() == false )
			{
				// Winner means a local result that beats the opponent or faces no opponent result,
				// or the opponent closed remotely while the local side has not. For example,
				// myResult set and opponentResult null gives isWinner true.
				isWinner = (myResult != null && (opponentResult == null || comparison == PlayerComparison.Winner)) ||
					(GameManager.Instance.currentChallenge.IsClosedLocally() == false &&
						GameManager.Instance.currentChallenge.IsClosedRemotely() == true);
				// Loser is the mirror case, but it is forced false when the opponent closed
				// remotely first; with no results on either side, both flags stay false.
				isLoser = (opponentResult != null && (myResult == null || comparison == PlayerComparison.Loser)) &&
					!(GameManager.Instance.currentChallenge.IsClosedLocally() == false &&
						GameManager.Instance.currentChallenge.IsClosedRemotely() == true);
			}
			else
			{
				// Both sides are closed, so the recorded winner id is compared with the local user
				// id, as in the branch below.
				isWinner = GameManager.Instance.currentChallenge.data.winner == GameManager.Instance.currentChallenge.GetLocalUserId();
				isLoser = !isWinner;
			}
		}
		else
		{
			isWinner = GameManager.Instance.currentChallenge.data.winner == GameManager.Instance.currentChallenge.GetLocalUserId();
			isLoser = !isWinner;
		}
		
		// Leadership depends on scores alone, whatever the closure state;
		// ConfigureChallengeComplete uses it to tell a win by give-up from a win on score.
		isLeader = (myResult != null && (opponentResult == null || comparison == PlayerComparison.Winner));
		
		HideAll();
		
		if( wasInGame )
		{
			// The three info blocks move under the in-game anchors or the menu anchors; the zeroed
			// local positions below snap them onto the chosen anchor.
			objectiveInfoParent.transform.parent = objectiveInGamePosition.transform;
			myInfoParent.transform.parent = myInfoInGamePosition.transform;
			opponentInfoParent.transform.parent = opponentInfoInGamePosition.transform;
		}
		else
		{
			objectiveInfoParent.transform.parent = objectiveInMenuPosition.transform;
			myInfoParent.transform.parent = myInfoInMenuPosition.transform;
			opponentInfoParent.transform.parent = opponentInfoInMenuPosition.transform;
		}
		
		objectiveInfoParent.transform.localPosition = Vector3.zero;
		myInfoParent.transform.localPosition = Vector3.zero;
		opponentInfoParent.transform.localPosition = Vector3.zero;

		// The level thumbnail is shown only in the menu context, the separator only in-game.
		levelPreviewImage.gameObject.SetActive( !wasInGame );

		separatorSprite.SetActive(wasInGame);
		
		if (wasInGame)
		{
			resultLabel.gameObject.SetActive(true);
			
			// The headline animates only after a live round; the coroutine waits for the label
			// animation and then shakes the panel.
			StartCoroutine(LaunchResultLabelAnimation());
		}
		
		// State dispatch: an inactive challenge is complete. On the local turn, accepted means
		// your turn, unaccepted with any recorded turn means awaiting accept with results (e.g.
		// user1Turn 0, user2Turn 2), and otherwise it is awaiting accept without results. Not the
		// local turn means waiting for the other player.
		if (GameManager.Instance.currentChallenge.IsActive() == false)
		{
			ConfigureChallengeComplete(currentObjective, localUser, opponentUser);
		}
		else if (GameManager.Instance.currentChallenge.IsLocalTurn() == true)
		{
			if (currentChallengeData.accepted == true)
			{
				ConfigureYourTurn(currentObjective, localUser, opponentUser);
			}
			else if (currentChallengeData.user1Turn > 0 || currentChallengeData.user2Turn > 0)
			{
				ConfigureWaitingForAcceptWithResults(currentObjective, localUser, opponentUser);
			}
			else
			{
				ConfigureWaitingForAcceptNoResults(currentObjective, localUser, opponentUser);
			}
		}
		else
		{
			ConfigureWaitingForOtherTurn(currentObjective, localUser, opponentUser);
		}
		
		// General info, best results and colors are filled after the state setup, and the current
		// run last, which can override the visibility chosen above.
		ConfigureGeneralInfo(currentObjective, localUser, opponentUser);
		ConfigureBestResultsInfo(currentObjective, localUser, opponentUser);
		ConfigureResultsColors(currentObjective, localUser, opponentUser);
		
		ConfigureCurrentResult(currentObjective, localUser, opponentUser);
		
		// Each activation gives both faces new materials with the transparent shader and the
		// placeholder; downloaded pictures replace them later.
		myFaceTexture.material = new Material(transparentColoredShader);
		myFaceTexture.mainTexture = defaultTexture;
		
		opponentFaceTexture.material = new Material(transparentColoredShader);
		opponentFaceTexture.mainTexture = defaultTexture;
		
		if( string.IsNullOrEmpty(opponentUser.facebookId) == false )
		{
			// The opponent picture uses the challenge's opponent user, while the local picture
			// uses GameServer's current user rather than localUser.
			StartCoroutine( LoadPicture(opponentUser.facebookId, opponentFaceTexture) );
		}
		
		if( string.IsNullOrEmpty(GameServer.Instance.CurrentUser.facebookId) == false )
		{
			StartCoroutine( LoadPicture(GameServer.Instance.CurrentUser.facebookId, myFaceTexture) );
		}
		
		// The base activation runs only after all widgets are configured.
		base.OnActivate();
	}

	/// <summary>
	/// Downloads a large profile picture (200 by 200) for the given Facebook id and puts it on the
	/// target widget. On error the placeholder stays.
	/// </summary>
	IEnumerator	LoadPicture(string in_facebookId, UITexture in_pictureTexture)
	{
		string url = "http://graph.facebook.com/" + in_facebookId + "/picture?type=large&width=200&height=200";
		
		WWW www = new WWW(url);
		
		yield return www;
		
		if( www.error == null )
		{
			// A picture loaded earlier for the same widget is destroyed before the new one takes
			// its place.
			if( in_pictureTexture == myFaceTexture )
			{
				UnloadMyTexture();
			}
			else
			{
				UnloadOpponentTexture();
			}
			
			// Downloaded pictures use the unlit texture shader on a new material, and the loaded
			// flag marks the texture as owned so it is destroyed later.
			in_pictureTexture.material = new Material(unlitTextureShader);
			in_pictureTexture.material.mainTexture = www.texture;
			
			if( in_pictureTexture == myFaceTexture )
			{
				myTextureLoaded = true;
			}
			else
			{
				opponentTextureLoaded = true;
			}
		}
		// The request is disposed whether or not the download worked.
		www.Dispose();
	}
	
	/// <summary>
	/// The flag ensures that only a downloaded texture is destroyed, never the shared
	/// defaultTexture.
	/// </summary>
	private void UnloadMyTexture()
	{
		if( myTextureLoaded )
		{
			Destroy( myFaceTexture.material.mainTexture );
			myTextureLoaded = false;
		}
	}
	
	private void UnloadOpponentTexture()
	{
		if( opponentTextureLoaded )
		{
			Destroy( opponentFaceTexture.material.mainTexture );
			opponentTextureLoaded = false;
		}
	}
	
	/// <summary>
	/// Unloads the level's thumbnail asset; when the fallback was shown, the flag stays false and
	/// nothing is unloaded.
	/// </summary>
	private void UnloadLevelTexture()
	{
		if( levelTextureLoaded )
		{
			Resources.UnloadAsset( levelPreviewImage.mainTexture );
			levelTextureLoaded = false;
		}
	}
	 
	/// <summary>
	/// After a live round the vehicle restarts directly; from the menu the challenge level is
	/// loaded with true as its second argument and no callback.
	/// </summary>
	void	DoRetry()
	{
		if( wasInGame )
		{
			vehicle.RequestRetry();
		}
		else
		{
			StartCoroutine( LevelsManager.Instance.LoadLevel(GameManager.Instance.currentChallenge.LevelName(), true, null) );
		}
	}
	
	/// <summary>
	/// Builds a new OnlineChallenge, with the current user as user1, the previous opponent as user2
	/// and isRematch set, which replaces the finished challenge before the server call.
	/// </summary>
	public void OnRematchButton(GameObject in_button)
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}
		// The opponent is read before currentChallenge is replaced, since that object is where it
		// comes from.
		GameUser opponentUser = GameManager.Instance.currentChallenge.GetOpponentGameUser();
		GameManager.Instance.currentChallenge = new OnlineChallenge();
		GameManager.Instance.currentChallenge.gameUser1 = GameServer.Instance.CurrentUser;
		GameManager.Instance.currentChallenge.gameUser2 = opponentUser;
		GameManager.Instance.currentChallenge.isRematch = true;
		StartChallenge();
	}
	/// <summary>
	/// Also the retry callback for HandleServerError; it reads both user ids from the new
	/// challenge.
	/// </summary>
	private void StartChallenge()
	{
		waitingPopup = PopupManager.instance.InsertWaitingPopup( null );
		StartCoroutine( GameServer.Instance.StartChallenge(GameManager.Instance.currentChallenge.gameUser1.id, GameManager.Instance.currentChallenge.gameUser2.id, OnChallengeStarted));
	}

	private void OnChallengeStarted(ChallengeRequest in_result)
	{
		if (waitingPopup != null)
		{
			waitingPopup.KillPopup();
			waitingPopup = null;
		}
		// On success the server's challenge data is stored and the level selection panel opens for
		// the rematch.
		if (in_result.success == true)
		{
			GameManager.Instance.currentChallenge.data = in_result.challenge;
			MainMenuManager.instance.ShowPanel( MainMenuManager.instance.challengeLevelSelectionPanel );
		}
		else
		{
			GameManager.Instance.HandleServerError(in_result.errorDetails, StartChallenge);
		}
	}
	
	
	public void	OnRetryButton()
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}
		// An unaccepted challenge first costs CoinsPerChallenge coins, then is accepted, and only
		// then retried; this method is also passed to SpendCoins as a callback.
		if( GameManager.Instance.currentChallenge.data.accepted == false )
		{
			waitingPopup = PopupManager.instance.InsertWaitingPopup( Localization.instance.Get("Popup_Updating") );
			StartCoroutine(GameServer.Instance.SpendCoins(GameServer.Instance.CoinsPerChallenge, false, "challenge_accept", OnSpendCoinsForAccept, OnRetryButton));
		}
		else
		{
			DoRetry();
		}
	}
	
	/// <summary>
	/// On a failed spend the popup is removed and nothing else happens, so the challenge stays
	/// unaccepted.
	/// </summary>
	void OnSpendCoinsForAccept(bool in_success)
	{
		if (in_success == false)
		{
			RemoveWaitingPopup();
			return;
		}
		
		AcceptChallenge();
	}

	/// <summary>
	/// Sends the challenge id and the current turn counter; it is also the retry callback for
	/// HandleServerError.
	/// </summary>
	void AcceptChallenge()
	{
		StartCoroutine(GameServer.Instance.AcceptChallenge(GameManager.Instance.currentChallenge.data.id, GameManager.Instance.currentChallenge.data.turnCounter, OnChallengeAccepted));
	}
	
	void OnChallengeAccepted(ChallengeRequest in_result)
	{
		RemoveWaitingPopup();
		
		if (in_result.success == true)
		{
			GameManager.Instance.currentChallenge.data = in_result.challenge;
			GameManager.Instance.TrackChallengeAccept();
			
			// Accepting a challenge that has 10 or more turns unlocks the ten-rounds achievement.
			if( in_result.challenge.turnCounter >= 10 )
			{
				GameManager.Instance.UnlockAchievement( "challenge_with_10_rounds" );
			}
			
			// Launch animation to spend coins
			UICamera.skipEvents = true;
			// UI input is blocked while the coin animation plays; its completion delegate turns
			// input back on and then retries the round.
			SpendCoinAnimation.Instance.PlayCoinAnim(GameServer.Instance.CoinsPerChallenge, gameObject, coinValueObjectAcceptCost, startObjectCoins, rootCoinsCreated, false, delegate(){ UICamera.skipEvents = false; DoRetry(); });
		}
		else if( in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeAlreadyAccepted )
		{
			PopupManager.instance.InsertErrorPopup( Localization.instance.Get("Popup_ChallengeAlreadyAccepted"), Localization.instance.Get("Popup_Error"), OnErrorClosed );
		}
		else if( in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeClosedOrDeleted )
		{
			PopupManager.instance.InsertErrorPopup( Localization.instance.Get("Popup_ChallengeStatusChanged"), Localization.instance.Get("Popup_Error"), OnErrorClosed );
		}
		else
		{
			GameManager.Instance.HandleServerError(in_result.errorDetails, AcceptChallenge);
		}
	}
	
	/// <summary>
	/// Error popups for challenges that changed on the server use this to go back to the main menu.
	/// </summary>
	void	OnErrorClosed()
	{
		MainMenuManager.instance.ShowPanel( MainMenuManager.instance.mainMenuPanel );
	}
	
	
	
	public void	OnEditorButton(GameObject in_button)
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
		}
		vehicle.RequestEditor();
	}
	
	
	public void OnGiveUpButton()
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		}
		// Checked again because the button can be pressed after the state has changed; the loser
		// reward depends on the turn counter.
		if( CanGiveUp() )
		{
			rewardForLoser = GameServer.Instance.GetRewardForLoser(GameManager.Instance.currentChallenge.data.turnCounter);
			CloseChallengeForLoser();
		}
	}
	
	void CloseChallengeForLoser()
	{
		waitingPopup = PopupManager.instance.InsertWaitingPopup( Localization.instance.Get("Popup_Updating") );
		StartCoroutine(GameServer.Instance.CloseChallenge(GameManager.Instance.currentChallenge, rewardForLoser, OnChallengeClosedForLoser));
	}
	
	/// <summary>
	/// The thresholds are checked one by one, so 150 completed unlocks both the 10 and the 100
	/// achievements on every call.
	/// </summary>
	void CheckForChallengeAchievement(int in_challengesWon, int in_challengesCompleted)
	{
		Debug.Log( "CheckForChallengeAchievement - Won : " + in_challengesWon + ", Completed : " + in_challengesCompleted );
		
		if( in_challengesCompleted >= 10 )
		{
			GameManager.Instance.UnlockAchievement( "complete_10_challenges" );
		}
		if( in_challengesCompleted >= 100 )
		{
			GameManager.Instance.UnlockAchievement( "complete_100_challenges" );
		}
		if( in_challengesCompleted >= 1000 )
		{
			GameManager.Instance.UnlockAchievement( "complete_1000_challenges" );
		}
		
		if( in_challengesWon >= 5 )
		{
			GameManager.Instance.UnlockAchievement( "win_5_challenges" );
		}
		if( in_challengesWon >= 50 )
		{
			GameManager.Instance.UnlockAchievement( "win_50_challenges" );
		}
		if( in_challengesWon >= 500 )
		{
			GameManager.Instance.UnlockAchievement( "win_500_challenges" );
		}
	}
	
	/// <summary>
	/// Same flow as the winner close, except that on success it notifies the opponent, tracks the
	/// completion, tries the challenge achievements, and then shows the results again.
	/// </summary>
	void OnChallengeClosedForLoser(CloseChallengeRequest in_result)
	{
		if (in_result.challenge != null)
		{
			GameManager.Instance.currentChallenge.data = in_result.challenge;
		}
		
		RemoveWaitingPopup();
		
		if (in_result.success == true)
		{
			// On ajoute une notif push
			GameUser user = GameManager.Instance.currentChallenge.GetOpponentGameUser();
			// Push notification to the opponent, named after the player; the key is built from the
			// level name in upper case, e.g. "canyon" gives "PN_CHAL_WIN_CANYON".
			StartCoroutine(GameServer.Instance.SendLocalizedPushNotification(new List<int>{user.id}, "PN_CHAL_WIN_" + GameManager.Instance.currentChallenge.LevelName().ToUpper(), new List<string>{GameServer.Instance.CurrentUser.FullNameToDisplay()}));
			
			GameManager.Instance.TrackChallengeClosed(rewardForLoser);
			GameManager.Instance.TrackSingleAction("execute5CustomActionList", "challenge_complete");
			
			CheckForChallengeAchievement(in_result.won, in_result.completed);
			
			// Tries to complete "Tryhard" achievement
			GameManager.Instance.TryCompletingAchievement(OnlineUserAchievement.AchievementType.Challenge1, null);
			GameManager.Instance.TryCompletingAchievement(OnlineUserAchievement.AchievementType.Challenge2, null);
			GameManager.Instance.TryCompletingAchievement(OnlineUserAchievement.AchievementType.Challenge3, null);
		}
		else
		{
			RemoveWaitingPopup();
			
			if( in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeAlreadyClosed )
			{
				// Unlike the winner path, the already-closed popup has no callback here, so the
				// panel stays where it is.
				PopupManager.instance.InsertErrorPopup( Localization.instance.Get("Popup_ChallengeAlreadyClosed"), Localization.instance.Get("Popup_Error"), null );
			}
			else if( in_result.errorDetails == RequestErrorDetails.ServerError_ChallengeClosedOrDeleted )
			{
				PopupManager.instance.InsertErrorPopup( Localization.instance.Get("Popup_ChallengeStatusChanged"), Localization.instance.Get("Popup_Error"), OnErrorClosed );
			}
			else
			{
				GameManager.Instance.HandleServerError(in_result.errorDetails, CloseChallengeForLoser);
			}
			
			
			return;
		}
		GameServer.Instance.RequestRefreshCurrency();

		// On Android and iPhone an interstitial ad is tried first and ReloadRoundResults runs when
		// it is done; other platforms reload at once.
		if( Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer )
		{
			StartCoroutine(GameManager.Instance.TryDisplayFullscreenAd(GameManager.Instance.interstitialAdName, ReloadRoundResults));
		}
		else
		{
			ReloadRoundResults();
		}
	}

	/// <summary>
	/// Shows no panel, then the round results panel, so the results are displayed again with the
	/// updated challenge data.
	/// </summary>
	void	ReloadRoundResults()
	{
		MainMenuManager.instance.ShowPanel( null );
		MainMenuManager.instance.ShowPanel( MainMenuManager.instance.roundResultsPanel );
	}

	void	RequestBackToMenu()
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
		}
		vehicle.RequestBackToMenu();
	}

	public void OnBackButton(GameObject in_button)
	{
		// An ad is tried only after beating the opponent and only on mobile platforms; otherwise
		// the player goes straight back to the menu.
		if( justBeatOpponent && (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer) )
		{
			StartCoroutine(GameManager.Instance.TryDisplayFullscreenAd(GameManager.Instance.interstitialAdName, RequestBackToMenu));
		}
		else
		{
			RequestBackToMenu();
		}
	}
	
	public void	OnBragButton(GameObject in_button)
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}
		// The localization key is built from the objective type, and the text is formatted with
		// the opponent's name, the opponent's best value and the local time, all with three
		// decimals.
		string braggingRightMsg = Localization.instance.Get("Facebook_Challenge_Brag_" + ObjectiveManager.Instance.currentObjectives[0].GetObjectiveType().ToString());
		
		GameUser opponentUser = GameManager.Instance.currentChallenge.GetOpponentGameUser();
		
		float opponentBestAsFloat = ObjectiveManager.Instance.currentObjectives[0].GetBestValueAsFloat( GameManager.Instance.currentChallenge.GetOpponentPlayerIndex() );
		// Needs a non-null myResult; the brag button is shown only for a winner in the completed
		// state.
		float myBest = myResult.time;
		braggingRightMsg = string.Format(braggingRightMsg, opponentUser.FullNameToDisplay(), opponentBestAsFloat.ToString("0.000"), myBest.ToString("0.000"));
		
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		parameters.Add("link", "http://www.game-studio.example/LocoMotors/fb.php");
		parameters.Add("name", "Loco Motors");
		parameters.Add("caption", "www.game-studio.example");
		parameters.Add("description", braggingRightMsg);
		parameters.Add("picture", "http://www.partner-studio.example/tavp/TAVP_Icon.png");
		
		// Opens a Facebook feed dialog with these link, name, caption, description and picture
		// parameters.
		GameManager.Instance.ShowFacebookDialog(FacebookDialogType.Post, "feed", parameters);
	}
		
	public void	OnMyReplayButton(GameObject in_button)
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		}
		// When the vehicle is on another level, the challenge level is loaded first and the replay
		// request runs as its callback.
		if( vehicle.levelName != GameManager.Instance.currentChallenge.LevelName() )
		{
			StartCoroutine( LevelsManager.Instance.LoadLevel(GameManager.Instance.currentChallenge.LevelName(), false, RequestMyReplay) );
		}
		else
		{
			RequestMyReplay();
		}
	}
	
	public void	OnRecordReplayButton(GameObject in_button)
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}
		if( vehicle.levelName != GameManager.Instance.currentChallenge.LevelName() )
		{
			StartCoroutine( LevelsManager.Instance.LoadLevel(GameManager.Instance.currentChallenge.LevelName(), false, RequestMyReplayRecord) );
		}
		else
		{
			RequestMyReplayRecord();
		}
	}
	
	void RequestMyReplay()
	{
		// Plays the local player's replay; the last argument is false for watching and true for
		// recording.
		vehicle.RequestChallengeReplay(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), wasInGame, false);
	}
	
	void RequestMyReplayRecord()
	{
		vehicle.RequestChallengeReplay(GameManager.Instance.currentChallenge.GetLocalPlayerIndex(), wasInGame, true);
	}
	
	public void	OnOpponentReplayButton()
	{
		if( AkSoundEngine.IsInitialized() )
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
		}
		if( vehicle.levelName != GameManager.Instance.currentChallenge.LevelName() )
		{
			StartCoroutine( LevelsManager.Instance.LoadLevel(GameManager.Instance.currentChallenge.LevelName(), false, RequestOpponentReplay) );
		}
		else
		{
			RequestOpponentReplay();
		}
	}
	
	void RequestOpponentReplay()
	{
		// Clears any waiting popup left from an earlier step before the replay is requested.
		RemoveWaitingPopup();
		vehicle.RequestChallengeReplay(GameManager.Instance.currentChallenge.GetOpponentPlayerIndex(), wasInGame, false);
	}
	
	/// <summary>
	/// The player info panel and the menu background are used only when the panel is opened from
	/// the menu, not after a round or a replay.
	/// </summary>
	public override bool AllowPlayerInfoPanel()
	{
		return !wasInGame && !fromReplay;
	}
	
	IEnumerator LaunchResultLabelAnimation()
	{
		resultLabel.GetComponent<CollectibleAnimation>().AnimateCollectible(OnLabelEndAnimation);

		// Waits one frame at a time until OnLabelEndAnimation clears the flag.
		while(isWaitingForLabelEndAnimation){ yield return null; }

		this.GetComponent<ShakeObject>().StartShaking(onCollectibleShakeIntensity, false, 0.5f, false, true, false, null);
		
		// Resetting the flag lets the next activation wait for its own animation.
		isWaitingForLabelEndAnimation = true;
	}
	
	private void OnLabelEndAnimation()
	{
		isWaitingForLabelEndAnimation = false;
	}
	
	public override bool WantsMenuBackground()
	{
		return !wasInGame && !fromReplay;
	}
	
	#region private data
	/// <summary>
	/// Loaded flags record which textures this panel created or loaded, so the Unload methods free
	/// only those.
	/// </summary>
	bool			myTextureLoaded = false;
	bool			opponentTextureLoaded = false;
	bool			levelTextureLoaded = false;
	/// <summary>
	/// isLeader is based on scores alone; isWinner and isLoser also take closure and the recorded
	/// winner into account, and can both be false.
	/// </summary>
	bool			isLeader;
	bool			isWinner;
	bool			isLoser;
	#endregion
}
