// Stand-in for UnityEngine.Component and UnityEngine.Behaviour (Unity engine): the component's GameObject and its
// shortcuts, enabled state with OnEnable/OnDisable.
using System;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public partial class Component : Object
	{
		internal GameObject gameObjectValue;

		public GameObject gameObject
		{
			get { return gameObjectValue; }
		}

		public Transform transform
		{
			get { return gameObjectValue.transform; }
		}

		public override string name
		{
			get { return gameObjectValue != null ? gameObjectValue.name : base.name; }
			set
			{
				if (gameObjectValue != null)
					gameObjectValue.name = value;
				else
					base.name = value;
			}
		}

		public string tag
		{
			get { return gameObjectValue.tag; }
			set { gameObjectValue.tag = value; }
		}

		public bool CompareTag(string in_tag)
		{
			// A plain string comparison: a tag that was never defined just gives false here, where
			// Unity reports an error.
			return gameObjectValue.tag == in_tag;
		}

		public T GetComponent<T>()
		{
			return gameObjectValue.GetComponent<T>();
		}

		public Component GetComponent(Type in_type)
		{
			return gameObjectValue.GetComponent(in_type);
		}

		public Component GetComponent(string in_type)
		{
			return gameObjectValue.GetComponent(in_type);
		}

		public T[] GetComponents<T>()
		{
			return gameObjectValue.GetComponents<T>();
		}

		public T GetComponentInChildren<T>()
		{
			return gameObjectValue.GetComponentInChildren<T>();
		}

		public Component GetComponentInChildren(Type in_type)
		{
			return gameObjectValue.GetComponentInChildren(in_type);
		}

		public T[] GetComponentsInChildren<T>()
		{
			return gameObjectValue.GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool in_includeInactive)
		{
			return gameObjectValue.GetComponentsInChildren<T>(in_includeInactive);
		}

		public T GetComponentInParent<T>()
		{
			return gameObjectValue.GetComponentInParent<T>();
		}

		public void SendMessage(string in_methodName)
		{
			gameObjectValue.SendMessage(in_methodName);
		}

		public void SendMessage(string in_methodName, object in_value)
		{
			gameObjectValue.SendMessage(in_methodName, in_value);
		}

		public void SendMessage(string in_methodName, object in_value, SendMessageOptions in_options)
		{
			gameObjectValue.SendMessage(in_methodName, in_value, in_options);
		}

		public void SendMessageUpwards(string in_methodName, object in_value = null, SendMessageOptions in_options = SendMessageOptions.RequireReceiver)
		{
			gameObjectValue.SendMessageUpwards(in_methodName, in_value, in_options);
		}

		public void BroadcastMessage(string in_methodName, object in_parameter = null, SendMessageOptions in_options = SendMessageOptions.RequireReceiver)
		{
			gameObjectValue.BroadcastMessage(in_methodName, in_parameter, in_options);
		}
	}

	public class Behaviour : Component
	{
		[SerializeField]
		internal bool enabledValue = true;

		public bool enabled
		{
			get { return enabledValue; }
			set
			{
				if (enabledValue == value)
					return;
				enabledValue = value;
				Player.EnabledChanged(this);
			}
		}
	}
}
