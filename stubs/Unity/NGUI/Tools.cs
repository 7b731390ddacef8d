// Stand-in for NGUI's NGUITools and NGUIMath (UI plug-in): children made from prefabs, look-ups up the hierarchy, widget bounds; no sound is played.
using UnityEngine;

public static class NGUITools
{
	// A copy of the prefab under the parent, at its origin, on its layer.
	public static GameObject AddChild(GameObject parent, GameObject prefab)
	{
		GameObject go = UnityEngine.Object.Instantiate(prefab) as GameObject;
		if (go != null && parent != null)
		{
			Transform t = go.transform;
			t.parent = parent.transform;
			t.localPosition = Vector3.zero;
			t.localRotation = Quaternion.identity;
			t.localScale = Vector3.one;
			go.layer = parent.layer;
		}
		return go;
	}

	public static T FindInParents<T>(GameObject go) where T : Component
	{
		if (go == null)
			return null;
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			T found = t.GetComponent<T>();
			if (found != null)
				return found;
		}
		return null;
	}

	public static string GetHierarchy(GameObject obj)
	{
		string path = obj.name;
		for (Transform t = obj.transform.parent; t != null; t = t.parent)
			path = t.name + "/" + path;
		return path;
	}

	// The clip goes to an audio source on the listening camera, which keeps it (nothing is heard).
	public static AudioSource PlaySound(AudioClip clip, float volume)
	{
		if (clip == null || volume <= 0.01f)
			return null;
		Camera listener = Camera.main;
		if (listener == null)
			listener = UnityEngine.Object.FindObjectOfType<Camera>();
		if (listener == null)
			return null;
		AudioSource source = listener.GetComponent<AudioSource>();
		if (source == null)
			source = listener.gameObject.AddComponent<AudioSource>();
		source.PlayOneShot(clip, volume);
		return source;
	}

	// The enabled camera of highest depth that draws the layer.
	internal static Camera FindCameraForLayer(int layer)
	{
		Camera best = null;
		foreach (Camera camera in UnityEngine.Object.FindObjectsOfType<Camera>())
		{
			if (camera.enabled && (camera.cullingMask & (1 << layer)) != 0 && (best == null || camera.depth > best.depth))
				best = camera;
		}
		return best;
	}
}

public static class NGUIMath
{
	// The world-space bounds of the widgets under the transform (its position when there are none).
	public static Bounds CalculateAbsoluteWidgetBounds(Transform trans)
	{
		UIWidget[] widgets = trans.GetComponentsInChildren<UIWidget>();
		if (widgets.Length == 0)
			return new Bounds(trans.position, Vector3.zero);
		Bounds bounds = new Bounds(widgets[0].worldCorners[0], Vector3.zero);
		foreach (UIWidget widget in widgets)
		{
			foreach (Vector3 corner in widget.worldCorners)
				bounds.Encapsulate(corner);
		}
		return bounds;
	}

	// The bounds of the widgets under the transform, in its own space.
	public static Bounds CalculateRelativeWidgetBounds(Transform trans)
	{
		return CalculateRelativeWidgetBounds(trans, trans);
	}

	// The bounds of the widgets under child, in root's space (world space when root is null).
	internal static Bounds CalculateRelativeWidgetBounds(Transform root, Transform child)
	{
		UIWidget[] widgets = child.GetComponentsInChildren<UIWidget>();
		if (widgets.Length == 0)
			return new Bounds(Vector3.zero, Vector3.zero);
		bool first = true;
		Bounds bounds = new Bounds();
		foreach (UIWidget widget in widgets)
		{
			foreach (Vector3 corner in widget.worldCorners)
			{
				Vector3 local = root != null ? root.InverseTransformPoint(corner) : corner;
				if (first)
					bounds = new Bounds(local, Vector3.zero);
				else
					bounds.Encapsulate(local);
				first = false;
			}
		}
		return bounds;
	}
}
