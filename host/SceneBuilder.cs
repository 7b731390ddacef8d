// The scene file's and the inspector's part: objects made with their components (and the components those require), and
// each game component's serialized fields of a Component or GameObject type that are still empty filled with a child
// object named after the field carrying that component (a prefab placeholder for a field named after a prefab), or with
// the scene's shared object of that type. Lists and arrays are left empty.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Hosting;

public class SceneBuilder
{
	private const int MaxDepth = 4;
	private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	private static readonly Assembly gameAssembly = typeof(GameManager).Assembly;

	private readonly List<Component> shared = new List<Component>();
	private readonly List<KeyValuePair<Component, int>> pending = new List<KeyValuePair<Component, int>>();
	private readonly HashSet<KeyValuePair<Component, string>> left = new HashSet<KeyValuePair<Component, string>>();

	// An object under the parent (at the root when none), on the parent's layer.
	public GameObject Child(string in_name, Transform in_parent)
	{
		GameObject gameObject = new GameObject(in_name);
		if (in_parent != null)
		{
			gameObject.layer = in_parent.gameObject.layer;
			gameObject.transform.parent = in_parent;
			gameObject.transform.localPosition = Vector3.zero;
		}
		return gameObject;
	}

	public T Add<T>(string in_name, Transform in_parent) where T : Component
	{
		return Add<T>(Child(in_name, in_parent));
	}

	public T Add<T>(GameObject in_object) where T : Component
	{
		return (T)Add(in_object, typeof(T), 0);
	}

	// A prefab: an asset that gets no messages, with its component; its fields are filled with the next Fill.
	public T Prefab<T>(string in_name) where T : Component
	{
		return (T)Add(NewAsset(in_name), typeof(T), 0);
	}

	public GameObject NewAsset(string in_name)
	{
		GameObject asset = new GameObject(in_name);
		Player.RegisterAsset(asset);
		return asset;
	}

	// Fields of this type are given this object.
	public void Share(Component in_component)
	{
		shared.Add(in_component);
	}

	// Fields that the code sets at run time: left empty.
	public void Leave(Component in_component, params string[] in_fieldNames)
	{
		foreach (string fieldName in in_fieldNames)
			left.Add(new KeyValuePair<Component, string>(in_component, fieldName));
	}

	// A button under the parent (the target's object when none): the child of that name (any case) when there is one,
	// else a new one; its collider takes the touches and its UIButtonMessage sends the handler to the target.
	public GameObject Button(string in_name, Component in_target, string in_handler, Transform in_parent = null)
	{
		Transform parent = in_parent != null ? in_parent : in_target.transform;
		GameObject button = null;
		foreach (Transform child in parent.GetComponentsInChildren<Transform>(true))
		{
			if (string.Equals(child.name, in_name, StringComparison.OrdinalIgnoreCase) && child != parent)
			{
				button = child.gameObject;
				break;
			}
		}
		if (button == null)
			button = Child(in_name, parent);
		if (button.GetComponent<Collider>() == null)
			button.AddComponent<BoxCollider>();
		UIButtonMessage message = button.AddComponent<UIButtonMessage>();
		message.target = in_target.gameObject;
		message.functionName = in_handler;
		for (Type type = in_target.GetType(); type != null && type.Assembly == gameAssembly; type = type.BaseType)
		{
			foreach (FieldInfo field in type.GetFields(Fields))
			{
				if (field.FieldType == typeof(GameObject) && string.Equals(field.Name, in_name, StringComparison.OrdinalIgnoreCase) && field.GetValue(in_target) == null)
					field.SetValue(in_target, button);
			}
		}
		return button;
	}

	// One button for each handler of the target, named after it ("OnBackButton": "BackButton").
	public void Buttons(Component in_target, params string[] in_handlers)
	{
		foreach (string handler in in_handlers)
			Button(handler.StartsWith("On") ? handler.Substring(2) : handler, in_target, handler);
	}

	// Fills the empty fields of every component added since the last time, and of the ones that this makes.
	public void Fill()
	{
		while (pending.Count > 0)
		{
			KeyValuePair<Component, int> next = pending[0];
			pending.RemoveAt(0);
			FillFields(next.Key, next.Value);
		}
	}

	private Component Add(GameObject in_object, Type in_type, int in_depth)
	{
		foreach (RequireComponent required in in_type.GetCustomAttributes(typeof(RequireComponent), true))
		{
			if (in_object.GetComponent(required.m_Type0) == null)
				Add(in_object, required.m_Type0, in_depth);
		}
		Component component = in_object.GetComponent(in_type);
		if (component == null || component.GetType() != in_type)
			component = in_object.AddComponent(in_type);
		if (in_depth <= MaxDepth)
			pending.Add(new KeyValuePair<Component, int>(component, in_depth));
		return component;
	}

	private void FillFields(Component in_component, int in_depth)
	{
		for (Type type = in_component.GetType(); type != null && type.Assembly == gameAssembly; type = type.BaseType)
		{
			foreach (FieldInfo field in type.GetFields(Fields))
			{
				if (!IsInspectorField(field) || field.GetValue(in_component) != null || left.Contains(new KeyValuePair<Component, string>(in_component, field.Name)))
					continue;
				Type fieldType = field.FieldType;
				if (fieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(fieldType))
				{
					object value = Make(field.Name, fieldType, in_component.gameObject, in_depth);
					if (value != null)
						field.SetValue(in_component, value);
				}
			}
		}
	}

	private static bool IsInspectorField(FieldInfo in_field)
	{
		if (in_field.IsInitOnly || in_field.IsLiteral || in_field.IsNotSerialized)
			return false;
		if (in_field.GetCustomAttribute<HideInInspector>() != null)
			return false;
		return in_field.IsPublic || in_field.GetCustomAttribute<SerializeField>() != null;
	}

	// The shared object of the type; else a child (a prefab placeholder for a prefab field) carrying a component of it.
	private object Make(string in_fieldName, Type in_type, GameObject in_holder, int in_depth)
	{
		Component found = null;
		int count = 0;
		foreach (Component candidate in shared)
		{
			if (in_type.IsInstanceOfType(candidate))
			{
				found = candidate;
				count++;
			}
		}
		if (count > 0)
			return count == 1 ? found : null;
		if (in_depth >= MaxDepth)
			return null;

		Type componentType = ConcreteType(in_type);
		if (in_type != typeof(GameObject) && componentType == null)
			return null;
		bool prefab = in_fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
		GameObject made = prefab ? NewAsset(in_fieldName) : Child(in_fieldName, in_holder.transform);
		if (in_type == typeof(GameObject))
			return made;
		if (componentType == typeof(Transform))
			return made.transform;
		return Add(made, componentType, in_depth + 1);
	}

	// The component to add for a field of that type: abstract engine types get their usual concrete one.
	private static Type ConcreteType(Type in_type)
	{
		if (in_type == typeof(UIWidget))
			return typeof(UISprite);
		if (in_type == typeof(Collider))
			return typeof(BoxCollider);
		if (in_type == typeof(Renderer))
			return typeof(MeshRenderer);
		if (in_type == typeof(UITweener))
			return typeof(TweenPosition);
		if (in_type == typeof(Component) || in_type == typeof(Behaviour) || in_type == typeof(MonoBehaviour) || in_type.IsAbstract)
			return null;
		// Bodies and joints are made by the code at run time.
		if (typeof(Rigidbody).IsAssignableFrom(in_type) || typeof(Joint).IsAssignableFrom(in_type) || in_type.Name.StartsWith("B2D"))
			return null;
		return in_type;
	}
}
