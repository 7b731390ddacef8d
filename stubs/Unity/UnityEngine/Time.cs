// Stand-in for UnityEngine.Time (Unity engine): simulated time advanced by the player's frame loop, one fixed step a frame.
namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float fixedTime { get; internal set; }
		public static float realtimeSinceStartup { get; private set; }
		public static int frameCount { get; private set; }
		public static float fixedDeltaTime = 0.02f;
		public static float maximumDeltaTime = 0.3333333f;
		public static float timeScale = 1f;

		internal static void Reset()
		{
			time = 0f;
			deltaTime = 0f;
			unscaledDeltaTime = 0f;
			fixedTime = 0f;
			realtimeSinceStartup = 0f;
			frameCount = 0;
			fixedDeltaTime = 0.02f;
			maximumDeltaTime = 0.3333333f;
			timeScale = 1f;
		}

		internal static void BeginFrame()
		{
			frameCount++;
			unscaledDeltaTime = fixedDeltaTime;
			// Unity reads the real clock here; this grows by one fixed step a frame, whatever the
			// real time.
			realtimeSinceStartup += unscaledDeltaTime;
			deltaTime = Mathf.Min(unscaledDeltaTime, maximumDeltaTime) * timeScale;
			time += deltaTime;
		}
	}
}
