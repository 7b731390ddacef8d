// Stand-in for NGUI's dragging (UI plug-in): UIDragObject, UIDraggablePanel with UIDragPanelContents and UICenterOnChild, UIDraggableCamera with UIDragCamera, DragDropItem; what they drag moves on the touch messages (no momentum).
using UnityEngine;

// Moves the target with the finger while pressed.
public class UIDragObject : IgnoreTimeScale
{
	public Transform target;

	bool mPressed;

	protected virtual void OnPress(bool pressed)
	{
		if (!enabled || !gameObject.activeInHierarchy || target == null)
			return;
		mPressed = pressed;
		if (pressed)
		{
			SpringPosition spring = target.GetComponent<SpringPosition>();
			if (spring != null)
				spring.enabled = false;
		}
	}

	protected virtual void OnDrag(Vector2 delta)
	{
		if (!mPressed || !enabled || !gameObject.activeInHierarchy || target == null)
			return;
		if (UICamera.currentTouch != null)
			UICamera.currentTouch.clickNotification = UICamera.ClickNotification.BasedOnDelta;
		Vector3 offset = UICamera.WorldDelta(delta, target.position, gameObject);
		offset.z = 0f;
		target.position += offset;
	}

	protected virtual void LateUpdate()
	{
		UpdateRealTimeDelta();
	}
}

// Drags the contents of the clipped panel on its object (its transform moves, its clip range the other way), kept
// within the clipped area on release.
[RequireComponent(typeof(UIPanel))]
public class UIDraggablePanel : IgnoreTimeScale
{
	bool mPressed;

	internal UIPanel panel
	{
		get { return GetComponent<UIPanel>(); }
	}

	bool isClipped
	{
		get
		{
			UIPanel p = panel;
			return p != null && p.clipping != UIPanel.Clipping.None && p.clipRange.z > 0f && p.clipRange.w > 0f;
		}
	}

	internal void Press(bool pressed)
	{
		if (!enabled || !gameObject.activeInHierarchy)
			return;
		mPressed = pressed;
		// The contents are always pulled back on release, and in one step. NGUI's UIDraggablePanel
		// does this only when restrictWithinPanel is set, and springs them back instead.
		if (!pressed)
			RestrictWithinBounds();
	}

	internal void Drag(Vector2 delta)
	{
		if (!mPressed || !enabled || !gameObject.activeInHierarchy)
			return;
		if (UICamera.currentTouch != null)
			UICamera.currentTouch.clickNotification = UICamera.ClickNotification.BasedOnDelta;
		Vector3 point = transform.position;
		Vector3 world = UICamera.WorldDelta(delta, point, gameObject);
		Transform parent = transform.parent;
		Vector3 local = parent != null ? parent.InverseTransformPoint(point + world) - parent.InverseTransformPoint(point) : world;
		MoveRelative(new Vector3(local.x, local.y, 0f));
	}

	internal void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		UIPanel p = panel;
		if (p != null)
		{
			Vector4 range = p.clipRange;
			range.x -= relative.x;
			range.y -= relative.y;
			p.clipRange = range;
		}
	}

	// Shows the top left of the contents in the clipped area.
	public void ResetPosition()
	{
		if (!isClipped)
			return;
		Bounds bounds = NGUIMath.CalculateRelativeWidgetBounds(transform);
		Vector4 range = panel.clipRange;
		MoveRelative(new Vector3(range.x - bounds.min.x - range.z * 0.5f, range.y - bounds.max.y + range.w * 0.5f, 0f));
	}

	// Contents larger than the clipped area are kept covering it; smaller ones go to its top left.
	internal void RestrictWithinBounds()
	{
		if (!isClipped)
			return;
		Bounds bounds = NGUIMath.CalculateRelativeWidgetBounds(transform);
		Vector4 range = panel.clipRange;
		Vector2 clipMin = new Vector2(range.x - range.z * 0.5f, range.y - range.w * 0.5f);
		Vector2 clipMax = new Vector2(range.x + range.z * 0.5f, range.y + range.w * 0.5f);
		Vector3 offset = Vector3.zero;
		if (bounds.size.x >= range.z)
		{
			if (bounds.min.x > clipMin.x)
				offset.x = clipMin.x - bounds.min.x;
			else if (bounds.max.x < clipMax.x)
				offset.x = clipMax.x - bounds.max.x;
		}
		else
		{
			offset.x = clipMin.x - bounds.min.x;
		}
		if (bounds.size.y >= range.w)
		{
			if (bounds.max.y < clipMax.y)
				offset.y = clipMax.y - bounds.max.y;
			else if (bounds.min.y > clipMin.y)
				offset.y = clipMin.y - bounds.min.y;
		}
		else
		{
			offset.y = clipMax.y - bounds.max.y;
		}
		if (offset != Vector3.zero)
			MoveRelative(offset);
	}
}

// Hands its touches on to the draggable panel above it.
public class UIDragPanelContents : MonoBehaviour
{
	public UIDraggablePanel draggablePanel;

	UIDraggablePanel FindPanel()
	{
		if (draggablePanel == null)
			draggablePanel = NGUITools.FindInParents<UIDraggablePanel>(gameObject);
		return draggablePanel;
	}

	void OnPress(bool pressed)
	{
		if (enabled && gameObject.activeInHierarchy && FindPanel() != null)
			draggablePanel.Press(pressed);
	}

	void OnDrag(Vector2 delta)
	{
		if (enabled && gameObject.activeInHierarchy && FindPanel() != null)
			draggablePanel.Drag(delta);
	}
}

// Centres the draggable panel above it on one of its children.
public class UICenterOnChild : MonoBehaviour
{
	// Modified NGUI: on the object given.
	public void CenterOnObject(GameObject go)
	{
		UIDraggablePanel drag = NGUITools.FindInParents<UIDraggablePanel>(gameObject);
		if (drag == null || go == null)
			return;
		UIPanel panel = drag.panel;
		Vector3 center = panel != null ? new Vector3(panel.clipRange.x, panel.clipRange.y, 0f) : Vector3.zero;
		Vector3 offset = center - drag.transform.InverseTransformPoint(go.transform.position);
		drag.MoveRelative(new Vector3(offset.x, offset.y, 0f));
	}
}

// Moves its camera against the drags it is handed (scale: world units per pixel), kept within the bounds of
// rootForBounds on release.
public class UIDraggableCamera : IgnoreTimeScale
{
	public Transform rootForBounds;
	public Vector2 scale = new Vector2(1f, 1f);
	// Modified NGUI: whether the camera is kept within the bounds.
	public bool constrainToBounds = true;

	bool mPressed;
	bool mHasBounds;
	Bounds mBounds;

	// Modified NGUI.
	public bool IsPressed()
	{
		return mPressed;
	}

	public void Press(bool isPressed)
	{
		mPressed = isPressed;
		if (isPressed)
		{
			SpringPosition spring = GetComponent<SpringPosition>();
			if (spring != null)
				spring.enabled = false;
		}
		else
		{
			ConstrainToBounds(false);
		}
	}

	internal void Drag(Vector2 delta)
	{
		if (UICamera.currentTouch != null)
			UICamera.currentTouch.clickNotification = UICamera.ClickNotification.BasedOnDelta;
		transform.localPosition += new Vector3(-delta.x * scale.x, -delta.y * scale.y, 0f);
	}

	// Modified NGUI: the area the camera's centre may be in, from rootForBounds: the bounds of its widgets, or of the
	// positions of its children when it has none.
	public void UpdateConstrainingBounds()
	{
		mHasBounds = rootForBounds != null;
		if (!mHasBounds)
			return;
		if (rootForBounds.GetComponentsInChildren<UIWidget>().Length > 0)
		{
			mBounds = NGUIMath.CalculateAbsoluteWidgetBounds(rootForBounds);
			return;
		}
		mBounds = new Bounds(rootForBounds.position, Vector3.zero);
		foreach (Transform child in rootForBounds.GetComponentsInChildren<Transform>())
			mBounds.Encapsulate(child.position);
	}

	// Brings the camera back into the bounds, at once or by a spring; true when it was out.
	public bool ConstrainToBounds(bool immediate)
	{
		if (!constrainToBounds || rootForBounds == null)
			return false;
		if (!mHasBounds)
			UpdateConstrainingBounds();
		Vector3 position = transform.position;
		Vector3 inside = new Vector3(Mathf.Clamp(position.x, mBounds.min.x, mBounds.max.x), Mathf.Clamp(position.y, mBounds.min.y, mBounds.max.y), position.z);
		if (inside == position)
			return false;
		if (immediate)
		{
			transform.position = inside;
		}
		else
		{
			SpringPosition spring = SpringPosition.Begin(gameObject, inside, 13f);
			spring.ignoreTimeScale = true;
			spring.worldSpace = true;
		}
		return true;
	}
}

// Hands its touches on to a draggable camera (the one above it when none is set).
public class UIDragCamera : IgnoreTimeScale
{
	public UIDraggableCamera draggableCamera;

	void Awake()
	{
		if (draggableCamera == null)
			draggableCamera = NGUITools.FindInParents<UIDraggableCamera>(gameObject);
	}

	void OnPress(bool isPressed)
	{
		if (enabled && gameObject.activeInHierarchy && draggableCamera != null)
			draggableCamera.Press(isPressed);
	}

	void OnDrag(Vector2 delta)
	{
		if (enabled && gameObject.activeInHierarchy && draggableCamera != null)
			draggableCamera.Drag(delta);
	}
}

// Modified NGUI: an item dragged with the finger once it has started moving, dropped back to its parent on release.
public class DragDropItem : MonoBehaviour
{
	protected Transform mTrans;
	protected bool mIsDragging;
	protected Transform mParent;

	void Awake()
	{
		mTrans = transform;
	}

	protected virtual void OnDrag(Vector2 delta)
	{
		if (!enabled || UICamera.currentTouchID <= -2)
			return;
		if (!mIsDragging)
		{
			mIsDragging = true;
			mParent = mTrans.parent;
		}
		else
		{
			mTrans.position += UICamera.WorldDelta(delta, mTrans.position, gameObject);
		}
	}

	protected virtual void OnPress(bool isPressed)
	{
		if (isPressed || !mIsDragging)
			return;
		mIsDragging = false;
		Drop();
	}

	protected virtual void Drop()
	{
		if (mParent != null && mTrans.parent != mParent)
			mTrans.parent = mParent;
		UpdateTable();
	}

	// Lays out again the grid the item is in.
	protected virtual void UpdateTable()
	{
		UIGrid grid = NGUITools.FindInParents<UIGrid>(gameObject);
		if (grid != null)
			grid.Reposition();
	}
}
