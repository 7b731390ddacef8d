// Stand-in for the Flurry ads plug-in: no ad is ever received, so fetching a space fails and displaying one fails
// to render (answered on the next frame, as the plug-in's messages come); nothing is sent.
using System;
using UnityEngine.Hosting;

public enum FlurryAdSize
{
	BANNER_TOP,
	BANNER_BOTTOM,
	FULLSCREEN
}

public static class FlurryPlugin
{
	private const string NoAd = "No ad available (no network)";

	public static event Action<string> spaceDidReceiveAd;
	public static event Action<string, string> spaceDidFailToReceiveAd;
	public static event Action<string, string> spaceDidFailToRender;
	public static event Action<string> spaceWillDismiss;
	public static event Action<string> spaceDidDismiss;

	public static void SetUserID(string userId)
	{
	}

	public static void EnableTestAds(bool enable)
	{
	}

	public static void FetchAdForSpace(string space, FlurryAdSize size)
	{
		Player.RunOnMainThread(() =>
		{
			if (spaceDidFailToReceiveAd != null)
				spaceDidFailToReceiveAd(space, NoAd);
		});
	}

	public static bool AdReadyForSpace(string space)
	{
		return false;
	}

	public static void DisplayAdForSpace(string space)
	{
		Player.RunOnMainThread(() =>
		{
			if (spaceDidFailToRender != null)
				spaceDidFailToRender(space, NoAd);
		});
	}

	public static void RemoveAdFromSpace(string space)
	{
	}
}
