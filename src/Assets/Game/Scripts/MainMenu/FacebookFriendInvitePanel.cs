/*
 * Shows the player's Facebook friends who do not play, each as an invite row, built from the
 * server's cached friend list whenever the panel activates. Only the first maxElements friends get
 * buttons, but friendsList keeps every one of them. Back returns to panelToReturnTo, which
 * OpponentSelectionPanel sets before opening the invite popup, or to the opponent selection panel
 * when it is null.
 */
using UnityEngine;
using Minority;

public class FacebookFriendInvitePanel : BaseFriendPanel
{
	[HideInInspector] public BasePanel panelToReturnTo;
	
	protected override void OnActivate()
	{
		ClearGrid();
		
		RepositionCamera();
		
		friendsList.Clear();
		
		int i = 0;
		
		topMostObjectIndex = 0;
		bottomMostObjectIndex = 0;
		
		foreach(FacebookFriend friend in GameServer.Instance.facebookFriends)
		{
			if(friend.friendType == FacebookFriend.FriendType.NonPlayingFriend)
			{
				friendsList.Add(friend);
				if(i < maxElements)
				{
					AddFriendButton(friend, true, FacebookFriend.FriendType.NonPlayingFriend);
					bottomMostObjectIndex = i;
				}
				i++;
			}
		}
		
		AddOffsetToGridElements();
		
		OnGridPopulated();
	}
	
	private void AddOffsetToGridElements()
	{
		float zOffset = 0.0f;
		// Depths climb from -buttons.Count while z falls by 0.05 per button; with three buttons
		// they get depths -3, -2, -1 and z 0, -0.05, -0.10.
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

	private void OnBackButton()
	{
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, this.gameObject);
		}
		
		if(panelToReturnTo != null)
		{
			MainMenuManager.instance.ShowPanel(panelToReturnTo);
		}
		else
		{
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.opponentSelectionPanel);
		}
	}
	
	public override bool WantsMenuBackground()
	{
		return true;
	}
}
