/*
 * Static helpers for Unity code: finding or creating a single component of a type, extension
 * methods that convert between Vector2 and Vector3 and search a transform's parents, walks over a
 * hierarchy for children, layers and bounds, name truncation, and assertion and formatted-warning
 * helpers. The two singleton helpers take the caller's cached field by ref and fill it in, so
 * later calls return it without searching the scene.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Minority
{
	//--------------------------------------------------------------------------------
	public static class Util
	{
		//--------------------------------------------------------------------------------
		// Returns the one object of type T: the one already known, else the one in the scene,
		// else a new game object holding it.
		public static T GetSingleton<T>(ref T in_instance) where T : Component
		{
			if (in_instance == null)
			{
				// FindObjectOfType skips inactive objects, so an inactive instance in the scene is
				// not found and a new one is created.
				in_instance = (T)UnityEngine.Object.FindObjectOfType(typeof(T));
				if (in_instance == null)
				{
					// The new game object is named after T's type name.
					GameObject singletonObject = new GameObject(typeof(T).Name);
					in_instance = singletonObject.AddComponent<T>();
				}
			}

			return in_instance;
		}



		//--------------------------------------------------------------------------------
		// Same, but a missing singleton is instantiated from its prefab in Resources.
		// Returns true when the singleton had to be created.
		public static bool GetSingletonWithPrefab<T>(ref T in_instance, string in_prefabPath) where T : Component
		{
			// A cached instance short-circuits the search and reports that nothing was created.
			if (in_instance != null)
			{
				return false;
			}

			in_instance = (T)UnityEngine.Object.FindObjectOfType(typeof(T));
			if (in_instance != null)
			{
				return false;
			}

			// in_prefabPath is relative to a Resources folder and has no file extension.
			GameObject prefab = Resources.Load(in_prefabPath, typeof(GameObject)) as GameObject;
			GameObject singletonObject;
			if (prefab != null)
			{
				singletonObject = (GameObject)UnityEngine.Object.Instantiate(prefab);
				// Instantiate appends "(Clone)" to the name; restoring the prefab's name removes
				// it.
				singletonObject.name = prefab.name;
			}
			else
			{
				// A missing prefab is not fatal: a warning is logged and an empty game object is
				// used instead.
				Debug.LogWarning("Singleton prefab not found : " + in_prefabPath + ". Creating an empty " + typeof(T).Name + ".");
				singletonObject = new GameObject(typeof(T).Name);
			}

			// The prefab may lack T, in which case T is added to the instance.
			T component = singletonObject.GetComponent<T>();
			if (component == null)
			{
				component = singletonObject.AddComponent<T>();
			}
			in_instance = component;

			// True in both the prefab and the empty-object cases.
			return true;
		}



		//--------------------------------------------------------------------------------
		public static Vector2 Vector2(this Vector3 in_vector)
		{
			// Drops z.
			return new Vector2(in_vector.x, in_vector.y);
		}



		//--------------------------------------------------------------------------------
		public static Vector3 Vector3(this Vector2 in_vector)
		{
			// z is set to 0.
			return new Vector3(in_vector.x, in_vector.y, 0f);
		}



		//--------------------------------------------------------------------------------
		// The component on this transform, else on the closest of its parents that has one.
		public static T GetComponentOrFindInParent<T>(this Transform in_transform) where T : Component
		{
			// Starts at the transform itself and climbs to the root; null when no object on that
			// path has T.
			for (Transform current = in_transform; current != null; current = current.parent)
			{
				T component = current.GetComponent<T>();
				if (component != null)
				{
					return component;
				}
			}

			return null;
		}



		//--------------------------------------------------------------------------------
		// The component on this transform, else on its direct parent only.
		public static T GetComponentOrFindInDirectParent<T>(this Transform in_transform) where T : Component
		{
			T component = in_transform.GetComponent<T>();
			// Looks only one level up, unlike GetComponentOrFindInParent.
			if (component == null && in_transform.parent != null)
			{
				component = in_transform.parent.GetComponent<T>();
			}

			return component;
		}



		//--------------------------------------------------------------------------------
		public static Transform FindChildRecursive(Transform in_parent, string in_name)
		{
			// Depth-first: a child's whole subtree is searched before its next sibling, so a deep
			// match under an earlier child wins over a direct child further on. in_parent's own
			// name is not checked.
			foreach (Transform child in in_parent)
			{
				if (child.name == in_name)
				{
					return child;
				}

				Transform found = FindChildRecursive(child, in_name);
				if (found != null)
				{
					return found;
				}
			}

			return null;
		}



		//--------------------------------------------------------------------------------
		public static void GetAllDirectChildren(Transform in_parent, ref List<Transform> out_children)
		{
			// The caller's list is reused when given, created when null, and cleared in either
			// case.
			if (out_children == null)
			{
				out_children = new List<Transform>();
			}
			out_children.Clear();

			foreach (Transform child in in_parent)
			{
				out_children.Add(child);
			}
		}



		//--------------------------------------------------------------------------------
		// Children are taken out of the hierarchy at once and destroyed at the end of the frame.
		public static void RemoveChildren(Transform in_parent)
		{
			// The children are copied first so that unparenting them does not change the set being
			// iterated.
			List<Transform> children = new List<Transform>();
			GetAllDirectChildren(in_parent, ref children);

			foreach (Transform child in children)
			{
				// Unparenting makes in_parent.childCount drop at once, although Destroy only takes
				// effect later.
				child.parent = null;
				UnityEngine.Object.Destroy(child.gameObject);
			}
		}



		//--------------------------------------------------------------------------------
		public static void SetLayerRecursively(GameObject in_object, int in_layer)
		{
			// Every object in the subtree gets the layer, whatever layer it had.
			in_object.layer = in_layer;
			foreach (Transform child in in_object.transform)
			{
				SetLayerRecursively(child.gameObject, in_layer);
			}
		}



		//--------------------------------------------------------------------------------
		// Only the objects on in_replacedLayer move to in_layer.
		public static void SetLayerRecursively(GameObject in_object, int in_layer, int in_replacedLayer)
		{
			// Objects on other layers keep theirs, but their children are still visited.
			if (in_object.layer == in_replacedLayer)
			{
				in_object.layer = in_layer;
			}
			foreach (Transform child in in_object.transform)
			{
				SetLayerRecursively(child.gameObject, in_layer, in_replacedLayer);
			}
		}



		//--------------------------------------------------------------------------------
		// Bounds holding the world positions of the direct children (markers placed in the editor).
		public static Bounds GetEncapsulatingBoundsFromChildPositions(Transform in_parent)
		{
			if (in_parent.childCount == 0)
			{
				// With no children the result is a zero-size box at the parent's position.
				return new Bounds(in_parent.position, UnityEngine.Vector3.zero);
			}

			// Starts from the first child rather than the parent, so the parent's position is
			// inside only if the children surround it. Children at (0,0,0) and (4,2,0) give center
			// (2,1,0) and size (4,2,0).
			Bounds bounds = new Bounds(in_parent.GetChild(0).position, UnityEngine.Vector3.zero);
			foreach (Transform child in in_parent)
			{
				bounds.Encapsulate(child.position);
			}

			return bounds;
		}



		//--------------------------------------------------------------------------------
		// Cuts a name to at most in_maxLength characters, the last three being "..." when in_addEllipsis.
		public static string TruncateName(string in_name, bool in_addEllipsis, int in_maxLength)
		{
			// Null and names already short enough come back unchanged.
			if (in_name == null || in_name.Length <= in_maxLength)
			{
				return in_name;
			}

			// "Hello World" with a maximum of 9 cuts to "Hello ", trims it to "Hello" and returns
			// "Hello..." (8 characters); the trim can make the result shorter than the maximum.
			if (in_addEllipsis && in_maxLength > 3)
			{
				return in_name.Substring(0, in_maxLength - 3).TrimEnd() + "...";
			}

			// Without an ellipsis, or when the maximum is 3 or less, the name is cut plainly; a
			// negative maximum makes Substring throw.
			return in_name.Substring(0, in_maxLength);
		}



		//--------------------------------------------------------------------------------
		public static void Assert(bool in_condition)
		{
			if (!in_condition)
			{
				// Throws rather than logging, so execution stops at the failed check.
				throw new AssertionFailedException("Assertion failed");
			}
		}



		//--------------------------------------------------------------------------------
		public static void LogWarning(string in_format, params object[] in_args)
		{
			// Braces in in_format are placeholders; a literal brace has to be doubled, or
			// string.Format throws.
			Debug.LogWarning(string.Format(in_format, in_args));
		}
	}
}
