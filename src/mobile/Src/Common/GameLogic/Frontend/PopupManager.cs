/*
 * Keeps a priority-ordered set of modal UI popups and shows one at a time. Each Insert method
 * instantiates a prefab loaded in Awake (tutorials load on demand), configures its Popup component
 * and hands it to InsertPopup. InsertPopup sorts it into popupQueue by ascending popupPriority and
 * may push the current popup back into the queue. Update promotes the queue's front when no popup
 * is active, and SetActivePopup switches cameras and layers to match. Popups report closing
 * through NotifyPopupClosed, and instance finds or creates the single manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PopupManager : MonoBehaviour
{
	
	#region SerializeFields

	#region Prefab Paths

	private string yesNoPopupPrefabPath = "Prefabs/UI/PopupYesNo";
	private string waitingPopupPrefabPath = "Prefabs/UI/PopupWaiting";
	private string waitingBottomRightPopupPrefabPath = "Prefabs/UI/PopupWaitingBottomRight";
	private string okPopupPrefabPath = "Prefabs/UI/PopupOk";
	private string storyLevelPopupPrefabPath = "Prefabs/UI/PopupStoryLevel";
	private string storePopupPrefabPath = "Prefabs/UI/PopupStore";
	private string invitePopupPrefabPath = "Prefabs/UI/PopupInvite";
	private string htmlPopupPrefabPath = "Prefabs/UI/PopupHtml";
	private string partInfoPopupPrefabPath = "Prefabs/UI/PopupPartInfo";
	private string sendStoryChallengePopupPrefabPath = "Prefabs/UI/PopupSendStoryChallenge";
	private string successPopupPrefabPath = "Prefabs/UI/PopupSuccess";
	private string tutorialSelectionPopupPrefabPath = "Prefabs/UI/Tutorials/TutorialSelectionPopup";
	private string tutorialPopupBasePrefabPath = "Prefabs/UI/Tutorials/TutorialPopup_";
		
	#endregion
	
	#region Config Options
	
	public float distanceOffsetPerRelativeDepth = 2.0f;	//Stricly used for visual layering (so higher priority popups are not obscured by lower ones). This number determins how far away each popup is from the front most one.
	public int priorityOffsetPerRelativeDepth = 100;		//Same as above except for depth.
	
	#endregion
	
	#endregion

	#region Public
	/// <summary>
	/// Only a popup named exactly "WaitingPopup" counts as unique.
	/// </summary>
	public static bool IsPopupUnique(string in_popupName)
	{
		return in_popupName == "WaitingPopup";
	}
	
	public UICamera mainCamera;
	public UICamera popupCamera;
	[HideInInspector]
	public StorePopup activeStore = null;
	[HideInInspector]
	public List<UICamera> camerasToDeactivateDuringPopups = new List<UICamera>();
	
	private UnityEngine.Object yesNoPopupPrefab;	//Example of how to store a Prefab below
	private UnityEngine.Object waitingPopupPrefab;
	private UnityEngine.Object waitingBottomRightPopupPrefab;
	private UnityEngine.Object okPopupPrefab;
	private UnityEngine.Object storyLevelPopupPrefab;
	private UnityEngine.Object storePopupPrefab;
	private UnityEngine.Object invitePopupPrefab;
	private UnityEngine.Object htmlPopupPrefab;
	private UnityEngine.Object partInfoPopupPrefab;
	private UnityEngine.Object sendStoryChallengePopupPrefab;
	private UnityEngine.Object successPopupPrefab;
	private UnityEngine.Object tutorialSelectionPopupPrefab;
	
	private GameObject activePopup = null;
	public static int inactiveLayer;
	public static int activeLayer;
	
	private LinkedList<GameObject> popupQueue = new LinkedList<GameObject>();
	
	private static PopupManager mInst;
	
	/// <summary>
	/// Looks up an existing manager once and caches it. If none is in the scene, a new GameObject
	/// gets one, whose Awake loads the prefabs but whose camera fields start unassigned.
	/// </summary>
	public static PopupManager instance
	{
		get
		{
			if (mInst == null)
			{
				mInst = FindObjectOfType(typeof(PopupManager)) as PopupManager;
				
				if (mInst == null)
				{
					GameObject go = new GameObject("PopupManager");
					mInst = go.AddComponent<PopupManager>();
				}
			}
			return mInst;
		}
	}
	
	#region Unity Regular Functions
	
	/// <summary>
	/// Prefabs load once here; a path with no resource leaves that field null.
	/// </summary>
	void Awake()
	{
		//Example of how to load a Prefab at runtime
		yesNoPopupPrefab = Resources.Load(yesNoPopupPrefabPath);
		waitingPopupPrefab = Resources.Load(waitingPopupPrefabPath);
		waitingBottomRightPopupPrefab = Resources.Load(waitingBottomRightPopupPrefabPath);
		okPopupPrefab = Resources.Load(okPopupPrefabPath);
		storyLevelPopupPrefab = Resources.Load(storyLevelPopupPrefabPath);
		storePopupPrefab = Resources.Load(storePopupPrefabPath);
		invitePopupPrefab = Resources.Load(invitePopupPrefabPath);
		htmlPopupPrefab = Resources.Load(htmlPopupPrefabPath);
		partInfoPopupPrefab = Resources.Load(partInfoPopupPrefabPath);
		sendStoryChallengePopupPrefab = Resources.Load(sendStoryChallengePopupPrefabPath);
		tutorialSelectionPopupPrefab = Resources.Load(tutorialSelectionPopupPrefabPath);

		successPopupPrefab = Resources.Load(successPopupPrefabPath);
		
		inactiveLayer = LayerMask.NameToLayer("UIPopUpInactive");
		activeLayer = LayerMask.NameToLayer("UI PopUp");
	}
	
	// Use this for initialization
	void Start ()
	{
	}
	
	#endregion
	
	public bool HasPopup()
	{
		// Counts queued popups too, so it stays true during the frame between one popup closing
		// and Update promoting the next.
		return activePopup != null || popupQueue.Count > 0;
	}
	
	/// <summary>
	/// Matches on GameObject name. Insert methods that copy the prefab name make this match it,
	/// while those that skip the rename keep Unity's "(Clone)" suffix.
	/// </summary>
	public bool PopupExists(string in_popupName)
	{
		if (activePopup != null && activePopup.name == in_popupName)
		{
			return true;
		}
		
		foreach (GameObject popup in popupQueue)
		{
			if (popup.name == in_popupName)
			{
				return true;
			}
		}
		
		return false;
	}
	
	public bool PopupWithPriorityExists(Popup.PopupPriorities in_priority)
	{
		if (activePopup != null)
		{
			Popup popup = activePopup.GetComponent<Popup>();
			if (popup.popupPriority == in_priority)
			{
				return true;
			}
		}
		
		foreach (GameObject popupGo in popupQueue)
		{
			Popup popup = popupGo.GetComponent<Popup>();
			if (popup.popupPriority == in_priority)
			{
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Lower means a smaller enum value, which InsertPopup places further forward.
	/// </summary>
	public bool PopupWithPriorityLowerThanExists(Popup.PopupPriorities in_priority)
	{
		if (activePopup != null)
		{
			Popup popup = activePopup.GetComponent<Popup>();
			if (popup.popupPriority < in_priority)
			{
				return true;
			}
		}
		
		foreach (GameObject popupGo in popupQueue)
		{
			Popup popup = popupGo.GetComponent<Popup>();
			if (popup.popupPriority < in_priority)
			{
				return true;
			}
		}
		
		return false;
	}
	
	public void InsertPopup(GameObject in_popup)
	{
		// A popup without the script gets one with MenuConfirmation priority and skips the layer
		// call below.
		Popup popup = in_popup.GetComponent<Popup>();
		if (popup == null)
		{
			Debug.LogWarning("Trying to add a popup that is missing the Popup script. It will be created automatically with the lowest priority. Object : " + in_popup.name);
			popup = in_popup.AddComponent<Popup>();
			popup.popupPriority = Popup.PopupPriorities.MenuConfirmation;
		}
		else
		{
			Minority.Util.SetLayerRecursively(in_popup, inactiveLayer, activeLayer);
		}
		
		//Determine if the new pop goes before the active one, or if both are active at once.
		//If the new popup goes in front of the active one, swap then go through the normal logic.
		if (activePopup != null)
		{
			Popup activePopupScript = activePopup.GetComponent<Popup>();
			// A new popup with a smaller priority value displaces the active one. Clearing
			// activePopup first means the recursive call skips this block and simply sorts the old
			// popup back into the queue. The new popup then lands ahead of it, and Update shows it
			// on the next frame.
			if (activePopupScript.popupPriority > popup.popupPriority)
			{
				GameObject oldPopup = activePopup;
				SetActivePopup(null);
				InsertPopup(oldPopup);
			}
		}
		
		//Get LinkedListNodes iterate through LinkedList linearly until you find an existing popup with a lower priority than the new one (do this check first because it's more likely).
		//You could do a more efficient implementation, but considering the length of the list should only ever be less than like 4 then it shouldn't affect optimization that much.
		if (popupQueue.Count == 0)
		{
			popupQueue.AddFirst(in_popup);
		}
		else
		{
			// Inserts before the first node with a strictly greater priority, so equal priorities
			// stay first-in-first-out. For example, queue [1, 3, 3] plus a new 3 gives [1, 3, 3,
			// new]. Nodes without a Popup script are passed over.
			for (LinkedListNode<GameObject> node = popupQueue.First; node != null; node = node.Next)
			{
				Popup popupScript = node.Value.GetComponent<Popup>();
				if (popupScript != null && popupScript.popupPriority > popup.popupPriority)
				{
					popupQueue.AddBefore(node, in_popup);
					return;
				}
			}
			// Reached when no queued popup has a greater value, so the new one goes to the back.
			popupQueue.AddLast(popup.gameObject);
		}
		
	}
	
	/// <summary>
	/// Passing null empties the active slot, but the main and listed cameras come back only when
	/// the queue is empty too, so a waiting popup keeps them off.
	/// </summary>
	private void SetActivePopup(GameObject in_popup)
	{
		activePopup = in_popup;
		if(activePopup == null)
		{
			UICamera.InvalidateClicksForAllTouches();
			
			if (popupQueue.Count == 0)
			{
				mainCamera.enabled = true;
				// Walks backwards so that removing destroyed cameras, which Unity compares as
				// false, skips no entry.
				for(int i=camerasToDeactivateDuringPopups.Count-1; i>=0; i--)
				{
					if(camerasToDeactivateDuringPopups[i])
					{
						camerasToDeactivateDuringPopups[i].enabled = true;
					}
					else
					{
						camerasToDeactivateDuringPopups.RemoveAt(i);
					}
				}
			}
		}
		else
		{
			UICamera.InvalidateClicksForAllTouches();
			mainCamera.enabled = false;
			for(int i=camerasToDeactivateDuringPopups.Count-1; i>=0; i--)
			{
				if(camerasToDeactivateDuringPopups[i])
				{
					camerasToDeactivateDuringPopups[i].enabled = false;
				}
				else
				{
					camerasToDeactivateDuringPopups.RemoveAt(i);
				}
			}
			// The layer arguments are in the reverse order of the call in InsertPopup.
			Minority.Util.SetLayerRecursively(activePopup, activeLayer, inactiveLayer);
		}
	}
	
	public void NotifyPopupClosed(GameObject in_popup)
	{
		if (popupQueue.Contains(in_popup))
			popupQueue.Remove(in_popup);
		// Also clears the slot when nothing is active or queued, which restores the cameras even
		// if the closing popup was never promoted.
		if (in_popup == activePopup || (activePopup == null && popupQueue.Count == 0))
		{
			SetActivePopup(null);
		}
	}
	
	/// <summary>
	/// Kills the active popup and every queued one, then empties the queue; activePopup is not
	/// reset here.
	/// </summary>
	public void FlushAllPopups()
	{
		if (activePopup != null)
		{
			Popup actifPopup = activePopup.GetComponent<Popup>();
			actifPopup.KillPopup();
		}
		
		for (var popup=popupQueue.First; popup != null; )
		{
			// The next node is read before KillPopup, so the walk continues even if that call
			// removes the current node.
			var nextPopup = popup.Next;
			// Destroyed entries compare equal to null and are skipped.
			Popup p = popup.Value != null ? popup.Value.GetComponentInChildren<Popup>() : null;
			if (p != null)
				p.KillPopup();
			popup = nextPopup;
		}
		
		popupQueue.Clear();
	}
	
	#region Relative popup depth reassignment
	
	/* Update()
		This gets run every frame and checks the status of the popupQueue and activePopup.  If it finds that there are no popups in front (the activePopup is destroyed), it removes the front most popup
		from the queue and assigns it to active.  It then updates the relative depth of the rest of the popups, keeping to the assumption that the front most popup has a relative depth of 0.
	*/
	public void Update()
	{
		// First drops queue entries whose GameObject was destroyed, saving each next node before
		// removing.
		for (var popup=popupQueue.First; popup != null; )
		{
			var nextPopup = popup.Next;
			if (popup.Value == null)
			{
				popupQueue.Remove(popup);
			}
			popup = nextPopup;
		}
		
		// A popup is promoted only when the active slot is empty, so depths are reassigned only on
		// promotion.
		if (popupQueue.Count > 0 && activePopup == null)
		{
			SetActivePopup(popupQueue.First.Value);
			popupQueue.RemoveFirst();
			
			// With three queued popups, the front one becomes active and two remain. Depths then
			// run 3 for the active popup and 2 and 1 down the queue, so the active popup gets the
			// largest offset.
			int relativeDepth = popupQueue.Count+1;
			if (activePopup != null)
			{
				ReassignPopupRelativeDepth(activePopup, relativeDepth);
			}
			
			foreach (GameObject popup in popupQueue)
			{
				ReassignPopupRelativeDepth(popup, --relativeDepth);
			}
		}
	}
	
	/// <summary>
	/// Each popup stores its applied offset in relativePopupDepth. The old offset is undone before
	/// the new one is applied, so repeated calls do not pile up.
	/// </summary>
	private void ReassignPopupRelativeDepth (GameObject in_rootObject, int in_newRelativeDepth)
	{
		// Get all the widgets and their children and iterate while moving them around.
		UIWidget[] widgetAndChildrenOfGameObject = in_rootObject.GetComponentsInChildren<UIWidget>();
		Popup popupScript = in_rootObject.GetComponent<Popup>();
		if (popupScript == null)
		{
			Debug.LogError ("Missing Popup script in object hierarchy for : " + in_rootObject.name);
			return;
		}
		if (widgetAndChildrenOfGameObject != null)
		{
			if (popupScript.relativePopupDepth != 0)
			{
				// First, remove the previous offset
				Vector3 p = popupScript.transform.localPosition;
				p.z += distanceOffsetPerRelativeDepth * popupScript.relativePopupDepth;
				popupScript.transform.localPosition = p;
				foreach (UIWidget widget in widgetAndChildrenOfGameObject)
					widget.depth -= priorityOffsetPerRelativeDepth * popupScript.relativePopupDepth;
				popupScript.relativePopupDepth = 0;
			}
				
			// Example with the defaults, old depth 2 and new depth 3: z moves +4 then −6 for a net
			// −2, and every widget depth goes −200 then +300 for a net +100.
			if (in_newRelativeDepth != 0)
			{
				// Second, apply the new offset
				Vector3 p = popupScript.transform.localPosition;
				p.z -= distanceOffsetPerRelativeDepth * in_newRelativeDepth;
				popupScript.transform.localPosition = p;
				foreach (UIWidget widget in widgetAndChildrenOfGameObject)
					widget.depth += priorityOffsetPerRelativeDepth * in_newRelativeDepth;
				popupScript.relativePopupDepth = in_newRelativeDepth;
			}
		}
	}
	
	#endregion
	
	#region Insert Popups
	
	/// <summary>
	/// A negative in_priorityOverride keeps the prefab's priority, and any other value is cast to
	/// the enum. It is set before InsertPopup so the queue sorts by it.
	/// </summary>
	public Popup InsertYesNoPopup(string in_bodyText, string in_title = null, System.Action in_yesDelegate = null, System.Action in_noDelegate = null, int in_priorityOverride = -1)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(yesNoPopupPrefab);
		// Renaming drops the "(Clone)" suffix so PopupExists can find the popup by prefab name.
		newPopup.name = yesNoPopupPrefab.name;
		
		Popup popupScript = newPopup.GetComponent<Popup>();
		if (in_priorityOverride >= 0)
		{
			popupScript.popupPriority = (Popup.PopupPriorities)in_priorityOverride;
		}
		popupScript.SetTitleText(in_title);
		popupScript.SetBodyText(in_bodyText);
		popupScript.acceptDelegate = in_yesDelegate;
		popupScript.cancelDelegate = in_noDelegate;
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	public Popup InsertYesNoPopup(string in_bodyText, string in_title = null, string in_yesText = null, string in_noText = null, System.Action in_yesDelegate = null, System.Action in_noDelegate = null, int in_priorityOverride = -1)
	{
		Popup popupScript = InsertYesNoPopup(in_bodyText, in_title, in_yesDelegate, in_noDelegate, in_priorityOverride);
		// The localization components are removed so they do not replace the supplied button
		// texts.
		UnityEngine.Object.Destroy(popupScript.acceptButtonLabel.GetComponent<UILocalize>());
		UnityEngine.Object.Destroy(popupScript.cancelButtonLabel.GetComponent<UILocalize>());
		popupScript.acceptButtonLabel.text = in_yesText;
		popupScript.cancelButtonLabel.text = in_noText;
		return popupScript;
	}
	
	public Popup InsertWaitingPopup(string in_bodyText)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(waitingPopupPrefab);
		newPopup.name = waitingPopupPrefab.name;
		
		Popup popupScript = newPopup.GetComponent<Popup>();
		popupScript.SetTitleText(null);
		popupScript.SetBodyText(in_bodyText);
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	public Popup InsertWaitingBottomRightPopup()
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(waitingBottomRightPopupPrefab);
		newPopup.name = waitingBottomRightPopupPrefab.name;
		
		Popup popupScript = newPopup.GetComponent<Popup>();
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	public Popup InsertOkPopup(string in_bodyText, string in_title = null, System.Action in_yesDelegate = null)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(okPopupPrefab);
		newPopup.name = okPopupPrefab.name;
		
		Popup popupScript = newPopup.GetComponent<Popup>();
		popupScript.SetTitleText(in_title);
		popupScript.SetBodyText(in_bodyText);
		popupScript.acceptDelegate = in_yesDelegate;
		
		InsertPopup(newPopup);
		
		return popupScript;
	}

	public Popup InsertErrorPopup(string in_bodyText, string in_title = null, System.Action in_yesDelegate = null)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(okPopupPrefab);
		newPopup.name = okPopupPrefab.name;

		Popup popupScript = newPopup.GetComponent<Popup>();
		popupScript.SetTitleText(in_title);
		popupScript.SetBodyText(in_bodyText);
		// Same prefab as the OK popup, but the Error priority is set before insertion so sorting
		// uses it.
		popupScript.popupPriority = Popup.PopupPriorities.Error;
		popupScript.acceptDelegate = in_yesDelegate;

		InsertPopup(newPopup);

		return popupScript;
	}
	
	public Popup InsertStoryLevelPopup(string in_levelToStartOn)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(storyLevelPopupPrefab);
		newPopup.name = storyLevelPopupPrefab.name;
		
		StoryLevelPopup popupScript = newPopup.GetComponent<StoryLevelPopup>();
		popupScript.SetupFocusedOnLevel(in_levelToStartOn);
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	/// <summary>
	/// Only one store popup at a time: while activeStore is set, nothing is created and null is
	/// returned.
	/// </summary>
	public Popup InsertStorePopup()
	{
		if (activeStore == null)
		{
			GameObject newPopup = (GameObject)GameObject.Instantiate(storePopupPrefab);
			newPopup.name = storePopupPrefab.name;
			
			activeStore = newPopup.GetComponent<StorePopup>();
			
			InsertPopup(newPopup);
			return activeStore;
		}
		
		return null;
	}
	
	public Popup InsertInvitePopup()
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(invitePopupPrefab);
		newPopup.name = invitePopupPrefab.name;
		
		InvitePopup popupScript = newPopup.GetComponent<InvitePopup>();
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	public Popup InsertHtmlPopup(string in_url)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(htmlPopupPrefab);
		newPopup.name = htmlPopupPrefab.name;
		
		HtmlPopup popupScript = newPopup.GetComponent<HtmlPopup>();
		popupScript.LoadURL(in_url);
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	public Popup InsertPartInfoPopup(string in_partName, BaseVehiclePart basePart)
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(partInfoPopupPrefab);
		newPopup.name = partInfoPopupPrefab.name;
		
		PartInfoPopup popupScript = newPopup.GetComponent<PartInfoPopup>();
		
		string title = Localization.instance.Get("PartInfoTitle_" + in_partName);
		string body = Localization.instance.Get("PartInfoDescription_" + in_partName);
		popupScript.SetTitleText(title);
		popupScript.CreateInfos(basePart, body);
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	public Popup InsertSendStoryChallengePopup()
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(sendStoryChallengePopupPrefab);
		
		Popup popupScript = newPopup.GetComponent <Popup>();
		
		StoryChallengeOpponentSelectionPanel selectionPanel = newPopup.GetComponentInChildren<StoryChallengeOpponentSelectionPanel>();
		selectionPanel.Populate();
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	public Popup InsertTutorialSelectionPopup()
	{				
		GameObject newPopup = (GameObject)GameObject.Instantiate (tutorialSelectionPopupPrefab);
		
		Popup popupScript = newPopup.GetComponent <Popup> ();
		
		InsertPopup (newPopup);
		
		return popupScript;
	}

	public Popup InsertTutorialPopup(string in_tutorialName)
	{
		// Loaded on demand by appending the name to the base path; a missing resource returns null
		// and inserts nothing.
		UnityEngine.Object tutorialPref = Resources.Load(tutorialPopupBasePrefabPath + in_tutorialName);
		
		if(tutorialPref != null)
		{
			GameObject newPopup = (GameObject)UnityEngine.Object.Instantiate (tutorialPref);
			
			Popup popupScript = newPopup.GetComponent <Popup> ();
			
			InsertPopup(newPopup);
			
			return popupScript;
		}
		
		return null;
	}

	public Popup InsertTutorialPopup(int in_tutorialIndex)
	{
		// Index 3 loads "Prefabs/UI/Tutorials/TutorialPopup_3".
		UnityEngine.Object tutorialPref = Resources.Load(tutorialPopupBasePrefabPath + in_tutorialIndex.ToString());
		
		if(tutorialPref != null)
		{
			GameObject newPopup = (GameObject)UnityEngine.Object.Instantiate (tutorialPref);
			
			Popup popupScript = newPopup.GetComponent <Popup> ();
			
			InsertPopup(newPopup);
			
			return popupScript;
		}
		
		return null;
	}
	
	public Popup InsertSuccessPopup()
	{
		GameObject newPopup = (GameObject)GameObject.Instantiate(successPopupPrefab);
		
		SuccessPopup popupScript = newPopup.GetComponent<SuccessPopup>();
		
		InsertPopup(newPopup);
		
		return popupScript;
	}
	
	#endregion	
	
	#region Android OnBack
	
	/// <summary>
	/// Reports whether the back press was consumed. With no active popup it returns false even if
	/// popups wait in the queue.
	/// </summary>
	public bool OnAndroidBackPressed()
	{
		Popup popupScript = activePopup != null ? activePopup.GetComponent<Popup>() : null;
		if (activePopup != null)
		{
			popupScript.OnAndroidBackPressed();
			return true;
		}
		
		return false;
	}
	
	#endregion
	
	#endregion
}
