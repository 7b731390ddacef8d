// Stand-in for UnityEngine.GameObject (Unity engine): components, active state, layers, tags, messages, Find.
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public enum SendMessageOptions
	{
		RequireReceiver,
		DontRequireReceiver
	}

	public sealed partial class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfValue = true;
		internal bool isAsset;
		internal bool dontDestroyOnLoad;
		private Transform transformComponent;

		/// <summary>
		/// A plain field with no range check, where Unity's layer setter accepts only 0 to 31.
		/// </summary>
		public int layer;
		/// <summary>
		/// Any string can be stored here, where Unity rejects a tag that was never defined when it
		/// is set.
		/// </summary>
		public string tag = "Untagged";

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string in_name)
		{
			name = in_name;
			transformComponent = new Transform();
			transformComponent.gameObjectValue = this;
			components.Add(transformComponent);
			Player.Register(this);
		}

		public GameObject(string in_name, params Type[] in_components) : this(in_name)
		{
			foreach (Type type in in_components)
				AddComponent(type);
		}

		public Transform transform
		{
			get { return transformComponent; }
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public bool activeSelf
		{
			get { return activeSelfValue; }
		}

		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = transformComponent; t != null; t = t.parentValue)
				{
					if (!t.gameObjectValue.activeSelfValue)
						return false;
				}
				return true;
			}
		}

		public bool active
		{
			get { return activeInHierarchy; }
			set { SetActive(value); }
		}

		internal bool isLive
		{
			get { return !destroyed && !transformComponent.root.gameObject.isAsset; }
		}

		public void SetActive(bool in_value)
		{
			if (activeSelfValue == in_value)
				return;
			bool wasActive = activeInHierarchy;
			activeSelfValue = in_value;
			Player.ActiveChanged(this, wasActive);
		}

		public bool CompareTag(string in_tag)
		{
			return tag == in_tag;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type in_type)
		{
			Component component = (Component)Activator.CreateInstance(in_type, true);
			component.gameObjectValue = this;
			components.Add(component);
			Player.ComponentAdded(component);
			return component;
		}

		public Component AddComponent(string in_className)
		{
			return AddComponent(Player.FindType(in_className));
		}

		public T GetComponent<T>()
		{
			foreach (Component component in components)
			{
				if (component is T)
					return (T)(object)component;
			}
			return default(T);
		}

		public Component GetComponent(Type in_type)
		{
			foreach (Component component in components)
			{
				if (in_type.IsInstanceOfType(component))
					return component;
			}
			return null;
		}

		public Component GetComponent(string in_type)
		{
			foreach (Component component in components)
			{
				if (component.GetType().Name == in_type)
					return component;
			}
			return null;
		}

		public T[] GetComponents<T>()
		{
			List<T> found = new List<T>();
			foreach (Component component in components)
			{
				if (component is T)
					found.Add((T)(object)component);
			}
			return found.ToArray();
		}

		public Component[] GetComponents(Type in_type)
		{
			List<Component> found = new List<Component>();
			foreach (Component component in components)
			{
				if (in_type.IsInstanceOfType(component))
					found.Add(component);
			}
			return found.ToArray();
		}

		public T GetComponentInChildren<T>()
		{
			T[] found = GetComponentsInChildren<T>(false);
			return found.Length > 0 ? found[0] : default(T);
		}

		public Component GetComponentInChildren(Type in_type)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(in_type, false, found);
			return found.Count > 0 ? found[0] : null;
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool in_includeInactive)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(typeof(T), in_includeInactive, found);
			T[] result = new T[found.Count];
			for (int i = 0; i < found.Count; i++)
				result[i] = (T)(object)found[i];
			return result;
		}

		public Component[] GetComponentsInChildren(Type in_type, bool in_includeInactive = false)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(in_type, in_includeInactive, found);
			return found.ToArray();
		}

		private void CollectInChildren(Type in_type, bool in_includeInactive, List<Component> out_found)
		{
			if (!in_includeInactive && !activeInHierarchy && !isAsset && !transformComponent.root.gameObject.isAsset)
				return;
			foreach (Component component in components)
			{
				if (in_type.IsInstanceOfType(component))
					out_found.Add(component);
			}
			foreach (Transform child in transformComponent.children)
			{
				if (in_includeInactive || child.gameObjectValue.activeSelfValue)
					child.gameObjectValue.CollectInChildren(in_type, in_includeInactive, out_found);
			}
		}

		public T GetComponentInParent<T>()
		{
			// Each parent is searched whether it is active or not, where Unity's
			// GetComponentInParent returns components only from active GameObjects.
			for (Transform t = transformComponent; t != null; t = t.parentValue)
			{
				T found = t.gameObjectValue.GetComponent<T>();
				if (found != null && !(found is Object && (Object)(object)found == null))
					return found;
			}
			return default(T);
		}

		public void SendMessage(string in_methodName)
		{
			SendMessage(in_methodName, null, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string in_methodName, object in_value)
		{
			SendMessage(in_methodName, in_value, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string in_methodName, SendMessageOptions in_options)
		{
			SendMessage(in_methodName, null, in_options);
		}

		public void SendMessage(string in_methodName, object in_value, SendMessageOptions in_options)
		{
			bool received = Player.SendMessageTo(this, in_methodName, in_value);
			if (!received && in_options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + in_methodName + " has no receiver on " + name);
		}

		public void SendMessageUpwards(string in_methodName, object in_value = null, SendMessageOptions in_options = SendMessageOptions.RequireReceiver)
		{
			bool received = false;
			for (Transform t = transformComponent; t != null; t = t.parentValue)
				received |= Player.SendMessageTo(t.gameObjectValue, in_methodName, in_value);
			if (!received && in_options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessageUpwards " + in_methodName + " has no receiver on " + name);
		}

		public void BroadcastMessage(string in_methodName)
		{
			BroadcastMessage(in_methodName, null, SendMessageOptions.RequireReceiver);
		}

		public void BroadcastMessage(string in_methodName, object in_parameter)
		{
			BroadcastMessage(in_methodName, in_parameter, SendMessageOptions.RequireReceiver);
		}

		public void BroadcastMessage(string in_methodName, object in_parameter, SendMessageOptions in_options)
		{
			bool received = Broadcast(in_methodName, in_parameter);
			if (!received && in_options == SendMessageOptions.RequireReceiver)
				Debug.LogError("BroadcastMessage " + in_methodName + " has no receiver on " + name);
		}

		private bool Broadcast(string in_methodName, object in_parameter)
		{
			bool received = Player.SendMessageTo(this, in_methodName, in_parameter);
			foreach (Transform child in transformComponent.children.ToArray())
				received |= child.gameObjectValue.Broadcast(in_methodName, in_parameter);
			return received;
		}

		public static GameObject Find(string in_name)
		{
			return Player.FindGameObject(in_name);
		}
	}
}
