// Stand-in for UnityEngine.Resources (Unity engine): a registry of assets by path that the host fills
// (UnityEngine.Hosting.Player.RegisterResource, or its resourceLoader for paths made on demand).
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public static class Resources
	{
		internal static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();

		public static Object Load(string in_path)
		{
			return Load(in_path, typeof(Object));
		}

		public static Object Load(string in_path, Type in_type)
		{
			Object found;
			if (!registry.TryGetValue(in_path, out found) || found == null)
			{
				found = Player.resourceLoader != null ? Player.resourceLoader(in_path, in_type) : null;
				if (found == null)
					return null;
				Player.RegisterResource(in_path, found);
			}
			GameObject gameObject = found as GameObject;
			if (gameObject != null && typeof(Component).IsAssignableFrom(in_type))
				return gameObject.GetComponent(in_type);
			return in_type.IsInstanceOfType(found) ? found : null;
		}

		public static T Load<T>(string in_path) where T : Object
		{
			return (T)Load(in_path, typeof(T));
		}

		public static Object[] LoadAll(string in_path)
		{
			List<Object> found = new List<Object>();
			string folder = in_path.TrimEnd('/') + "/";
			foreach (KeyValuePair<string, Object> pair in registry)
			{
				if (pair.Key == in_path || pair.Key.StartsWith(folder))
					found.Add(pair.Value);
			}
			return found.ToArray();
		}

		/// <summary>
		/// Does nothing here, so the asset stays registered; Unity frees it from memory.
		/// </summary>
		public static void UnloadAsset(Object in_asset)
		{
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation();
		}
	}
}
