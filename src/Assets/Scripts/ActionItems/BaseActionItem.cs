/*
 * A list row with an action button and an optional delete button that a horizontal swipe reveals.
 * The owner calls SetupBaseValues to attach the drag camera and the bounds notifier, and
 * subscribes to the two delegates. Each delegate receives the row's own GameObject when the
 * matching button is pressed. Subclasses fill in the labels and pick actionItemOrder. The cost
 * icon prefab is loaded once and shared by every row.
 */
using UnityEngine;

/// <summary>
/// Parent of all Action Items.
/// </summary>
public class BaseActionItem : MonoBehaviour
{
	public enum ActionItemOrder
	{
		// NEVER REORGANIZE THIS ENUM as it is saved by the sorting system
		GoOnline,
		Facebook,
		InviteFriend,
		StoryMode,
		StoryModeQuickPlay,
		ClaimReward,
		YourTurn,
		AcceptChallenge,
		FinishSetup,
		ChallengeFinished,
		CreateChallenge,
		WaitingForTurn,
		CompletedChallenge,
		COUNT	// Always keep last !
	}

	[HideInInspector]
	public ActionItemOrder actionItemOrder;
	public UIDragCamera cameraDragger;
	public NotifyOnExitBounds boundsNotifier;

	public GameObject deleteButtonObject;
	public GameObject actionButtonObject;

	public UILabel actionButtonLabel;
	public UILabel mainTextLabel;

	public bool canDelete;

	[HideInInspector]
	public System.Action<GameObject> actionPressedDelegate;
	[HideInInspector]
	public System.Action<GameObject> deletePressedDelegate;

	public UISprite mainIcon;

	[HideInInspector]
	public int sortIndex;
	private Vector2 pressLocation;

	private static string costIconPrefabPath = "Prefabs/UI/ActionItems/CostIcon";
	/// <summary>
	/// Loaded from Resources on the first AddValueIcon call of any instance, then reused by every
	/// later call.
	/// </summary>
	private static GameObject costIconPrefab;

	// Use this for initialization
	protected virtual void Start () 
	{
		if (deleteButtonObject != null)
		{
			deleteButtonObject.SetActive(false);
		}
	}

	public void SetupBaseValues(UIDraggableCamera in_draggableCamera, Transform in_boundLimits, GameObject in_boundsMessageReceiver)
	{
		cameraDragger.draggableCamera = in_draggableCamera;
		SetupDragCameraOnChildren(in_draggableCamera);
		boundsNotifier.boundsToMonitor = in_boundLimits;
		boundsNotifier.objectToNotify = in_boundsMessageReceiver;
	}

	private void SetupDragCameraOnChildren(UIDraggableCamera in_draggableCamera)
	{
		// Passing true includes inactive children, so the delete button, which Start hides, also
		// drags the camera once it is shown.
		UIDragCamera[] dragCameras = transform.GetComponentsInChildren<UIDragCamera>(true);
		foreach (UIDragCamera dragCam in dragCameras)
		{
			dragCam.draggableCamera = in_draggableCamera;
		}
	}

	public void AddValueIcon(int in_value, bool in_cost)
	{
		Vector3 originalIconPosition = Vector3.zero;
		if (costIconPrefab == null)
		{
			costIconPrefab = Resources.Load(costIconPrefabPath) as GameObject;
		}
		// Reapplying the prefab's own local position keeps the icon at its authored offset inside
		// the row.
		originalIconPosition = costIconPrefab.transform.localPosition;
		GameObject iconInstance = NGUITools.AddChild(this.gameObject, costIconPrefab);
		iconInstance.transform.localPosition = originalIconPosition;
		UILabel costLabel = iconInstance.GetComponentInChildren<UILabel>();
		if (costLabel != null)
		{
			// A cost of 50 shows "50", and a reward of 50 shows "+50".
			costLabel.text = in_cost ? in_value.ToString() : "+" + in_value.ToString();
		}
	}	
	
	void OnPress(bool in_pressed)
	{
		if (canDelete && deleteButtonObject != null)
		{
			if (in_pressed)
			{
				// The press position is remembered so that the release can measure how far the
				// touch travelled.
				pressLocation = UICamera.lastTouchPosition;
			}
			else
			{
				// If player dragged away on x-axis, switch to delete
				float x = Mathf.Abs(UICamera.lastTouchPosition.x - pressLocation.x);
				float y = Mathf.Abs(UICamera.lastTouchPosition.y - pressLocation.y);
				
				// Releasing at least 100 px sideways and less than 50 px vertically toggles delete
				// mode. For example, a press at (200,300) and a release at (350,320) gives x=150
				// and y=20, so it toggles. A short tap instead closes an open delete button.
				if (x > 100 && y < 50)
				{
					deleteButtonObject.SetActive(!deleteButtonObject.activeSelf);
					// The action button always takes the opposite state, so only one of the two
					// buttons shows.
					actionButtonObject.SetActive(!deleteButtonObject.activeSelf);
				}
				// If player pressed to dismiss delete button
				else if (deleteButtonObject.activeSelf)
				{
					deleteButtonObject.SetActive(false);
					actionButtonObject.SetActive(true);
				}
			}
		}
	}

	protected virtual void OnActionButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, this.gameObject);	

		if (actionPressedDelegate != null)
		{
			actionPressedDelegate(this.gameObject);
		}
	}
	
	protected virtual void OnDeleteButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized())
			AkSoundEngine.PostEvent(AK.EVENTS.UI_BACK, this.gameObject);

		if (deletePressedDelegate != null)
		{
			deletePressedDelegate(this.gameObject);
		}
	}

    public virtual void UnloadAssets()
    {

    }
}
