// Stand-in for NGUI's UICamera, UIButtonMessage, UICheckbox and UISlider (UI plug-in): the host's taps and drags become NGUI's touch messages, which the buttons, checkboxes and sliders answer as NGUI's do.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	public enum ClickNotification
	{
		None,
		Always,
		BasedOnDelta
	}

	public class MouseOrTouch
	{
		public Vector2 pos;
		public Vector2 delta;
		public Vector2 totalDelta;
		public GameObject pressed;
		public GameObject current;
		public ClickNotification clickNotification = ClickNotification.Always;
	}

	// A touch that moved further than this, in pixels, is no click.
	const float touchClickThreshold = 40f;

	public static Camera currentCamera;
	public static MouseOrTouch currentTouch;
	public static int currentTouchID = -1;
	public static Vector2 lastTouchPosition = Vector2.zero;
	public static GameObject hoveredObject;
	// Modified NGUI: no touch message is sent while it is set.
	public static bool skipEvents;

	static GameObject lastTouched;
	static Vector2 lastPressPosition;

	public LayerMask eventReceiverMask = -1;

	// Modified NGUI: the touch going on ends with no click.
	public static void InvalidateClicksForAllTouches()
	{
		if (currentTouch != null && currentTouch.pressed != null)
			currentTouch.clickNotification = ClickNotification.None;
	}

	// The collider under the screen point, through the enabled UI cameras from the front one; else the object the host
	// last touched, when the point is where it was pressed.
	public static bool Raycast(Vector3 inPos, ref RaycastHit hit)
	{
		foreach (UICamera uiCamera in EnabledCameras())
		{
			Camera camera = uiCamera.GetComponent<Camera>();
			if (camera == null)
				continue;
			RaycastHit found;
			if (Physics.Raycast(camera.ScreenPointToRay(inPos), out found, camera.farClipPlane - camera.nearClipPlane, uiCamera.listenedLayers))
			{
				hit = found;
				hoveredObject = found.collider.gameObject;
				return true;
			}
		}
		if (lastTouched != null && lastTouched.activeInHierarchy && (new Vector2(inPos.x, inPos.y) - lastPressPosition).sqrMagnitude < 1f)
		{
			Collider collider = lastTouched.GetComponent<Collider>();
			if (collider != null)
			{
				hit.colliderValue = collider;
				hit.pointValue = collider.bounds.center;
				hoveredObject = lastTouched;
				return true;
			}
		}
		return false;
	}

	// Stand-in entry point for the host, not NGUI API: a tap on the object (OnPress true, OnPress false, OnClick), at its
	// place on the screen. False when no enabled UI camera listens to its layer, when it is inactive, or while skipEvents.
	public static bool Tap(GameObject in_target)
	{
		if (!BeginTouch(in_target))
			return false;
		EndTouch();
		return true;
	}

	// Stand-in entry point for the host, not NGUI API: a finger put on the object, moved by the delta in pixels in a few
	// steps (OnDrag each), then lifted (OnPress false, and OnClick when it moved less than NGUI's click threshold).
	public static bool Drag(GameObject in_target, Vector2 in_delta)
	{
		if (!BeginTouch(in_target))
			return false;
		int steps = DragSteps(in_delta);
		for (int i = 0; i < steps; i++)
			MoveTouch(in_delta / steps);
		EndTouch();
		return true;
	}

	// Stand-in entry point for the host, not NGUI API: the number of moves a drag by that delta is made of.
	public static int DragSteps(Vector2 in_delta)
	{
		return Mathf.Clamp((int)System.Math.Ceiling(in_delta.magnitude / 10f), 2, 20);
	}

	int listenedLayers
	{
		get
		{
			Camera camera = GetComponent<Camera>();
			return (camera != null ? camera.cullingMask : -1) & eventReceiverMask;
		}
	}

	float cameraDepth
	{
		get
		{
			Camera camera = GetComponent<Camera>();
			return camera != null ? camera.depth : 0f;
		}
	}

	static List<UICamera> EnabledCameras()
	{
		List<UICamera> cameras = new List<UICamera>();
		foreach (UICamera uiCamera in FindObjectsOfType<UICamera>())
		{
			if (uiCamera.enabled)
				cameras.Add(uiCamera);
		}
		cameras.Sort((a, b) => b.cameraDepth.CompareTo(a.cameraDepth));
		return cameras;
	}

	// The camera that gets the touches of the object's layer: the front enabled UI camera listening to it (any camera
	// when the scene has no UI camera).
	static bool FindCameraFor(GameObject target, out Camera out_camera)
	{
		out_camera = null;
		if (FindObjectsOfType<UICamera>().Length == 0)
		{
			out_camera = Camera.main;
			if (out_camera == null)
				out_camera = FindObjectOfType<Camera>();
			return true;
		}
		foreach (UICamera uiCamera in EnabledCameras())
		{
			if ((uiCamera.listenedLayers & (1 << target.layer)) != 0)
			{
				out_camera = uiCamera.GetComponent<Camera>();
				return true;
			}
		}
		return false;
	}

	// Stand-in entry points for the host, not NGUI API: a drag a step at a time (the finger put on the object, moved by
	// a delta, lifted), for a host that runs frames between the steps.
	public static bool BeginTouch(GameObject target)
	{
		if (target == null || !target.activeInHierarchy || skipEvents)
			return false;
		Camera camera;
		if (!FindCameraFor(target, out camera))
		{
			Debug.LogWarning("UICamera: no enabled UI camera listens to the layer of " + NGUITools.GetHierarchy(target));
			return false;
		}
		Vector2 pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
		if (camera != null)
		{
			Collider collider = target.GetComponent<Collider>();
			Vector3 screen = camera.WorldToScreenPoint(collider != null ? collider.bounds.center : target.transform.position);
			pos = new Vector2(screen.x, screen.y);
		}
		currentCamera = camera;
		currentTouchID = 0;
		currentTouch = new MouseOrTouch();
		currentTouch.pos = pos;
		currentTouch.pressed = target;
		currentTouch.current = target;
		currentTouch.clickNotification = ClickNotification.BasedOnDelta;
		lastTouchPosition = pos;
		lastPressPosition = pos;
		hoveredObject = target;
		lastTouched = target;
		Notify(target, "OnPress", true);
		return true;
	}

	public static void MoveTouch(Vector2 delta)
	{
		MouseOrTouch touch = currentTouch;
		touch.delta = delta;
		touch.pos += delta;
		touch.totalDelta += delta;
		lastTouchPosition = touch.pos;
		currentTouchID = 0;
		Notify(touch.pressed, "OnDrag", delta);
	}

	public static void EndTouch()
	{
		MouseOrTouch touch = currentTouch;
		touch.delta = Vector2.zero;
		currentTouchID = 0;
		Notify(touch.pressed, "OnPress", false);
		bool click = touch.clickNotification == ClickNotification.Always || (touch.clickNotification == ClickNotification.BasedOnDelta && touch.totalDelta.magnitude < touchClickThreshold);
		if (click)
			Notify(touch.pressed, "OnClick", null);
		touch.pressed = null;
		currentTouchID = -1;
	}

	static void Notify(GameObject go, string funcName, object obj)
	{
		if (go != null && go.activeInHierarchy && !skipEvents)
			go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
	}

	// The world movement of a point under a finger moving by the screen delta: through the camera of the touch, else by
	// the pixel size of the UI root above the object.
	internal static Vector3 WorldDelta(Vector2 delta, Vector3 worldPoint, GameObject go)
	{
		Camera camera = currentCamera;
		if (camera != null)
		{
			Vector3 screen = camera.WorldToScreenPoint(worldPoint);
			if (camera.orthographic || screen.z > 0f)
				return camera.ScreenToWorldPoint(new Vector3(screen.x + delta.x, screen.y + delta.y, screen.z)) - worldPoint;
		}
		UIRoot root = NGUITools.FindInParents<UIRoot>(go);
		float unit = root != null ? UIRoot.GetPixelSizeAdjustment(go) * root.transform.lossyScale.x : 1f;
		return new Vector3(delta.x * unit, delta.y * unit, 0f);
	}
}

// Sends its function name to its target (itself when none) on the trigger, with the button as the argument.
public class UIButtonMessage : MonoBehaviour
{
	public enum Trigger
	{
		OnClick,
		OnMouseOver,
		OnMouseOut,
		OnPress,
		OnRelease,
		OnDoubleClick
	}

	public GameObject target;
	public string functionName;
	public Trigger trigger = Trigger.OnClick;
	public bool includeChildren;

	void OnHover(bool isOver)
	{
		if (enabled && ((isOver && trigger == Trigger.OnMouseOver) || (!isOver && trigger == Trigger.OnMouseOut)))
			Send();
	}

	void OnPress(bool isPressed)
	{
		if (enabled && ((isPressed && trigger == Trigger.OnPress) || (!isPressed && trigger == Trigger.OnRelease)))
			Send();
	}

	void OnClick()
	{
		if (enabled && trigger == Trigger.OnClick)
			Send();
	}

	void OnDoubleClick()
	{
		if (enabled && trigger == Trigger.OnDoubleClick)
			Send();
	}

	void Send()
	{
		if (string.IsNullOrEmpty(functionName))
			return;
		if (target == null)
			target = gameObject;
		if (includeChildren)
		{
			foreach (Transform child in target.GetComponentsInChildren<Transform>())
				child.gameObject.SendMessage(functionName, gameObject, SendMessageOptions.DontRequireReceiver);
		}
		else
		{
			target.SendMessage(functionName, gameObject, SendMessageOptions.DontRequireReceiver);
		}
	}
}

// Toggled by a click; checking one of a radio group unchecks the others. Each change is sent to the event receiver
// (itself when none) as functionName(bool), the starting state included once started.
public class UICheckbox : MonoBehaviour
{
	public UISprite checkSprite;
	public Transform radioButtonRoot;
	public GameObject eventReceiver;
	public string functionName = "OnActivate";

	bool mChecked = true;
	bool mStarted;

	public bool isChecked
	{
		get { return mChecked; }
		set
		{
			if (radioButtonRoot == null || value || !mStarted)
				Set(value);
		}
	}

	void Awake()
	{
		if (checkSprite != null)
			checkSprite.alpha = mChecked ? 1f : 0f;
	}

	void Start()
	{
		if (eventReceiver == null)
			eventReceiver = gameObject;
		bool state = mChecked;
		mChecked = !state;
		mStarted = true;
		Set(state);
	}

	void OnClick()
	{
		if (enabled)
			isChecked = !isChecked;
	}

	void Set(bool in_state)
	{
		if (!mStarted)
		{
			mChecked = in_state;
			if (checkSprite != null)
				checkSprite.alpha = in_state ? 1f : 0f;
			return;
		}
		if (mChecked == in_state)
			return;
		if (radioButtonRoot != null && in_state)
		{
			foreach (UICheckbox other in radioButtonRoot.GetComponentsInChildren<UICheckbox>(true))
			{
				if (other != this && other.radioButtonRoot == radioButtonRoot)
					other.Set(false);
			}
		}
		mChecked = in_state;
		if (checkSprite != null)
			TweenAlpha.Begin(checkSprite.gameObject, 0.15f, in_state ? 1f : 0f);
		if (eventReceiver != null && !string.IsNullOrEmpty(functionName))
			eventReceiver.SendMessage(functionName, mChecked, SendMessageOptions.DontRequireReceiver);
	}
}

// A value from 0 to 1 shown by the foreground's scale (fullSize at 1); a drag moves it by the distance dragged over the
// foreground's full size. Each change, and the value at the start, is sent to the event receiver as functionName(float).
public class UISlider : IgnoreTimeScale
{
	public enum Direction
	{
		Horizontal,
		Vertical
	}

	public Transform foreground;
	public Direction direction = Direction.Horizontal;
	public GameObject eventReceiver;
	public string functionName = "OnSliderChange";
	public Vector2 fullSize = Vector2.zero;
	[SerializeField]
	float rawValue = 1f;

	public float sliderValue
	{
		get { return rawValue; }
		set { Set(value, false); }
	}

	void Awake()
	{
		Init();
	}

	void Start()
	{
		Set(rawValue, true);
	}

	// The full size is the foreground's scale when first seen.
	void Init()
	{
		if (foreground != null && fullSize == Vector2.zero)
			fullSize = new Vector2(foreground.localScale.x, foreground.localScale.y);
	}

	void Set(float input, bool force)
	{
		Init();
		float value = Mathf.Clamp01(input);
		if (!force && value == rawValue)
			return;
		rawValue = value;
		if (foreground != null)
		{
			Vector3 scale = foreground.localScale;
			if (direction == Direction.Horizontal)
				scale.x = fullSize.x * value;
			else
				scale.y = fullSize.y * value;
			foreground.localScale = scale;
		}
		if (eventReceiver != null && !string.IsNullOrEmpty(functionName))
			eventReceiver.SendMessage(functionName, value, SendMessageOptions.DontRequireReceiver);
	}

	void OnDrag(Vector2 delta)
	{
		if (!enabled)
			return;
		float size = direction == Direction.Horizontal ? fullSize.x : fullSize.y;
		if (size == 0f)
			return;
		Transform space = foreground != null ? foreground.parent : transform.parent;
		Vector3 point = transform.position;
		Vector3 world = UICamera.WorldDelta(delta, point, gameObject);
		Vector3 local = space != null ? space.InverseTransformPoint(point + world) - space.InverseTransformPoint(point) : world;
		Set(rawValue + (direction == Direction.Horizontal ? local.x : local.y) / size, false);
	}
}
