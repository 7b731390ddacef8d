/*
 * Builds a popup listing one button per localized tutorial title, and opens the tutorial that the
 * player picks. Start probes the keys Tutorial_Title_1, Tutorial_Title_2 and so on, creating a
 * button for each key that has a translation. The click callback maps the pressed button back to
 * its tutorial index and asks the popup manager to insert that tutorial.
 */
using UnityEngine;

public class TutorialSelectionPopup : Popup {
	#region Public variables.

	public GameObject tutorialSelectionButtonPrefab;
	public UIGrid grid;

	#endregion

	#region Overridden methods.

	protected override void Start(){
		base.Start();		

		Minority.Util.RemoveChildren(grid.transform);

		int numberOfTutorials = 1;
		string currentName = "Tutorial_Title_"+numberOfTutorials;
		
		// The loop stops at the first number whose lookup returns the key text unchanged. For
		// example, with titles 1 to 3 translated, it makes three buttons and stops at 4.
		while(Localization.instance.Get(currentName) != currentName){		
			GameObject newButton = NGUITools.AddChild(grid.gameObject, tutorialSelectionButtonPrefab);
			TutorialSelectionButton newButtonScript = newButton.GetComponent<TutorialSelectionButton>();              
			newButtonScript.Setup(numberOfTutorials, gameObject);
			numberOfTutorials++;
			currentName = "Tutorial_Title_"+numberOfTutorials;
		}

		grid.Reposition();
	}
			
	#endregion
	
	#region Callbacks.

    private void OnShowTutorialButton(GameObject in_button) {		
		if (AkSoundEngine.IsInitialized()) {
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		}

        TutorialSelectionButton button = in_button.GetComponent<TutorialSelectionButton>();
        // The click may come from a child collider of the button, so the component is searched for
        // in its parents.
        if (button == null) {
            button = NGUITools.FindInParents<TutorialSelectionButton>(in_button);
        }
		
		PopupManager.instance.InsertTutorialPopup(button.tutorialIndex);
    }

	#endregion
}
