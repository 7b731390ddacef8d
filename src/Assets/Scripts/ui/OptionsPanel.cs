/*
 * Options screen that loads stored settings into its sliders and checkboxes when activated, and
 * writes changes back as the player moves them. Volumes are kept in the "PlayerPrefs" store as
 * whole numbers from 0 to 10 and shown on the sliders as 0 to 1. They are flushed with Save only
 * when leaving through the back button. A Facebook button goes online, logs in or logs out
 * depending on the connection and guest status. The web-view login behaviour it switches on is
 * reset on deactivation and on refresh. Checkbox handlers are gated by a first-frame flag, so the
 * state pushed in during activation does not act as player input.
 */
using UnityEngine;

public class OptionsPanel : BasePanel
{
	public UILabel playerIdLabel;
	public UISlider musicVolumeSlider;
	public UILabel musicVolumeLabel;
	public UISlider sfxVolumeSlider;
	public UILabel sfxVolumeLabel;
	public UILabel facebookButtonLabel;
	public GameObject facebookButton;
	public UICheckbox notificationOn;
	public UICheckbox notificationOff;
	public UICheckbox languageEnglish;
	public UICheckbox languageFrench;
	/// <summary>
	/// When true, OnActivate also syncs the notification and language checkboxes; when false those
	/// checkboxes are left untouched.
	/// </summary>
	public bool			isNewUI = false;
	public UILabel langLabel;
	
	/// <summary>
	/// Set while the panel is active; the slider handlers ignore every change while it is false.
	/// </summary>
	bool readyToAcceptSliderInput;
	/// <summary>
	/// False from activation until the first Update. The checkbox handlers do nothing until it is
	/// true, so the isChecked values set in OnActivate cannot trigger registration or language
	/// changes.
	/// </summary>
	bool updatedOnce;
	
	
	protected override void OnActivate() {
		updatedOnce = false;

		UpdateLanguageLabel();

		GameManager.Instance.vehicle.RequestMenuMusic(AK.EVENTS.MUSIC_MENU_ENTER, true, false);
		
		base.OnActivate();
		
		UpdatePlayerIdLabel();
		
		// Enabled before the stored values are pushed into the sliders below, so any change
		// notification those assignments cause is processed and the volume labels show the stored
		// numbers.
		readyToAcceptSliderInput = true;
		
		// Stored levels run from 0 to 10 with a default of 10, so a stored 7 becomes slider value
		// 0.7.
		musicVolumeSlider.sliderValue = Minority.SerializeToFile.PlayerPrefs.GetInt("MusicVolume", 10, "PlayerPrefs") / 10f;
		sfxVolumeSlider.sliderValue = Minority.SerializeToFile.PlayerPrefs.GetInt("SFXVolume", 10, "PlayerPrefs") / 10f;
		
		UpdateFacebookOption();

		if (isNewUI) {
			// Notifications count as allowed unless the stored value is something other than 1;
			// the on and off boxes are always set as opposites.
			bool isOn = (Minority.SerializeToFile.PlayerPrefs.GetInt("RemoteNotificationsAllowed", 1, "PlayerPrefs") == 1);
			notificationOn.isChecked = isOn;
			notificationOff.isChecked = !isOn;
			// Any language other than English or French leaves both boxes unchecked.
			bool isEnglish = Localization.instance.currentLanguage == "English";
			languageEnglish.isChecked = isEnglish;
			bool isFrench = Localization.instance.currentLanguage == "French";
			languageFrench.isChecked = isFrench;
		}
	}
	
	void Update() {
		updatedOnce = true;
	}
	
	void UpdatePlayerIdLabel() {
		playerIdLabel.text = string.Format(Localization.instance.Get("Help_PlayerId"), GameServer.Instance.SavedPlayerId);
	}

	void UpdateLanguageLabel() {
		if(langLabel != null) {
			langLabel.text = Localization.instance.currentLanguage;
		}
	}

	protected override void OnDeactivate() {
		// Undoes the web-view login that OnFacebookButton forces for guests.
		MinorityFacebook.setSessionLoginBehavior(FacebookSessionLoginBehavior.UseSystemAccountIfPresent);
		
		readyToAcceptSliderInput = false;
		
		base.OnDeactivate();
	}
	
	void OnBackButton(GameObject in_button) {
		if (AkSoundEngine.IsInitialized())
		AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, this.gameObject);
		// Persists the volume values written by the slider handlers; leaving by other routes does
		// not call Save here.
		Minority.SerializeToFile.PlayerPrefs.Save();
		
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.mainMenuPanel);
	}
	
	void OnCreditsButton(GameObject in_button) {
		if (AkSoundEngine.IsInitialized())
		AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);
		MainMenuManager.instance.ShowPanel(MainMenuManager.instance.creditsPanel);
	}
	
	void OnFacebookButton(GameObject in_button) {
		if (AkSoundEngine.IsInitialized())
		AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, this.gameObject);
		
		Debug.Log ("OnFacebookButton ForcingWebView");
		
		// Three outcomes: offline tries to connect, an online guest logs in through a forced web
		// view, and an online non-guest is asked to confirm logout.
		if(GameServer.Instance.IsOnline()) {
			if(GameServer.Instance.CurrentUser.profile.isGuest) {
				MinorityFacebook.setSessionLoginBehavior(FacebookSessionLoginBehavior.ForcingWebView);
				
				// Hidden while the login runs; UpdateFacebookOption shows it again.
				facebookButton.SetActive(false);
				
				GameServer.Instance.HandleFacebookLogin();
			}
			else {
				PopupManager.instance.InsertYesNoPopup(Localization.instance.Get("Popup_LogoutFacebookAccount"), Localization.instance.Get("Popup_Warning"),
				                                       Localization.instance.Get("Label_Yes"), Localization.instance.Get("Popup_Cancel"),
				                                       LogoutFromFacebook);
			}
		}
		else {
			GameServer.Instance.TryOnlineConnection();
		}
	}
	
	/// <summary>
	/// Confirmed-logout callback from the popup in OnFacebookButton; it drops the current user and
	/// then reconnects.
	/// </summary>
	void LogoutFromFacebook() {
		facebookButton.SetActive(false);
		MinorityFacebook.logout();
		
		GameServer.Instance.CurrentUser = null;
		
		GameServer.Instance.TryOnlineConnection();
	}
	
	public override void Refresh() {
		Debug.Log ("Refresh UseSystemAccountIfPresent");
		base.Refresh();
		// Login behaviour goes back to using the system account, as on deactivation.
		MinorityFacebook.setSessionLoginBehavior(FacebookSessionLoginBehavior.UseSystemAccountIfPresent);
		
		UpdatePlayerIdLabel();
		UpdateFacebookOption();
	}
	
	void OnHelpButton(GameObject in_button) {
		if (AkSoundEngine.IsInitialized())
		AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);
		PopupManager.instance.InsertHtmlPopup(Localization.instance.Get("Link_Help"));
	}
	
	void OnEmailSupportRequested() {
		Application.OpenURL("http://studio.example");
	}
	
	void OnMusicSliderChange(float in_value) {
		if (readyToAcceptSliderInput) {
			// Converts the 0 to 1 slider value to a whole level by flooring: 0.75 becomes 7, and
			// only 1.0 gives 10.
			int currentMusicVolume = Mathf.FloorToInt(in_value*10);
			// Written on every change, unlike the SFX handler below.
			Minority.SerializeToFile.PlayerPrefs.SetInt("MusicVolume", currentMusicVolume, "PlayerPrefs");
			musicVolumeLabel.text = currentMusicVolume.ToString();
			GameManager.Instance.vehicle.ApplySoundSettings();
			if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SLIDER_TICK, this.gameObject);
		}
	}
	
	void OnSFXSliderChange(float in_value) {
		if (readyToAcceptSliderInput) {
			int currentSFXVolume = Mathf.FloorToInt(in_value*10);
			sfxVolumeLabel.text = currentSFXVolume.ToString();
			// Stored and applied only when the whole level actually changes, so slider moves
			// within one level, such as 0.71 to 0.79, only refresh the label.
			if(currentSFXVolume != Minority.SerializeToFile.PlayerPrefs.GetInt("SFXVolume", 10, "PlayerPrefs")) {
				Minority.SerializeToFile.PlayerPrefs.SetInt("SFXVolume", currentSFXVolume, "PlayerPrefs");
				GameManager.Instance.vehicle.ApplySoundSettings();
				if (AkSoundEngine.IsInitialized())
				AkSoundEngine.PostEvent(AK.EVENTS.UI_SLIDER_TICK, this.gameObject);
			}
		}
	}
	
	/// <summary>
	/// Shows the button again and picks its label from the same three cases that OnFacebookButton
	/// acts on.
	/// </summary>
	void UpdateFacebookOption() {
		facebookButton.SetActive(true);
		
		if(GameServer.Instance.IsOnline()) {
			if(GameServer.Instance.CurrentUser.profile.isGuest) {
				facebookButtonLabel.text = Localization.instance.Get("Button_Login");
			}
			else {
				facebookButtonLabel.text = Localization.instance.Get("Button_LogOut");
			}
		}
		else {
			facebookButtonLabel.text = Localization.instance.Get("Button_GoOnline");
		}
	}
	
	void OnEnableNotificationsButton(bool in_checked)  {
		// Reacts only to the box that became checked, and only after the first Update, so the
		// initial sync in OnActivate is ignored.
		if (in_checked && updatedOnce) {
			if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, this.gameObject);
			GameManager.Instance.UpdateRemoteNotificationsRegistration(true);
		}
	}
	
	void OnDisableNotificationsButton(bool in_checked) {
		if (in_checked && updatedOnce) {
			if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, this.gameObject);
			GameManager.Instance.UpdateRemoteNotificationsRegistration(false);
		}
	}
	
	void OnEnglishButton(bool in_checked) {
		if (in_checked && updatedOnce) {
			// Choosing the language already in use does nothing; otherwise the labels built from
			// localized text are refreshed in the new language.
			if (Localization.instance.currentLanguage != "English") {
				if (AkSoundEngine.IsInitialized())
				AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, this.gameObject);
				
				Localization.instance.currentLanguage = "English";
				UpdateLanguageLabel();
				
				UpdatePlayerIdLabel();
				UpdateFacebookOption();
			}
		}
	}
	
	void OnFrenchButton (bool in_checked) {
		if (in_checked && updatedOnce) {
			if (Localization.instance.currentLanguage != "French") {
				if (AkSoundEngine.IsInitialized())
				AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, this.gameObject);
				
				Localization.instance.currentLanguage = "French";
				UpdateLanguageLabel();
				
				UpdatePlayerIdLabel();
				UpdateFacebookOption();
			}
		}
	}
	
	public override void OnAndroidBackButton() {
		// OnBackButton does not use its button argument, so null is passed.
		OnBackButton(null);
	}
	
	public override bool WantsMenuBackground() {
		return true;
	}
}
