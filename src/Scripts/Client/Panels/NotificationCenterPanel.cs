/*
 * Queues text messages and shows them one at a time on a banner. Each banner slides in, stays for
 * displayTime seconds, then slides out over transitionTime seconds. QueueNotification appends a
 * message and starts showing only when the banner is hidden. Update drives the Showing, Hiding and
 * then next-or-Hidden cycle, with notifications[0] always the message on screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NotificationCenterPanel : BasePanel
{
	private class NotificationData
	{
		public string text;
		/// <summary>
		/// Time.time at the start of the current phase, reset when the message is shown and again
		/// when it starts hiding.
		/// </summary>
		public float baseTime;
	}
	private enum NotificationState
	{
		Hidden,
		Showing,
		Hiding
	}
	public GameObject bannerObject;
	public UILabel bannerLabel;
	private NotificationCenterPanel.NotificationState state;
	private List<NotificationCenterPanel.NotificationData> notifications = new List<NotificationCenterPanel.NotificationData>();
	private Vector3 hiddenPosition;
	private Vector3 displayedPosition;
	public float displayTime = 3f;
	public float transitionTime = 0.5f;
	protected override void Awake()
	{
		base.Awake();
		// Both positions keep the banner's x and z. Only y differs: 100 when hidden and -100 when
		// displayed.
		this.displayedPosition = (this.hiddenPosition = this.bannerObject.transform.position);
		this.hiddenPosition.y = 100f;
		this.displayedPosition.y = -100f;
		this.bannerObject.transform.position = this.hiddenPosition;
		this.bannerObject.SetActive(false);
	}
	private void ShowNextNotification()
	{
		this.bannerLabel.text = this.notifications[0].text;
		this.notifications[0].baseTime = Time.time;
		this.state = NotificationCenterPanel.NotificationState.Showing;
		this.bannerObject.SetActive(true);
		TweenPositionFromTo.Begin(this.bannerObject, this.transitionTime, this.hiddenPosition, this.displayedPosition);
		// Refreshes the current panel each time a message starts showing.
		MainMenuManager.instance.RefreshCurrentPanel();
	}
	public void QueueNotification(string in_text)
	{
		NotificationCenterPanel.NotificationData notificationData = new NotificationCenterPanel.NotificationData();
		notificationData.text = in_text;
		this.notifications.Add(notificationData);
		if (this.state == NotificationCenterPanel.NotificationState.Hidden)
		{
			this.ShowNextNotification();
		}
	}
	public void QueueLocalizedNotification(string in_localizedKey, ArrayList in_args)
	{
		if (in_args.Count > 0)
		{
			// Placeholders are numbered from 1: "%1$@" takes the first argument, "%2$@" the
			// second, and so on. The key string itself is the text; it is not looked up.
			for (int i = 1; i <= in_args.Count; i++)
			{
				in_localizedKey = in_localizedKey.Replace("%" + i.ToString() + "$@", in_args[i - 1].ToString());
			}
		}
		this.QueueNotification(in_localizedKey);
	}
	private void Update()
	{
		if (this.state == NotificationCenterPanel.NotificationState.Showing && Time.time - this.notifications[0].baseTime > this.displayTime)
		{
			this.notifications[0].baseTime = Time.time;
			this.state = NotificationCenterPanel.NotificationState.Hiding;
			TweenPositionFromTo.Begin(this.bannerObject, this.transitionTime, this.displayedPosition, this.hiddenPosition);
		}
		else
		{
			if (this.state == NotificationCenterPanel.NotificationState.Hiding && Time.time - this.notifications[0].baseTime > this.transitionTime)
			{
				this.notifications.RemoveAt(0);
				if (this.notifications.Count > 0)
				{
					this.ShowNextNotification();
				}
				else
				{
					this.state = NotificationCenterPanel.NotificationState.Hidden;
					this.bannerObject.SetActive(false);
				}
			}
		}
	}
}
