// Stand-in for NGUI's Localization and UILocalize (UI plug-in): the text of a key in the current language (the key itself when it has none), from TextAssets of "key = value" lines or from key/value pairs the host adds.
using System.Collections.Generic;
using UnityEngine;

public class Localization : MonoBehaviour
{
	static Localization mInst;
	static readonly Dictionary<string, Dictionary<string, string>> addedLanguages = new Dictionary<string, Dictionary<string, string>>();

	public string startingLanguage = "English";
	public TextAsset[] languages;

	string mLanguage;
	Dictionary<string, string> mDictionary = new Dictionary<string, string>();

	// The one in the scene, or a new one kept across levels.
	public static Localization instance
	{
		get
		{
			if (mInst == null)
			{
				mInst = FindObjectOfType<Localization>();
				if (mInst == null)
				{
					GameObject go = new GameObject("_Localization");
					DontDestroyOnLoad(go);
					mInst = go.AddComponent<Localization>();
				}
			}
			return mInst;
		}
	}

	// Stand-in entry point for the host, not NGUI API: a language's key/value pairs (replacing those added before), by
	// its name, over its TextAsset if it has one.
	public static void AddLanguage(string in_name, IDictionary<string, string> in_values)
	{
		addedLanguages[in_name] = new Dictionary<string, string>(in_values);
		if (mInst != null && mInst.mLanguage == in_name)
		{
			mInst.Load(in_name);
			RelocalizeAll();
		}
	}

	// Setting it loads the language, remembers it in the player prefs and localizes the UILocalize labels again. Until
	// it is set, it is the remembered one, else the starting one, else the first of the languages.
	public string currentLanguage
	{
		get
		{
			EnsureLanguage();
			return mLanguage;
		}
		set
		{
			if (string.IsNullOrEmpty(value) || mLanguage == value)
				return;
			Load(value);
			PlayerPrefs.SetString("Language", mLanguage);
			RelocalizeAll();
		}
	}

	void Awake()
	{
		if (mInst == null || mInst == this)
		{
			mInst = this;
			DontDestroyOnLoad(gameObject);
		}
		else
		{
			Destroy(this);
		}
	}

	public string Get(string key)
	{
		EnsureLanguage();
		if (key == null)
			return null;
		string value;
		return mDictionary.TryGetValue(key, out value) ? value : key;
	}

	void EnsureLanguage()
	{
		if (!string.IsNullOrEmpty(mLanguage))
			return;
		string name = PlayerPrefs.GetString("Language", startingLanguage);
		if (!HasLanguage(name) && languages != null && languages.Length > 0 && languages[0] != null)
			name = languages[0].name;
		Load(name);
	}

	TextAsset FindAsset(string name)
	{
		if (languages != null)
		{
			foreach (TextAsset asset in languages)
			{
				if (asset != null && asset.name == name)
					return asset;
			}
		}
		return Resources.Load(name, typeof(TextAsset)) as TextAsset;
	}

	bool HasLanguage(string name)
	{
		return !string.IsNullOrEmpty(name) && (addedLanguages.ContainsKey(name) || FindAsset(name) != null);
	}

	// The language's TextAsset, with the pairs the host added over it.
	void Load(string name)
	{
		mLanguage = name;
		TextAsset asset = FindAsset(name);
		mDictionary = asset != null ? Parse(asset.text) : new Dictionary<string, string>();
		Dictionary<string, string> added;
		if (addedLanguages.TryGetValue(name, out added))
		{
			foreach (KeyValuePair<string, string> pair in added)
				mDictionary[pair.Key] = pair.Value;
		}
	}

	// "key = value" lines; blank lines and lines starting with // are skipped, \n in a value is a new line.
	static Dictionary<string, string> Parse(string text)
	{
		Dictionary<string, string> result = new Dictionary<string, string>();
		foreach (string rawLine in text.Split('\n'))
		{
			string line = rawLine.Trim();
			if (line.Length == 0 || line.StartsWith("//"))
				continue;
			int equals = line.IndexOf('=');
			if (equals <= 0)
				continue;
			string key = line.Substring(0, equals).Trim();
			result[key] = line.Substring(equals + 1).Trim().Replace("\\n", "\n");
		}
		return result;
	}

	static void RelocalizeAll()
	{
		foreach (UILocalize localize in FindObjectsOfType<UILocalize>())
			localize.Localize();
	}
}

// Sets its label's text to the localization of its key (of the label's first text when it has none) on enable, and
// again when the language changes.
public class UILocalize : MonoBehaviour
{
	public string key;

	string mLanguage;

	void OnEnable()
	{
		Localize();
	}

	internal void Localize()
	{
		Localization loc = Localization.instance;
		string language = loc.currentLanguage;
		if (mLanguage == language)
			return;
		UILabel label = GetComponent<UILabel>();
		if (string.IsNullOrEmpty(mLanguage) && string.IsNullOrEmpty(key) && label != null)
			key = label.text;
		string value = loc.Get(string.IsNullOrEmpty(key) ? name : key);
		if (label != null)
			label.text = value;
		mLanguage = language;
	}
}
