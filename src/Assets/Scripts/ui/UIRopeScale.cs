/*
 * Stretches this object's x scale to the slider's fill times its full width, both in the editor
 * and in play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UIRopeScale : MonoBehaviour
{
    public UISlider slider;

    void Update()
    {
        if( slider != null )
        {
            Vector3 newScale = transform.localScale;
            newScale.x = slider.sliderValue * slider.fullSize.x;
            // Only the lower bound of 0.01 applies, so an empty slider leaves a thin sliver
            // instead of a zero scale.
            newScale.x = Mathf.Clamp( newScale.x, 0.01f, newScale.x );
            if( transform.localScale.x != newScale.x )
            {
                transform.localScale = newScale;
            }
        }
    }
}
