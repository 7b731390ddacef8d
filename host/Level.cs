// The levels' scenes, as Application.LoadLevelAdditive would load them: one blank placeholder for any level of the
// catalogue, holding only what the code looks up in a level: its camera configuration with a short intro path (pausing
// and turning at its points), a camera trigger, the world limits that bound the camera, a ground, the gears and the gift
// to grab, and the level's end (tagged "Objective") that a run reaches to succeed.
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
		IntroCameraPause[] pauses = { IntroCameraPause.Short, IntroCameraPause.Medium, IntroCameraPause.Long };
		string[] contexts = { null, "LookRight", "ZoomOut" };
		for (int i = 0; i < pathPoints.Length; i++)
		{
			CameraPathPoint point = scene.Add<CameraPathPoint>("CameraPathPoint_" + i, cameraConfigurations.transform);
			point.transform.position = pathPoints[i];
			point.pause = pauses[i];
			if (contexts[i] != null)
				point.context.conditions.Add(contexts[i]);
			introPath.points.Add(point);
		}

		// Halfway, a trigger that turns the camera to the level's own camera while the vehicle is in it.
		CameraTrigger cameraTrigger = scene.Add<CameraTrigger>("CameraTrigger", root.transform);
		cameraTrigger.transform.position = new Vector3(EndDistance * 0.5f, 1f, 0f);
		cameraTrigger.transform.localScale = new Vector3(4f, 6f, 4f);
		cameraTrigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
		cameraTrigger.targetCamera = scene.Add<Camera>("TriggerCamera", cameraTrigger.transform);
		cameraTrigger.targetCamera.enabled = false;
		cameraTrigger.targetCamera.transform.position = new Vector3(EndDistance * 0.5f, 8f, -20f);
		cameraTrigger.context.conditions.Add("HugeZoomOut");

		scene.Child("TopLeftWorldLimit", root.transform).transform.position = new Vector3(-10f, 15f, 0f);
		scene.Child("BottomRightWorldLimit", root.transform).transform.position = new Vector3(EndDistance + 20f, -5f, 0f);

		GameObject ground = scene.Child("Ground", root.transform);
		ground.transform.position = new Vector3(EndDistance * 0.5f, -1.5f, 0f);
		ground.transform.localScale = new Vector3(EndDistance + 40f, 1f, 4f);
		ground.AddComponent<BoxCollider>();
		ground.AddComponent<MeshRenderer>();

		// The three gears and the gift along the way: triggers that the vehicle grabs.
		string[] collectibles = { "GearEasy", "GearMedium", "GearHard", "Gift" };
		for (int i = 0; i < collectibles.Length; i++)
		{
			Collectible collectible = scene.Add<Collectible>(collectibles[i], root.transform);
			collectible.collectibleType = i < 3 ? CollectibleType.ReachTheEnd : CollectibleType.PartUnlock;
			collectible.difficulty = i < 3 ? (CollectibleDifficulty)i : CollectibleDifficulty.Collectible_Gear_None;
			collectible.soundType = (Collectible.CollectibleSoundType)i;
			collectible.transform.position = new Vector3(EndDistance * (i + 1) / 5f, 2f + i, 0f);
			collectible.gameObject.AddComponent<BoxCollider>().isTrigger = true;
			collectible.collectedMaterial = new Material(Shader.Find("Diffuse"));
			scene.Add<MeshRenderer>("Mesh", collectible.transform).sharedMaterial = new Material(Shader.Find("Diffuse"));
		}

		GameObject levelEnd = scene.Child("LevelEnd", root.transform);
		levelEnd.tag = "Objective";
		levelEnd.transform.position = new Vector3(EndDistance, 1f, 0f);
		levelEnd.transform.localScale = new Vector3(1f, 6f, 4f);
		levelEnd.AddComponent<BoxCollider>().isTrigger = true;

		scene.Fill();
	}
}
