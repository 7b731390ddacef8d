// Stand-in for the Tapjoy plug-in (offer wall ads): nothing connects and no view is shown, so no view ever closes.
using System;

public enum TapjoyViewType
{
	OFFERWALL,
	FULLSCREEN_AD,
	VIDEO_AD
}

public static class TapjoyPlugin
{
	public static event Action<TapjoyViewType> viewClosed;

	public static void RequestTapjoyConnect(string appID, string secretKey)
	{
	}

	public static void SetUserID(string userID)
	{
	}

	public static void ShowOffers()
	{
	}
}
