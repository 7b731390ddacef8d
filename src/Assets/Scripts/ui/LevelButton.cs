/*
 * Sets up a level thumbnail button from a level name. It builds a numbered, localized title, loads
 * a thumbnail from Resources with a "Missing" fallback, reads the unlock state, and points the
 * button message at the panel. UnloadAssets releases the thumbnail when textureLoaded marks one as
 * loaded.
 */
using UnityEngine;
using System.Collections.Generic;

public class LevelButton : MonoBehaviour
{
		public UITexture texture;
		public UILabel label;
		public string levelName;
		public UIButtonMessage message;
		public GameObject lockObject;
		public bool unlocked;
		public UISprite gearEasy, gearMed, gearHard;
		public UILabel objectiveLabel;
		public UISprite objectiveIcon;
		bool textureLoaded = false;
		
		[HideInInspector]
		public List<BaseObjective> objectives = new List<BaseObjective>();
	
		public void Setup (BasePanel in_panel, string in_levelName, bool in_challengeLevel)
		{
				levelName = in_levelName;
				string levelTitle = LevelsManager.Instance.LocalizedLevelName (levelName);
				int chapterIndex, levelIndex;
				LevelsManager.Instance.GetLevelIndices (levelName, out chapterIndex, out levelIndex);
				// The level index from the manager starts at zero. Index 0 with title "Start" is
				// shown as "1. Start".
				levelIndex++;
				label.text = string.Format ("{0}. {1}", levelIndex, levelTitle);
				texture.mainTexture = Resources.Load ("Textures/UI/Thumbnails/" + levelName) as Texture;
				// The flag is set only for a level's own thumbnail, so the fallback texture is not
				// marked for unloading.
				if (texture.mainTexture) {
						textureLoaded = true;
				} else {
						texture.mainTexture = Resources.Load ("Textures/UI/Thumbnails/Missing") as Texture;
				}
				unlocked = LevelsManager.Instance.IsLevelUnlocked (in_levelName);
				if (in_panel) {
						message.target = in_panel.gameObject;
				}
		}

		public void UnloadAssets ()
		{
				if (textureLoaded) {
						Resources.UnloadAsset (texture.mainTexture);
						textureLoaded = false;
				}
		}
}
