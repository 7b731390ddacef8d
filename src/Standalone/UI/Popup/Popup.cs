/*
 * Base class for all popups: it holds the title, body and button labels and the accept/cancel
 * callbacks that button messages invoke before the popup closes. KillPopup is the shared close
 * path; it notifies PopupManager, destroys the object and requests an unload of unused resources,
 * and a guard makes repeated calls do nothing. A positive popupTime closes the popup automatically
 * after that many seconds, but only while it sits on the manager's active layer.
 */
using System;
using UnityEngine;

public class Popup : MonoBehaviour
{
	public enum PopupPriorities {
		Error,
		LoadingAndWaiting,
		MenuConfirmation,
		Store,
		MenuGeneric
	}

	// Popup specific stuff
	public PopupPriorities popupPriority = PopupPriorities.MenuGeneric;
	public float popupTime = 0;
	
	// UI stuff
	public UILabel titleLabel;
	public UILabel bodyTextLabel;
	public UILabel acceptButtonLabel;
	public UILabel cancelButtonLabel;
	
	[HideInInspector]
	public System.Action acceptDelegate = null;
	
	[HideInInspector]
	public System.Action cancelDelegate = null;
	
	[HideInInspector]
	public System.Action cancelDelegate2 = null;

	[HideInInspector]
	public int relativePopupDepth = 0;
	
	float creationTime;
	bool waitingForDestroy = false;

	/// <summary>
	/// Names a method that SendMessage invokes on this object when Android back is pressed; an
	/// empty value means back does nothing.
	/// </summary>
	public string androidBackPressedHandler = string.Empty;
	
	protected virtual void Start()
	{
		creationTime = Time.time;
	}

	void Update()
	{
		if(!waitingForDestroy && popupTime > 0 && Time.time - creationTime >= popupTime && gameObject.layer == PopupManager.activeLayer) {
			KillPopup();
		}
	}
	
	void OnAccept()
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		if (acceptDelegate != null) {
			acceptDelegate();
		}
		KillPopup();
	}
	
	/// <summary>
	/// Runs the accept callback but leaves the popup open.
	/// </summary>
	void OnAcceptNoKill()
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		if (acceptDelegate != null) {
			acceptDelegate();
		}
	}
	
	/// <summary>
	/// Runs cancelDelegate and then cancelDelegate2, skipping either one if it is null, before
	/// closing.
	/// </summary>
	void OnCancel()
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, gameObject);
		if (cancelDelegate != null) {
			cancelDelegate();
		}
		if (cancelDelegate2 != null) {
			cancelDelegate2();
		}
		KillPopup();
	}
	
	public virtual void KillPopup()
	{
		if (!waitingForDestroy) {
			PopupManager.instance.NotifyPopupClosed(gameObject);
			waitingForDestroy = true;
			DestroyObject(gameObject);
			GameManager.Instance.LatentUnloadUnusedResources();
		}
	}
	
	public virtual void SetTitleText(string in_text)
	{
		if (titleLabel != null) {
			if (string.IsNullOrEmpty(in_text)) {
				titleLabel.gameObject.SetActive(false);
			}
			else {
				titleLabel.gameObject.SetActive(true);
				titleLabel.text = in_text;
			}
		}
	}
	
	public virtual void SetBodyText(string in_text)
	{
		bodyTextLabel.text = in_text;
	}
	
	public virtual void OnAndroidBackPressed()
	{
		if (!string.IsNullOrEmpty (androidBackPressedHandler)) {
			SendMessage (androidBackPressedHandler);
		}
	}
}
