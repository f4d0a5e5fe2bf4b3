// Stand-in for the Fuse ads SDK: sessions start, but zones have no fill unless a test sets fillForTest.
using System;
using System.Collections.Generic;
using FuseMisc;
using UnityEngine;

public static class FuseSDK
{
	public static bool fillForTest;
	// Zones configured on the network's dashboard as rewarded.
	public static readonly HashSet<string> rewardedZonesForTest = new HashSet<string>();

	public static event Action SessionStartReceived;
	public static event Action<FuseError> SessionLoginError;
	public static event Action<bool, FuseError> AdAvailabilityResponse;
	public static event Action<RewardedInfo> RewardedAdCompletedWithObject;
	public static event Action AdWillClose;

	static readonly HashSet<string> loadedZones = new HashSet<string>();
	static readonly Queue<Action> answers = new Queue<Action>();
	static Answerer answerer;

	public static void StartSession()
	{
		Later(() =>
		{
			if (SessionStartReceived != null)
			{
				SessionStartReceived();
			}
		});
	}

	public static void PreloadAdForZoneID(string zoneId)
	{
		Later(() =>
		{
			if (fillForTest)
			{
				loadedZones.Add(zoneId);
			}
			if (AdAvailabilityResponse != null)
			{
				AdAvailabilityResponse(fillForTest, FuseError.NONE);
			}
		});
	}

	public static bool IsAdAvailableForZoneID(string zoneId)
	{
		return loadedZones.Contains(zoneId);
	}

	public static bool ZoneHasRewarded(string zoneId)
	{
		return rewardedZonesForTest.Contains(zoneId);
	}

	// With no ad loaded the SDK closes at once; a rewarded zone's ad is watched to the end.
	public static void ShowAdForZoneID(string zoneId, Dictionary<string, string> options)
	{
		bool shown = loadedZones.Remove(zoneId);
		Later(() =>
		{
			if (shown && ZoneHasRewarded(zoneId) && RewardedAdCompletedWithObject != null)
			{
				RewardedAdCompletedWithObject(new RewardedInfo());
			}
			if (AdWillClose != null)
			{
				AdWillClose();
			}
		});
	}

	static void Later(Action answer)
	{
		if (answerer == null)
		{
			answers.Clear();
			GameObject go = new GameObject("FuseSDK");
			UnityEngine.Object.DontDestroyOnLoad(go);
			answerer = go.AddComponent<Answerer>();
		}
		answers.Enqueue(answer);
	}

	// Delivers the network's answers on the frame after the request.
	class Answerer : MonoBehaviour
	{
		void Update()
		{
			for (int n = answers.Count; n > 0; n--)
			{
				answers.Dequeue()();
			}
		}
	}
}
