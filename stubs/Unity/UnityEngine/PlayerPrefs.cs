// Stand-in for UnityEngine.PlayerPrefs (Unity engine): kept in the file PlayerPrefs.txt under Application.persistentDataPath,
// written on each change.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		private static Dictionary<string, string> values;
		private static string loadedFrom;

		private static string FilePath
		{
			get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); }
		}

		private static Dictionary<string, string> Values
		{
			get
			{
				if (values == null || loadedFrom != FilePath)
					Reload();
				return values;
			}
		}

		internal static void Reload()
		{
			values = new Dictionary<string, string>();
			loadedFrom = FilePath;
			if (!File.Exists(loadedFrom))
				return;
			foreach (string line in File.ReadAllLines(loadedFrom))
			{
				int tab = line.IndexOf('\t');
				if (tab > 0)
					values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
			}
		}

		private static string Escape(string in_text)
		{
			return in_text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		private static string Unescape(string in_text)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();
			for (int i = 0; i < in_text.Length; i++)
			{
				char c = in_text[i];
				if (c == '\\' && i + 1 < in_text.Length)
				{
					char next = in_text[++i];
					result.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
				}
				else
					result.Append(c);
			}
			return result.ToString();
		}

		/// <summary>
		/// Every value is stored as untyped text, so GetString on a key set with SetInt returns its
		/// digits and GetInt can read a key set with SetFloat; Unity keeps the types apart and
		/// returns the default on a mismatch.
		/// </summary>
		private static void Set(string in_key, string in_value)
		{
			Values[in_key] = in_value;
			Save();
		}

		public static void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, string> pair in Values)
				lines.Add(Escape(pair.Key) + "\t" + Escape(pair.Value));
			File.WriteAllLines(FilePath, lines);
		}

		public static bool HasKey(string in_key)
		{
			return Values.ContainsKey(in_key);
		}

		public static void DeleteKey(string in_key)
		{
			if (Values.Remove(in_key))
				Save();
		}

		public static void DeleteAll()
		{
			Values.Clear();
			Save();
		}

		public static int GetInt(string in_key, int in_default = 0)
		{
			string value;
			int result;
			return Values.TryGetValue(in_key, out value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : in_default;
		}

		public static float GetFloat(string in_key, float in_default = 0f)
		{
			string value;
			float result;
			return Values.TryGetValue(in_key, out value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : in_default;
		}

		public static string GetString(string in_key, string in_default = "")
		{
			string value;
			return Values.TryGetValue(in_key, out value) ? value : in_default;
		}

		public static void SetInt(string in_key, int in_value)
		{
			Set(in_key, in_value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetFloat(string in_key, float in_value)
		{
			Set(in_key, in_value.ToString("R", CultureInfo.InvariantCulture));
		}

		public static void SetString(string in_key, string in_value)
		{
			Set(in_key, in_value ?? string.Empty);
		}
	}
}
