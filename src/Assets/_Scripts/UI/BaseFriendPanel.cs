/*
 * Manages a scrolling list of friend buttons that recycles a fixed set of button objects over a
 * longer list of friend data. AddFriendButton builds each button under the grid, wires it to this
 * panel and the drag camera, and attaches a NotifyOnExitBounds watcher so the panel hears when a
 * button leaves the visible bounds. Once the grid is filled, OnGridPopulated numbers the buttons
 * in creation order, then repositions the camera and grid. As buttons scroll out,
 * OnObjectShiftedUp and OnObjectShiftedDown rebind them to the friend at the inherited top or
 * bottom index. OnDeactivate clears the grid.
 */
using UnityEngine;
using System.Collections.Generic;

public class BaseFriendPanel : BaseInfiniteListPanel 
{
	public GameObject friendButtonPrefab;
	
	protected List<FacebookFriend> friendsList = new List<FacebookFriend>();
	
	protected override void OnDeactivate()
	{
		base.OnDeactivate();
		
		ClearGrid();
	}
	
	/// <summary>
	/// Comparer for grid children: each side's sortIndex comes from a FriendButton, else a
	/// BaseActionItem, else 0. Example: indexes 2 and 5 return -3, so the first transform sorts
	/// ahead.
	/// </summary>
	public static int SortByListIndex(Transform a, Transform b) 
	{
		int indexA = 0;
		FriendButton friendA = a.GetComponent<FriendButton>();
		if (friendA != null) 
		{
			indexA = friendA.sortIndex;
		}
		else 
		{
			BaseActionItem itemA = a.GetComponent<BaseActionItem>();
			if (itemA != null) 
			{
				indexA = itemA.sortIndex;
			}
		}
		int indexB = 0;
		FriendButton friendB = b.GetComponent<FriendButton>();
		if (friendB != null) 
		{
			indexB = friendB.sortIndex;
		}
		else 
		{
			BaseActionItem itemB = b.GetComponent<BaseActionItem>();
			if (itemB != null) 
			{
				indexB = itemB.sortIndex;
			}
		}
		return indexA - indexB;
	}
	
	protected override int GetMaxAllowedIndex() 
	{
		// Clamped so an empty friend list gives 0 rather than -1.
		return Mathf.Max(friendsList.Count - 1, 0);
	}
	
	/// <summary>
	/// With in_addToList false, the button is still parented under the grid but stays out of
	/// buttons, so AssignSortIndexes never numbers it. in_friendTypeOverride is passed straight to
	/// SetupWithFriendData.
	/// </summary>
	protected virtual GameObject AddFriendButton(FacebookFriend in_facebookFriend, bool in_addToList = true, FacebookFriend.FriendType in_friendTypeOverride = FacebookFriend.FriendType.Invalid)
	{
		GameObject newButton = NGUITools.AddChild(infiniteGrid.gameObject, friendButtonPrefab);
		FriendButton newFriend = newButton.GetComponent<FriendButton>();
		
		newFriend.SetupWithFriendData(in_facebookFriend, gameObject, infiniteGridDraggableCamera, in_friendTypeOverride);
		
		// The watcher reports to this panel whenever the button leaves the grid's bounds target,
		// which lets the panel recycle it.
		NotifyOnExitBounds notifyScript = newButton.AddComponent<NotifyOnExitBounds>();
		notifyScript.boundsToMonitor = infiniteGridBoundsTarget.transform;
		notifyScript.objectToNotify = gameObject;
		
		if (in_addToList)
		{
			buttons.Add(newButton);
		}
		
		return newButton;
	}
	
	protected void OnGridPopulated()
	{
		// Indexes are assigned before the camera and grid move, so the buttons already carry their
		// order when the grid repositions.
		AssignSortIndexes();
		RepositionCamera();
		infiniteGrid.Reposition();
	}
	
	/// <summary>
	/// Numbers tracked buttons 0, 1, 2… in list order; every entry in buttons must carry a
	/// FriendButton.
	/// </summary>
	protected virtual void AssignSortIndexes()
	{
		int index = 0;
		foreach (GameObject button in buttons)
		{
			FriendButton friend = button.GetComponent<FriendButton>();
			friend.sortIndex = index++;
		}
	}
	
	protected override void OnObjectShiftedUp(GameObject in_object)
	{		
		FriendButton button = in_object.GetComponent<FriendButton>();
		// Rebinds the recycled button to the friend at the inherited top index, which must lie
		// within friendsList, and reloads its picture for the new friend.
		FacebookFriend friend = friendsList[topMostObjectIndex];
		button.SetupWithFriendData(friend, gameObject, infiniteGridDraggableCamera, FacebookFriend.FriendType.Invalid);
		button.ReloadPicture();
	}
	
	protected override void OnObjectShiftedDown(GameObject in_object)
	{
		FriendButton button = in_object.GetComponent<FriendButton>();
		FacebookFriend friend = friendsList[bottomMostObjectIndex];
		button.SetupWithFriendData(friend, gameObject, infiniteGridDraggableCamera, FacebookFriend.FriendType.Invalid);
		button.ReloadPicture();
	}
	
	protected virtual void OnInviteFriendButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
		{
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}
		
		// request a facebook invite to this fb id
        FriendButton friendButton = in_button.GetComponent<FriendButton>();
        // The click may come from a child of the friend button, so the handler falls back to
        // searching its parents.
        if (friendButton == null)
        {
            friendButton = NGUITools.FindInParents<FriendButton>(in_button);
        }
        
        if (friendButton != null)
		{
			// On Android and iOS this opens a Facebook feed dialog addressed to the friend's id.
			// Any other platform shows an OK popup naming the friend instead.
			if (Application.platform == RuntimePlatform.Android ||
				Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// The localized description is a format string that receives the current user's
				// display name.
				string description = string.Format(Localization.instance.Get("Facebook_Invite_Description")
					, GameServer.Instance.CurrentUser.FullNameToDisplay());
				Dictionary<string, string> parameters = new Dictionary<string, string>()
				{
					{ "to", friendButton.friendFacebookId },
					{ "link", "http://www.game-studio.example/LocoMotors/fb.php" },
					{ "name", "Loco Motors" },
					{ "caption", "www.game-studio.example" },
					{ "description", description },
					{ "picture", "http://www.game-studio.example/tavp/TAVP_Icon.png" },
				};
				GameManager.Instance.ShowFacebookDialog(FacebookDialogType.Invite, "feed", parameters, null);
			}
			else
			{	
				PopupManager.instance.InsertOkPopup("If you were on a device, this would send an invite to " + friendButton.friendNameLabel.text + " - " + friendButton.friendFacebookId, "DEBUG MESSAGE", null);
			}
		}
	}
}
