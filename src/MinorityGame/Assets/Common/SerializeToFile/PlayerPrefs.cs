/*
 * Keeps an in-memory cache of typed values (int, float or string) per section, reading a section's
 * binary file the first time GetSection is asked for it. Every getter, setter, HasKey and
 * DeleteKey goes through GetSection, which also throws the whole cache away whenever the data
 * folder differs from the one the cache was read from. Setters and DeleteKey change memory only;
 * nothing reaches disk until Save, SaveSection, SaveAllSections or UnloadSection writes a section
 * back as a whole file.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

namespace Minority.SerializeToFile
{
	//--------------------------------------------------------------------------------
	// PlayerPrefs kept in named sections, each in its own file under Application.persistentDataPath.
	// A section is read from its file on first use (or LoadSection) and written by Save, SaveSection,
	// SaveAllSections and UnloadSection. The overloads without a section use the default one.
	public static class PlayerPrefs
	{
		/// <summary>
		/// Section used by every overload that takes no section name; its file is
		/// PlayerPrefs.prefs.
		/// </summary>
		private const string DefaultSection = "PlayerPrefs";

		private const string FolderName = "SerializeToFile";
		private const string FileExtension = ".prefs";

		/// <summary>
		/// Tag bytes written before each value in a section file so that the reader knows which
		/// type follows.
		/// </summary>
		private const byte IntValue = 0;
		private const byte FloatValue = 1;
		private const byte StringValue = 2;

		/// <summary>
		/// Section name to its key/value map; each value is a boxed int, float or string.
		/// </summary>
		private static Dictionary<string, Dictionary<string, object>> sections = new Dictionary<string, Dictionary<string, object>>();
		/// <summary>
		/// Folder the cached sections were read from; null at start, so the first GetSection clears
		/// the empty cache and records the folder.
		/// </summary>
		private static string sectionsFolder;



		//--------------------------------------------------------------------------------
		private static string Folder
		{
			// Recomputed on each access, so a change of Application.persistentDataPath is detected
			// by comparing against sectionsFolder.
			get { return Path.Combine(Application.persistentDataPath, FolderName); }
		}



		//--------------------------------------------------------------------------------
		private static string GetSectionPath(string in_section)
		{
			return Path.Combine(Folder, in_section + FileExtension);
		}



		//--------------------------------------------------------------------------------
		private static Dictionary<string, object> GetSection(string in_section)
		{
			// the sections in memory belong to the data folder they were read from
			if (sectionsFolder != Folder)
			{
				// Any unsaved values read from the previous folder are dropped here.
				sections.Clear();
				sectionsFolder = Folder;
			}

			Dictionary<string, object> values;
			if (!sections.TryGetValue(in_section, out values))
			{
				// A section without a file comes back empty and is still cached, so later reads of
				// it do not touch the disk.
				values = ReadSection(in_section);
				sections.Add(in_section, values);
			}

			return values;
		}



		//--------------------------------------------------------------------------------
		private static Dictionary<string, object> ReadSection(string in_section)
		{
			Dictionary<string, object> values = new Dictionary<string, object>();
			string path = GetSectionPath(in_section);
			// No file means an empty section, not an error.
			if (!File.Exists(path))
			{
				return values;
			}

			try
			{
				using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
				{
					// File layout: an Int32 entry count, then for each entry a length-prefixed key
					// string, one tag byte, and an Int32, a Single or a length-prefixed string.
					int count = reader.ReadInt32();
					for (int i = 0; i < count; i++)
					{
						string key = reader.ReadString();
						byte valueType = reader.ReadByte();
						switch (valueType)
						{
							case IntValue: values[key] = reader.ReadInt32(); break;
							case FloatValue: values[key] = reader.ReadSingle(); break;
							// Any tag other than IntValue or FloatValue is read as a string.
							default: values[key] = reader.ReadString(); break;
						}
					}
				}
			}
			catch (IOException e)
			{
				// Only IOException is caught, which includes EndOfStreamException; a file cut off
				// mid-entry therefore keeps the entries read before the cut and logs a warning.
				Debug.LogWarning("Could not read PlayerPrefs section " + in_section + " : " + e.Message);
			}

			return values;
		}



		//--------------------------------------------------------------------------------
		private static void WriteSection(string in_section, Dictionary<string, object> in_values)
		{
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(Folder);
			// File.Create truncates any existing file, so the section is always rewritten whole
			// rather than appended to.
			using (BinaryWriter writer = new BinaryWriter(File.Create(GetSectionPath(in_section))))
			{
				// The count comes first so that ReadSection knows how many entries follow.
				writer.Write(in_values.Count);
				foreach (KeyValuePair<string, object> pair in in_values)
				{
					writer.Write(pair.Key);
					if (pair.Value is int)
					{
						writer.Write(IntValue);
						writer.Write((int)pair.Value);
					}
					else if (pair.Value is float)
					{
						writer.Write(FloatValue);
						writer.Write((float)pair.Value);
					}
					else
					{
						// Any value that is neither int nor float is written as a string; the
						// setters only ever store int, float or a non-null string, so this cast
						// holds.
						writer.Write(StringValue);
						writer.Write((string)pair.Value);
					}
				}
			}
		}



		//--------------------------------------------------------------------------------
		public static void LoadSection(string in_section)
		{
			// Forces the section to be read now; the result is not needed here, only the caching
			// side effect.
			GetSection(in_section);
		}



		//--------------------------------------------------------------------------------
		public static void SaveSection(string in_section)
		{
			// Goes through GetSection, so a section that was never used is read first; a section
			// with no file and no values is written as an empty file with a count of 0.
			WriteSection(in_section, GetSection(in_section));
		}



		//--------------------------------------------------------------------------------
		// Writes the section and forgets it; it is read again from its file when next used.
		public static void UnloadSection(string in_section)
		{
			// Writes only when the section is cached for the current folder; otherwise nothing is
			// written and its file is left as it is.
			if (sectionsFolder == Folder && sections.ContainsKey(in_section))
			{
				WriteSection(in_section, sections[in_section]);
				sections.Remove(in_section);
			}
		}



		//--------------------------------------------------------------------------------
		public static void Save()
		{
			SaveSection(DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static void SaveAllSections()
		{
			// When nothing has been loaded yet or the folder has changed, the cache does not
			// belong to this folder and nothing is written.
			if (sectionsFolder != Folder)
			{
				return;
			}

			foreach (KeyValuePair<string, Dictionary<string, object>> pair in sections)
			{
				WriteSection(pair.Key, pair.Value);
			}
		}



		//--------------------------------------------------------------------------------
		// Every section, in memory and on disk.
		public static void DeleteAll()
		{
			sections.Clear();
			// Recording the current folder makes the empty cache count as current, so the next
			// GetSection reads files (now gone) and starts each section empty.
			sectionsFolder = Folder;

			if (Directory.Exists(Folder))
			{
				// Only .prefs files are deleted; other files and the folder itself stay.
				foreach (string path in Directory.GetFiles(Folder, "*" + FileExtension))
				{
					File.Delete(path);
				}
			}
		}



		//--------------------------------------------------------------------------------
		public static void DeleteKey(string in_key)
		{
			// Removes the key from the default section in memory only; the file still holds it
			// until the section is saved.
			GetSection(DefaultSection).Remove(in_key);
		}



		//--------------------------------------------------------------------------------
		public static bool HasKey(string in_key)
		{
			return HasKey(in_key, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static bool HasKey(string in_key, string in_section)
		{
			return GetSection(in_section).ContainsKey(in_key);
		}



		//--------------------------------------------------------------------------------
		public static int GetInt(string in_key)
		{
			return GetInt(in_key, 0, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static int GetInt(string in_key, int in_defaultValue)
		{
			return GetInt(in_key, in_defaultValue, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static int GetInt(string in_key, string in_section)
		{
			return GetInt(in_key, 0, in_section);
		}



		//--------------------------------------------------------------------------------
		public static int GetInt(string in_key, int in_defaultValue, string in_section)
		{
			object value;
			// A value stored under another type falls back to the default: after SetFloat("k",
			// 1.5f), GetInt("k", 7) returns 7.
			if (GetSection(in_section).TryGetValue(in_key, out value) && value is int)
			{
				return (int)value;
			}

			return in_defaultValue;
		}



		//--------------------------------------------------------------------------------
		public static float GetFloat(string in_key, float in_defaultValue)
		{
			return GetFloat(in_key, in_defaultValue, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static float GetFloat(string in_key, float in_defaultValue, string in_section)
		{
			object value;
			// A value stored as an int is not converted: after SetInt("k", 2), GetFloat("k", 0f)
			// returns 0f.
			if (GetSection(in_section).TryGetValue(in_key, out value) && value is float)
			{
				return (float)value;
			}

			return in_defaultValue;
		}



		//--------------------------------------------------------------------------------
		public static string GetString(string in_key)
		{
			// A missing key, or one holding a non-string, gives an empty string.
			return GetStringForSection(in_key, string.Empty, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static string GetString(string in_key, string in_defaultValue)
		{
			return GetStringForSection(in_key, in_defaultValue, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static string GetStringForSection(string in_key, string in_section)
		{
			// Named apart from GetString because a GetString(key, section) overload would have the
			// same signature as GetString(key, defaultValue).
			return GetStringForSection(in_key, string.Empty, in_section);
		}



		//--------------------------------------------------------------------------------
		public static string GetStringForSection(string in_key, string in_defaultValue, string in_section)
		{
			object value;
			if (GetSection(in_section).TryGetValue(in_key, out value) && value is string)
			{
				return (string)value;
			}

			return in_defaultValue;
		}



		//--------------------------------------------------------------------------------
		public static void SetInt(string in_key, int in_value)
		{
			SetInt(in_key, in_value, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static void SetInt(string in_key, int in_value, string in_section)
		{
			// Replaces whatever the key held, of any type; a later GetString on that key then
			// returns its default.
			GetSection(in_section)[in_key] = in_value;
		}



		//--------------------------------------------------------------------------------
		public static void SetFloat(string in_key, float in_value)
		{
			SetFloat(in_key, in_value, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static void SetFloat(string in_key, float in_value, string in_section)
		{
			GetSection(in_section)[in_key] = in_value;
		}



		//--------------------------------------------------------------------------------
		public static void SetString(string in_key, string in_value)
		{
			SetString(in_key, in_value, DefaultSection);
		}



		//--------------------------------------------------------------------------------
		public static void SetString(string in_key, string in_value, string in_section)
		{
			// A null value is stored as an empty string, so WriteSection never has to write a
			// null.
			GetSection(in_section)[in_key] = in_value ?? string.Empty;
		}
	}
}
