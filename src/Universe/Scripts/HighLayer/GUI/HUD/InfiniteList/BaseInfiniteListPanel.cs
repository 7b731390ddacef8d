/*
 * Base for scrolling list panels that recycle a fixed set of button objects in a grid. The button
 * that scrolls out of view moves to the opposite end instead of new rows being created. The
 * buttons list is ordered from top to bottom, and both shifts preserve that order. Bounds events
 * are queued into per-frame lists and handled in LateUpdate, one shift per queued event.
 * topMostObjectIndex and bottomMostObjectIndex track the data range shown and move together by one
 * on each shift. Subclasses supply the index limit and react to each recycled object through the
 * OnObjectShifted hooks.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class BaseInfiniteListPanel : BasePanel
{
    // KEEPING TRACK OF OBJECTS
    protected int topMostObjectIndex = 0;
    public int maxElements = 15;
    protected int bottomMostObjectIndex = 0;
    public GameObject infiniteGridBoundsTarget;
    public UIGrid infiniteGrid;
    public GameObject viewportLimits;
    /// <summary>
    /// Upper limit for bottomMostObjectIndex; ShiftObjectDown stops once it is reached.
    /// </summary>
    protected abstract int GetMaxAllowedIndex();
    protected List<GameObject> buttons = new List<GameObject>();
    /// <summary>
    /// Filled by the bounds callbacks and drained in LateUpdate; only the count matters, not which
    /// object left.
    /// </summary>
    protected List<GameObject> objectsThatLeftBoundsGoingDownThisFrame = new List<GameObject>();
    protected List<GameObject> objectsThatLeftBoundsGoingUpThisFrame = new List<GameObject>();
    // SPRING
    private SpringPosition spring;
    public UIDraggableCamera infiniteGridDraggableCamera;
    /// <summary>
    /// World position captured in Awake and used as the spring's rest point.
    /// </summary>
    private Vector3 initialCameraPos;
    /// <summary>
    /// Local y captured in Awake; RepositionCamera moves the camera back to it.
    /// </summary>
    protected float initialDraggableCameraY;
    public bool deactivateListDuringPopups = true;

    protected override void Awake()
    {
        base.Awake();
        if (infiniteGridDraggableCamera != null)
        {
            initialCameraPos = infiniteGridDraggableCamera.transform.position;
            initialDraggableCameraY = infiniteGridDraggableCamera.transform.localPosition.y;
        }
    }

    protected override void Start()
    {
        base.Start();
        if(deactivateListDuringPopups && infiniteGridDraggableCamera != null)
        {
            UICamera cameraComponent = infiniteGridDraggableCamera.GetComponent<UICamera>();
            PopupManager.instance.camerasToDeactivateDuringPopups.Add(cameraComponent);
        }
    }

    protected virtual void RepositionCamera()
    {
        if (infiniteGridDraggableCamera != null)
        {
            Vector3 tempPos = infiniteGridDraggableCamera.transform.localPosition;
            tempPos.y = initialDraggableCameraY;
            infiniteGridDraggableCamera.transform.localPosition = tempPos;
            // Simulates a press and release on the draggable camera after the jump, so it runs its
            // release handling from the new position.
            infiniteGridDraggableCamera.Press(true);
            infiniteGridDraggableCamera.Press(false);
        }
    }

    public void ClearGrid()
    {
        // Resets both indices and forgets the buttons. Grid children with a known item component
        // unload their assets, then all children are removed.
        topMostObjectIndex = 0;
        bottomMostObjectIndex = 0;
        buttons.Clear();
        foreach(Transform t in infiniteGrid.transform)
        {
            BaseActionItem baseActionItem = t.GetComponent<BaseActionItem>();
            if(baseActionItem != null)
            {
                baseActionItem.UnloadAssets();
            }
            StoryLeaderboardScore leaderboardScore = t.GetComponent<StoryLeaderboardScore>();
            if (leaderboardScore != null)
            {
                leaderboardScore.UnloadAssets();
            }
            FriendButton friendButton = t.GetComponent<FriendButton>();
            if (friendButton != null)
            {
                friendButton.UnloadAssets();
            }
        }
        Minority.Util.RemoveChildren(infiniteGrid.transform);
    }

    private void OnObjectLeftBoundsGoingDown(GameObject in_gameObject)
    {
        objectsThatLeftBoundsGoingDownThisFrame.Add(in_gameObject);
    }

    private void OnObjectLeftBoundsGoingUp(GameObject in_gameObject)
    {
        objectsThatLeftBoundsGoingUpThisFrame.Add(in_gameObject);
    }

    protected void SetupSpring()
    {
        // Springs the camera back to its starting world position with strength 13, unaffected by
        // time scale.
        spring = SpringPosition.Begin(infiniteGridDraggableCamera.gameObject, initialCameraPos, 13f);
        spring.enabled = true;
        spring.ignoreTimeScale = true;
        spring.worldSpace = true;
    }

    protected bool IsListShorterThanViewport()
    {
        if (infiniteGrid != null && viewportLimits != null)
        {
            Bounds listBounds = NGUIMath.CalculateAbsoluteWidgetBounds(infiniteGrid.transform);
            Bounds viewportBounds = Minority.Util.GetEncapsulatingBoundsFromChildPositions(viewportLimits.transform);
            // Compares half-heights: the grid's widget bounds in world space against the bounds
            // returned for the viewport limits' children.
            return listBounds.extents.y < viewportBounds.extents.y;
        }        
        // A missing grid or missing limits count as not shorter, so no spring is set up.
        return false;
    }

    protected virtual void LateUpdate()
    {

        // While the whole list fits in the viewport, a spring is started every frame to hold the
        // camera at its start, and bounds constraint is turned off.
        if (infiniteGridDraggableCamera != null && IsListShorterThanViewport())
        {
            SetupSpring();
            infiniteGridDraggableCamera.constrainToBounds = false;
        }
        // Each object that left going down causes one ShiftObjectUp, which moves the bottom button
        // to the top. Each object that left going up causes one ShiftObjectDown.
        for (int i = 0; i < objectsThatLeftBoundsGoingDownThisFrame.Count; i++)
        {
            ShiftObjectUp();
        }
        for (int i = 0; i < objectsThatLeftBoundsGoingUpThisFrame.Count; i++)
        {
            ShiftObjectDown();
        }
        // The lists are cleared after processing, so each event is handled in one frame only.
        objectsThatLeftBoundsGoingDownThisFrame.Clear();
        objectsThatLeftBoundsGoingUpThisFrame.Clear();
    }//LateUpdate

    // gameobject has left the top of the widget so it goes below top of widget
    protected virtual void ShiftObjectUp()
    {
        // Stops once index 0 is at the top. E.g. top 3 and bottom 17 become 2 and 16, and the last
        // button is placed one cellHeight above buttons[0]. This needs at least one button
        // whenever topMostObjectIndex is above 0.
        if (topMostObjectIndex > 0)
        {
            GameObject objectToMove = buttons[buttons.Count - 1];
            // The position is read from the current top button before the list is rotated so that
            // the moved object becomes buttons[0].
            Vector3 posOfObjectToMove = buttons[0].transform.localPosition;
            posOfObjectToMove.y += infiniteGrid.cellHeight;
            buttons.RemoveAt(buttons.Count - 1);
            buttons.Insert(0, objectToMove);
            bottomMostObjectIndex--;
            topMostObjectIndex--;
            objectToMove.transform.localPosition = posOfObjectToMove;
            OnObjectShiftedUp(objectToMove);
        }
    }//ShiftObjectUp

    // gameobject has left the bottom of the widget so it goes above bottom of widget
    protected virtual void ShiftObjectDown()
    {
        // Mirror of ShiftObjectUp: the first button moves one cellHeight below the last, and both
        // indices grow by one until bottomMostObjectIndex equals GetMaxAllowedIndex().
        if (bottomMostObjectIndex < GetMaxAllowedIndex())
        {
            GameObject objectToMove = buttons[0];
            Vector3 posOfObjectToMove = buttons[buttons.Count - 1].transform.localPosition;
            posOfObjectToMove.y -= infiniteGrid.cellHeight;
            buttons.RemoveAt(0);
            buttons.Add(objectToMove);
            bottomMostObjectIndex++;
            topMostObjectIndex++;
            objectToMove.transform.localPosition = posOfObjectToMove;
            OnObjectShiftedDown(objectToMove);
        }
    }

    /// <summary>
    /// Called after the object is moved and the indices updated, so an override can read
    /// topMostObjectIndex for the object now at the top.
    /// </summary>
    protected virtual void OnObjectShiftedUp(GameObject in_object) { }

    /// <summary>
    /// Called after the move, so bottomMostObjectIndex already refers to the object now at the
    /// bottom.
    /// </summary>
    protected virtual void OnObjectShiftedDown(GameObject in_object) { }
}//BaseInfiniteListPanel object
