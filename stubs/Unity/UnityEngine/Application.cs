// Stand-in for UnityEngine.Application, Screen and SystemInfo (Unity engine): a desktop player; levels load through the host.
using System;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11
	}

	public enum NetworkReachability
	{
		NotReachable,
		ReachableViaCarrierDataNetwork,
		ReachableViaLocalAreaNetwork
	}

	public enum SystemLanguage
	{
		English = 10,
		French = 14
	}

	public static class Application
	{
		public static string persistentDataPath = ".";
		public static string streamingAssetsPath = "StreamingAssets";
		public static int targetFrameRate = -1;
		public static SystemLanguage systemLanguage = SystemLanguage.English;
		public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		public static string lastOpenedURL;

		public static RuntimePlatform platform
		{
			// Always WindowsPlayer here, where Unity reports the platform it actually runs on.
			get { return RuntimePlatform.WindowsPlayer; }
		}

		public static bool isEditor
		{
			get { return false; }
		}

		public static bool isPlaying
		{
			get { return true; }
		}

		public static string loadedLevelName { get; internal set; }

		// No browser on this player: the address is noted and printed.
		public static void OpenURL(string in_url)
		{
			lastOpenedURL = in_url;
			Console.Error.WriteLine("OpenURL: " + in_url);
		}

		public static void LoadLevel(string in_name)
		{
			Player.QueueLevel(in_name, false);
		}

		public static void LoadLevelAdditive(string in_name)
		{
			Player.QueueLevel(in_name, true);
		}

		public static void Quit()
		{
			// Only raises the flag that Player.Run stops on, where Unity's player would exit.
			Player.quitRequested = true;
		}
	}

	public static class Screen
	{
		public static int width = 1024;
		public static int height = 768;
	}

	public static class SystemInfo
	{
		public static string operatingSystem
		{
			get { return Environment.OSVersion.ToString(); }
		}
	}
}
