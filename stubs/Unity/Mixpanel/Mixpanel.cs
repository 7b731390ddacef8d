// Stand-in for the Mixpanel analytics plug-in: keeps the token, the distinct id and the super and people properties
// the callers set; no event or property is sent.
using System.Collections.Generic;

public static class Mixpanel
{
	public static string Token;
	public static string DistinctID;
	public static Dictionary<string, object> SuperProperties = new Dictionary<string, object>();
	public static Dictionary<string, object> PeopleProperties = new Dictionary<string, object>();

	public static void SendEvent(string eventName, IDictionary<string, object> properties)
	{
	}

	public static void SendPeopleProperties()
	{
	}
}
