/*
 * Plays a chapter intro animation, waits pauseBeforeEnd seconds after it ends, then leaves for the
 * level selection or, for a first viewing of chapter 0, starts that chapter's first level. The
 * skip button takes the same exit. The chapter is set on chapterName by LevelSelectionPanel before
 * the panel is shown.
 */
using System.Collections;
using UnityEngine;

public class IntroPanel : BasePanel
{
    public TweenPosition    tweenPosition;
    public Transform        targetEndPosition;
    public float            pauseBeforeEnd = 1.0f;
    public Animation anim;
    
    [HideInInspector]
    public string chapterName; 

    protected override void OnActivate()
    {
        base.OnActivate();
        Vector3 newPos = targetEndPosition.localPosition;
        newPos.x = -(newPos.x - ((Screen.width  * 1536)/(Screen.height)));

        anim.Rewind();
        anim.Play();
        // The coroutine polls the animation, so it starts only after Play.
        StartCoroutine(OnTweenFinished());
    }

    public override bool AllowCurrencyPanel()
    {
        return false;
    }

    public override bool AllowPlayerInfoPanel()
    {
        return false;
    }

    private IEnumerator OnTweenFinished()
    {
        while(true)
        {
            yield return null;
            // Checked once per frame, so the exit happens at least one frame after the animation
            // stops.
            if (!anim.isPlaying)
                break;
        }

        yield return new WaitForSeconds(pauseBeforeEnd);

        ExitIntro();
    }

    void ExitIntro()
    {
        // Stopping coroutines keeps a skip from running the exit a second time when the waiting
        // coroutine finishes.
        StopAllCoroutines();
        if (GameManager.Instance.IsChapterIntroDone(chapterName))
        {
            MainMenuManager.instance.levelSelectionPanel.chapterName = chapterName;
            MainMenuManager.instance.ShowPanel(MainMenuManager.instance.levelSelectionPanel);
        }
        else
        {
            // The intro is marked done before loading, so later visits take the level selection
            // path.
            GameManager.Instance.SetChapterIntroDone(chapterName);

            // The chapter's first level is unlocked so the player can always enter it.
            string levelName = LevelsManager.Instance.levelsPerChapter[chapterName][0].levelName;
            if (!LevelsManager.Instance.IsLevelUnlocked(levelName))
            {
                LevelsManager.Instance.UnlockLevel(levelName);
            }

            int chapterID = LevelsManager.Instance.GetChapterIndex(chapterName);
            if (chapterID == 0)
            {
                //play the level directly  
                GameManager.Instance.TrackStoryLevelStarted(levelName, "From Intro");
                StartCoroutine(LevelsManager.Instance.LoadLevel(levelName));
            }           
            else
                ExitIntro();
        }
    }

    void OnSkipButton(GameObject in_button)
    {
        ExitIntro();
    }
}
