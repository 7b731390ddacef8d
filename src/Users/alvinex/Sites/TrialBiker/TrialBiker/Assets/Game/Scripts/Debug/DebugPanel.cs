/*
 * Debug overlay with three toggles: simulated offline mode and simulated long queries on
 * GameServer, and the foreground handshake flag on GameManager, each button rewriting its label
 * with the new state. Pressing D, or a frame with five touches down where one has just begun,
 * flips all three buttons between shown and hidden.
 */
using UnityEngine;

public class DebugPanel : BasePanel
{
	public GameObject simulateOfflineButton;
	public GameObject simulateLongQueriesButton;
	public GameObject foregroundHandshakeButton;
	
	public UILabel simulateOfflineLabel;
	public UILabel simulateLongQueriesLabel;
	public UILabel foregroundHandshakeLabel;
	
	private void OnSimulateOfflineButton()
	{
		GameServer.Instance.simulateOffline = !GameServer.Instance.simulateOffline;
		simulateOfflineLabel.text = "Sim Offline" + "\n" + (GameServer.Instance.simulateOffline ? "ON" : "OFF");
	}
	
	private void OnSimulateLongQueriesButton()
	{
		GameServer.Instance.simulateLongQueries = !GameServer.Instance.simulateLongQueries;
		simulateLongQueriesLabel.text = "Sim Latency" + "\n" + (GameServer.Instance.simulateLongQueries ? "ON" : "OFF");
	}
	
	private void OnForegroundHandshakeButton()
	{
		GameManager.Instance.foregroundHandshakeDisabled = !GameManager.Instance.foregroundHandshakeDisabled;
		// The flag means disabled, so the label reads OFF while it is true.
		foregroundHandshakeLabel.text = "Handshake" + "\n" + (GameManager.Instance.foregroundHandshakeDisabled ? "OFF" : "ON");
	}
	
	private void ToggleDebugButtons()
	{
		simulateOfflineButton.SetActive(!simulateOfflineButton.activeSelf);
		simulateLongQueriesButton.SetActive(!simulateLongQueriesButton.activeSelf);
		foregroundHandshakeButton.SetActive(!foregroundHandshakeButton.activeSelf);
	}

	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.D))
		{
			ToggleDebugButtons();
		}
		else if (Input.touchCount == 5)
		{
			foreach (Touch curTouch in Input.touches)
			{
				if (curTouch.phase == TouchPhase.Began)
				{
					ToggleDebugButtons();
					break;
				}
			}
		}
	}
}
