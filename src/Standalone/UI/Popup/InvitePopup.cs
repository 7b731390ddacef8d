/*
 * Popup with a friend-invite button that is shown only when the player has friends and the game is
 * in menus; pressing it closes this popup and opens the main menu's invite panel.
 */
using UnityEngine;

public class InvitePopup : Popup
{
	public GameObject facebookButton;
	
	protected override void Start()
	{
		base.Start();
		facebookButton.SetActive(GameServer.Instance.HasFriends() && GameManager.Instance.gameStatus == GameStatus.Menus);
	}
	
	void OnFacebookButtonPressed(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		KillPopup();
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.facebookFriendInvitePanel);
	}
}
