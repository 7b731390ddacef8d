// Stand-in for Prime31's Facebook plug-in (FacebookAndroid, FacebookManager, Prime31.Facebook): a session that opens on
// log-in as the user of the FACEBOOK_USER environment variable ("ID:First Last[,ID:First Last]...": the user, then
// the friends), or is cancelled without it; graph answers and dialogs come from that setting; nothing is sent.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Hosting;

namespace Prime31
{
	/// <summary>
	/// Log-in, dialog and graph answers are handed to Player.RunOnMainThread rather than given
	/// inside the call. The user and friends read from FACEBOOK_USER at log-in stay in static
	/// fields until logout. AnswerGraph serves only "me", "me/friends" and a friend's id from them;
	/// Prime31 would send these requests to Facebook.
	/// </summary>
	public enum HTTPVerb
	{
		GET
	}

	public class Facebook
	{
		private static readonly Facebook shared = new Facebook();

		public static Facebook instance
		{
			get { return shared; }
		}

		public void getFriends(Action<string, object> completionHandler)
		{
			graphRequest("me/friends", HTTPVerb.GET, completionHandler);
		}

		public void graphRequest(string graphPath, HTTPVerb httpMethod, Action<string, object> completionHandler)
		{
			string error;
			object result = FacebookAndroid.AnswerGraph(graphPath, out error);
			Player.RunOnMainThread(() =>
			{
				if (completionHandler != null)
					completionHandler(error, result);
			});
		}
	}
}

public enum FacebookSessionLoginBehavior
{
	UseSystemAccountIfPresent,
	ForcingWebView
}

public static class FacebookManager
{
	public static event Action sessionOpenedEvent;
	public static event Action<string> loginFailedEvent;
	public static event Action<string> dialogCompletedWithUrlEvent;

	internal static void OnSessionOpened()
	{
		if (sessionOpenedEvent != null)
			sessionOpenedEvent();
	}

	internal static void OnLoginFailed(string in_error)
	{
		if (loginFailedEvent != null)
			loginFailedEvent(in_error);
	}

	internal static void OnDialogCompleted(string in_url)
	{
		if (dialogCompletedWithUrlEvent != null)
			dialogCompletedWithUrlEvent(in_url);
	}
}

public static class FacebookAndroid
{
	private sealed class Person
	{
		internal string id;
		internal string firstName;
		internal string lastName;

		internal string name
		{
			get { return (firstName + " " + lastName).Trim(); }
		}
	}

	private static Person sessionUser;
	private static List<Person> sessionFriends = new List<Person>();
	private static int nextDialogId = 1;

	public static void init(bool printKeyHash)
	{
	}

	public static bool isSessionValid()
	{
		return sessionUser != null;
	}

	public static void login()
	{
		List<Person> people = ReadSetting();
		Player.RunOnMainThread(() =>
		{
			if (people.Count == 0)
			{
				FacebookManager.OnLoginFailed("User canceled log in");
				return;
			}
			sessionUser = people[0];
			sessionFriends = people.GetRange(1, people.Count - 1);
			FacebookManager.OnSessionOpened();
		});
	}

	public static void logout()
	{
		sessionUser = null;
		sessionFriends = new List<Person>();
	}

	// The dialog is shown and completed at once; without a session it is cancelled (an answer with no id).
	public static void showDialog(string dialogType, Dictionary<string, string> parameters)
	{
		string url = "fbconnect://success";
		if (sessionUser != null && dialogType == "feed")
			url += "?post_id=" + sessionUser.id + "_" + nextDialogId++;
		else if (sessionUser != null && dialogType == "apprequests")
		{
			url += "?request=" + nextDialogId++;
			string to;
			if (parameters != null && parameters.TryGetValue("to", out to))
			{
				string[] ids = to.Split(',');
				for (int i = 0; i < ids.Length; i++)
					url += "&to%5B" + i + "%5D=" + Uri.EscapeDataString(ids[i].Trim());
			}
		}
		Player.RunOnMainThread(() => FacebookManager.OnDialogCompleted(url));
	}

	// The graph's answer, as the plug-in hands it on: JSON objects as Hashtable, arrays as ArrayList.
	internal static object AnswerGraph(string in_path, out string out_error)
	{
		out_error = null;
		if (sessionUser == null)
		{
			out_error = "An active access token must be used to query information about the current user.";
			return null;
		}
		string path = (in_path ?? string.Empty).Trim('/');
		int query = path.IndexOf('?');
		if (query >= 0)
			path = path.Substring(0, query);
		if (path == "me")
			return ToHashtable(sessionUser);
		if (path == "me/friends")
		{
			ArrayList data = new ArrayList();
			foreach (Person friend in sessionFriends)
				data.Add(ToHashtable(friend));
			Hashtable result = new Hashtable();
			result["data"] = data;
			return result;
		}
		foreach (Person friend in sessionFriends)
		{
			if (friend.id == path)
				return ToHashtable(friend);
		}
		out_error = "Unsupported request: " + in_path;
		return null;
	}

	private static Hashtable ToHashtable(Person in_person)
	{
		Hashtable result = new Hashtable();
		result["id"] = in_person.id;
		result["name"] = in_person.name;
		result["first_name"] = in_person.firstName;
		result["last_name"] = in_person.lastName;
		return result;
	}

	private static List<Person> ReadSetting()
	{
		List<Person> people = new List<Person>();
		string setting = Environment.GetEnvironmentVariable("FACEBOOK_USER");
		if (string.IsNullOrWhiteSpace(setting))
			return people;
		foreach (string entry in setting.Split(','))
		{
			int colon = entry.IndexOf(':');
			if (colon <= 0)
			{
				Debug.LogWarning("FACEBOOK_USER: '" + entry + "' is not ID:First Last");
				continue;
			}
			Person person = new Person();
			person.id = entry.Substring(0, colon).Trim();
			string name = entry.Substring(colon + 1).Trim();
			int space = name.IndexOf(' ');
			person.firstName = space < 0 ? name : name.Substring(0, space);
			person.lastName = space < 0 ? string.Empty : name.Substring(space + 1).Trim();
			people.Add(person);
		}
		return people;
	}
}
