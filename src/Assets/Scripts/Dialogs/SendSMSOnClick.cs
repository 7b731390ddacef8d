using UnityEngine;

/// <summary>
/// Single function component to send an SMS on every click
/// </summary>
public class SendSMSOnClick : MonoBehaviour
{
	public string bodyKey;

    void OnClick()
    {
        string rawBodyString = Localization.instance.Get(bodyKey);
        string bodyString = string.Format(rawBodyString, GameServer.Instance.CurrentUser.FullNameToDisplay());
        // Localized strings may hold a literal backslash-n, so it is turned into a real newline.
        bodyString = bodyString.Replace("\\n", "\n");

        Minority.Android.ShowSMSPopup(bodyString);
    }
}
