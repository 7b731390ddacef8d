/*
 * Shows HTML fetched over HTTP inside a popup. LoadURL turns on the loading icon and starts a
 * coroutine that polls the request each frame, then fills the child NGUIHTML with either the
 * response or a localized error text. Clicked links reload inside the popup when they are listed
 * in internalUrls, and open externally through the application otherwise.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class HtmlPopup : Popup
{
	public GameObject loadingIcon;
	public List<string> internalUrls = new List<string>();
	
	NGUIHTML html;
	
	protected override void Start()
	{
		base.Start();
		html = GetComponentInChildren<NGUIHTML>();
	}
	
	void Awake()
	{
		loadingIcon.SetActive(false);
	}
	
	IEnumerator DoLoadURL(string in_url)
	{		
		HTTP.Request request = new HTTP.Request( "GET", in_url);
		request.Send();

		while( !request.isDone ) {
	        yield return new WaitForEndOfFrame();
		}
		
		loadingIcon.SetActive(false);
		
		// Only a 2xx status with no exception counts as success, and the simulated-offline flag
		// also forces the error text; for example, a 404 shows the "Help_Error" string.
		if (request.exception == null  && request.response.status >= 200 && request.response.status < 300 && !GameServer.Instance.simulateOffline) {
			html.html = request.response.Text;
		}
		else {
			html.html = Localization.instance.Get("Help_Error");
		}
	}
	
	public void LoadURL(string in_url)
	{
		loadingIcon.SetActive(true);
		StartCoroutine(DoLoadURL(in_url));
	}
	
	void onLinkClicked(GameObject senderGo)
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		NGUILinkText linkText = senderGo.GetComponent<NGUILinkText>();
		
		if (linkText != null) {
			if (internalUrls.Contains(linkText.linkText)) {
				LoadURL(linkText.linkText);
			}
			else {
				Application.OpenURL(linkText.linkText);
			}
		}
	}
}
