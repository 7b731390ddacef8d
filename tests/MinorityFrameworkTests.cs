/*
 * Tests the framework's file-backed PlayerPrefs sections and Util's singleton lookups. Each test
 * starts from a reset player and a new temporary persistent data path, so files written by one
 * test are never read by another.
 */
using System;
using System.IO;
using Minority;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;
using SectionPrefs = Minority.SerializeToFile.PlayerPrefs;

// The studio framework the game stands on: PlayerPrefs in sections kept in files, Util's singletons.
public class MinorityFrameworkTests
{
	public class SingletonProbe : MonoBehaviour
	{
		public int value;
	}

	/// <summary>
	/// The engine is reset before the path is set; the folder is returned so a test can list the
	/// files its sections wrote.
	/// </summary>
	private static string FreshEngine()
	{
		Player.Reset();
		string folder = Path.Combine(Path.GetTempPath(), "minority-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		Application.persistentDataPath = folder;
		return folder;
	}

	[Fact]
	public void SectionsKeepTheirOwnValuesAcrossAnUnloadAndALoad()
	{
		string folder = FreshEngine();

		// The same key holds a separate value in each section. A key written only to named
		// sections is not found by HasKey without a section.
		SectionPrefs.SetInt("RemainingCoins", 12, "Currency_1");
		SectionPrefs.SetInt("RemainingCoins", 3, "Currency_2");
		SectionPrefs.SetString("CarName", "Buggy", "Vehicles");
		SectionPrefs.SetFloat("Volume", 0.5f);
		SectionPrefs.SaveSection("Vehicles");
		SectionPrefs.SaveAllSections();

		// Currency_1 is unloaded and loaded back from its file. Vehicles stays unloaded, yet its
		// value is still expected to be read from what was saved.
		SectionPrefs.UnloadSection("Currency_1");
		SectionPrefs.UnloadSection("Vehicles");
		SectionPrefs.LoadSection("Currency_1");

		Assert.Equal(12, SectionPrefs.GetInt("RemainingCoins", 0, "Currency_1"));
		Assert.Equal(3, SectionPrefs.GetInt("RemainingCoins", 0, "Currency_2"));
		Assert.Equal("Buggy", SectionPrefs.GetStringForSection("CarName", "Vehicles"));
		Assert.Equal(0.5f, SectionPrefs.GetFloat("Volume", 0f));
		Assert.False(SectionPrefs.HasKey("RemainingCoins"));
		Assert.False(SectionPrefs.HasKey("CarName", "Currency_1"));
		// All subfolders are searched, and files are matched only by the start of their names.
		string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
		Assert.Contains(files, x => Path.GetFileName(x).StartsWith("Currency_1"));
		Assert.Contains(files, x => Path.GetFileName(x).StartsWith("Vehicles"));
	}

	[Fact]
	public void GetSingletonFindsTheOneInTheSceneOrCreatesIt()
	{
		FreshEngine();

		SingletonProbe created = null;
		// The reference starts null: the first call is expected to create a probe, and the second
		// returns the same one.
		SingletonProbe first = Util.GetSingleton(ref created);
		Assert.NotNull(first);
		Assert.Same(first, Util.GetSingleton(ref created));

		Player.Reset();
		// After a reset, a probe already in the scene must be found instead of a new one being
		// created, leaving exactly one.
		SingletonProbe inScene = new GameObject("Probe").AddComponent<SingletonProbe>();
		SingletonProbe found = null;
		Assert.Same(inScene, Util.GetSingleton(ref found));
		Assert.Single(UnityEngine.Object.FindObjectsOfType<SingletonProbe>());
	}

	[Fact]
	public void GetSingletonWithPrefabInstantiatesThePrefabOnlyWhenThereIsNone()
	{
		FreshEngine();
		GameObject prefab = new GameObject("ProbePrefab");
		prefab.AddComponent<SingletonProbe>().value = 7;
		// The prefab is registered under the path the call loads. The result is true only when the
		// prefab was instantiated, and the instance is a copy that carries value 7.
		Player.RegisterResource("Prefabs/Probe", prefab);

		SingletonProbe instance = null;
		Assert.True(Util.GetSingletonWithPrefab(ref instance, "Prefabs/Probe"));
		Assert.Equal(7, instance.value);
		Assert.NotSame(prefab, instance.gameObject);

		SingletonProbe again = null;
		Assert.False(Util.GetSingletonWithPrefab(ref again, "Prefabs/Probe"));
		Assert.Same(instance, again);
	}
}
