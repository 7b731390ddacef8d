// Stand-in for the Google Cloud Messaging plug-in: keeps the callbacks; registering can't reach the service, so it
// answers the error callback (on the next frame) and the device stays unregistered; no message ever arrives.
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

public static class GCM
{
	private static Action<string> errorCallback;
	private static Action<Dictionary<string, object>> messageCallback;
	private static Action<string> registeredCallback;
	private static Action<string> unregisteredCallback;
	private static Action<int> deleteMessagesCallback;

	public static void Initialize()
	{
	}

	public static void SetErrorCallback(Action<string> callback)
	{
		errorCallback = callback;
	}

	public static void SetMessageCallback(Action<Dictionary<string, object>> callback)
	{
		messageCallback = callback;
	}

	public static void SetRegisteredCallback(Action<string> callback)
	{
		registeredCallback = callback;
	}

	public static void SetUnregisteredCallback(Action<string> callback)
	{
		unregisteredCallback = callback;
	}

	public static void SetDeleteMessagesCallback(Action<int> callback)
	{
		deleteMessagesCallback = callback;
	}

	public static void Register(params string[] senderIds)
	{
		Player.RunOnMainThread(() =>
		{
			if (errorCallback != null)
				errorCallback("SERVICE_NOT_AVAILABLE");
		});
	}

	public static void Unregister()
	{
	}

	public static bool IsRegistered()
	{
		return false;
	}

	public static string GetRegistrationId()
	{
		return string.Empty;
	}
}
