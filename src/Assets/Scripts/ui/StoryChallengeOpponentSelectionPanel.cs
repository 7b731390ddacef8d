/*
 * Friend list for challenging friends on the current story level. Each row becomes a Challenge
 * button, and tapping one posts a feed dialog to that friend. On success the friend is marked as
 * challenged. For a playing friend with a score on the level, a story challenge is then created on
 * the server, followed by a push notification. The tap sets friendToChallenge and
 * selectedFriendButton, which the later callbacks read. GameManager's challengedFacebookIds hides
 * the action button on rows already challenged, including rows recycled while scrolling.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class StoryChallengeOpponentSelectionPanel : OpponentSelectionPanel
{
	FriendButton selectedFriendButton;
	FacebookFriend friendToChallenge;

	/// <summary>
	/// Fills the list by running the activation logic directly.
	/// </summary>
	public void Populate()
	{
		OnActivate();
	}
	
	protected override void RepositionCamera() {
		// Do nothing
	}
	
	protected override void AddSpecialFriends() {
		// Incrementing the index keeps the special entries in order at the top: an online guest
		// gets [log on, invite, friends...], anyone else gets [invite, friends...].
		int insertionIndex = 0;
		
		if(GameServer.Instance.IsOnline() && GameServer.Instance.CurrentUser.profile.isGuest) {
			friendsList.Insert(insertionIndex++, new FacebookFriend(0, string.Empty, string.Empty, string.Empty, string.Empty,  FacebookFriend.FriendType.LogOnToFacebook, 0));
		}
		
		friendsList.Insert(insertionIndex++, new FacebookFriend(0, string.Empty, string.Empty, string.Empty, string.Empty,  FacebookFriend.FriendType.FriendInvite, 0));
	}
	
	protected override GameObject AddFriendButton(FacebookFriend in_facebookFriend, bool in_addToList = true, FacebookFriend.FriendType in_friendTypeOverride = FacebookFriend.FriendType.FriendInvite) {
		// The type override parameter is ignored; Invalid is always passed to the base.
		GameObject friendButtonObj = base.AddFriendButton(in_facebookFriend, in_addToList, FacebookFriend.FriendType.Invalid);
		
		FriendButton friendButton = friendButtonObj.GetComponent<FriendButton>();
		friendButton.actionButtonLabel.text = Localization.instance.Get("Button_Challenge");
		friendButton.friendButtonMessage.functionName = "OnChallengeFriendButton";
		
		friendButton.winsLabel.gameObject.SetActive(false);
		
		if(GameManager.Instance.challengedFacebookIds.Contains(friendButton.friendFacebookId)) {
			friendButton.actionButton.SetActive(false);
		}
		
		// Swaps camera dragging for panel-content dragging and puts every child on this panel's
		// layer, so the row scrolls with this list; any UIPanel on the row is also removed.
		Destroy(friendButtonObj.GetComponent<UIDragCamera>()); 
		friendButtonObj.AddComponent<UIDragPanelContents>();
		Transform[] children = friendButtonObj.GetComponentsInChildren<Transform>(true);
		foreach(Transform child in children)
		{
			child.gameObject.layer = this.gameObject.layer;
		}
		
		UIPanel panel = friendButtonObj.GetComponent<UIPanel>();
		if(panel != null)
		{
			Destroy(panel);
		}
		
		return friendButtonObj;
	}
	
	protected override void OnInviteFriendButton(GameObject in_button) {
		// Nope
	}
	
	protected override void OnChallengeFriendButton(GameObject in_button) {
		// The tap may come from a child of the row, so the FriendButton is searched for in the
		// parents when it is not on the clicked object.
		FriendButton friendButton = in_button.GetComponent<FriendButton>();
		if(friendButton == null) {
			friendButton = NGUITools.FindInParents<FriendButton>(in_button);
		}
		
		if(friendButton != null) {
			friendToChallenge = friendButton.facebookFriend;
			selectedFriendButton = friendButton;
		
			string facebookLinkLabel = Localization.instance.Get("Facebook_Story_Challenge_Invite");
		
			// The placeholders get the player's display name, the finish time with three decimals
			// (12.3456 becomes "12.346") and the localized level name.
			facebookLinkLabel = String.Format(facebookLinkLabel, GameServer.Instance.CurrentUser.FullNameToDisplay(),
			                                  GameManager.Instance.vehicle.finishTime.ToString("0.000"), LevelsManager.Instance.LocalizedLevelName(GameManager.Instance.vehicle.levelName));

			var parameters = new Dictionary<string, string>{
				{ "to", friendButton.friendFacebookId } ,
            	{ "link", "http://www.publisher.example/LocoMotors/fb.php" }, 
            	{ "name", "Loco Motors" }, 
            	{ "caption", "www.publisher.example" }, 
            	{ "description", facebookLinkLabel }, 
            	{ "picture", "http://www.studio.example/tavp/TAVP_Icon.png" }
			};

			GameManager.Instance.ShowFacebookDialog(FacebookDialogType.Post, "feed", parameters, OnFacebookDialogClosed);
		}
	}
	
	/// <summary>
	/// Hides the row's button, records the friend as challenged and removes them from the
	/// beaten-but-not-challenged user ids.
	/// </summary>
	void InvalidateSelectedUser() {
		selectedFriendButton.actionButton.SetActive(false);
		GameManager.Instance.challengedFacebookIds.Add(friendToChallenge.facebookId);
		GameManager.Instance.nonChallengedBeatenUserIds.Remove(friendToChallenge.userId);
	}
	
	private void OnFacebookDialogClosed(bool in_success) {
		if(in_success) {
			InvalidateSelectedUser();
			// A cancelled or failed post changes nothing; only a friend of type PlayingFriend goes
			// on to a server challenge.
			if(friendToChallenge.friendType == FacebookFriend.FriendType.PlayingFriend) {
				StartStoryChallenge();
			}
		}
	}
	
	void StartStoryChallenge() {
		// Friends without a score on this level get the post only. This method is also passed as
		// the retry action when the server reports an error.
		if(GameManager.Instance.friendsWithScoreOnLevel.Contains(friendToChallenge.userId)) {
			waitingPopup = PopupManager.instance.InsertWaitingPopup(Localization.instance.Get("Popup_CreatingChallenge"));
			StartCoroutine(GameServer.Instance.StartStoryChallenge(GameServer.Instance.CurrentUser.id, new List<int>(){friendToChallenge.userId},GameManager.Instance.vehicle.levelDatabaseIndex,LevelsManager.Instance.GetObjectiveDatabaseId(ObjectiveTypes.FastestTime),false, OnStoryChallengeStarted));
		}
	}
	
	private void OnStoryChallengeStarted(StoryChallengeRequest in_result) {
		RemoveWaitingPopup();
		
		if(in_result.success) {
			// The notification key appends the upper-cased level name, so a level "desert" gives
			// "PN_CHAL_TURN_DESERT"; the player's display name is its argument.
			StartCoroutine(GameServer.Instance.SendLocalizedPushNotification(new List<int>(){friendToChallenge.userId}, "PN_CHAL_TURN_"+GameManager.Instance.vehicle.levelName.ToUpper(), new List<string>(){GameServer.Instance.CurrentUser.FullNameToDisplay()}));
		}
		else {
			GameManager.Instance.HandleServerError(in_result.errorDetails, StartStoryChallenge, OnGoOfflineButton);
		}
	}
	
	protected override void OnGoOfflineButton() {
		// Closes the popup this panel sits in, then hands over to the end-of-level story panel.
		Popup popup = Minority.Util.GetComponentOrFindInParent<Popup>(this.transform);
		popup.KillPopup();
		MainMenuManager.instance.endOfLevelStoryPanel.OnGoOfflineButton();
	}
	
	protected override void OnObjectShiftedUp(GameObject in_object) {
		// Recycled rows are checked again so that a challenged friend's button stays hidden.
		FriendButton friendButton = in_object.GetComponent<FriendButton>();
		if(friendButton != null) {
			if(GameManager.Instance.challengedFacebookIds.Contains(friendButton.friendFacebookId)) {
				friendButton.actionButton.SetActive(false);
			}
		}
	}
	
	protected override void OnObjectShiftedDown(GameObject in_object) {
		FriendButton friendButton = in_object.GetComponent<FriendButton>();
		if(friendButton != null) {
			if(GameManager.Instance.challengedFacebookIds.Contains(friendButton.friendFacebookId)) {
				friendButton.actionButton.SetActive(false);
			}
		}
	}
	
	/// <summary>
	/// Orders friends with a score on the level first, then by wins in descending order, then by
	/// name. Example: wins of 5 and 3 return 3 - 5 = -2, which places the 5-win friend first.
	/// </summary>
	public override int SortByWinsThenName(FacebookFriend in_itemA, FacebookFriend in_itemB) {
		bool aHasScore = GameManager.Instance.friendsWithScoreOnLevel.Contains(in_itemA.userId);
		bool bHasScore = GameManager.Instance.friendsWithScoreOnLevel.Contains(in_itemB.userId);
		
		if(aHasScore != bHasScore) {
			return aHasScore ? -1 : 1;
		}
		
		if(in_itemA.wins == in_itemB.wins) {
			return String.Compare(in_itemA.name, in_itemB.name);
		}
		else {
			return in_itemB.wins - in_itemA.wins;
		}
	}
}
