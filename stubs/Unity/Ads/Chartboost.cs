// Stand-in for the Chartboost ads plug-in: no interstitial ever loads, so caching or showing one fails (answered on
// the next frame, as the plug-in's messages come); nothing is shown or sent.
using System;
using UnityEngine.Hosting;

public static class ChartboostPlugin
{
	private const string DefaultLocation = "Default";

	public static event Action<string> didFailToLoadInterstitial;
	public static event Action<string> didDismissInterstitial;

	public static void CacheInterstitial()
	{
		FailToLoad();
	}

	public static void ShowInterstitial()
	{
		FailToLoad();
	}

	private static void FailToLoad()
	{
		Player.RunOnMainThread(() =>
		{
			if (didFailToLoadInterstitial != null)
				didFailToLoadInterstitial(DefaultLocation);
		});
	}
}
