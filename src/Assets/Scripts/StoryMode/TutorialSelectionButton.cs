/*
 * Sets up one tutorial entry from its index. The title comes from the key Tutorial_Title_ plus the
 * index, the number from the Tutorial_Index format, and the button's message goes to the given
 * receiver.
 */
using UnityEngine;

public class TutorialSelectionButton : MonoBehaviour
{
    public UILabel tutorialTitleLabel;
    public UILabel tutorialIndexLabel;
    public UIButtonMessage viewButtonMessage;

    [HideInInspector]
    public int tutorialIndex;

    public void Setup(int in_tutorialIndex, GameObject in_messageReceiver)
    {
        tutorialIndex = in_tutorialIndex;
        tutorialTitleLabel.text = Localization.instance.Get("Tutorial_Title_" + in_tutorialIndex.ToString());
        tutorialIndexLabel.text = string.Format(Localization.instance.Get("Tutorial_Index"), in_tutorialIndex.ToString());
        viewButtonMessage.target = in_messageReceiver;
    }
}
