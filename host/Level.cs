// The levels' scenes, as Application.LoadLevelAdditive would load them: one blank placeholder for any level of the
// catalogue, holding only what the code looks up in a level: its camera configuration with a short intro path, the
// world limits that bound the camera, a ground, and the level's end (tagged "Objective") that a run reaches to succeed.
using UnityEngine;

public static class Level
{
	public const float EndDistance = 40f;

	public static void Load(string in_name)
	{
		if (LevelsManager.Instance.GetLevelData(in_name) == null)
		{
			Debug.LogError("Level '" + in_name + "' couldn't be loaded: it is not in the build");
			return;
		}

		SceneBuilder scene = new SceneBuilder();
		GameObject root = scene.Child(in_name, null);

		LevelCameraConfigurations cameraConfigurations = scene.Add<LevelCameraConfigurations>("LevelCameraConfigurations", root.transform);
		CameraPath introPath = scene.Add<CameraPath>(cameraConfigurations.gameObject);
		introPath.moveSpeed = 20f;
		Vector3[] pathPoints = { new Vector3(EndDistance, 3f, 0f), new Vector3(EndDistance * 0.5f, 4f, 0f), new Vector3(0f, 2f, 0f) };
		for (int i = 0; i < pathPoints.Length; i++)
		{
			CameraPathPoint point = scene.Add<CameraPathPoint>("CameraPathPoint_" + i, cameraConfigurations.transform);
			point.transform.position = pathPoints[i];
			introPath.points.Add(point);
		}

		scene.Child("TopLeftWorldLimit", root.transform).transform.position = new Vector3(-10f, 15f, 0f);
		scene.Child("BottomRightWorldLimit", root.transform).transform.position = new Vector3(EndDistance + 20f, -5f, 0f);

		GameObject ground = scene.Child("Ground", root.transform);
		ground.transform.position = new Vector3(EndDistance * 0.5f, -1.5f, 0f);
		ground.transform.localScale = new Vector3(EndDistance + 40f, 1f, 4f);
		ground.AddComponent<BoxCollider>();
		ground.AddComponent<MeshRenderer>();

		GameObject levelEnd = scene.Child("LevelEnd", root.transform);
		levelEnd.tag = "Objective";
		levelEnd.transform.position = new Vector3(EndDistance, 1f, 0f);
		levelEnd.transform.localScale = new Vector3(1f, 6f, 4f);
		levelEnd.AddComponent<BoxCollider>().isTrigger = true;

		scene.Fill();
	}
}
