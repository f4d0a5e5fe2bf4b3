// Stand-in for the AppLovin ads SDK: no fill unless a test sets fillForTest; events reach the listener object by message.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AppLovin
{
	public static bool fillForTest;

	static bool initialized;
	static string listenerName;
	static bool interstitialLoaded;
	static bool rewardedLoaded;
	static readonly Queue<string> events = new Queue<string>();
	static Messenger messenger;

	public static void InitializeSdk()
	{
		initialized = true;
	}

	public static void SetUnityAdListener(string gameObjectName)
	{
		listenerName = gameObjectName;
	}

	public static void PreloadInterstitial()
	{
		interstitialLoaded = initialized && fillForTest;
		Send(interstitialLoaded ? "LOADEDINTER" : "LOADFAILED");
	}

	public static bool HasPreloadedInterstitial()
	{
		return interstitialLoaded;
	}

	public static void ShowInterstitial()
	{
		if (!interstitialLoaded)
		{
			Send("LOADFAILED");
			return;
		}
		interstitialLoaded = false;
		Send("DISPLAYEDINTER");
		Send("HIDDENINTER");
	}

	public static void LoadRewardedInterstitial()
	{
		rewardedLoaded = initialized && fillForTest;
		Send(rewardedLoaded ? "LOADEDREWARDED" : "LOADREWARDEDFAILED");
	}

	public static bool IsIncentInterstitialReady()
	{
		return rewardedLoaded;
	}

	// A shown rewarded video is watched to the end and its reward approved.
	public static void ShowRewardedInterstitial()
	{
		if (!rewardedLoaded)
		{
			Send("LOADREWARDEDFAILED");
			return;
		}
		rewardedLoaded = false;
		Send("DISPLAYEDREWARDED");
		Send("REWARDAPPROVED");
		Send("HIDDENREWARDED");
	}

	static void Send(string evnt)
	{
		if (messenger == null)
		{
			events.Clear();
			GameObject go = new GameObject("AppLovin");
			UnityEngine.Object.DontDestroyOnLoad(go);
			messenger = go.AddComponent<Messenger>();
		}
		events.Enqueue(evnt);
	}

	// Delivers the events to the listener object on the frame after they happen.
	class Messenger : MonoBehaviour
	{
		void Update()
		{
			for (int n = events.Count; n > 0; n--)
			{
				string evnt = events.Dequeue();
				GameObject listener = listenerName == null ? null : GameObject.Find(listenerName);
				if (listener != null)
				{
					listener.SendMessage("onAppLovinEventReceived", evnt);
				}
			}
		}
	}
}
