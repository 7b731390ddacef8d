// The start: does the Unity player's part. Makes the data folder, runs the frame loop at the fixed step and reads one
// command a line from standard input or from a command file: wait SECONDS, screen, quit.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Hosting;

public static class Program
{
	private static readonly Stopwatch clock = Stopwatch.StartNew();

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
		return 0;
	}

	public static void Start(string in_dataFolder)
	{
		Directory.CreateDirectory(in_dataFolder);
		Player.Reset();
		Application.persistentDataPath = in_dataFolder;
		Player.Frame();
	}

	// Runs one command; false on quit.
	public static bool Execute(string in_line)
	{
		string[] words = in_line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		switch (words[0])
		{
			case "wait":
				Wait(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
				return true;
			case "screen":
				Console.Write(Screen());
				return true;
			case "quit":
				return false;
			default:
				Console.WriteLine("unknown command: " + words[0]);
				return true;
		}
	}

	// Runs frames for that much game time, no faster than real time.
	public static void Wait(float in_seconds)
	{
		float end = Time.realtimeSinceStartup + in_seconds;
		while (Time.realtimeSinceStartup < end - 1e-4f && !Player.quitRequested)
		{
			Player.Frame();
			int ahead = (int)(Time.realtimeSinceStartup * 1000f - clock.ElapsedMilliseconds);
			if (ahead > 0)
				Thread.Sleep(ahead);
		}
	}

	// What the renderer would show: the active objects at the top of the scene.
	public static string Screen()
	{
		StringBuilder text = new StringBuilder();
		foreach (GameObject gameObject in Player.LiveGameObjects())
		{
			if (gameObject.transform.parent == null && gameObject.activeInHierarchy)
				text.AppendLine(gameObject.name);
		}
		return text.ToString();
	}
}
