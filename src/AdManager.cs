/*
 * Decides when interstitial ads may show and runs rewarded videos, each drawn from an ordered
 * waterfall of ad network names in GameABTests. Update keeps preloading: when the preload timeout
 * passes and nothing is ready, it moves to the next network index, wrapping to 0, and initialises
 * and caches from it. ShowAd and ShowRewardedVideo set isShowingAd, mute game sound and store a
 * callback. Network close events go to ClosedAd or ClosedRewardedVideo, which unmute, clear the
 * flag, preload again and run the callback once. The daily ad count is kept in GamePrefs, and the
 * day rolls over at 4 o'clock.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


/// <summary>
/// Ad manager, the initialization is handled by Startup() because the instance must be available in Awake() in other objects
/// </summary>
public sealed class AdManager:MonoSingleton<AdManager>
{
	public int numStartedRaces = 0; // number of started races in this installation, used to throttle display of ads in the very beginning
	
	/// <summary>
	/// Set once by InitAdManager; every show, availability and preload path checks these flags, so
	/// a network that is not initialised is skipped.
	/// </summary>
	bool initializedChartboost = false;
	bool initializedFuseboxx = false;
	bool initializedAppLovin = false;
	bool initializedVungle = false;
	
	private enum AppLovinAdState
	{
		NotLoaded,
		Failed,
		Loaded
	}
	
	public bool mayShowAds = true;
	
	public bool isShowingAd { get; private set; }
	
	/// <summary>
	/// Local time of the last interstitial or rewarded video, so a rewarded video also counts
	/// toward the spacing before the next interstitial.
	/// </summary>
	DateTime lastAdTime;
	DateTime lastMissingAdTime; // only logged to avoid flooding analytics with missing ads
	
	/// <summary>
	/// Stored together through GamePrefs; today holds the day of month from GetAdDay, not a full
	/// date.
	/// </summary>
	int numAdsToday;
	int today;
	
	/// <summary>
	/// Kept only while an interstitial is showing and run once by ClosedAd.
	/// </summary>
	Action doAfterAd;
	Action<bool> onFinishRewardedVideo;
	bool appLovinRewardedVideoApproved;
	bool chartboostRewardedVideoCompleted;
	bool isShowingVungleRewardedVideo;
	
	/// <summary>
	/// Updated from AppLovin event strings, because ShowAppLovinAd shows only in the Loaded state.
	/// </summary>
	AppLovinAdState appLovinAdState;
	/// <summary>
	/// UTC stamps that Update compares with the preload timeouts; moving them into the past makes
	/// the next preload attempt come sooner.
	/// </summary>
	DateTime lastTryPreloadAd;
	DateTime lastTryPreloadRewardedVideo;
	
	/// <summary>
	/// -1 means no network tried yet; Update adds one before preloading, so the first attempt uses
	/// index 0.
	/// </summary>
	int currentAdManager = -1;
	int currentRewardedVideoManager = -1;
	
	/// <summary>
	/// Name of the network currently showing, used to preload from it again on close; null means no
	/// show is in progress from this class.
	/// </summary>
	string adManagerShowingAd;
	string rewardedVideoManagerShowingAd;
	
	public static bool areAdsEnabled
	{
		get
		{
			// Ads stay on unless something was bought, though the A/B test or debug settings can
			// turn them back on for buyers.
			return !Purchases.instance.HasBoughtAnything() || GameABTests.enableAdsForBuyers || DebugSettings.instance.alwaysShowAds;
		}
	}
	
	public static bool isTestingAds
	{
		get
		{
			var testing = DebugSettings.instance;
			return testing.alwaysShowAds || !string.IsNullOrEmpty(testing.adManager) || testing.userSelectsAdManagers;
		}
	}
	
	public static bool isVerboseLog
	{
		get
		{
			return isTestingAds;
		}
	}
	
	/// <summary>
	/// A saved count from an earlier day is reset in memory only; the reset is saved the next time
	/// an ad is shown.
	/// </summary>
	protected override void Init ()
	{
		// Preloading of ads work best if we have empty managers at start
		lastAdTime = DateTime.MinValue;
		lastMissingAdTime = DateTime.MinValue;
		lastTryPreloadAd = DateTime.MinValue;
		lastTryPreloadRewardedVideo = DateTime.MinValue;
		
		int savedDay;
		GamePrefs.GetNumAdsDuringDay(out savedDay, out numAdsToday);
		today = GetAdDay(DateTime.Now);
		if (today != savedDay)
		{
			// it is a new day!
			numAdsToday = 0;
		}
		
		DontDestroyOnLoad(gameObject);
	}
	
	public void Startup()
	{
	}
	
	/// <summary>
	/// When no ad is shown, the callback runs at once, so callers can rely on it firing in either
	/// case.
	/// </summary>
	public bool ShowAd(string location = null, Action doAfterAd = null)
	{
		bool shown = DoShowAd(location);
		if (shown)
		{
			this.doAfterAd = doAfterAd;
		}
		else
		{
			if (doAfterAd != null)
			{
				doAfterAd();
			}
		}
		return shown;
	}
	
	/// <summary>
	/// The day rollover runs before the checks so that the daily cap uses the reset count.
	/// </summary>
	bool DoShowAd(string location = null)
	{
		var now = DateTime.Now;
		int day = GetAdDay(now);
		if (today != day)
		{
			// it is a new day!
			today = day;
			numAdsToday = 0;
		}
		
		if (!areAdsEnabled)
		{
			return false;
		}
		
		if (isShowingAd)
		{
			return false;
		}
		
		if (!GameABTests.IsAdLocationEnabled(location) && !DebugSettings.instance.activateAllAdLocations)
		{
			return false;
		}
		
		// alwaysShowAds skips the completed tracks, started races, daily cap and spacing checks,
		// but mayShowAds and isShowingAd still apply.
		if (!DebugSettings.instance.alwaysShowAds)
		{
			if (GameABTests.minCompletedTracksForAds > 0)
			{
				int c;
				int p;
				Divisions.instance.CountCompletedTracks(out c, out p);
				if (c < GameABTests.minCompletedTracksForAds)
				{
					return false;
				}
			}
			if (numStartedRaces < GameABTests.minStartedRacesForAds)
			{
				return false;
			}
			if (numAdsToday >= GameABTests.maxAdsPerDay)
			{
				return false;
			}
			if (TimeUtil.IsUpToDate(now, lastAdTime, GameABTests.secondsBetweenAds))
			{
				return false;
			}
		}
		
		if (!mayShowAds)
		{
			return false;
		}
		
		bool success = false;
		string found = null;
		// The first network in waterfall order that is initialised and has an ad ready wins; names
		// with no matching case are passed over.
		for(int i = 0; i < GameABTests.adWaterfall.Count; i++)
		{
			found = GameABTests.adWaterfall[i];
			switch(found)
			{
			case "chartboost":
				if (initializedChartboost)
				{
					success = ShowChartboostAd();
				}
				break;
			case "fuseboxx":
				if (initializedFuseboxx)
				{
					success = ShowFuseboxxAd();
				}
				break;
			case "applovin":
				if (initializedAppLovin)
				{
					success = ShowAppLovinAd();
				}
				break;
			case "vungle":
				if (initializedVungle)
				{
					success = ShowVungleAd();
				}
				break;
			}
			// The count is saved immediately so the daily cap holds across restarts.
			if (success == true)
			{
				LogVerbose("Show ad at " + location);
				isShowingAd = true;
				adManagerShowingAd = found;
				MuteGameSound();
				lastAdTime = now;
				numAdsToday++;
				GamePrefs.SetNumAdsDuringDay(today, numAdsToday);
				GamePrefs.Save();
				break;
			}
		}
		
		if (success)
		{
			var parameterMap = new Dictionary<string, string>{{"location", location}};
			var flurryParameterMap = new Dictionary<string, object>{{"location", location}};
			
			// track onlySwrve only because of race expected of all events
			Analytics.instance.TrackOnlySwrve("ads.show." + found, null);
			Analytics.instance.TrackOnlyFlurry("ads.show." + found, null);
			Analytics.instance.TrackOnlySwrve("ads.show.any", parameterMap);
			Analytics.instance.TrackOnlyFlurry("ads.show.any", flurryParameterMap);
		}
		else
		{
			// Puts the preload stamp 0.5 s short of the timeout, e.g. with a 30 s timeout it
			// becomes now minus 29.5 s, so Update retries about half a second later.
			lastTryPreloadAd = DateTime.UtcNow.AddSeconds(0.5 - GameABTests.preloadAdTimeout); // preload ads sooner
			// The "none" event is sent at most once per secondsBetweenAds window.
			if (TimeUtil.IsUpToDate(now, lastMissingAdTime, GameABTests.secondsBetweenAds) == false)
			{
				lastMissingAdTime = now;
				Analytics.instance.TrackOnlySwrve("ads.show.none", null);
				Analytics.instance.TrackOnlyFlurry("ads.show.none", null);
			}
		}
		return success;
	}
	
	bool ShowChartboostAd()
	{
		if (ChartboostSDK.Chartboost.hasInterstitial(ChartboostSDK.CBLocation.Default))
		{
			LogVerbose("Show Chartboost ad");
			ChartboostSDK.Chartboost.showInterstitial(ChartboostSDK.CBLocation.Default);
			return true;
		}
		LogVerbose("No Chartboost ad available");
		return false;
	}
	
	bool ShowFuseboxxAd()
	{
		if (FuseBoxx.isAdAvailable)
		{
			LogVerbose("Show Fuseboxx ad");
			FuseBoxx.ShowAd();
			return true;
		}
		LogVerbose("No Fuseboxx ad available");
		return false;
	}
	
	/// <summary>
	/// The state is reset to NotLoaded whether or not an ad was shown, so the next show waits for a
	/// new LOADEDINTER event; after a failed load it asks for a new preload.
	/// </summary>
	bool ShowAppLovinAd()
	{
		bool success = false;
		if (appLovinAdState == AppLovinAdState.Loaded)
		{
			LogVerbose("Show AppLovin ad");
			AppLovin.ShowInterstitial();
			success = true;
		}
		else
		{
			LogVerbose("No AppLovin ad available");
			if (appLovinAdState == AppLovinAdState.Failed)
			{
				// Preloading failed before this, preload a new ad
				AppLovin.PreloadInterstitial();
			}
		}
		appLovinAdState = AppLovinAdState.NotLoaded;
		return success;
	}
	
	bool ShowVungleAd()
	{
		if (Vungle.isAdvertAvailable())
		{
			// Clearing the flag makes VungleAdEnded treat the end of this ad as an interstitial
			// close.
			isShowingVungleRewardedVideo = false;
			Vungle.playAd(false, string.Empty); // Normal ad
			return true;
		}
		return false;
	}
	
	void MuteGameSound()
	{
		GameSoundManager.instance.adIsShowing = true;
	}
	
	void UnmuteGameSound()
	{
		GameSoundManager.instance.adIsShowing = false;
	}
	
	/// <summary>
	/// Backdates the stamp by the full timeout so the next Update runs a preload check.
	/// </summary>
	public void PreloadRewardedVideo()
	{
		lastTryPreloadRewardedVideo = DateTime.UtcNow.AddSeconds(-GameABTests.preloadRewardedVideoTimeout); // preload sooner
	}
	
	/// <summary>
	/// Starts at the given index, wrapping any out-of-range index to 0, and stops at the first name
	/// InitAdManager accepts. It makes at most as many attempts as the waterfall has entries, and
	/// leaves currentRewardedVideoManager on the network it used.
	/// </summary>
	void PreloadRewardedVideo(int rewardedVideoManagerIndex)
	{
		currentRewardedVideoManager = rewardedVideoManagerIndex;
		for(int i = 0; i < GameABTests.rewardedVideoWaterfall.Count; i++)
		{
			if (currentRewardedVideoManager < 0 || currentRewardedVideoManager >= GameABTests.rewardedVideoWaterfall.Count)
			{
				currentRewardedVideoManager = 0;
			}
			string found = GameABTests.rewardedVideoWaterfall[currentRewardedVideoManager];
			if (PreloadRewardedVideo(found))
			{
				break;
			}
			LogVerbose("Unknown rewarded video manager " + found + ", moving to next");
			currentRewardedVideoManager += 1;
		}
	}
	
	/// <summary>
	/// Returns InitAdManager's result; Vungle is initialised here but gets no explicit cache call.
	/// </summary>
	public bool PreloadRewardedVideo(string adManager)
	{
		lastTryPreloadRewardedVideo = DateTime.UtcNow;
		if (isVerboseLog)
		{
			Debug.Log("Try to preload rewarded video from " + adManager);
		}
		var success = InitAdManager(adManager);
		switch(adManager)
		{
		case "chartboost":
			if (initializedChartboost)
			{
				ChartboostSDK.Chartboost.cacheRewardedVideo(ChartboostSDK.CBLocation.Default);
			}
			break;
		case "fuseboxx":
			if (initializedFuseboxx)
			{
				FuseBoxx.PreloadRewardedVideo();
			}
			break;
		case "applovin":
			if (initializedAppLovin)
			{
				AppLovin.LoadRewardedInterstitial();
			}
			break;
		}
		return success;
	}
	
	public bool hasRewardedVideo
	{
		get
		{
			for(int i = 0; i < GameABTests.rewardedVideoWaterfall.Count; i++)
			{
				var adManager = GameABTests.rewardedVideoWaterfall[i];
				switch(adManager)
				{
				case "chartboost":
					if (initializedChartboost && ChartboostSDK.Chartboost.hasRewardedVideo(ChartboostSDK.CBLocation.Default))
						return true;
					break;
				case "fuseboxx":
					if (initializedFuseboxx && FuseBoxx.isRewardedVideoAvailable)
						return true;
					break;
				case "applovin":
					if (initializedAppLovin && AppLovin.IsIncentInterstitialReady())
						return true;
					break;
				case "vungle":
					if (initializedVungle && Vungle.isAdvertAvailable())
						return true;
					break;
				}
			}
			return false;
		}
	}
	
	public bool hasAd
	{
		get
		{
			for(int i = 0; i < GameABTests.adWaterfall.Count; i++)
			{
				var adManager = GameABTests.adWaterfall[i];
				if (HasAd(adManager))
				{
					return true;
				}
			}
			return false;
		}
	}
	
	public bool HasAd(string adManager)
	{
		switch(adManager)
		{
		case "chartboost":
			return initializedChartboost && ChartboostSDK.Chartboost.hasInterstitial(ChartboostSDK.CBLocation.Default);
		case "fuseboxx":
			return initializedFuseboxx && FuseBoxx.isAdAvailable;
		case "applovin":
			return initializedAppLovin && AppLovin.HasPreloadedInterstitial();
		case "vungle":
			return initializedVungle && Vungle.isAdvertAvailable();
		}
		return false;
	}
	
	/// <summary>
	/// Returns the last waterfall name tried. When nothing is shown, that is the last entry (or
	/// null for an empty list) and onFinish(false) runs at once, so the name alone does not signal
	/// success.
	/// </summary>
	public string ShowRewardedVideo(Action<bool> onFinish)
	{
		bool success = false;
		string found = null;
		for(int i = 0; i < GameABTests.rewardedVideoWaterfall.Count && !success; i++)
		{
			found = GameABTests.rewardedVideoWaterfall[i];
			switch(found)
			{
			case "chartboost":
				if (initializedChartboost && ChartboostSDK.Chartboost.hasRewardedVideo(ChartboostSDK.CBLocation.Default))
				{
					chartboostRewardedVideoCompleted = false;
					ChartboostSDK.Chartboost.showRewardedVideo(ChartboostSDK.CBLocation.Default);
					success = true;
				}
				break;
			case "fuseboxx":
				if (initializedFuseboxx && FuseBoxx.isRewardedVideoAvailable)
				{
					FuseBoxx.ShowRewardedVideo();
					success = true;
				}
				break;
			case "applovin":
				if (initializedAppLovin && AppLovin.IsIncentInterstitialReady())
				{
					appLovinRewardedVideoApproved = false;
					AppLovin.ShowRewardedInterstitial();
					success = true;
				}
				break;
			case "vungle":
				if (initializedVungle && Vungle.isAdvertAvailable())
				{
					isShowingVungleRewardedVideo = true;
					Vungle.playAd(true, string.Empty);
					success = true;
				}
				break;
			}
		}
		if (success)
		{
			rewardedVideoManagerShowingAd = found;
			LogVerbose("Show rewarded video from " + found);
			lastAdTime = DateTime.Now;
			isShowingAd = true;
			MuteGameSound();
			onFinishRewardedVideo = onFinish;
			// Mathf.Min(3 - timeout, 0): with a 20 s timeout the stamp becomes now minus 17 s, so
			// the next check comes about 3 s later; with a timeout of 3 s or less the offset is 0.
			lastTryPreloadRewardedVideo = DateTime.UtcNow.AddSeconds(Mathf.Min(3f-GameABTests.preloadRewardedVideoTimeout, 0)); // preload sooner
		}
		else
		{
			onFinish(false);
		}
		return found;
	}
	
	/// <summary>
	/// Follows the same wrap-and-advance walk as the rewarded version, over adWaterfall.
	/// </summary>
	void PreloadAd(int adManagerIndex)
	{
		currentAdManager = adManagerIndex;
		for(int i = 0; i < GameABTests.adWaterfall.Count; i++)
		{
			if (currentAdManager < 0 || currentAdManager >= GameABTests.adWaterfall.Count)
			{
				currentAdManager = 0;
			}
			string found = GameABTests.adWaterfall[currentAdManager];
			if (PreloadAd(found))
			{
				break;
			}
			LogVerbose("Unknown ad manager " + found + ", moving to next");
			currentAdManager += 1;
		}
	}
	
	bool PreloadAd(string adManager)
	{
		lastTryPreloadAd = DateTime.UtcNow;
		if (isVerboseLog)
		{
			Debug.Log("Try to preload ad from " + adManager);
		}
		var success = InitAdManager(adManager);
		switch(adManager)
		{
		case "chartboost":
			if (initializedChartboost)
			{
				ChartboostSDK.Chartboost.cacheInterstitial(ChartboostSDK.CBLocation.Default);
			}
			break;
		case "fuseboxx":
			if (initializedFuseboxx)
			{
				FuseBoxx.PreloadAd();
			}
			break;
		case "applovin":
			if (initializedAppLovin)
			{
				AppLovin.PreloadInterstitial();
			}
			break;
		}
		return success;
	}
	
	/// <summary>
	/// Repeated calls do nothing for a network that is already set up. It returns true for known
	/// names, except that Fuseboxx and AppLovin are refused on HTC One M8 devices when not yet
	/// initialised, and unknown names return false. If Vungle's init throws, the error is logged
	/// and true is still returned, but its flag stays false, so show paths skip it and later calls
	/// try again.
	/// </summary>
	public bool InitAdManager(string adManager)
	{
		switch(adManager)
		{
		case "chartboost":
			if (initializedChartboost == false)
			{
				LogVerbose("Initialize Chartboost");
				var cb = new GameObject("Chartboost");
				cb.AddComponent<ChartboostSDK.Chartboost>();
				ChartboostSDK.Chartboost.didDisplayInterstitial += ChartboostDoNothing;
				ChartboostSDK.Chartboost.didDismissInterstitial += ChartboostDidDismissInterstitial;
				ChartboostSDK.Chartboost.didDisplayMoreApps += ChartboostDoNothing;
				ChartboostSDK.Chartboost.didClickRewardedVideo += ChartboostDoNothing;
				ChartboostSDK.Chartboost.didCloseRewardedVideo += ChartboostDoNothing;
				ChartboostSDK.Chartboost.didCompleteRewardedVideo += ChartboostDidCompleteRewardedVideo;
				ChartboostSDK.Chartboost.didDismissRewardedVideo += ChartboostDidDismissRewardedVideo;
				ChartboostSDK.Chartboost.didDisplayRewardedVideo += ChartboostDoNothing;
				ChartboostSDK.Chartboost.didFailToLoadRewardedVideo += ChartboostDidFailToLoadRewardedVideo;
				initializedChartboost = true;
			}
			return true;
		case "fuseboxx":
			if (initializedFuseboxx == false && isHTCOneM8)
			{
				// We are currently excluding this one because it crashes a lot
				break;
			}
			if (initializedFuseboxx == false)
			{
				LogVerbose("Initialize Fuseboxx");
				FuseBoxx.AdWillClose += ClosedAd;
				FuseBoxx.didWatchRewardedVideo = () => ClosedRewardedVideo(true);
				FuseBoxx.Init();
				initializedFuseboxx = true;
			}
			return true;
		case "applovin":
			if (initializedAppLovin == false && isHTCOneM8)
			{
				break;
			}
			if (initializedAppLovin == false)
			{
				LogVerbose("Initialize AppLovin");
				AppLovin.InitializeSdk();
				AppLovin.SetUnityAdListener("AdManager");
				initializedAppLovin = true;
			}
			return true;
		case "vungle":
			if (initializedVungle == false)
			{
				try
				{
					LogVerbose("Initialize Vungle");
					var appId = "YOUR_VUNGLE_ANDROID_APP_ID";
					var vungleId = "YOUR_VUNGLE_IOS_APP_ID";
					Vungle.init(appId, vungleId);
					Vungle.onAdEndedEvent += VungleAdEnded;
					Vungle.onAdViewedEvent += VungleAdViewed;
					initializedVungle = true;
				}
				catch(Exception e)
				{
					Debug.LogException(e);
				}
			}
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Compares the model name in lower case, matching either the model code or a name containing
	/// "htc", "one" and "m8".
	/// </summary>
	bool isHTCOneM8
	{
		get
		{
			var deviceModel = SystemInfo.deviceModel;
			if (deviceModel == null)
			{
				return false;
			}
			deviceModel = deviceModel.ToLower();
			if (deviceModel.Contains("htc6525lvw"))
			{
				return true;
			}
			else if (deviceModel.Contains("htc") && deviceModel.Contains("one") && deviceModel.Contains("m8"))
			{
				return true;
			}
			return false;
		}
	}
	
	/// <summary>
	/// Sound and isShowingAd are reset first. Without a recorded network the method returns without
	/// running the callback. The callback is cleared before it is invoked, so a ShowAd made from
	/// inside it can store its own.
	/// </summary>
	void ClosedAd()
	{
		LogVerbose("Closed ad");
		UnmuteGameSound();
		isShowingAd = false;
		if (adManagerShowingAd == null)
		{
			return;
		}
		PreloadAd(adManagerShowingAd);
		adManagerShowingAd = null;
		if (this.doAfterAd != null)
		{
			var a = doAfterAd;
			doAfterAd = null;
			a();
		}
	}
	
	/// <summary>
	/// When no rewarded video is left, it preloads from the network just used and sets the stamp so
	/// a check follows about 4 s later if the timeout is longer than that. The callback is cleared
	/// before it is called.
	/// </summary>
	void ClosedRewardedVideo(bool success)
	{
		if (isVerboseLog)
		{
			LogVerbose("Closed rewarded video success=" + success + " hasRewardedVideo=" + hasRewardedVideo);
		}
		if (!hasRewardedVideo)
		{
			PreloadRewardedVideo(rewardedVideoManagerShowingAd);
			lastTryPreloadRewardedVideo = DateTime.UtcNow.AddSeconds(Mathf.Min(4f-GameABTests.preloadRewardedVideoTimeout, 0)); // preload sooner
		}
		UnmuteGameSound();
		isShowingAd = false;
		rewardedVideoManagerShowingAd = null;
		if (onFinishRewardedVideo != null)
		{
			var f = onFinishRewardedVideo;
			onFinishRewardedVideo = null;
			f(success);
		}
	}
	
	/// <summary>
	/// Chartboost's visibility is copied into MasterInput on every frame, even when the
	/// low-resource mode skips preloading.
	/// </summary>
	public void Update()
	{
		if (initializedChartboost)
		{
			bool blockInput = ChartboostSDK.Chartboost.isImpressionVisible();
			if (MasterInput.chartboostBlocksInput != blockInput)
			{
				MasterInput.chartboostBlocksInput = blockInput;
			}
		}
		
		if (MonoSingleton<TurboNet>.instance.useLowResources)
		{
			return;
		}
		
		var now = DateTime.UtcNow;
		// Interstitials are not preloaded while any ad is showing; with ads disabled only the
		// timer is reset, and an empty waterfall is checked again after 1 s.
		if (!isShowingAd && !TimeUtil.IsUpToDate(now, lastTryPreloadAd, GameABTests.preloadAdTimeout))
		{
			if (!areAdsEnabled)
			{
				lastTryPreloadAd = now;
			}
			else if (GameABTests.adWaterfall.Count == 0)
			{
				// No ad managers
				lastTryPreloadAd = now.AddSeconds(1.0f - GameABTests.preloadAdTimeout);
			}
			else
			{
				var loadTime = (now - lastTryPreloadAd).Seconds;
				lastTryPreloadAd = now;
				if (hasAd)
				{
					// Got ad
				}
				else
				{
					if (isVerboseLog && currentAdManager != -1)
					{
						LogVerbose("No ad preloaded in " + loadTime + " seconds, moving to next ad manager");
					}
					// Nothing arrived within the timeout, so the next network is tried; PreloadAd
					// wraps past the end to 0.
					currentAdManager += 1;
					PreloadAd(currentAdManager);
				}
			}
		}
		if (!TimeUtil.IsUpToDate(now, lastTryPreloadRewardedVideo, GameABTests.preloadRewardedVideoTimeout))
		{
			if (GameABTests.rewardedVideoWaterfall.Count == 0)
			{
				// No managers
				lastTryPreloadRewardedVideo = now.AddSeconds(1.0f - GameABTests.preloadRewardedVideoTimeout);
			}
			else
			{
				var loadTime = (now - lastTryPreloadRewardedVideo).Seconds;
				lastTryPreloadRewardedVideo = now;
				if (hasRewardedVideo)
				{
					// Got ad
				}
				else
				{
					// While a rewarded video is showing, the index is not advanced, so the same
					// network is preloaded again.
					if (rewardedVideoManagerShowingAd == null)
					{
						if (isVerboseLog && currentRewardedVideoManager != -1)
						{
							LogVerbose("No rewarded video preloaded in " + loadTime + " seconds, moving to next ad manager");
						}
						currentRewardedVideoManager += 1;
					}
					PreloadRewardedVideo(currentRewardedVideoManager);
				}
			}
		}
	}
	
	/// <summary>
	/// REWARD* events and USERCLOSEDEARLY only record whether the reward was approved;
	/// HIDDENREWARDED then closes the video with that result.
	/// </summary>
	void onAppLovinEventReceived(string evnt)
	{
		if (isVerboseLog)
		{
			Debug.Log("Got AppLovin event: " + evnt);
		}
		if (evnt == "LOADEDINTER")
		{
			appLovinAdState = AppLovinAdState.Loaded;
		}
		else if (evnt == "LOADFAILED")
		{
			appLovinAdState = AppLovinAdState.Failed;
		}
		else if (evnt == "HIDDENINTER")
		{
			ClosedAd();
		}
		else if (evnt.StartsWith("REWARD") || evnt == "USERCLOSEDEARLY")
		{
			if (evnt.StartsWith("REWARDAPPROVED"))
			{
				appLovinRewardedVideoApproved = true;
			}
		}
		else if (evnt == "HIDDENREWARDED")
		{
			ClosedRewardedVideo(appLovinRewardedVideoApproved);
		}
	}
	
	void ChartboostDoNothing(ChartboostSDK.CBLocation location)
	{
		
	}
	
	void ChartboostDidDismissInterstitial(ChartboostSDK.CBLocation location)
	{
		ClosedAd();
	}
	
	/// <summary>
	/// The completion flag is cleared at show, set here and read when the video is dismissed.
	/// </summary>
	void ChartboostDidCompleteRewardedVideo(ChartboostSDK.CBLocation location, int reward)
	{
		chartboostRewardedVideoCompleted = true;
	}
	
	void ChartboostDidDismissRewardedVideo(ChartboostSDK.CBLocation location)
	{
		ClosedRewardedVideo(chartboostRewardedVideoCompleted);
	}
	
	void ChartboostDidFailToLoadRewardedVideo(ChartboostSDK.CBLocation location, ChartboostSDK.CBImpressionError error)
	{
		
	}
	
	/// <summary>
	/// Only interstitials close here; rewarded Vungle videos close through VungleAdViewed.
	/// </summary>
	void VungleAdEnded()
	{
		if (!isShowingVungleRewardedVideo)
		{
			ClosedAd();
		}
	}
	
	void VungleAdViewed(double timeWatched, double totalDuration)
	{
		// Fullscreen or FullscreenGift reward check
		if (isShowingVungleRewardedVideo)
		{
			isShowingVungleRewardedVideo = false;
			// Over 90 % watched counts as success, e.g. for a 30 s video 27 s gives 27 > 27, which
			// is false, while 28 s succeeds.
			bool success = timeWatched > totalDuration * 0.9;
			ClosedRewardedVideo(success);
		}
	}
	
	/// <summary>
	/// Subtracts four hours and takes the day of month, so 03:30 on the 5th still counts as the
	/// 4th.
	/// </summary>
	int GetAdDay(DateTime now)
	{
		
		// Change day at 4 o'clock
		return now.Add(TimeSpan.FromHours(-4)).Day;
	}
	
	public void LogVerbose(string text)
	{
		if (isVerboseLog)
		{
			Debug.Log(text);
		}
	}
}
