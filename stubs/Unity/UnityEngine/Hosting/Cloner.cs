// Instantiate's deep copy (part of the engine stand-in): a hierarchy is copied with its components' serialized
// fields (public or [SerializeField], as Unity serializes them), and references inside the copied hierarchy point at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Hosting
{
	internal static class Cloner
	{
		private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static Object Clone(Object in_original, Vector3? in_position, Quaternion? in_rotation)
		{
			GameObject original = in_original as GameObject;
			Component originalComponent = in_original as Component;
			if (originalComponent != null)
				original = originalComponent.gameObject;
			if (original == null)
				return in_original.CloneShallow();

			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			Player.BeginLoad();
			GameObject copy;
			try
			{
				copy = CopyTree(original, map);
				copy.transform.localPosition = in_position ?? original.transform.position;
				copy.transform.localRotation = in_rotation ?? original.transform.rotation;
				copy.transform.localScale = original.transform.lossyScale;
				foreach (KeyValuePair<Object, Object> pair in map)
				{
					if (pair.Key is Component && !(pair.Key is Transform))
						CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
				}
				copy.name = original.name + "(Clone)";
			}
			finally
			{
				Player.EndLoad();
			}
			return originalComponent != null ? map[originalComponent] : copy;
		}

		private static GameObject CopyTree(GameObject in_original, Dictionary<Object, Object> inout_map)
		{
			GameObject copy = new GameObject(in_original.name);
			inout_map[in_original] = copy;
			inout_map[in_original.transform] = copy.transform;
			copy.layer = in_original.layer;
			copy.tag = in_original.tag;
			copy.activeSelfValue = in_original.activeSelfValue;
			copy.transform.localPosition = in_original.transform.localPosition;
			copy.transform.localRotation = in_original.transform.localRotation;
			copy.transform.localScale = in_original.transform.localScale;
			foreach (Component component in in_original.components)
			{
				if (component is Transform)
					continue;
				Component copied = (Component)Activator.CreateInstance(component.GetType(), true);
				copied.gameObjectValue = copy;
				copy.components.Add(copied);
				inout_map[component] = copied;
				Player.ComponentAdded(copied);
			}
			foreach (Transform child in in_original.transform.children)
			{
				GameObject childCopy = CopyTree(child.gameObject, inout_map);
				childCopy.transform.parentValue = copy.transform;
				copy.transform.children.Add(childCopy.transform);
			}
			return copy;
		}

		private static void CopyFields(object in_from, object in_to, Type in_type, Dictionary<Object, Object> in_map)
		{
			for (Type type = in_type; type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(Fields))
				{
					if (!IsSerialized(field))
						continue;
					field.SetValue(in_to, CopyValue(field.GetValue(in_from), field.FieldType, in_map, 0));
				}
			}
		}

		// Like Unity's serializer, a new component's serialized arrays, lists, strings and [Serializable] objects are never null.
		internal static void FillSerializedDefaults(object in_target, int in_depth)
		{
			for (Type type = in_target.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(Fields))
				{
					if (!IsSerialized(field) || field.GetValue(in_target) != null || typeof(Object).IsAssignableFrom(field.FieldType))
						continue;
					Type fieldType = field.FieldType;
					if (fieldType == typeof(string))
						field.SetValue(in_target, string.Empty);
					else if (fieldType.IsArray)
						field.SetValue(in_target, Array.CreateInstance(fieldType.GetElementType(), 0));
					else if (!fieldType.IsValueType && !fieldType.IsAbstract && in_depth < 5 && fieldType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
					{
						// Nested objects are created only at depths 0 to 4 here, while Unity's
						// serializer goes to a depth of ten.
						object value = Activator.CreateInstance(fieldType, true);
						if (!(value is IList))
							FillSerializedDefaults(value, in_depth + 1);
						field.SetValue(in_target, value);
					}
				}
			}
		}

		private static bool IsSerialized(FieldInfo in_field)
		{
			if (in_field.IsInitOnly || in_field.IsLiteral || in_field.IsNotSerialized)
				return false;
			if (!in_field.IsPublic && in_field.GetCustomAttribute<SerializeField>() == null)
				return false;
			return in_field.GetCustomAttribute<CompilerGeneratedAttribute>() == null && IsSerializable(in_field.FieldType);
		}

		private static bool IsSerializable(Type in_type)
		{
			if (in_type.IsPrimitive || in_type.IsEnum || in_type == typeof(string) || typeof(Object).IsAssignableFrom(in_type))
				return true;
			if (in_type.IsArray)
				return IsSerializable(in_type.GetElementType());
			if (in_type.IsGenericType && in_type.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializable(in_type.GetGenericArguments()[0]);
			if (in_type.Namespace == "UnityEngine" && in_type.IsValueType)
				return true;
			if (typeof(Delegate).IsAssignableFrom(in_type) || (in_type.Namespace != null && in_type.Namespace.StartsWith("System")))
				return false;
			return in_type.IsSerializable;
		}

		private static object CopyValue(object in_value, Type in_type, Dictionary<Object, Object> in_map, int in_depth)
		{
			if (in_value == null || in_type.IsPrimitive || in_type.IsEnum || in_value is string)
				return in_value;
			if (in_value is Object)
			{
				Object mapped;
				return in_map.TryGetValue((Object)in_value, out mapped) ? mapped : in_value;
			}
			if (in_depth > 10)
				return in_value;
			Array array = in_value as Array;
			if (array != null)
			{
				Type elementType = in_type.IsArray ? in_type.GetElementType() : array.GetType().GetElementType();
				Array copy = Array.CreateInstance(elementType, array.Length);
				for (int i = 0; i < array.Length; i++)
					copy.SetValue(CopyValue(array.GetValue(i), elementType, in_map, in_depth + 1), i);
				return copy;
			}
			IList list = in_value as IList;
			if (list != null)
			{
				Type elementType = in_value.GetType().GetGenericArguments()[0];
				IList copy = (IList)Activator.CreateInstance(in_value.GetType());
				foreach (object item in list)
					copy.Add(CopyValue(item, elementType, in_map, in_depth + 1));
				return copy;
			}
			// The copy takes the value's own runtime type, so a field declared as a base class
			// keeps a derived instance, where Unity's serializer (without SerializeReference)
			// stores only the declared type.
			Type valueType = in_value.GetType();
			if (valueType.IsValueType && valueType.Namespace == "UnityEngine")
				return in_value;
			object result = valueType.IsValueType ? in_value : RuntimeHelpers.GetUninitializedObject(valueType);
			ConstructorInfo constructor = valueType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (!valueType.IsValueType && constructor != null)
				result = constructor.Invoke(null);
			CopyFields(in_value, result, valueType, in_map);
			return result;
		}
	}
}
