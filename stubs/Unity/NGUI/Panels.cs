// Stand-in for NGUI's panels and layout (UI plug-in): UIPanel keeps its clipping and alpha, UIGrid lays out its children, UIRoot scales the UI to its height, UIAnchor and UIStretch place and size by the screen or a widget.
using System.Collections.Generic;
using UnityEngine;

public class UIPanel : MonoBehaviour
{
	public enum Clipping
	{
		None,
		HardClip,
		AlphaClip,
		SoftClip
	}

	public Clipping clipping = Clipping.None;
	// Centre x, y and size z, w of the clipped area, in the panel's space.
	public Vector4 clipRange = new Vector4(0f, 0f, 0f, 0f);
	[SerializeField]
	float mAlpha = 1f;

	public float alpha
	{
		get { return mAlpha; }
		set { mAlpha = Mathf.Clamp01(value); }
	}

	// Rebuilds the draw calls: nothing is drawn here.
	public void Refresh()
	{
	}

	// The panel above the object; as NGUI does, one is added to the top of the hierarchy when there is none.
	internal static UIPanel Find(Transform trans)
	{
		Transform origin = trans;
		while (trans != null)
		{
			UIPanel found = trans.GetComponent<UIPanel>();
			if (found != null)
				return found;
			if (trans.parent == null)
				break;
			trans = trans.parent;
		}
		if (trans == null || trans == origin || !trans.gameObject.isLive)
			return null;
		return trans.gameObject.AddComponent<UIPanel>();
	}
}

// Lays its active children out in one line of cells along the arrangement.
public class UIGrid : MonoBehaviour
{
	public enum Arrangement
	{
		Horizontal,
		Vertical
	}

	public Arrangement arrangement = Arrangement.Horizontal;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool sorted;
	// Modified NGUI: the order when sorted (by name when there is none).
	public System.Comparison<Transform> sortComparison;

	void Start()
	{
		Reposition();
	}

	public void Reposition()
	{
		List<Transform> children = new List<Transform>();
		foreach (Transform child in transform)
			children.Add(child);
		if (sorted)
			children.Sort(sortComparison ?? SortByName);
		int x = 0;
		foreach (Transform child in children)
		{
			if (!child.gameObject.activeSelf)
				continue;
			float depth = child.localPosition.z;
			child.localPosition = arrangement == Arrangement.Horizontal ? new Vector3(cellWidth * x, 0f, depth) : new Vector3(0f, -cellHeight * x, depth);
			x++;
		}
	}

	static int SortByName(Transform a, Transform b)
	{
		return string.CompareOrdinal(a.name, b.name);
	}
}

// The UI's root: scaled so that one unit is one pixel of a screen activeHeight pixels high (for a UI camera of size 1).
public class UIRoot : MonoBehaviour
{
	// The game's UI is laid out for a fixed height of 1536 pixels.
	public int activeHeight
	{
		get { return 1536; }
	}

	void Update()
	{
		float size = 2f / activeHeight;
		Vector3 scale = transform.localScale;
		if (scale.x != size || scale.y != size || scale.z != size)
			transform.localScale = new Vector3(size, size, size);
	}

	// UI units per screen pixel for an object under a root (1 when there is no root).
	internal static float GetPixelSizeAdjustment(GameObject go)
	{
		UIRoot root = NGUITools.FindInParents<UIRoot>(go);
		if (root == null)
			return 1f;
		return (float)root.activeHeight / Mathf.Max(1, Screen.height);
	}
}

// Keeps its object at the centre of the screen (through the camera that draws its layer) or of a widget.
public class UIAnchor : MonoBehaviour
{
	public Camera uiCamera;
	public UIWidget widgetContainer;

	void Update()
	{
		Vector3 target;
		if (widgetContainer != null)
		{
			Vector3[] corners = widgetContainer.worldCorners;
			target = new Vector3((corners[0].x + corners[2].x) * 0.5f, (corners[0].y + corners[2].y) * 0.5f, transform.position.z);
		}
		else
		{
			if (uiCamera == null)
				uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
			if (uiCamera == null)
				return;
			float depth = uiCamera.WorldToScreenPoint(transform.position).z;
			target = uiCamera.ScreenToWorldPoint(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, depth));
		}
		if (transform.position != target)
			transform.position = target;
	}
}

// Scales its object to the screen or to a widget by a style that nothing here sets: it keeps its scale.
public class UIStretch : MonoBehaviour
{
	public void Update()
	{
	}
}
