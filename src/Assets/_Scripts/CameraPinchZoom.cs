/*
 * Zooms a camera by moving its local z between -maximumZoomDistance and -minimumZoomDistance,
 * driven by a two-finger pinch or by plus and minus keys. While two fingers are down, the drag
 * script is disabled, and it is re-enabled once fewer than two touches remain. After each zoom
 * change, the draggable camera's scale is set to world units per screen pixel. The vehicle's drag
 * screen limits are then recomputed so the visible area stays inside the world limits, and the
 * camera is constrained to them. ConstrainCameraToMinMax clamps the current depth and ResetToMax
 * jumps to the farthest depth; both then rerun the same two updates.
 */
using UnityEngine;

/// <summary>
/// Pinching the touch screen changes the depth of the camera clamped between our min and max zoom distance
/// </summary>
public class CameraPinchZoom : MonoBehaviour
{
    public Camera targetCamera;
    public UIDragCamera dragScriptToDisable;
    public UIDraggableCamera targetDraggableCamera;

    public float zoomSpeed = 75.0f; //spread of two fingers
    public float maximumZoomDistance = 50.0f;
    public float minimumZoomDistance = 10.0f;

    /// <summary>
    /// Offsets are added to this captured depth, not to the current one, so a pinch is measured
    /// from where it began.
    /// </summary>
    private float startingCameraDepth = 0.0f;
    private Vector3 currentOffset = Vector3.zero;
    private float startFingerDistance = 0.0f;

    /// <summary>
    /// we'll set the camera depth to a value using two fingers
    /// </summary>
    void Update()
    {
        bool shouldUpdate = false;
        currentOffset = Vector3.zero;

        if (targetCamera != null && Input.touches.Length == 2)
        {
            if (dragScriptToDisable != null)
            {
                dragScriptToDisable.enabled = false;
            }

            shouldUpdate = true;

            if (Input.touches[0].phase == TouchPhase.Began || Input.touches[1].phase == TouchPhase.Began)
            {
                // A new touch on either finger re-bases both depth and finger distance; the offset
                // stays zero, so this frame moves nothing.
                startingCameraDepth = targetCamera.transform.localPosition.z;
                Vector2 firstTouch = Input.GetTouch(0).position;
                Vector2 secondTouch = Input.GetTouch(1).position;
                startFingerDistance = (secondTouch - firstTouch).magnitude;
            }
            else
            {
                Vector2 firstTouch = Input.GetTouch(0).position;
                Vector2 secondTouch = Input.GetTouch(1).position;
                float newDistance = (secondTouch - firstTouch).magnitude;

                // Dividing by screen width gives the same zoom for the same relative spread. For
                // example, spreading 192 px wider on a 1920 px screen with zoomSpeed 75 gives
                // +7.5.
                currentOffset.z = (newDistance - startFingerDistance) * zoomSpeed / Screen.width;
            }
        }
        else
        {
            if (Input.touches.Length < 2 && dragScriptToDisable != null)
            {
                dragScriptToDisable.enabled = true;
            }
        }

        //keypad zoom keys are KeyCode.KeypadPlus and KeyCode.KeypadMinus
        //keyboard uses KeyCode.Minus and KeyCode.Plus
        if (Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.Equals))
        {
            // Keys re-base every frame, so holding one moves zoomSpeed units per second; if both
            // keys are held, the minus branch below overwrites this offset.
            startingCameraDepth = targetCamera.transform.localPosition.z;
            currentOffset.z = zoomSpeed * Time.deltaTime;
            shouldUpdate = true;
        }

        if (Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus))
        {
            startingCameraDepth = targetCamera.transform.localPosition.z;
            shouldUpdate = true;
            currentOffset.z = -zoomSpeed * Time.deltaTime;
        }

        // A zero offset, such as on a pinch's first frame, skips the move and the limit updates.
        if (targetCamera != null && shouldUpdate && currentOffset != Vector3.zero)
        {
            Vector3 localPosition = targetCamera.transform.localPosition;
            // Bounds are negated because the camera sits at negative local z; with the defaults, z
            // stays between -50 and -10.
            localPosition.z = Mathf.Clamp(startingCameraDepth + currentOffset.z, -maximumZoomDistance, -minimumZoomDistance);
            targetCamera.transform.localPosition = localPosition;

            UpdateCameraDragSpeed();
            UpdateCameraDragLimits();
        }
    }

    private void UpdateCameraDragSpeed()
    {
        // Projects two opposite screen corners to measure how much world space the view covers at
        // the current zoom.
        Vector3 topLeftWorldPosition = targetCamera.ScreenToWorldPoint(new Vector3(0.0f, Screen.height, targetCamera.transform.position.z));
        Vector3 bottomRightWorldPosition = targetCamera.ScreenToWorldPoint(new Vector3(Screen.width, 0.0f, targetCamera.transform.position.z));

        //increase in coherence with screen size zoom level
        targetDraggableCamera.scale.x = Mathf.Abs(topLeftWorldPosition.x - bottomRightWorldPosition.x) / Screen.width;
        targetDraggableCamera.scale.y = Mathf.Abs(topLeftWorldPosition.y - bottomRightWorldPosition.y) / Screen.height;
    }

    private void UpdateCameraDragLimits()
    {
        if (GameManager.Instance.vehicle.topLeftWorldLimit != null && GameManager.Instance.vehicle.bottomRightWorldLimit != null)
        {
            Vector3 topLeftWorldPosition = targetCamera.ScreenToWorldPoint(new Vector3(0.0f, Screen.height, targetCamera.transform.position.z));
            Vector3 bottomRightWorldPosition = targetCamera.ScreenToWorldPoint(new Vector3(Screen.width, 0.0f, targetCamera.transform.position.z));
            // Half the visible world width and height.
            float worldHalfScreenWidth = Mathf.Abs(bottomRightWorldPosition.x - topLeftWorldPosition.x) * 0.5f;
            float worldHalfScreenHeight = Mathf.Abs(topLeftWorldPosition.y - bottomRightWorldPosition.y) * 0.5f;

            Vector3 newTopLeftWorldLimit = GameManager.Instance.vehicle.topLeftWorldLimit.transform.position;
            // Insetting the world limits by half a screen gives limits for the view centre, so the
            // view's edges cannot pass the world limits.
            newTopLeftWorldLimit.x += worldHalfScreenWidth;
            newTopLeftWorldLimit.y -= worldHalfScreenHeight;
            Vector3 newBottomRightWorldLimit = GameManager.Instance.vehicle.bottomRightWorldLimit.transform.position;
            newBottomRightWorldLimit.x -= worldHalfScreenWidth;
            newBottomRightWorldLimit.y += worldHalfScreenHeight;

            // The inset limits go to screen space and back at depth |z| to place the drag limit
            // objects.
            Vector3 newTopLeftScreenLimit = targetCamera.WorldToScreenPoint(newTopLeftWorldLimit);
            newTopLeftScreenLimit.z = Mathf.Abs(targetCamera.transform.position.z);
            Vector3 newBottomRightScreenLimit = targetCamera.WorldToScreenPoint(newBottomRightWorldLimit);
            newBottomRightScreenLimit.z = Mathf.Abs(targetCamera.transform.position.z);

            GameManager.Instance.vehicle.topLeftDragScreenLimit.transform.position = targetCamera.ScreenToWorldPoint(newTopLeftScreenLimit);
            GameManager.Instance.vehicle.bottomRightDragScreenLimit.transform.position = targetCamera.ScreenToWorldPoint(newBottomRightScreenLimit);

            // Bounds are refreshed first so the constrain step pushes the camera inside the new
            // limits.
            dragScriptToDisable.draggableCamera.UpdateConstrainingBounds();
            dragScriptToDisable.draggableCamera.ConstrainToBounds(true);
        }
    }

    public void ConstrainCameraToMinMax()
    {
        Vector3 localPosition = targetCamera.transform.localPosition;
        localPosition.z = Mathf.Clamp(localPosition.z, -maximumZoomDistance, -minimumZoomDistance);
        targetCamera.transform.localPosition = localPosition;

        UpdateCameraDragSpeed();
        UpdateCameraDragLimits();
    }

    public void ResetToMax()
    {
        Vector3 localPosition = targetCamera.transform.localPosition;
        localPosition.z = -maximumZoomDistance;
        targetCamera.transform.localPosition = localPosition;

        UpdateCameraDragSpeed();
        UpdateCameraDragLimits();
    }
}
