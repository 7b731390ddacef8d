using UnityEngine;

// Registers with the GameManager, which tells it when a level has loaded: the memory the previous
// level left behind is freed then, before the run, rather than in the middle of it.
public class PerformanceHelper : MonoBehaviour
{
	void Start()
	{
		GameManager.Instance.RegisterPerformanceHelper(this);
	}

	public void LevelLoaded()
	{
		Resources.UnloadUnusedAssets();
		System.GC.Collect();
	}
}
