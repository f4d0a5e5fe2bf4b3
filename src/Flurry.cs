/*
 * Forwards each analytics call to the FlurryAndroid method of the same purpose, with the same
 * arguments. The session start passes only the Android key, with both flags false.
 */
using UnityEngine;
using System.Collections.Generic;

public static class Flurry
{
	public static void StartSession(string androidApiKey, string iosApiKey)
	{
		FlurryAndroid.onStartSession(androidApiKey, false, false);
	}

	public static void LogEvent(string eventName)
	{
		FlurryAndroid.logEvent(eventName);
	}

	public static void LogEvent(string eventName, bool isTimed)
	{
		FlurryAndroid.logEvent(eventName, isTimed);
	}

	public static void LogEvent(string eventName, Dictionary<string, string> parameters)
	{
		FlurryAndroid.logEvent(eventName, parameters);
	}

	public static void LogEvent(string eventName, Dictionary<string, string> parameters, bool isTimed)
	{
		FlurryAndroid.logEvent(eventName, parameters, isTimed);
	}

	public static void EndTimedEvent(string eventName)
	{
		FlurryAndroid.endTimedEvent(eventName);
	}

	public static void SetUserId(string userId)
	{
		FlurryAndroid.setUserID(userId);
	}
}
