/*
 * Runs a scripted, step-by-step guided tutorial over the vehicle editor. Each step is skipped or
 * started according to its pre-conditions, and may show an overlay hint. A started step also
 * restricts UI input to the collider under that hint: the collider is moved to the limited layer
 * and the camera's event mask is narrowed. Update advances to the next step once all of the
 * current step's post-conditions hold, after an optional frame delay. Conditions query the editor
 * mode, saved part selections, the vehicle's parts, the opened part list, or the absence of touch
 * and mouse input. StartTutorial needs Start to have loaded the hole prefab first.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class HandHoldingCondition {
    public HandHoldingConditionType type;
    public bool invertCondition;
    public VehicleEditor.EditorMode editorModeParameter = VehicleEditor.EditorMode.None;
    public string partCategory = string.Empty;
    public string partName = string.Empty;
    
    /// <summary>
    /// Evaluates the condition's type against live game state. Any type not handled in the switch
    /// stays false before the inversion is applied.
    /// </summary>
    public bool CheckCondition(){
        bool conditionMet = false;
        
        switch (type) {
            case HandHoldingConditionType.Editor_Mode:
                conditionMet = GameManager.Instance.vehicle.editor.mode == editorModeParameter;
                break;
            case HandHoldingConditionType.EditorPartSelected_Name:
                string prefabName = MainMenuManager.instance.vehicleEditorPanel.GetSavedPrefabForCategory(partCategory);
                conditionMet = prefabName == partName;
                break;
            case HandHoldingConditionType.VehicleHasPart_Name:
                // The condition is met when any part on the vehicle has exactly this name.
                foreach(BaseVehiclePart aPart in GameManager.Instance.vehicle.allParts){
                    if(aPart.name == partName){
                        conditionMet = true;
                        break;
                    }
                }
                break;
            case HandHoldingConditionType.EditorPartListOpened_Name:
                if((MainMenuManager.instance.vehicleEditorPanel.lastPressedCategoryButton != null) &&
                   MainMenuManager.instance.vehicleEditorPanel.lastPressedCategoryButton.parentName == partCategory){
                    conditionMet = true;
                }
                break;
		case HandHoldingConditionType.NoTouch:	
			// Met only when there are no touches and neither the left nor the right mouse button
			// is held.
			conditionMet = Input.touchCount == 0 && !Input.GetMouseButton(0) && !Input.GetMouseButton(1);
			break;
        }

        // Inequality acts as XOR. Met with invert gives false; not met with invert gives true;
        // without invert the raw result passes through.
        return (conditionMet != invertCondition);
    }
}

/// <summary>
/// Data for one step. Pre-conditions decide whether the step runs or is skipped, and
/// post-conditions decide when it is complete.
/// </summary>
[System.Serializable]
public class HandHoldingStep {
    public string localizationSuffix;
    public List<HandHoldingCondition> preConditions = new List<HandHoldingCondition>();
    public List<HandHoldingCondition> postConditions = new List<HandHoldingCondition>();
    public TutorialOverlayHint overlayHint;
    /// <summary>
    /// Number of Update frames in which the post-conditions must hold before the tutorial advances.
    /// The countdown only runs on frames where they hold, and it is not reset if they stop holding
    /// in between.
    /// </summary>
    public int completionFrameDelay;
    /// <summary>
    /// When non-empty, only a part with this name may be erased during the step, and no click
    /// limiting is applied.
    /// </summary>
    public string erasablePartName = string.Empty;
}

[System.Serializable]
public class HandHoldingTutorial : MonoBehaviour {

    /// <summary>
    /// Set to -1 before the first step is prepared, and reaches steps.Count after the last step,
    /// when isDone becomes true. CanErasePart and IsEraseTutorial rely on short-circuiting to avoid
    /// indexing steps in those states.
    /// </summary>
    [HideInInspector]
    public int currentStepIndex = -1;
    [HideInInspector]
    public bool isDone;
    [HideInInspector]
    public bool isStarted;
    public List<HandHoldingStep> steps;

    private Object tutorialHolePrefab;
    private string tutorialHolePrefabPath = "Prefabs/UI/Tutorials/TutorialHole";
    private TutorialOverlay tutorialOverlay;
    /// <summary>
    /// Collider currently moved to the limited layer. Its original layer is kept in affectedLayer
    /// so it can be restored.
    /// </summary>
    private GameObject affectedObject;
    private int affectedLayer;
    private int limitedLayer;
    private int defaultLayer;

    /// <summary>
    /// Remaining countdown, copied from the current step when that step starts.
    /// </summary>
    private int completionFrameDelay;
  
	// Use this for initialization
    void Start() {
        tutorialHolePrefab = Resources.Load(tutorialHolePrefabPath);
        limitedLayer = LayerMask.NameToLayer("UI Limited");
        defaultLayer = LayerMask.NameToLayer("UI");        
    }

    private void SetLimitedEventMask() {
        // The mask has only the limited layer's bit set, so the UI camera delivers events only to
        // colliders on that layer.
        PopupManager.instance.mainCamera.eventReceiverMask = 1 << limitedLayer;
    }

    private void ResetEventMask() {
        PopupManager.instance.mainCamera.eventReceiverMask = 1 << defaultLayer;
    }

    public void StartTutorial() {

        Debug.Log(string.Format("HandHoldingTutorial : starting tutorial {0}.", name));
        // The overlay is created hidden. PrepareNextStep shows it when a step has a hint.
        GameObject holeObj = Instantiate(tutorialHolePrefab) as GameObject;
        tutorialOverlay = holeObj.GetComponent<TutorialOverlay>();        
        tutorialOverlay.gameObject.SetActive(false);

        currentStepIndex = -1;
        completionFrameDelay = 0;
        isDone = false;
        
        // If no step's pre-conditions are met, this runs through every step and ends the tutorial
        // at once; isStarted is still set to true afterwards.
        PrepareNextStep();

        isStarted = true;
    }

    private void ResetAffectedObject() {
        if (affectedObject != null) {
            affectedObject.layer = affectedLayer;
            affectedObject = null;
        }
    }

    public void EndTutorial() {
        // The guard makes repeated calls harmless.
        if (isDone) {
            return;
        }

        Debug.Log(string.Format("HandHoldingTutorial : tutorial {0} is completed.", name));

        if (tutorialOverlay != null) {
            // The overlay is unparented first because Destroy only takes effect at the end of the
            // frame; this removes it from the hierarchy immediately.
            tutorialOverlay.transform.parent = null;
            Destroy(tutorialOverlay.gameObject);
            tutorialOverlay = null;
        }

        ResetEventMask();
        ResetAffectedObject();
        isDone = true;
    }

    public bool CanErasePart(BaseVehiclePart in_part) {
        // Erasing is allowed when the tutorial is not running or is finished, when the step has no
        // erase restriction, or when the part's name matches the allowed one.
        return !isStarted || isDone || steps[currentStepIndex].erasablePartName == string.Empty || steps[currentStepIndex].erasablePartName == in_part.name;
    }

    public bool IsEraseTutorial() {
        return isDone || steps[currentStepIndex].erasablePartName != string.Empty;
    }

    void Update(){
        if (isDone) {
            return;
        }
        
        // Check current step completion.
        if (currentStepIndex >= 0) {            
            // Post-conditions are only checked after a step has been prepared.
            bool completed = AllConditionsMet(steps[currentStepIndex].postConditions);

            if (completed) {
                // For example, with a delay of 2, two completed frames count it down to 0, and the
                // third completed frame advances.
                if (completionFrameDelay > 0) {
                    --completionFrameDelay;
                } else {
                    Debug.Log(string.Format("HandHoldingTutorial : step '{0}. {1}' is done, preparing next step.", currentStepIndex + 1, steps[currentStepIndex].localizationSuffix));
                    PrepareNextStep();
                }
            }            
        }                
    }

    /// <summary>
    /// An empty list counts as met. A step with no pre-conditions therefore always starts, and one
    /// with no post-conditions completes once its delay runs out.
    /// </summary>
    private bool AllConditionsMet(List<HandHoldingCondition> in_conditions) {
        foreach(HandHoldingCondition aCondition in in_conditions){                                    
            if(!aCondition.CheckCondition()){                                
                return false;
            }
        }

        return true;
    }
    
    private void PrepareNextStep() {
        if (isDone) {
            return;
        }

        // Undoes the previous step's input restriction before choosing the next step.
        ResetEventMask();
        ResetAffectedObject();
        completionFrameDelay = 0;

        bool allPreConditionsMet = true;
        
        // Skips steps whose pre-conditions fail. It stops at the first step that passes, or ends
        // the tutorial past the last step.
        do {
            ++currentStepIndex;
                        
            // Go to next step.
            if (currentStepIndex >= steps.Count) {
                // Tutorial is done.                
                EndTutorial();                
                return;
            }

            allPreConditionsMet = AllConditionsMet(steps[currentStepIndex].preConditions);
            
            // If all conditions are met, start this step.
            if (allPreConditionsMet) {
                completionFrameDelay = steps[currentStepIndex].completionFrameDelay;

                Debug.Log(string.Format("HandHoldingTutorial : starting step '{0}. {1}' since all pre-conditions are met.", currentStepIndex + 1, steps[currentStepIndex].localizationSuffix));

                // Setup overlay.
                if (steps[currentStepIndex].overlayHint != null) {
                    tutorialOverlay.gameObject.SetActive(true);
                    tutorialOverlay.Setup(steps[currentStepIndex].overlayHint, steps[currentStepIndex].localizationSuffix, false);
                } else {
                    tutorialOverlay.gameObject.SetActive(false);
                }
                
                // Setup limited clicks.
                if (steps[currentStepIndex].erasablePartName == string.Empty && steps[currentStepIndex].overlayHint != null) {
                    RaycastHit hit = new RaycastHit();
                    Vector3 screenPos = PopupManager.instance.mainCamera.GetComponent<Camera>().WorldToScreenPoint(steps[currentStepIndex].overlayHint.transform.position);

                    // If the raycast hits nothing, no object is moved, yet the limited event mask
                    // is still applied below.
                    if (UICamera.Raycast(screenPos, ref hit)) {
                        affectedObject = hit.collider.gameObject;
                        affectedLayer = hit.collider.gameObject.layer;
                        affectedObject.layer = limitedLayer;

                        Debug.Log(string.Format("HandHoldingTutorial : step '{0}. {1}' affecting collider '{2}'.", currentStepIndex + 1, steps[currentStepIndex].localizationSuffix, NGUITools.GetHierarchy(hit.collider.gameObject)));
                    }
                }

                SetLimitedEventMask();
            } else {
                Debug.Log(string.Format("HandHoldingTutorial : skipping step '{0}. {1}' because not all pre-conditions are met.", currentStepIndex + 1, steps[currentStepIndex].localizationSuffix));
            }
        } while (!isDone && !allPreConditionsMet);            
    }
}
