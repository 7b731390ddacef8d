// Stand-in for the Everyplay gameplay-recording SDK: keeps whether it is recording; nothing is captured or sent, and
// its views (Show, PlayLastRecording) close as soon as they open (WasClosed on the next frame).
using System;
using UnityEngine;
using UnityEngine.Hosting;

public class Everyplay : MonoBehaviour
{
	private static Everyplay sharedInstance;
	private bool recording;

	public event Action WasClosed;

	public static Everyplay SharedInstance
	{
		get
		{
			if (sharedInstance == null || sharedInstance.gameObject == null)
			{
				GameObject gameObject = new GameObject("Everyplay");
				DontDestroyOnLoad(gameObject);
				sharedInstance = gameObject.AddComponent<Everyplay>();
			}
			return sharedInstance;
		}
	}

	public void StartRecording()
	{
		recording = true;
	}

	public void StopRecording()
	{
		recording = false;
	}

	public bool IsRecording()
	{
		return recording;
	}

	public void SetMetadata(string key, object val)
	{
	}

	public void PlayLastRecording()
	{
		OpenAndClose();
	}

	public void Show()
	{
		OpenAndClose();
	}

	private void OpenAndClose()
	{
		Player.RunOnMainThread(() =>
		{
			if (this != null && WasClosed != null)
				WasClosed();
		});
	}
}
