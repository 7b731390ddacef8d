// Stand-in for UnityEngine.Debug (Unity engine): the log goes to standard error; drawing is the renderer's part (none).
using System;

namespace UnityEngine
{
	public static class Debug
	{
		// The host or a test may listen to what is logged (the type is "Log", "Warning", "Error" or "Exception").
		public static event Action<string, string> logged;

		private static void Write(string in_type, object in_message)
		{
			string text = in_message == null ? "Null" : in_message.ToString();
			Console.Error.WriteLine(in_type == "Log" ? text : in_type + ": " + text);
			if (logged != null)
				logged(in_type, text);
		}

		public static void Log(object in_message)
		{
			Write("Log", in_message);
		}

		public static void LogWarning(object in_message)
		{
			Write("Warning", in_message);
		}

		public static void LogError(object in_message)
		{
			Write("Error", in_message);
		}

		public static void LogException(Exception in_exception)
		{
			Write("Exception", in_exception);
		}

		public static void DrawLine(Vector3 in_start, Vector3 in_end, Color in_color, float in_duration)
		{
		}
	}

	public static class Gizmos
	{
		public static Color color { get; set; }
		public static Matrix4x4 matrix { get; set; }

		public static void DrawLine(Vector3 in_from, Vector3 in_to)
		{
		}

		public static void DrawWireCube(Vector3 in_center, Vector3 in_size)
		{
		}

		public static void DrawWireSphere(Vector3 in_center, float in_radius)
		{
		}
	}
}
