/*
 * Lists opponents for a new online challenge: optional Facebook-login, invite and random-opponent
 * action rows, then friends who play sorted by wins, then friends who do not. Activation rebuilds
 * the list through Refresh and, when createNewChallenge is set, starts a fresh OnlineChallenge
 * with the current user as first player. Picking a friend or the random row fetches the second
 * user from GameServer, then asks the server to start the challenge, keeping one waiting popup
 * open across both requests and opening challenge level selection on success. The grid holds at
 * most maxElements rows and recycles them while scrolling, with friendsList as the full source.
 */
using UnityEngine;
using System.Collections.Generic;
using Minority;

public class OpponentSelectionPanel : BaseFriendPanel
{
	/// <summary>
	/// Kept in a field so a server-error retry through the parameterless GetUsersByUsersIds asks
	/// for the same user again.
	/// </summary>
	private int userToStartWith;
	/// <summary>
	/// Records whether the list was built for a guest; RefreshList rebuilds it once the profile is
	/// no longer a guest.
	/// </summary>
	private bool runningInGuestMode;
	/// <summary>
	/// While false, the next RefreshList rebuilds friendsList from the server's friend cache;
	/// Refresh sets it back to false.
	/// </summary>
	public bool listPopulated = false;
	public bool usesMenuMusic = true;
	public bool createNewChallenge = true;
	
	protected override void OnActivate()
	{
		if (usesMenuMusic)
		{
			GameManager.Instance.vehicle.RequestMenuMusic(AK.EVENTS.MUSIC_MENU_ENTER, true);
		}
		
		infiniteGrid.sortComparison = SortByListIndex;
		infiniteGrid.sorted = true;
		
		// Both branches end in Refresh, which replaces friendsList, so the final row order comes
		// from RefreshList's rebuild; the guest branch also records guest mode for later change
		// detection.
		if(GameServer.Instance.CurrentUser.profile.isGuest)
		{
			runningInGuestMode = true;
			
			AddSpecialFriends();
			
			Refresh();
		}
		else
		{
			runningInGuestMode = false;
			
			Refresh();
		}

		// gameUser2 stays unset here; OnUserReceived or OnRandomUserReceived fills it before
		// StartChallenge reads both ids.
		if(createNewChallenge)
		{			
			GameManager.Instance.currentChallenge = new OnlineChallenge();
			GameManager.Instance.gameType = GameType.Challenge;
			GameManager.Instance.currentChallenge.gameUser1 = GameServer.Instance.CurrentUser;
		}
	}
	
	/// <summary>
	/// Inserts at the front, so the rows lead in the order login (only when online and a guest),
	/// invite, random; RefreshList calls this after AddPlayingFriends, so the sorted players follow
	/// these rows.
	/// </summary>
	protected virtual void AddSpecialFriends()
	{
		int i = 0;
		
		if(GameServer.Instance.IsOnline() && GameServer.Instance.CurrentUser.profile.isGuest)
		{
			friendsList.Insert(i++, new FacebookFriend(0, string.Empty, string.Empty, string.Empty, string.Empty, FacebookFriend.FriendType.LogOnToFacebook, 0));
		}
		
		friendsList.Insert(i++, new FacebookFriend(0, string.Empty, string.Empty, string.Empty, string.Empty, FacebookFriend.FriendType.FriendInvite, 0));
		friendsList.Insert(i++, new FacebookFriend(0, string.Empty, string.Empty, string.Empty, string.Empty, FacebookFriend.FriendType.RandomOpponent, 0));
	}
	
	private void AddPlayingFriends()
	{
		foreach(FacebookFriend friend in GameServer.Instance.facebookFriends)
		{
			if(friend.friendType == FacebookFriend.FriendType.PlayingFriend)
			{
				friendsList.Add(friend);
			}
		}

		// The sort runs before the special rows and non-playing friends are added, so only playing
		// friends are ordered by SortByWinsThenName.
		friendsList.Sort(SortByWinsThenName);
	}

	private void AddNonPlayingFriends()
	{
		foreach(FacebookFriend friend in GameServer.Instance.facebookFriends)
		{
			if(friend.friendType == FacebookFriend.FriendType.NonPlayingFriend)
			{
				friendsList.Add(friend);
			}
		}
	}

	private void OnBackButton()
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, this.gameObject);
		}
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
	}

	// Called when someone clicks one of the challenge buttons on a user row.
	private void StartWithUserId(int in_userId)
	{
		// Save the user we found, start challenge when we've downloaded the data.
		userToStartWith = in_userId;
		GetUsersByUsersIds();
	}
	
	private void GetUsersByUsersIds()
	{
		string waitingText = Localization.instance.Get("Popup_CreatingChallenge");
		// This popup stays up through StartChallenge and is removed in OnChallengeStarted or when
		// the lookup fails.
		waitingPopup = PopupManager.instance.InsertWaitingPopup(waitingText);

		StartCoroutine(GameServer.Instance.GetUsersByUserIds(new List<int>(new int[] {userToStartWith}), OnUserReceived));
	}

	protected virtual void OnChallengeFriendButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);
		}
		// The click may come from a child object of the row, so the FriendButton is looked for on
		// the object first, then on its parents.
		FriendButton friendButton = in_button.GetComponent<FriendButton>();
		if(friendButton == null)
		{
			friendButton = NGUITools.FindInParents<FriendButton>(in_button);
		}
		StartWithUserId(friendButton.friendId);
	}

	private void OnUserReceived(UsersRequest in_result)
	{
		// Exactly one user continues; success with zero users means the id matched nobody and
		// shows the invalid-user popup; anything else, including success with several users, goes
		// to HandleServerError with GetUsersByUsersIds as retry and OnGoOfflineButton as fallback.
		if(in_result.success && in_result.users.Count == 1)
		{
			GameManager.Instance.currentChallenge.gameUser2 = in_result.users[0];
			StartChallenge();
		}
		else
		{
			RemoveWaitingPopup();
			if(in_result.success && in_result.users.Count == 0)
			{
				PopupManager.instance.InsertErrorPopup(Localization.instance.Get("Popup_InvalidUser_Message"), Localization.instance.Get("Popup_InvalidUser_Title"));
			}
			else
			{
				GameManager.Instance.HandleServerError(in_result.errorDetails, GetUsersByUsersIds, OnGoOfflineButton);
			}
		}
	}
	
	/// <summary>
	/// Empty here; it is the offline fallback passed to HandleServerError, and derived panels may
	/// override it.
	/// </summary>
	protected virtual void OnGoOfflineButton()
	{
	}
	
	private void AddOffsetToGridElements()
	{
		// ShiftObjectUp and ShiftObjectDown rerun this after each recycle, since every button's
		// place in the list moves by one and its depth and z must follow.
		float zOffset = 0.0f;
		int depth = -buttons.Count;
		
		foreach(GameObject button in buttons)
		{
			Vector3 pos = button.transform.FindChild("Background").localPosition;
			pos.z = zOffset;
			button.transform.FindChild("Background").localPosition = pos;
			button.transform.FindChild("Background").GetComponent<UIWidget>().depth = depth;
			
			depth++;
			zOffset -= 0.05f;
		}
	}

	private void StartChallenge()
	{
		// Reads both ids from the current challenge, so gameUser1 and gameUser2 must already be
		// set; an error retry calls this again with the same pair.
		StartCoroutine(GameServer.Instance.StartChallenge(GameManager.Instance.currentChallenge.gameUser1.id, 
														  GameManager.Instance.currentChallenge.gameUser2.id, 
														  OnChallengeStarted));
	}
	
	private void OnChallengeStarted(ChallengeRequest in_result)
	{
		RemoveWaitingPopup();
		
		if(in_result.success)
		{
			// The server's challenge data is stored on the current challenge before the level
			// selection panel is shown.
			GameManager.Instance.currentChallenge.data = in_result.challenge;
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.challengeLevelSelectionPanel);
		}
		else
		{
			GameManager.Instance.HandleServerError(in_result.errorDetails, StartChallenge, OnGoOfflineButton);
		}
	}

	/// <summary>
	/// Plays the selection sound here, and SelectRandomUser then plays the forward sound as well.
	/// </summary>
	private void OnRandomButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, this.gameObject);
		}
		SelectRandomUser();
	}

	private void SelectRandomUser()
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);
		}
		string waitingText = Localization.instance.Get("Popup_CreatingChallenge");
		waitingPopup = PopupManager.instance.InsertWaitingPopup(waitingText);
		
		StartCoroutine(GameServer.Instance.GetRandomUser(OnRandomUserReceived));
	}
	
	private void OnRandomUserReceived(UsersRequest in_result)
	{
		// Same outcome rules as OnUserReceived, but the retry is SelectRandomUser, which asks for
		// a new random user and opens a new waiting popup.
		if(in_result.success && in_result.users.Count == 1)
		{
			GameManager.Instance.currentChallenge.gameUser2 = in_result.users[0];
			StartChallenge();
		}
		else
		{
			RemoveWaitingPopup();
			if(in_result.success && in_result.users.Count == 0)
			{
				PopupManager.instance.InsertErrorPopup(Localization.instance.Get("Popup_InvalidUser_Message"), Localization.instance.Get("Popup_InvalidUser_Title"));
			}
			else
			{
				GameManager.Instance.HandleServerError(in_result.errorDetails, SelectRandomUser, OnGoOfflineButton);
			}
		}
	}

	protected virtual void OnInviteFriendsButton(GameObject in_button)
	{
		// Sets the invite panel's return target so its back button comes back here rather than to
		// its default.
		MainMenuManager.instance.facebookFriendInvitePanel.panelToReturnTo = this;

		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);
		}
		
		PopupManager.instance.InsertInvitePopup();
	}
	
	/// <summary>
	/// Rebuilds friendsList when it is not populated or a guest has since signed in, then calls
	/// itself once; on that second pass listPopulated is true and runningInGuestMode false, so it
	/// takes the else branch and only builds the grid.
	/// </summary>
	private void RefreshList()
	{
		ClearGrid();
		
		RepositionCamera();
		
		if(!listPopulated || (runningInGuestMode && !GameServer.Instance.CurrentUser.profile.isGuest))
		{
			friendsList = new List<FacebookFriend>();
			
			runningInGuestMode = false;
			
			AddPlayingFriends();
			AddSpecialFriends();
			AddNonPlayingFriends();
			listPopulated = true;

			RefreshList();
		}
		else
		{
			PopulateGrid();
			
			topMostObjectIndex = 0;
			// The grid now shows friendsList entries 0 through maxElements-1; the shift methods
			// move this window one row at a time.
			bottomMostObjectIndex = maxElements-1;
		}
	}

	public override void Refresh()
	{
		// listPopulated must be false before RefreshList runs, or it would reuse the old list
		// instead of rebuilding.
		base.Refresh();

		listPopulated = false;
		friendsList = new List<FacebookFriend>();
		RefreshList();
	}
	
	private void PopulateGrid()
	{
		// Builds rows only for the first maxElements entries; later entries are created by the
		// shift methods as they scroll into view.
		int i = 0;
		foreach(FacebookFriend friend in friendsList)
		{
			if(i < maxElements)
			{
				CreateObject(friend.friendType, friend);
			}
			else
			{
				break;
			}
			i++;
		}
		
		AddOffsetToGridElements();
		
		OnGridPopulated();
	}
	
	/// <summary>
	/// With in_addToList false the new row stays out of buttons, so the shift methods can insert it
	/// at either end themselves.
	/// </summary>
	private GameObject CreateObject(FacebookFriend.FriendType in_friendType, FacebookFriend in_friendData, bool in_addToList = true)
	{
		GameObject newObject = null;
		switch(in_friendType)
		{
			case FacebookFriend.FriendType.LogOnToFacebook:
				newObject = AddLoginToFacebookActionItem(in_addToList);
				break;
				
			case FacebookFriend.FriendType.FriendInvite:
				newObject = AddInviteFriendActionItem(in_addToList);
				break;

			case FacebookFriend.FriendType.RandomOpponent:
				newObject = AddRandomOpponentActionItem(in_addToList);
				break;
				
			case FacebookFriend.FriendType.PlayingFriend:
			case FacebookFriend.FriendType.NonPlayingFriend:
				// Friend rows need data; with null data newObject stays null.
				if(in_friendData != null)
				{
					newObject = AddFriendButton(in_friendData, in_addToList);
				}
				break;
		}
		
		Util.SetLayerRecursively(newObject, infiniteGrid.gameObject.layer);
		return newObject;
	}

	private GameObject AddLoginToFacebookActionItem(bool in_addToList = true)
	{
		GameObject newGameObj = NGUITools.AddChild(infiniteGrid.gameObject, MainMenuManager.instance.loginToFacebookActionItemPrefab);
		LoginToFacebookActionItem newLoginToFacebookActionItem = newGameObj.GetComponent<LoginToFacebookActionItem>();
		newLoginToFacebookActionItem.SetupBaseValues(infiniteGridDraggableCamera, infiniteGridBoundsTarget.transform, this.gameObject);
		// Sort index 0 puts the login row first among the action items.
		newLoginToFacebookActionItem.sortIndex = 0;
		if(in_addToList)
		{
			buttons.Add(newGameObj);
		}
		return newGameObj;
	}

	private GameObject AddRandomOpponentActionItem(bool in_addToList = true)
	{
		GameObject newGameObj = NGUITools.AddChild(infiniteGrid.gameObject, MainMenuManager.instance.genericActionItemPrefab);
		BaseActionItem newActionItem = newGameObj.GetComponent<BaseActionItem>();
		newActionItem.SetupBaseValues(infiniteGridDraggableCamera, infiniteGridBoundsTarget.transform, this.gameObject);
		newActionItem.mainTextLabel.text = Localization.instance.Get("Button_RandomPlayer");
		newActionItem.actionButtonLabel.text = Localization.instance.Get("Button_Play");
		newActionItem.actionPressedDelegate = OnRandomButton;
		// Sort index 2 keeps the random row after login (0) and invite (1).
		newActionItem.sortIndex = 2;
		if(in_addToList)
		{
			buttons.Add(newGameObj);
		}
		
		// random opponent icon
		var randomIcon = newActionItem.mainIcon;
		randomIcon.spriteName = "icon_random_player";
		randomIcon.MakePixelPerfect();
		
		return newGameObj;
	}

	private GameObject AddInviteFriendActionItem(bool in_addToList = true)
	{
		GameObject newGameObj = NGUITools.AddChild(infiniteGrid.gameObject, MainMenuManager.instance.genericActionItemPrefab);
		BaseActionItem newActionItem = newGameObj.GetComponent<BaseActionItem>();
		newActionItem.SetupBaseValues(infiniteGridDraggableCamera, infiniteGridBoundsTarget.transform, this.gameObject);
		newActionItem.mainTextLabel.text = Localization.instance.Get("Button_InviteFriends");
		newActionItem.actionButtonLabel.text = Localization.instance.Get("Button_Invite");
		newActionItem.actionPressedDelegate = OnInviteFriendsButton;
		newActionItem.sortIndex = 1;
		if(in_addToList)
		{
			buttons.Add(newGameObj);
		}
		
		// invite icon
		var inviteIcon = newActionItem.mainIcon;
		inviteIcon.spriteName = "icon_invite_friends";
		inviteIcon.MakePixelPerfect();
		
		return newGameObj;
	}

	/// <summary>
	/// Orders more wins first, then by string.Compare on the names; A with 5 wins against B with 3
	/// gives 3 - 5 = -2, so A sorts first.
	/// </summary>
	public virtual int SortByWinsThenName(FacebookFriend in_itemA, FacebookFriend in_itemB)
	{
		if(in_itemA.wins == in_itemB.wins)
		{
			return string.Compare(in_itemA.name, in_itemB.name);
		}
		
		return in_itemB.wins - in_itemA.wins;
	}

	protected override void AssignSortIndexes()
	{
		// Starts at 3 so friend rows follow the action-item indexes 0 to 2; only objects carrying
		// a FriendButton are numbered, in their order within buttons.
		int index = 3;
		foreach(GameObject button in buttons)
		{
			FriendButton friendButton = button.GetComponent<FriendButton>();
			if(friendButton != null)
			{
				friendButton.sortIndex = index++;
			}
		}
	}
	
	protected override void ShiftObjectUp()
	{
		// Scrolling toward the top drops the bottom row, builds a row for the previous friendsList
		// entry one cellHeight above the current first row, and moves the index window up by one.
		if(topMostObjectIndex > 0)
		{
			GameObject bottomMostObject = buttons[buttons.Count-1];
			Vector3 newPos = buttons[0].transform.localPosition;
			newPos.y += infiniteGrid.cellHeight;
			buttons.RemoveAt(buttons.Count-1);
			bottomMostObjectIndex--;
			topMostObjectIndex--;
			
			// topMostObjectIndex was just decremented, so this is the entry just above the old
			// first row.
			FacebookFriend member = friendsList[topMostObjectIndex];
			GameObject newObject = CreateObject(member.friendType, member, false);
			buttons.Insert(0, newObject);
			
			newObject.transform.localPosition = newPos;
			
			//Detach for destroy
			bottomMostObject.transform.parent = null;
			// Destroy takes effect at the end of the frame, which is why the row is detached from
			// the grid just above.
			Destroy(bottomMostObject);

			OnObjectShiftedUp(newObject);
				
			AddOffsetToGridElements();
		}
	}

	protected override void OnObjectShiftedUp(GameObject in_object)
	{
	}
	
	protected override void ShiftObjectDown()
	{
		// Mirrors ShiftObjectUp at the other end: the last row is only added while the window's
		// bottom is below GetMaxAllowedIndex.
		if(bottomMostObjectIndex < GetMaxAllowedIndex())
		{
			GameObject topMostObject = buttons[0];
			Vector3 newPos = buttons[buttons.Count-1].transform.localPosition;
			newPos.y -= infiniteGrid.cellHeight;
			buttons.RemoveAt(0);
			bottomMostObjectIndex++;
			topMostObjectIndex++;
			
			FacebookFriend member = friendsList[bottomMostObjectIndex];
			GameObject newObject = CreateObject(member.friendType, member, false);
			buttons.Add(newObject);
			
			newObject.transform.localPosition = newPos;
			
			//Detach for destroy
			topMostObject.transform.parent = null;
			Destroy(topMostObject);
			
			OnObjectShiftedDown(newObject);

			AddOffsetToGridElements();
		}
	}

	protected override void OnObjectShiftedDown(GameObject in_object)
	{
	}

	public override void OnAndroidBackButton()
	{
		// Android back behaves like the on-screen back button and returns to the main menu.
		OnBackButton();
	}
		
	public override bool WantsMenuBackground()
	{
		return true;
	}
}
