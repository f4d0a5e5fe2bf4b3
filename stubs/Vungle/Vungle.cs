// Stand-in for the Vungle ads SDK: no fill unless a test sets fillForTest; a played ad is watched to the end.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Vungle
{
	// Length in seconds of the ad the network serves.
	const double AdLength = 30.0;

	public static bool fillForTest;

	public static event Action onAdEndedEvent;
	public static event Action<double, double> onAdViewedEvent;

	static bool initialized;
	static readonly Queue<bool> plays = new Queue<bool>();
	static Player player;

	public static void init(string androidAppId, string iosAppId)
	{
		initialized = true;
	}

	public static bool isAdvertAvailable()
	{
		return initialized && fillForTest;
	}

	// The ad ends on the next frame; when one was available it is reported as fully viewed.
	public static void playAd(bool incentivized, string user)
	{
		if (player == null)
		{
			plays.Clear();
			GameObject go = new GameObject("Vungle");
			UnityEngine.Object.DontDestroyOnLoad(go);
			player = go.AddComponent<Player>();
		}
		plays.Enqueue(isAdvertAvailable());
	}

	class Player : MonoBehaviour
	{
		void Update()
		{
			for (int n = plays.Count; n > 0; n--)
			{
				bool viewed = plays.Dequeue();
				if (onAdEndedEvent != null)
				{
					onAdEndedEvent();
				}
				if (viewed && onAdViewedEvent != null)
				{
					onAdViewedEvent(AdLength, AdLength);
				}
			}
		}
	}
}
