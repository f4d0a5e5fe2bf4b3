using UnityEngine;
using FuseMisc;
using System;
using System.Collections.Generic;

// Handles all FuseBoxx implementation
public static class FuseBoxx
{
	// REWRITE THIS SCRIPT IF ZONEID CHANGES
	private const string defaultZoneId = "YOUR_DEFAULT_ZONE_ID";

	/// <summary>
	/// sessionStarted becomes true only in the SDK's session callback. Preload requests made before
	/// that are remembered in the flags.
	/// </summary>
	private static bool sessionStarted;
	private static bool preloadAdOnSessionStart;

	public static event Action AdWillClose
	{
		add { FuseSDK.AdWillClose += value; }
		remove { FuseSDK.AdWillClose -= value; }
	}

	// Creates FuseBoxx SDK event listeners and starts session
	public static void Init()
	{
		// Each call subscribes the handlers again, so calling Init twice makes every callback run
		// twice.
		sessionStarted = false;

		FuseSDK.SessionStartReceived += SessionStarted;
		FuseSDK.SessionLoginError += SessionLoginError;
		FuseSDK.AdAvailabilityResponse += AdAvailabilityResponse;
		FuseSDK.RewardedAdCompletedWithObject += RewardedAdCompletedWithObject;


		// Start Fuse Session
		try {
			FuseSDK.StartSession();
		} catch (System.Exception e) {
		
			// If StartSession throws, sessionStarted stays false. Ads then report unavailable, and
			// show calls do nothing.
			Debug.LogException(e);

			// only track exception with swrve
			if (MonoSingleton<Analytics>.hasInstance)
			{
				Dictionary<string, string> exceptionData = new Dictionary<string, string>();
				exceptionData["message"] = e.Message;
				MonoSingleton<Analytics>.instance.TrackOnlySwrve("debug.fuseboxx.start_session.exception", exceptionData);
			}
		}
	}

	// Callbacks
	private static void SessionStarted()
	{
		sessionStarted = true;

		// The deferred flags are never cleared, so any later session start preloads again.
		if(preloadAdOnSessionStart)
		{
			PreloadAd();
		}

		if(preloadRewardedVideoOnSessionStart)
		{
			PreloadRewardedVideo();
		}
	}

	private static void SessionLoginError(FuseError error)
	{
		Debug.Log("Fuseboxx session login error " + error);
	}

	// preload an ad with the default zone ID (deferred until the session has started)
	public static void PreloadAd()
	{
		if (!sessionStarted)
		{
			preloadAdOnSessionStart = true;

			return;
		}

		FuseSDK.PreloadAdForZoneID(defaultZoneId);
	}

	public static bool isAdAvailable
	{
		get
		{
			// Before the session starts, this returns false without querying the SDK.
			if (!sessionStarted)
			{
				return false;
			}

			bool adAvailable = FuseSDK.IsAdAvailableForZoneID(defaultZoneId);

			return adAvailable;
		}
	}

	// show ad with default zone ID
	public static void ShowAd()
	{
		// Before the session starts, showing an ad does nothing and gives no callback.
		if (!sessionStarted)
		{
			return;
		}

		FuseSDK.ShowAdForZoneID(defaultZoneId, null);
	}
		

	// ========================== REWARDED VIDEPS

	public static Action didWatchRewardedVideo;

	private static bool preloadRewardedVideoOnSessionStart;

	private const string rewardedVideoZoneId = "YOUR_REWARDED_VIDEO_ZONE_ID";
	
	// preload a rewarded video with the rewarded zone ID (deferred until the session has started)
	public static void PreloadRewardedVideo()
	{
		if (!sessionStarted)
		{
			preloadRewardedVideoOnSessionStart = true;
			
			return;
		}
		
		FuseSDK.PreloadAdForZoneID(rewardedVideoZoneId);
	}
	
	public static bool isRewardedVideoAvailable
	{
		get
		{
			if (!sessionStarted)
			{
				return false;
			}
			
			// A rewarded video needs the zone to be a rewarded zone and also to have an ad loaded.
			bool hasRewardedZoneID = FuseSDK.ZoneHasRewarded(rewardedVideoZoneId);
			bool adAvailable = FuseSDK.IsAdAvailableForZoneID(rewardedVideoZoneId);

			return hasRewardedZoneID && adAvailable;
		}
	}
	
	// show rewarded video with the rewarded zone ID
	public static void ShowRewardedVideo()
	{
		if (!sessionStarted)
		{
			return;
		}
		
		// Pre-roll and post-roll are turned off. The values are the strings that bool.ToString
		// produces.
		Dictionary<string, string> rewardedAdOptions = new Dictionary<string, string>()
		{
			{ Constants.RewardedAdOptionKey_ShowPreRoll, false.ToString() },
			{ Constants.RewardedAdOptionKey_ShowPostRoll, false.ToString() }
		};

		FuseSDK.ShowAdForZoneID(rewardedVideoZoneId, rewardedAdOptions);
	}

	private static void AdAvailabilityResponse(bool isAdAvailable, FuseError error)
	{
	}

	private static void RewardedAdCompletedWithObject(RewardedInfo rewardedInfo)
	{
		// Holds at most one handler: assigning it replaces the previous one, and null means nobody
		// is told.
		if (didWatchRewardedVideo != null)
		{
			didWatchRewardedVideo();
		}
	}
}
