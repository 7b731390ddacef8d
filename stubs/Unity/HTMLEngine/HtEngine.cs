// Stand-in for HTMLEngine's HtEngine, Unity3DLogger and NGUIDevice (HTML add-on for NGUI): keeps the device, logger
// and default font that NGUIHTML would render with.
namespace HTMLEngine
{
	public static class HtEngine
	{
		private static NGUI.NGUIDevice device;
		private static Unity3D.Unity3DLogger logger;

		public static string DefaultFontFace { get; set; }
		public static int DefaultFontSize { get; set; }

		public static void RegisterDevice(NGUI.NGUIDevice in_device)
		{
			device = in_device;
		}

		public static void RegisterLogger(Unity3D.Unity3DLogger in_logger)
		{
			logger = in_logger;
		}
	}
}

namespace HTMLEngine.Unity3D
{
	public class Unity3DLogger
	{
	}
}

namespace HTMLEngine.NGUI
{
	public class NGUIDevice
	{
	}
}
