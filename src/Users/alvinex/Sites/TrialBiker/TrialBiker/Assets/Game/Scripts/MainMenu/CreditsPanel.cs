/*
 * Plays a scrolling credits screen built at run time from the Credits text resource. OnActivate
 * shows a loading label and notes the frame; Update waits past the next frame, builds the lines
 * once through StartCredits, then moves creditsCamera down at ScrollSpeed units per second and
 * fades any extra pictures by scroll progress. When the offset passes ScrollingBottom, or back is
 * pressed, the panel returns to options. OnDeactivate destroys the generated objects, asks
 * GameManager to unload unused resources, and clears creditsLoaded so the next activation
 * rebuilds.
 */
using UnityEngine;
using System.Collections.Generic;
using Minority;

public class CreditsPanel : BasePanel
{
    /// <summary>
    /// Child transforms that receive the generated objects; OnDeactivate empties them by name.
    /// </summary>
    private const string ScrollRootName = "ScrollRoot";
    private const string PictureRootName = "PictureRoot";

    public UIFont font;
    public UILabel loadingLabel;

    /// <summary>
    /// Camera offset at which scrolling ends; with ScrollingTop at 0, 28.5 at speed 0.15 per second
    /// takes 190 seconds.
    /// </summary>
    public float ScrollingBottom = 28.5f;
    public float ScrollSpeed = 0.15f;
    private float scrollStartTime = 0f;
    /// <summary>
    /// Holds Time.frameCount from OnActivate, stored as a float and compared against the current
    /// frame in Update.
    /// </summary>
    private float activationFrameCount = 0f;

    private bool creditsLoaded;

    public GameObject creditsCamera;

    /// <summary>
    /// Not assigned in this class, so it stays at its default of 0.
    /// </summary>
    private float ScrollingTop;
    private float TotalScrollingHeight;

    private List<UITexture> pictureTextures;

    private enum CreditLineStyle
    {
        Header1, Header2, Normal
    }

    /// <summary>
    /// A Resources texture name plus the width and height used as its local scale.
    /// </summary>
    private struct PictureAndSize
    {
        public string filename;
        public int width;
        public int height;

        public PictureAndSize(string in_filename, int in_width, int in_height)
        {
            filename = in_filename;
            width = in_width;
            height = in_height;
        }
    }

    /// <summary>
    /// Empty by default, so no pictures are created unless entries are added.
    /// </summary>
    private PictureAndSize[] pictures = new PictureAndSize[0];

    private void StartCredits()
    {
        TotalScrollingHeight = ScrollingBottom - ScrollingTop;
        scrollStartTime = Time.time;

        Transform scrollRoot = transform.FindChild(ScrollRootName);

        int creditsLayer = LayerMask.NameToLayer("UI Credits");

        TextAsset creditsText = (TextAsset)Resources.Load("Credits/Credits");
        Util.Assert(creditsText != null);
        // Each line becomes one object under ScrollRoot, stacked downward by nextYOffset.
        string[] lines = creditsText.text.Split('\n');

        float nextYOffset = 0f;
        float baseTextScale = 71f;
        foreach (string line in lines)
        {
            GameObject curLineObject = new GameObject();
            curLineObject.layer = creditsLayer;
            curLineObject.transform.parent = scrollRoot;
            curLineObject.transform.localPosition = new Vector3(0f, nextYOffset, 0f);

            string lineText = line;

            // A line beginning with $ names a texture in Resources; a missing texture logs a
            // warning and leaves an empty object without moving the offset.
            if (lineText.StartsWith("$"))
            {
                // This is an image, let's load it.
                string imageName = lineText.Substring(1);

                Texture2D lineImage = (Texture2D)Resources.Load(imageName, typeof(Texture2D));

                if (lineImage != null)
                {
                    UITexture lineTexture = curLineObject.AddComponent<UITexture>();
                    lineTexture.shader = Shader.Find("Unlit/Transparent Colored");
                    lineTexture.mainTexture = lineImage;
                    lineTexture.MakePixelPerfect();
                    lineTexture.pivot = UIWidget.Pivot.Top;

                    // The image takes its full height from the stack, and its object sits half
                    // that height below the line's top.
                    nextYOffset -= lineImage.height;
                    curLineObject.transform.localPosition = new Vector3(0f, curLineObject.transform.localPosition.y - lineImage.height*0.5f, 0f);
                }
                else
                {
                    Util.LogWarning("Failed to load {0}", imageName);
                }
            }
            else
            {
                CreditLineStyle lineStyle = CreditLineStyle.Normal;

                // The prefixes are checked in the order !, @, *, so they combine: !*key gives a
                // localized Header1, and !@ ends as Header2.
                if (lineText.StartsWith("!"))
                {
                    lineStyle = CreditLineStyle.Header1;
                    lineText = lineText.Substring(1);
                }

                if (lineText.StartsWith("@"))
                {
                    lineStyle = CreditLineStyle.Header2;
                    lineText = lineText.Substring(1);
                }

                if (lineText.StartsWith("*"))
                {
                    lineText = lineText.Substring(1);
                    lineText = Localization.instance.Get(lineText);
                }

                // With the base of 71, Header1 lines are 106.5 units, Header2 86.62 and normal
                // 63.9; the same value sets the label's scale and how far the next line moves
                // down.
                float lineScale = baseTextScale;

                switch (lineStyle)
                {
                    case CreditLineStyle.Header1:
                        lineScale *= 1.5f;
                        break;
                    case CreditLineStyle.Header2:
                        lineScale *= 1.22f;
                        break;
                    case CreditLineStyle.Normal:
                        lineScale *= 0.9f;
                        break;
                }


                curLineObject.transform.localScale = new Vector3(lineScale, lineScale);

                UILabel lineLabel = curLineObject.AddComponent<UILabel>();
                lineLabel.effectStyle = UILabel.Effect.Outline;
                lineLabel.effectColor = new Color(0f, 0f, 0f);
                lineLabel.effectDistance = new Vector2(2f, 2f);
                lineLabel.text = lineText;
                lineLabel.font = font;
                lineLabel.pivot = UIWidget.Pivot.Top;

                switch (lineStyle)
                {
                    case CreditLineStyle.Header1:
                        lineLabel.color = new Color(1f, 0.5f, 0f, 1f);
                        break;
                    case CreditLineStyle.Header2:
                        lineLabel.color = new Color(0.2f, 0.5f, 1f, 1f);
                        break;
                    case CreditLineStyle.Normal:
                        lineLabel.color = new Color(0.8f, 0.5f, 0f, 1f);
                        break;
                }

                nextYOffset -= lineScale;
            }
        }

        pictureTextures = new List<UITexture>();
        Transform pictureRoot = transform.FindChild(PictureRootName);
        foreach (PictureAndSize picture in pictures)
        {
            GameObject pictureRootObj = new GameObject();
            pictureRootObj.layer = creditsLayer;
            pictureRootObj.transform.parent = pictureRoot;
            pictureRootObj.transform.localPosition = Vector3.zero;

            Texture2D pictureImage = (Texture2D)Resources.Load(picture.filename, typeof(Texture2D));

            if (pictureImage != null)
            {
                UITexture pictureTexture = pictureRootObj.AddComponent<UITexture>();
                pictureTexture.shader = Shader.Find("Unlit/Transparent Colored");
                pictureTexture.mainTexture = pictureImage;
                pictureTexture.transform.localScale = new Vector3(picture.width, picture.height, 1f);
                pictureTexture.pivot = UIWidget.Pivot.Center;
                pictureTexture.alpha = 1f;

                pictureTextures.Add(pictureTexture);
            }
            else
            {
                Util.LogWarning("Failed to load {0}", picture.filename);
            }
        }

        creditsLoaded = true;
        loadingLabel.enabled = false;
    }

    protected override void OnActivate()
    {
        loadingLabel.enabled = true;
        // Update starts building only when the frame count is more than one past this value, so
        // the loading label is enabled for at least one frame before the load.
        activationFrameCount = Time.frameCount;
    }

    protected override void OnDeactivate()
    {
        bool unloadResources = false;

        // Resources are unloaded only when generated children existed, so deactivating before the
        // credits loaded skips the unload.
        Transform scrollRoot = transform.FindChild(ScrollRootName);
        if (scrollRoot.childCount > 0)
        {
            foreach (Transform child in scrollRoot)
            {
                Object.Destroy(child.gameObject);
            }

            unloadResources = true;
        }

        Transform pictureRoot = transform.FindChild(PictureRootName);
        if (pictureRoot != null && pictureRoot.childCount > 0)
        {
            foreach (Transform child in pictureRoot)
            {
                Object.Destroy(child.gameObject);
            }

            pictureTextures = null;

            unloadResources = true;
        }

        if (unloadResources)
            GameManager.Instance.LatentUnloadUnusedResources();

        creditsLoaded = false;
    }

    private float GetElapsedTime()
    {
        return (Time.time - scrollStartTime);
    }

    private float GetScrollingOffset()
    {
        return ScrollingTop + (GetElapsedTime() * ScrollSpeed);
    }

    private float GetUnitCompletion()
    {
        float scrollOffset = GetScrollingOffset();
        // Progress runs from 0 at the start to 1 when the offset reaches ScrollingBottom.
        return (scrollOffset - ScrollingTop) / (TotalScrollingHeight);
    }

    private bool IsScrollingDone()
    {
        return GetScrollingOffset() > ScrollingBottom;
    }

    public void Update()
    {
        if (Time.frameCount - activationFrameCount > 1)
        {
            if (!creditsLoaded)
            {
                StartCredits();
            }

            // The camera moves down as the offset grows, so the credits appear to scroll upward.
            creditsCamera.transform.position = new Vector3(0f, -(GetScrollingOffset()), -10f);

            float completion = GetUnitCompletion();

            // Each picture owns an equal slice of progress and fades over a fifth of it; with four
            // pictures slices are 0.25 wide and padding 0.05, so picture 1 fades in from 0.20, is
            // opaque from 0.25 to 0.45 and is gone by 0.50.
            float pieceSize = 1f / pictureTextures.Count;
            float picturePadding = pieceSize / 5f;
            for (int i = 0; i < pictureTextures.Count; ++i)
            {
                float pictureStart = (float)i / pictureTextures.Count;
                float pictureEnd = pictureStart + pieceSize;

                if (completion >= pictureStart && completion <= pictureEnd - picturePadding)
                {
                    pictureTextures[i].alpha = 1f;
                }
                else if (completion < pictureStart)
                {
                    float linearPart = (pictureStart - completion) / picturePadding;
                    pictureTextures[i].alpha = Mathf.Clamp01(1f - linearPart);
                }
                else
                {
                    float linearPart = (completion - (pictureEnd - picturePadding)) / picturePadding;
                    pictureTextures[i].alpha = Mathf.Clamp01(1f - linearPart);
                }
            }

            if (IsScrollingDone())
            {
                CloseCredits();
            }
        }
    }

    public void OnBackButton()
    {
        CloseCredits();
    }

    protected void CloseCredits()
    {
        if (AkSoundEngine.IsInitialized()) {
            AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, this.gameObject);
        }
        // The end of the scroll, the on-screen back button and Android back all play the back
        // sound and land on the options panel.
        MainMenuManager.instance.ShowPanel(MainMenuManager.instance.optionsPanel);
    }

    public override bool AllowCurrencyPanel()
    {
        return false;
    }

    public override bool AllowPlayerInfoPanel()
    {
        return false;
    }

    public override void OnAndroidBackButton()
    {
        CloseCredits();
    }
}
