// Stand-in for Prime31's FlurryAndroid analytics plugin: keeps the session, user and every event it is sent.
using System.Collections.Generic;

public static class FlurryAndroid
{
	public class LoggedEvent
	{
		public string name;
		public Dictionary<string, string> parameters;
		public bool isTimed;
		public bool ended;
	}

	public static string apiKey;
	public static string userId;
	public static readonly List<LoggedEvent> events = new List<LoggedEvent>();

	/// <summary>
	/// No Flurry session is started here and the two ads flags are ignored; only the key is kept.
	/// </summary>
	public static void onStartSession(string apiKey, bool initializeInAppAds, bool enableTestAds)
	{
		FlurryAndroid.apiKey = apiKey;
	}

	public static void logEvent(string eventName)
	{
		logEvent(eventName, null, false);
	}

	public static void logEvent(string eventName, bool isTimed)
	{
		logEvent(eventName, null, isTimed);
	}

	public static void logEvent(string eventName, Dictionary<string, string> parameters)
	{
		logEvent(eventName, parameters, false);
	}

	public static void logEvent(string eventName, Dictionary<string, string> parameters, bool isTimed)
	{
		events.Add(new LoggedEvent { name = eventName, parameters = parameters == null ? null : new Dictionary<string, string>(parameters), isTimed = isTimed });
	}

	/// <summary>Ends the latest open timed event of that name.</summary>
	public static void endTimedEvent(string eventName)
	{
		LoggedEvent e = events.FindLast(x => x.name == eventName && x.isTimed && !x.ended);
		if (e != null)
			e.ended = true;
	}

	public static void setUserID(string userId)
	{
		FlurryAndroid.userId = userId;
	}
}
