/*
 * Configures a level selection button into one of three states: Unlocked; CanBeUnlocked, when the
 * previous level is unlocked; or Locked. Awake records the original colors and font. Each Setup
 * first restores them, then derives the state, lets EnablePlayButton show the play label, unlock
 * cost or lock icon, and finally fills in gears, gift and title for unlocked or locked levels.
 */
using UnityEngine;

public class LevelSelectionButton : MonoBehaviour
{
		public UITexture levelPreviewTexture;
		public UILabel label;
		public string levelName;
		public UIButtonMessage message;
		public GameObject lockObject;
		public LevelButtonState state;
		public UISprite gearEasy, gearMed, gearHard;
		public UISprite giftSprite;

		public GameObject playButton;
		Color playButtonColor, backgroundColor, titleColor;

		public UISprite background;
		public string gearOffName;

		public UILabel title;
		public UIFont fontDisabled;
		UIFont fontEnabled;

		// Unlock Level Button
		public GameObject unlockCost;

		public Color playButtonDisableColor = Color.white;
		public Color backgroundDisableColor = Color.white;

		public Color playButtonCanUnlockColor = Color.white;
		public Color backgroundCanUnlockColor = Color.white;
		public Color titleCanUnlockColor = Color.white;

		public UISprite playButtonSprite;
		public UILabel playButtonLabel;

		public int levelNumber = 1;

		void Awake ()
		{
				// These captured values are the Unlocked look. Setup reapplies them before
				// anything else, because EnablePlayButton and the locked branch change colors and
				// fonts, and a button set up again must not keep the previous look.
				playButtonColor = playButtonSprite.color;
				backgroundColor = background.color;
				titleColor = title.color;
				fontEnabled = title.font;
		}

		public void Setup (BasePanel in_panel)
		{
				// Reuses the levelName already held, for example one set in the inspector.
				Setup (in_panel, levelName);
		}

		public void Setup (BasePanel in_panel, string in_levelName)
		{
				playButtonSprite.color = playButtonColor;
				background.color = backgroundColor;
				title.color = titleColor;
				title.font = fontEnabled;

				levelName = in_levelName;

				int chapterIndex, levelIndex;
				LevelsManager.Instance.GetLevelIndices (levelName, out chapterIndex, out levelIndex);
				// The index is zero-based, so index 4 produces the text "5. <title>".
				levelIndex++;

				string levelTitle = LevelsManager.Instance.LocalizedLevelName (levelName);
				label.text = string.Format ("{0}. {1}", levelIndex, levelTitle);

				bool unlocked = LevelsManager.Instance.IsLevelUnlocked (in_levelName);

				// Cases: unlocked, previousUnlocked, else
				state = LevelButtonState.Unlocked;
				if (!unlocked) {
						string previousLevelName = LevelsManager.Instance.GetPrevLevelName (in_levelName);
						bool previousUnlocked = LevelsManager.Instance.IsLevelUnlocked (previousLevelName);
						// For example, if level 3 is locked and level 2 is unlocked, level 3
						// becomes CanBeUnlocked. If level 2 is also locked, level 3 becomes
						// Locked.
						state = previousUnlocked ? LevelButtonState.CanBeUnlocked : LevelButtonState.Locked;
				}

				// Disable and turn on the play button according to unlocked status
				EnablePlayButton (state);

				if (unlocked) {
						// Activate gear mentions
						gearEasy.gameObject.SetActive (true);
						gearMed.gameObject.SetActive (true);
						gearHard.gameObject.SetActive (true);
						giftSprite.gameObject.SetActive (true);


						// If unlocked, deactivate not unlocked gears
						if (!GameManager.Instance.HasCollectible (in_levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Easy)) {
								gearEasy.spriteName = gearOffName;
						}

						if (!GameManager.Instance.HasCollectible (in_levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Med)) {
								gearMed.spriteName = gearOffName;
						}

						if (!GameManager.Instance.HasCollectible (in_levelName, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Hard)) {
								gearHard.spriteName = gearOffName;
						}

						if (GameManager.Instance.IsPartUnlockedForLevel (in_levelName)) {
								giftSprite.spriteName = "gift_on";
						} else {
								giftSprite.spriteName = "gift_off";
						}
				} else {
						gearEasy.gameObject.SetActive (false);
						gearMed.gameObject.SetActive (false);
						gearHard.gameObject.SetActive (false);
						giftSprite.gameObject.SetActive (false);

						// Both locked states hide gears and gift and show the "level locked" text.
						// Only the title color tells Locked (grey) apart from CanBeUnlocked.
						title.font = fontDisabled;
						// If locked, use new Label
						title.text = string.Format ("{0}. {1}", levelIndex, Localization.instance.Get ("Label_LevelLocked"));

						if (state == LevelButtonState.Locked) {
								title.color = Color.grey;
						} else {
								title.color = titleCanUnlockColor;
						}
				}

				if (in_panel) {
						message.target = in_panel.gameObject;
				}
		}

		// Tells wether the play button should be active. If it can be unlocked, another thing happens
		void EnablePlayButton (LevelButtonState in_state)
		{
				// Exactly one of the play label, unlock cost and lock icon is active for each
				// state. The collider stays enabled for CanBeUnlocked, so that button can still be
				// pressed.
				playButtonLabel.gameObject.SetActive (in_state == LevelButtonState.Unlocked);
				unlockCost.SetActive (in_state == LevelButtonState.CanBeUnlocked);
				lockObject.SetActive (in_state == LevelButtonState.Locked);
				playButton.GetComponentInChildren<BoxCollider> ().enabled = in_state != LevelButtonState.Locked;

				// Unlocked needs no branch here, because Setup has already restored the original
				// colors.
				if (in_state == LevelButtonState.Locked) {
						playButtonSprite.color = playButtonDisableColor;
						background.color = backgroundDisableColor;
				} else if (in_state == LevelButtonState.CanBeUnlocked) {
						playButtonSprite.color = playButtonCanUnlockColor;
						background.color = backgroundCanUnlockColor;
				}
		}
}
