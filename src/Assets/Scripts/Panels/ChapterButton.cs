/*
 * Fills one chapter entry with a localized title, optionally prefixed by the chapter number. It
 * also loads a thumbnail from Resources by chapter name, with a fallback image, sets the click
 * target, and fills four collectible progress counts. Chapters the levels manager does not know
 * show a coming-soon label instead of the counts. UnloadAssets releases the thumbnail only when it
 * is the chapter's own texture.
 */
using UnityEngine;

public class ChapterButton : MonoBehaviour {

    public UITexture texture;
    public UILabel label;
    public string chapterName;
    public UIButtonMessage message;
	public UILabel easyCollectibleCount;
	public UILabel mediumCollectibleCount;
	public UILabel hardCollectibleCount;
	public UILabel giftCollectibleCount;
	public GameObject detailsParent;
    public UILabel comingSoonLabel;

    private bool textureLoaded;
    
    public void Setup(BasePanel in_panel, string in_chapterName, int level) {
        chapterName = in_chapterName;        

        string localizedName = Localization.instance.Get(in_chapterName);

        // For example, level 3 gives the localized "Chapter", then 3, a dash and the name; a level
        // of 0 or less shows only the name.
        if (level > 0) {
            label.text = string.Format("{0} {1} - {2}", Localization.instance.Get("Chapter"), level, localizedName);
        } else {
            label.text = localizedName;
        }        
       
        // Resources.Load returns null when no asset exists at that path, which leaves
        // textureLoaded false and selects the fallback.
        texture.mainTexture = (Texture)Resources.Load("Textures/UI/Thumbnails/" + in_chapterName);
        if (texture.mainTexture) {
            textureLoaded = true;
        }
        else {
            texture.mainTexture = (Texture)Resources.Load("Textures/UI/Thumbnails/Missing");    
        }
        texture.MakePixelPerfect();

        // A null panel leaves the button's message target unchanged.
        if (in_panel) {
            message.target = in_panel.gameObject;
        }

		int chapterIndex = LevelsManager.Instance.GetChapterIndex(in_chapterName);
		// A negative index means the chapter is unknown to the levels manager.
		if (chapterIndex >= 0) {
			detailsParent.SetActive(true);
			comingSoonLabel.gameObject.SetActive(false);
			
			int countCollected = 0;
			int countTotal = 0;
			
			// Each call returns the collected count and writes the total through the out
			// parameter. The format string receives collected as {0} and total as {1}.
			countCollected = GameManager.Instance.GetCollectibleCollectedCount(chapterIndex, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Easy, out countTotal);
			easyCollectibleCount.text = string.Format(Localization.instance.Get("Label_ProgressionCount"), countCollected, countTotal);
			
			countCollected = GameManager.Instance.GetCollectibleCollectedCount(chapterIndex, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Med, out countTotal);
			mediumCollectibleCount.text = string.Format(Localization.instance.Get("Label_ProgressionCount"), countCollected, countTotal);

			countCollected = GameManager.Instance.GetCollectibleCollectedCount(chapterIndex, CollectibleType.ReachTheEnd, CollectibleDifficulty.Collectible_Gear_Hard, out countTotal);
			hardCollectibleCount.text = string.Format(Localization.instance.Get("Label_ProgressionCount"), countCollected, countTotal);
			
			countCollected = GameManager.Instance.GetCollectibleCollectedCount(chapterIndex, CollectibleType.PartUnlock, CollectibleDifficulty.Collectible_Gear_None, out countTotal);
			giftCollectibleCount.text = string.Format(Localization.instance.Get("Label_ProgressionCount"), countCollected, countTotal);
		} else {
			detailsParent.SetActive(false);
			comingSoonLabel.gameObject.SetActive(true);
		}
    }

    public void UnloadAssets() {        
        // Only the chapter's own thumbnail is unloaded; the shared fallback texture is kept.
        if (textureLoaded) {
            Resources.UnloadAsset(texture.mainTexture);
            textureLoaded = false;
        }
    }
}
