// The start: does the Unity player's part. Makes the data folder, loads the game's resources and its first scene, runs
// the frame loop at the fixed step and reads one command a line from standard input or from a command file.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Hosting;

public static class Program
{
	public static int Main(string[] in_args)
	{
		string dataFolder = in_args.Length > 0 ? in_args[0] : Path.Combine(Directory.GetCurrentDirectory(), "data");
		TextReader commands = in_args.Length > 1 ? new StreamReader(in_args[1]) : Console.In;
		Start(dataFolder);
		string line;
		while (!Player.quitRequested && (line = commands.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				continue;
			Console.WriteLine("> " + line);
			if (!Execute(line))
				break;
		}
		if (Player.quitRequested)
			Console.WriteLine("the game quit");
		Quit();
		return 0;
	}

	// The player's quit: as on a phone, the scene's objects hear the game go to the background, then the quit.
	public static void Quit()
	{
		foreach (string message in new[] { "OnApplicationPause", "OnApplicationQuit" })
		{
			foreach (GameObject gameObject in Player.LiveGameObjects())
			{
				if (gameObject.activeInHierarchy)
					gameObject.SendMessage(message, message == "OnApplicationPause" ? true : null, SendMessageOptions.DontRequireReceiver);
			}
		}
	}

	// A new player on the data folder: the resources, the first scene, and its first frame.
	public static void Start(string in_dataFolder)
	{
		Directory.CreateDirectory(in_dataFolder);
		Player.Reset();
		Application.persistentDataPath = in_dataFolder;
		Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
		Player.levelLoader = Level.Load;
		SceneBuilder scene = new SceneBuilder();
		Player.BeginLoad();
		try
		{
			Prefabs.Register(scene);
			StartupScene.Build(scene);
		}
		finally
		{
			Player.EndLoad();
		}
		Player.Frame();
	}

	// Runs one command; false on quit.
	public static bool Execute(string in_line)
	{
		return Commands.Execute(in_line);
	}

	public static string Screen()
	{
		return Commands.Screen();
	}
}
