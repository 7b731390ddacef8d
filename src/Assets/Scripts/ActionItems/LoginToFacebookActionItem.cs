/*
 * A fixed Facebook row whose Start sets its category and labels and blocks deletion. Its action
 * button starts the login through GameServer and does not call the action delegate.
 */
using UnityEngine;

/// <summary>
/// Action item meant for the 'Get facebook' category.
/// </summary>
public class LoginToFacebookActionItem : BaseActionItem
{
	protected override void Start () 
	{
		base.Start();
		actionItemOrder = ActionItemOrder.Facebook;
		mainTextLabel.text = Localization.instance.Get("Button_LoginToFacebook");
		actionButtonLabel.text = Localization.instance.Get("Button_Login");
		canDelete = false;
	}

	protected override void OnActionButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);

		GameServer.Instance.HandleFacebookLogin();
	}
}
