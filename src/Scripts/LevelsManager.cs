/*
 * Keeps the chapter and level configuration, answers lookups over it, and stores unlock and
 * tutorial progress as integer flags through Minority.SerializeToFile.PlayerPrefs. Awake flattens
 * chapters into levels and levelsPerChapter, so positions in levels run across all chapters in
 * order. Chapter/level index pairs address a single chapter instead, and the two schemes are not
 * interchangeable. Start caches the vehicle, and the methods that work from the current level read
 * vehicle.levelName, so Start must have run before they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Minority;

/// <summary>
/// Per-level switch that IsObjectiveAllowed matches against the ToString name of an ObjectiveTypes
/// value.
/// </summary>
[System.Serializable]
public class AllowedObjectiveData {
	public string	objectiveName;
	public bool		allowed;
}

/// <summary>
/// Maps an ObjectiveTypes value, stored as an int, to its database id.
/// </summary>
[System.Serializable]
public class ObjectiveData {
	public int	objectiveDatabaseId;
	public int	objectiveType;
}

[System.Serializable]
public class LevelData
{
	public int levelDatabaseId;
	public string	levelName;
	public List<AllowedObjectiveData> allowedObjectives = new List<AllowedObjectiveData>();
	public PartToUnlock partUnlock;
	public int autoTutorialIndex;
	public HandHoldingTutorial handHoldingTutorial;
}

[System.Serializable]
public class ChapterData
{
/// <summary>
/// Non-Serializable indicates that this variable is NOT serialized when saving defaults.
/// This way we can save some bytes.
/// </summary>	
	[NonSerialized]
	public bool	showUnlockablesInEditor;
	public string chapterName;
	public List<LevelData> levels = new List<LevelData>();
	public GameObject cockpitPrefabToUse;
	public GameObject prefabToInstantiate;
}

public class LevelsManager : MonoBehaviour
{
	public List<ChapterData> chapters = new List<ChapterData>();
	public List<ObjectiveData> objectives = new List<ObjectiveData>();
	public Dictionary<string, List<LevelData>> levelsPerChapter = new Dictionary<string, List<LevelData>>();
	/// <summary>
	/// Indices here are global: with chapters of 3 and 4 levels, chapter 1 level 0 sits at index 3.
	/// </summary>
	public List<LevelData> levels = new List<LevelData>();
	public int chapter1Index = 0;
	
	private TestVehicleInput vehicle;

	private static LevelsManager instance;
	public static LevelsManager Instance
	{
		get { 
			return Util.GetSingleton<LevelsManager>(ref instance); 
		}
	}

	void Awake()
	{
		// Both collections are recreated here, so at startup they mirror chapters exactly.
		levels = new List<LevelData>();
		levelsPerChapter = new Dictionary<string, List<LevelData>>();
		foreach(ChapterData c in chapters)
		{
			string chapterName = c.chapterName;
			// Chapter names must be unique, since Dictionary.Add throws on a duplicate key.
			levelsPerChapter.Add(chapterName, new List<LevelData>());
			foreach(LevelData level in c.levels)
			{
				levelsPerChapter[chapterName].Add(level);
				levels.Add(level);
			}
		}
	} 

	void Start() {
		// Needs an active object named CarBody with a TestVehicleInput. GameObject.Find returns
		// null otherwise, and the next line would then throw.
		GameObject vehicleObject = GameObject.Find("CarBody");
		vehicle = vehicleObject.GetComponent<TestVehicleInput>();
	}

	/// <summary>
	/// Scans chapters in order and stops at the first one holding the name, so a duplicated level
	/// name resolves to its earliest chapter. Both outs stay -1 on failure.
	/// </summary>
	public bool GetLevelIndices(string in_levelName, out int out_chapterIndex, out int out_levelIndex) {
		out_chapterIndex = -1;
		out_levelIndex = -1;
		
		for (int i = 0; i < chapters.Count; i++) {
			LevelData data = chapters[i].levels.Find( p => p.levelName == in_levelName );
			if (data != null) {
				out_chapterIndex = i;
				out_levelIndex = chapters[i].levels.IndexOf (data);
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Uses the global index into levels, unlike GetChapterData, which goes through chapter
	/// indices. Returns null for an unknown name.
	/// </summary>
	public LevelData GetLevelData(string in_levelName) {
		int levelIndex = GetLevelIndex(in_levelName);
		if (levelIndex >= 0) {
			return levels[levelIndex];
		}

		return null;
	}
	
	public ChapterData GetChapterData(string in_levelName) {
		int chapterIndex, levelIndex;
		if (GetLevelIndices(in_levelName, out chapterIndex, out levelIndex)) {
			return chapters[chapterIndex];
		}

		return null;
	}

	public string GetLevelUnlockedKey(int in_chapterIndex, int in_levelIndex) {
		// Example: chapter 1, level 2 gives LevelUnlocked_1_2.
		return "LevelUnlocked_" + in_chapterIndex + "_" + in_levelIndex;
	}
	
	public string GetLevelUnlockedKey(string in_levelName) {
		int chapterIndex, levelIndex;
		if (GetLevelIndices(in_levelName, out chapterIndex, out levelIndex)) {
			return GetLevelUnlockedKey(chapterIndex, levelIndex);
		}
	
		return String.Empty;
	}

	public bool IsLevelUnlocked(int in_chapterIndex, int in_levelIndex) {
		// The first level of every chapter counts as unlocked without any stored flag.
		if (in_levelIndex == 0) {
			return true;
		} 
		
		string unlockedKey = GetLevelUnlockedKey(in_chapterIndex, in_levelIndex);
		// Any nonzero stored value means unlocked; a missing key reads as 0, which means locked.
		return Minority.SerializeToFile.PlayerPrefs.GetInt(unlockedKey, 0, "PlayerPrefs") != 0;
		
	}

	/// <summary>
	/// Walks from level 0 up to the first locked level and returns the index before it. Gaps are
	/// not skipped: if level 2 is locked but level 3 is unlocked, the result is 1. A non-empty
	/// chapter gives at least 0, and an empty chapter gives -1.
	/// </summary>
	public int GetLastLevelUnlocked(int in_chapterIndex) {
		int i = 0;
		for (; i < chapters[in_chapterIndex].levels.Count; i++) {
			if (!IsLevelUnlocked(in_chapterIndex, i)) {
				break;
			}
		}
		return i-1;
	}
	
	public bool IsLevelUnlocked(string in_levelName) {
		int chapterIndex, levelIndex;
		if (GetLevelIndices(in_levelName, out chapterIndex, out levelIndex)) {
			return IsLevelUnlocked(chapterIndex, levelIndex);
		}
		return false;
	}
	
	/// <summary>
	/// checks if the player has completed the initial flow (1st combat run, building tutorial, 1st victory run)
	/// </summary>
	/// <returns>true if player has completed the initial flow</returns>
	public bool InitialFlowCompleted() {
		// Unlike the level flags, only the exact value 1 counts here.
		return Minority.SerializeToFile.PlayerPrefs.GetInt("InitialFlowCompleted", 0, "PlayerPrefs") == 1;
	}
	
	/// <summary>
	/// mark the initial flow as completed
	/// </summary>
	public void SetInitialFlowCompleted() {
		Minority.SerializeToFile.PlayerPrefs.SetInt("InitialFlowCompleted", 1, "PlayerPrefs");
	}
	
	/// <summary>
	/// Checks if the first level has been completed
	/// </summary>
	/// <returns>true if first level is complete</returns>
	public bool FirstLevelCompleted() {
		// Completion is read as level 1 of the first chapter being unlocked, so chapters[0] needs
		// at least two levels.
		return IsLevelUnlocked(chapters[0].levels[1].levelName);
	}
	
	public bool IsNextLevelUnlocked() {
		// The next level follows global order, so the last level of one chapter leads to the first
		// level of the next. An unknown current name gives -1 + 1 = 0, which checks the first
		// level overall. Past the final level the method returns false.
		int nextLevel = levels.FindIndex(p => p.levelName == vehicle.levelName) + 1;
		
		if (nextLevel < levels.Count) {
			string nextLevelName = levels[nextLevel].levelName; 
			return IsLevelUnlocked(nextLevelName);
		}
		
		return false;
	}
	
	public void UnlockLevel(string in_levelName) {
		string unlockedKey = GetLevelUnlockedKey(in_levelName);
		Minority.SerializeToFile.PlayerPrefs.SetInt(unlockedKey, 1, "PlayerPrefs");
	}
	
	public void UnlockLevel(int in_chapterIndex, int in_levelIndex) {
		string unlockedKey = GetLevelUnlockedKey(in_chapterIndex, in_levelIndex);
		Minority.SerializeToFile.PlayerPrefs.SetInt(unlockedKey, 1, "PlayerPrefs");
	}
	
	public void UnlockNextLevel() {
		// Uses the same global successor as IsNextLevelUnlocked and does nothing past the final
		// level.
		int nextLevel = levels.FindIndex(p => p.levelName == vehicle.levelName) + 1;
		
		if (nextLevel < levels.Count) {
			string nextLevelName = levels[nextLevel].levelName;
			UnlockLevel(nextLevelName);
		}
	}
	
	public string PreviousLevelName(string in_levelName) {
		int chapterIndex, levelIndex;
		// Stays within the chapter: a chapter's first level or an unknown name gives String.Empty,
		// with no wrap.
		if (GetLevelIndices(in_levelName, out chapterIndex, out levelIndex) && levelIndex > 0) {
			return chapters[chapterIndex].levels[levelIndex-1].levelName;
		}
		return String.Empty;
	}
	
	public void UnlockAllLevels() {
		for(int i=0; i<chapters.Count; i++)
		{
			for(int j=0; j<chapters[i].levels.Count; j++)
			{
				UnlockLevel(i,j);
			}
		}
	}
	
	private int GetLevelIndex(string in_levelName) {
		return levels.FindIndex(p => p.levelName == in_levelName);
	}
	
	public string GetNextLevelName(string in_levelName) {
		// Wraps around, and levels must be non-empty. With 5 levels, index 4 gives 5, which wraps
		// to 0. An unknown name gives -1 + 1 = 0, so it also yields levels[0].
		int newIndex = levels.FindIndex(p => p.levelName == in_levelName) + 1;
		
		if (newIndex >= levels.Count) {
			newIndex = 0;
		}
		
		return levels[newIndex].levelName;
	}
	
	public string GetNextLevelName() {
		return GetNextLevelName(vehicle.levelName);
	}
	
	public string GetPrevLevelName(string in_levelName) {
		// Wraps the other way: index 0 gives the last level. An unknown name gives -2, which also
		// wraps to the last level.
		int newIndex = levels.FindIndex(p => p.levelName == in_levelName) - 1;
		
		if (newIndex < 0) {
			newIndex = levels.Count - 1;
		}
		
		return levels[newIndex].levelName;
	}
	
	public string GetPrevLevelName() {
		return GetPrevLevelName(vehicle.levelName);
	}
	
	public void LoadNextLevel(bool in_showInterface, Action in_delegate) {
		string nextLevelName = GetNextLevelName();

		StartCoroutine(LoadLevel( nextLevelName, in_showInterface, in_delegate ));
	}
	
	/// <summary>
	/// in_levelId is a global index into levels, not a database id.
	/// </summary>
	public void LoadLevel(int in_levelId, bool in_showInterface, Action in_delegate) {
		StartCoroutine(LoadLevel( levels[in_levelId].levelName, in_showInterface, in_delegate ));
	}

	/// <summary>
	/// Nothing runs until the returned enumerator is iterated. It always shows the interface and
	/// the intro.
	/// </summary>
	public IEnumerator LoadLevel(string in_levelName) {
		return LoadLevel(in_levelName, true, null);
	}

	public IEnumerator LoadLevel(string in_levelName, bool in_showInterface, Action in_delegate, bool in_showIntro = true) {
		vehicle.LoadLevel(in_levelName);
		// Waits one frame between the vehicle's LoadLevel and LevelLoaded.
		yield return 0;
		vehicle.LevelLoaded();

		// in_showIntro only matters when the interface is shown; otherwise the editor vehicle,
		// intro and panel are all left alone.
		if (in_showInterface) {
			vehicle.editor.LoadVehicleForLevel();
			if (in_showIntro) {
				vehicle.ShowIntro(true);
			}
			MainMenuManager.instance.ShowPanel(MainMenuManager.instance.interfacePanel);
		}
		
		// The optional callback runs last, after any interface setup.
		if (in_delegate != null) {
			in_delegate();
		}
	}
	
	/// <summary>
	/// Entries are matched by the enum's name, and the first match decides. An unknown level, or an
	/// objective missing from the level's list, logs a warning and counts as not allowed.
	/// </summary>
	public bool IsObjectiveAllowed(string in_levelName, ObjectiveTypes in_objective) {
		int levelId = GetLevelIndex(in_levelName);
		if (levelId >= 0) {
			foreach (AllowedObjectiveData o in levels[levelId].allowedObjectives) {
				if (o.objectiveName == in_objective.ToString()) {
					return o.allowed;
				}
			}
		}
		
		UnityEngine.Debug.LogWarning("Objective [" + in_objective.ToString() + "] not found while trying to check if it's allowed! It was not found in level config for " + in_levelName);
		return false;
	}
	
	public int GetLevelDatabaseId(string in_levelName) {
		LevelData levelData = GetLevelData(in_levelName);
		if (levelData != null) {
			return levelData.levelDatabaseId;
		}
		
		return -1;
	}
	
	public string GetLevelNameFromDatabaseId(int in_databaseId) {
		foreach(LevelData l in levels)
			if (l.levelDatabaseId == in_databaseId)
				return l.levelName;

		return String.Empty;
	}
	
	/// <summary>
	/// Gets the database id corresponding to the objective type received.
	/// </summary>
	/// <returns>The objective database identifier.</returns>
	/// <param name="in_objectiveType">In_objective type.</param>
	public int GetObjectiveDatabaseId(ObjectiveTypes in_objectiveType) {
		// Returns the id of the first matching entry, or 0 when the type has no entry.
		foreach(ObjectiveData o in objectives)
			if (o.objectiveType == (int)in_objectiveType)
				return o.objectiveDatabaseId;

		return 0;
	}
	
	public ObjectiveTypes GetObjectiveTypeFromDatabaseId(int in_databaseId) {
		foreach(ObjectiveData o in objectives)
			if (o.objectiveDatabaseId == in_databaseId && o.objectiveType < 11)
				return (ObjectiveTypes)o.objectiveType;

		return ObjectiveTypes.FastestTime;
	}
	
	public int GetChapterIndex(string in_chapterName) {
		return chapters.FindIndex(p => p.chapterName == in_chapterName);
	}
	
	public string LocalizedLevelName(string in_levelName) {
		// The localization key is the level name prefixed with Level_.
		return Localization.instance.Get("Level_" + in_levelName);
	}
	
	public string LocalizedLevelName(string in_levelName, string in_language) {
		string curLanguage = Localization.instance.currentLanguage;
		// Switches the current language just long enough to read one string, then puts the
		// previous language back.
		Localization.instance.currentLanguage = in_language;
		string ret = Localization.instance.Get("Level_" + in_levelName);
		Localization.instance.currentLanguage = curLanguage;
		return ret;
	}
	
	/// <summary>
	/// Counts per chapter through IsLevelUnlocked, so the first level of each non-empty chapter is
	/// always counted.
	/// </summary>
	public int GetTotalLevelsUnlockedCount() {
		int count = 0;
		for (int cId = 0; cId < chapters.Count; cId++) {
			for (int lId = 0; lId < chapters[cId].levels.Count; lId++) {
				if (IsLevelUnlocked(cId,lId)) {
					count++;
				}
			}
		}
		return count;
	}
	
	private string GetLevelTutorialSaveString(int in_tutorialIndex) {
		return "TutorialDone_" + in_tutorialIndex;
	}
	
	/// <summary>
	/// Tutorial and hand-holding flags pass Vehicles instead of PlayerPrefs as the store name,
	/// keeping them apart from the level flags.
	/// </summary>
	public bool IsLevelTutorialDone(int in_tutorialIndex) {
		string s = GetLevelTutorialSaveString(in_tutorialIndex);
		return Minority.SerializeToFile.PlayerPrefs.GetInt(s, 0, "Vehicles") != 0;
	}
	
	public void SetLevelTutorialDone(int in_tutorialIndex) {
		string s = GetLevelTutorialSaveString(in_tutorialIndex);
		Minority.SerializeToFile.PlayerPrefs.SetInt(s, 1, "Vehicles");
	}
	
	public bool IsHandHoldingDone(string in_prefabName) {
		// The prefab name itself is the key, so it must not clash with other keys in the Vehicles
		// store.
		return Minority.SerializeToFile.PlayerPrefs.GetInt(in_prefabName, 0, "Vehicles") != 0;
	}

	public void SetHandHoldingDone(string in_prefabName) {
		Minority.SerializeToFile.PlayerPrefs.SetInt(in_prefabName, 1, "Vehicles");
	}
}
