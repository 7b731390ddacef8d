/*
 * On click, localizes the subject and body, formats the current user's display name into the
 * body's {0} placeholder, and opens an email popup.
 */
using UnityEngine;

public class SendEmailOnClick : MonoBehaviour
{
	public string subjectKey;
	public string bodyKey;

	void OnClick ()
	{
		string subject = Localization.instance.Get (subjectKey);
		string body = Localization.instance.Get (bodyKey);
		
		string username = GameServer.Instance.CurrentUser.FullNameToDisplay ();
		
		string bodyWithUsername = string.Format (body, username);
		Minority.Android.ShowEmailPopup(subject, bodyWithUsername);
	}
}
