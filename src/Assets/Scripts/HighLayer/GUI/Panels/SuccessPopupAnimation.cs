/*
 * Replaces a label with one label per character, laid out to span the same printed width. Each
 * letter is animated in from five times its scale and zero alpha after a random delay.
 * LaunchAnimation relies on the list created in Awake; it splits, measures and positions the
 * letters and starts their tweens, then hides the reference label.
 */
using Holoville.HOTween;
using Holoville.HOTween.Core;
using System.Collections.Generic;
using UnityEngine;

public class SuccessPopupAnimation : MonoBehaviour
{
    #region Public properties
    public UILabel refLabel;
    public Transform rootLetters;
    public float animationTime = 0.5f;
    public float minAnimationDelay;
    public float maxAnimationDelay = 1f;
    #endregion

    #region Private properties
    /// <summary>
    /// Letters accumulate across calls, so a second LaunchAnimation adds another full set without
    /// removing the first.
    /// </summary>
    List<UILabel> letters;
    float totalSize = 0f;
    #endregion

    #region Unity cycle
    void Awake()
    {
        letters = new List<UILabel>();
    }
    
    public void LaunchAnimation()
    {
        SplitIntoLabels();
        SetTotalSize();
        SetPositionToLetters();
        refLabel.enabled = false;
    }

    void Update()
    {
    }
    #endregion

    #region Internal methods
    void SplitIntoLabels()
    {
        char s;
        string all = refLabel.text;
        for (int i = 0; i < all.Length; i++)
        {
            s = all[i];
            // Each copy clones refLabel with its components, then gets a single character.
            UILabel letterLabel = (UILabel)Instantiate(refLabel);
            letterLabel.transform.parent = rootLetters;
            letterLabel.transform.localScale = refLabel.transform.localScale;
            letterLabel.text = s.ToString();
            letters.Add(letterLabel);
        }
    }

    void SetTotalSize()
    {
        // Width of the full text in parent units: the printed width times the label's x scale.
        totalSize = refLabel.font.CalculatePrintedSize(refLabel.text, true, UIFont.SymbolStyle.None).x * refLabel.transform.localScale.x;
    }

    void SetPositionToLetters()
    {
        // Layout starts at minus half the total width, so the row is centred on rootLetters'
        // origin.
        Vector3 offset = -Vector3.right * totalSize / 2f;
        float acumulatedSpace = 0f;
        foreach (UILabel letter in letters)
        {
            // Each letter is placed at its own centre: half its width is added before positioning
            // and half after. E.g. total 30 with letters 10 and 20 wide puts the first at
            // -15+5=-10 and the second at -15+10+10=5.
            acumulatedSpace += letter.font.CalculatePrintedSize(letter.text, true, UIFont.SymbolStyle.None).x * letter.transform.localScale.x / 2f;
            letter.transform.localPosition = offset + Vector3.right * acumulatedSpace;
            acumulatedSpace += letter.font.CalculatePrintedSize(letter.text, true, UIFont.SymbolStyle.None).x * letter.transform.localScale.x / 2f;
        }
        // Effects start in a second pass, only after every letter has its position.
        foreach (UILabel letter in letters)
        {
            ApplyEffectOnLetter(letter);
        }
    }

    void ApplyEffectOnLetter(UILabel letter)
    {
        letter.alpha = 0f;
        Vector3 originalScale = letter.transform.localScale;
        // Scale is multiplied by 5 and tweened back to the original while alpha goes from 0 to 1.
        // Both tweens share one random delay, so fade and shrink stay in step.
        letter.transform.localScale *= 5f;
        float delayAnim = UnityEngine.Random.Range(minAnimationDelay, maxAnimationDelay);
        HOTween.To(letter, animationTime, new TweenParms().Prop("alpha", 1f).Delay(delayAnim));
        HOTween.To
        (
            letter.transform,
            animationTime,
            new TweenParms()
                .Prop("localScale", originalScale)
                .Delay(delayAnim)
        );
    }
    #endregion
}
