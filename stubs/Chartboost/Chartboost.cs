// Stand-in for the Chartboost ads SDK: no fill unless a test sets fillForTest; a shown ad is closed on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChartboostSDK
{
	/// <summary>
	/// Mimics Chartboost's Unity events with in-memory caches. Only the Default location exists
	/// here, unlike the plugin's many named locations and its way of making one from any name.
	/// </summary>
	public class CBLocation
	{
		public static readonly CBLocation Default = new CBLocation("Default");

		readonly string name;

		CBLocation(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return name;
		}
	}

	public enum CBImpressionError
	{
		NoAdFound
	}

	public class Chartboost : MonoBehaviour
	{
		// Reward granted for a completed rewarded video, as set on the network's dashboard.
		const int RewardedVideoReward = 1;

		public static bool fillForTest;
		// The viewer closes a rewarded video before its end, so it does not complete.
		public static bool closeEarlyForTest;

		public static event Action<CBLocation> didDisplayInterstitial;
		public static event Action<CBLocation> didDismissInterstitial;
		public static event Action<CBLocation> didDisplayMoreApps;
		public static event Action<CBLocation> didClickRewardedVideo;
		public static event Action<CBLocation> didCloseRewardedVideo;
		public static event Action<CBLocation> didDismissRewardedVideo;
		public static event Action<CBLocation> didDisplayRewardedVideo;
		public static event Action<CBLocation, int> didCompleteRewardedVideo;
		public static event Action<CBLocation, CBImpressionError> didFailToLoadRewardedVideo;

		static readonly HashSet<CBLocation> cachedInterstitials = new HashSet<CBLocation>();
		static readonly HashSet<CBLocation> cachedRewardedVideos = new HashSet<CBLocation>();
		static CBLocation shownLocation;
		static bool shownIsRewarded;
		static Chartboost instance;

		void Awake()
		{
			instance = this;
			DontDestroyOnLoad(gameObject);
		}

		// The viewer closes the impression one frame after it appeared.
		void Update()
		{
			if (shownLocation != null)
			{
				Close();
			}
		}

		public static void cacheInterstitial(CBLocation location)
		{
			// With no fill the request is dropped silently, whereas the plugin reports the failed
			// load through didFailToLoadInterstitial, an event this stub does not have.
			if (fillForTest)
			{
				cachedInterstitials.Add(location);
			}
		}

		public static bool hasInterstitial(CBLocation location)
		{
			return cachedInterstitials.Contains(location);
		}

		public static void showInterstitial(CBLocation location)
		{
			if (cachedInterstitials.Remove(location))
			{
				Show(location, false);
			}
		}

		public static void cacheRewardedVideo(CBLocation location)
		{
			if (fillForTest)
			{
				cachedRewardedVideos.Add(location);
			}
			else if (didFailToLoadRewardedVideo != null)
			{
				didFailToLoadRewardedVideo(location, CBImpressionError.NoAdFound);
			}
		}

		public static bool hasRewardedVideo(CBLocation location)
		{
			return cachedRewardedVideos.Contains(location);
		}

		public static void showRewardedVideo(CBLocation location)
		{
			if (cachedRewardedVideos.Remove(location))
			{
				Show(location, true);
			}
			else if (didFailToLoadRewardedVideo != null)
			{
				didFailToLoadRewardedVideo(location, CBImpressionError.NoAdFound);
			}
		}

		public static bool isImpressionVisible()
		{
			return shownLocation != null;
		}

		static void Show(CBLocation location, bool rewarded)
		{
			shownLocation = location;
			shownIsRewarded = rewarded;
			Action<CBLocation> displayed = rewarded ? didDisplayRewardedVideo : didDisplayInterstitial;
			if (displayed != null)
			{
				displayed(location);
			}
			if (instance == null)
			{
				Close();
			}
		}

		static void Close()
		{
			CBLocation location = shownLocation;
			shownLocation = null;
			if (!shownIsRewarded)
			{
				if (didDismissInterstitial != null)
				{
					didDismissInterstitial(location);
				}
				return;
			}
			if (!closeEarlyForTest && didCompleteRewardedVideo != null)
			{
				didCompleteRewardedVideo(location, RewardedVideoReward);
			}
			if (didCloseRewardedVideo != null)
			{
				didCloseRewardedVideo(location);
			}
			if (didDismissRewardedVideo != null)
			{
				didDismissRewardedVideo(location);
			}
		}
	}
}
