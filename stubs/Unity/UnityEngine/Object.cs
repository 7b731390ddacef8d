// Stand-in for UnityEngine.Object (Unity engine): names, "fake null" once destroyed, Destroy at the end of the frame,
// Instantiate as a deep copy of a hierarchy, FindObjectOfType over the live scene.
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public class Object
	{
		private static int nextInstanceId;
		/// <summary>
		/// IDs here count up from 1 in creation order, and clones take the next one in
		/// CloneShallow; Unity gives objects made at run time negative IDs.
		/// </summary>
		private readonly int instanceId = ++nextInstanceId;
		private string objectName = string.Empty;
		internal bool destroyed;

		public virtual string name
		{
			get { return objectName; }
			set { objectName = value; }
		}

		public int GetInstanceID()
		{
			return instanceId;
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		private static bool IsNull(Object in_object)
		{
			return ReferenceEquals(in_object, null) || in_object.destroyed;
		}

		public static implicit operator bool(Object in_object)
		{
			return !IsNull(in_object);
		}

		public static bool operator ==(Object in_a, Object in_b)
		{
			bool aNull = IsNull(in_a);
			bool bNull = IsNull(in_b);
			if (aNull || bNull)
				return aNull && bNull;
			return ReferenceEquals(in_a, in_b);
		}

		public static bool operator !=(Object in_a, Object in_b)
		{
			return !(in_a == in_b);
		}

		public override bool Equals(object in_other)
		{
			if (in_other != null && !(in_other is Object))
				return false;
			return this == (Object)in_other;
		}

		public override int GetHashCode()
		{
			return instanceId;
		}

		internal virtual void OnDestroyed()
		{
		}

		public static void Destroy(Object in_object)
		{
			Destroy(in_object, 0f);
		}

		public static void Destroy(Object in_object, float in_delay)
		{
			if (IsNull(in_object))
				return;
			Player.ScheduleDestroy(in_object, in_delay);
		}

		public static void DestroyObject(Object in_object)
		{
			Destroy(in_object, 0f);
		}

		public static void DestroyObject(Object in_object, float in_delay)
		{
			Destroy(in_object, in_delay);
		}

		public static void DestroyImmediate(Object in_object)
		{
			if (IsNull(in_object))
				return;
			Player.DestroyNow(in_object);
		}

		public static void DontDestroyOnLoad(Object in_target)
		{
			GameObject gameObject = in_target as GameObject;
			if (gameObject == null && in_target is Component)
				gameObject = ((Component)in_target).gameObject;
			if (gameObject != null)
				gameObject.transform.root.gameObject.dontDestroyOnLoad = true;
		}

		public static Object Instantiate(Object in_original)
		{
			return Cloner.Clone(in_original, null, null);
		}

		public static Object Instantiate(Object in_original, Vector3 in_position, Quaternion in_rotation)
		{
			return Cloner.Clone(in_original, in_position, in_rotation);
		}

		public static T Instantiate<T>(T in_original) where T : Object
		{
			return (T)Cloner.Clone(in_original, null, null);
		}

		internal Object CloneShallow()
		{
			Object copy = (Object)MemberwiseClone();
			typeof(Object).GetField("instanceId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(copy, ++nextInstanceId);
			return copy;
		}

		public static Object FindObjectOfType(Type in_type)
		{
			foreach (Object found in Player.FindLive(in_type, false))
				return found;
			return null;
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		public static Object[] FindObjectsOfType(Type in_type)
		{
			List<Object> found = new List<Object>(Player.FindLive(in_type, false));
			Array result = Array.CreateInstance(in_type, found.Count);
			for (int i = 0; i < found.Count; i++)
				result.SetValue(found[i], i);
			return (Object[])result;
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			return (T[])FindObjectsOfType(typeof(T));
		}

		public static Object[] FindSceneObjectsOfType(Type in_type)
		{
			return FindObjectsOfType(in_type);
		}
	}
}
