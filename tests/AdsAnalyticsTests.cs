using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChartboostSDK;
using UnityEngine;
using Xunit;

/// <summary>
/// Ads, analytics, remote config and notifications, in-process over the SDK stand-ins (a test sets
/// the remote resources and the ad fill). Each test leaves ads without fill and the ad config empty.
/// </summary>
public class AdsAnalyticsTests : IDisposable
{
	/// <summary>
	/// Ad location most tests show ads at; AdConfig turns it on through the attribute "Start Race
	/// Career enabled".
	/// </summary>
	const string Location = "Start Race Career";

	static SwrveSDK Swrve => SwrveComponent.Instance.SDK;
	static AdManager Ads => MonoSingleton<AdManager>.instance;
	static long Rockets => Purchases.instance.GetNumberOfAvailableRockets();
	/// <summary>
	/// Sent names come first and queued ones after, so Last() is the newest queued event when the
	/// queue has any, else the newest sent one.
	/// </summary>
	static IEnumerable<string> SwrveEvents => Swrve.sentEvents.Concat(Swrve.queuedEvents).Select(e => e.name);

	public AdsAnalyticsTests()
	{
		Device.Boot();
		// Gives a scene load started by the boot at most 600 frames to finish; after that the test
		// goes on even if it is still loading.
		for (int i = 0; i < 600 && SceneLoader.isLoading; i++)
			Host.RunFrame();
	}

	public void Dispose()
	{
		// The chained assignment sets all three flags to false in one statement.
		Chartboost.fillForTest = Chartboost.closeEarlyForTest = Unibiller.payForTest = false;
		Remote("ads");
	}

	/// <summary>Sets one resource (attribute, value, ...) on the analytics service and refreshes as the game does.</summary>
	internal static void Remote(string resource, params string[] pairs)
	{
		var attributes = new Dictionary<string, string>();
		// Pairs are read two at a time as attribute then value, so an odd count throws on pairs[i
		// + 1]; a repeated attribute keeps its last value.
		for (int i = 0; i < pairs.Length; i += 2)
			attributes[pairs[i]] = pairs[i + 1];
		Swrve.ResourceManager.SetResourcesForTest(new Dictionary<string, Dictionary<string, string>> { { resource, attributes } });
		MonoSingleton<Analytics>.instance.RefreshSwrveResourcesAndCampaigns();
	}

	/// <summary>Vungle then Chartboost, one enabled location, preloading every frame, one more ad allowed today; pairs override.</summary>
	internal static void AdConfig(string location, params string[] pairs)
	{
		// Sets the daily cap to the number already shown today plus one, so exactly one more ad is
		// allowed whatever earlier tests showed; with 2 shown today the cap is 3.
		GamePrefs.GetNumAdsDuringDay(out int day, out int shownToday);
		// Caller pairs come after the defaults, so a repeated key such as "max_ads_per_day", "999"
		// overwrites the default when Remote fills its dictionary.
		Remote("ads", new[] { "prio 1", "vungle", "prio 2", "chartboost", "rewarded video prio 1", "chartboost", location + " enabled", "true",
			"preload_ad_timeout", "0", "preload_rewarded_video_timeout", "0", "seconds_between_ads", "0", "max_ads_per_day", (shownToday + 1).ToString() }.Concat(pairs).ToArray());
		Host.RunFrames(3);
	}

	[Fact]
	public void StartupAndRaceEventsReachTheAnalyticsStandIns()
	{
		Assert.Contains(FlurryAndroid.events, e => e.name == "Startup");
		Assert.True(Swrve.userProperties.ContainsKey("career.tracks.completed"));
		// What a finished race reports (the race itself is made to run in another branch).
		GameAnalytics.UpdateWinLoseStreak(true);
		GameAnalytics.UpdateWinLoseStreak(false);
		Assert.Equal("0", Swrve.userProperties["winning_streak"]);
		Assert.Equal("1", Swrve.userProperties["losing_streak"]);
	}

	[Fact]
	public void TheWaterfallShowsTheFirstNetworkWithFillAndARemoteLocationOffIsObeyed()
	{
		// Putting applovin at prio 2 leaves no network with fill, so ShowAd returns false, runs
		// the callback at once and logs "ads.show.none".
		AdConfig(Location, "prio 2", "applovin");
		int started = 0;
		Assert.False(Ads.ShowAd(Location, () => started++));
		Assert.Equal(1, started);
		Assert.Equal("ads.show.none", SwrveEvents.Last());
		Chartboost.fillForTest = true;
		AdConfig(Location);
		Assert.True(Ads.ShowAd(Location, () => started++));
		Assert.Equal(1, started);
		Host.RunFrames(3);
		Assert.Equal(2, started);
		Assert.Contains("ads.show.chartboost", SwrveEvents);
		// Only the jam location is enabled, so despite a cap of 999 the career location is refused
		// and its callback runs at once.
		AdConfig("Start Race Jam", "max_ads_per_day", "999");
		Assert.False(Ads.ShowAd(Location, () => started++));
		Assert.Equal(3, started);
	}

	[Fact]
	public void CapsPerDayAndSpacingHoldAndBuyersSeeNoAds()
	{
		// Every ShowAd call runs its callback exactly once, shown or not, so four calls leave
		// after at 4.
		int after = 0;
		Chartboost.fillForTest = true;
		AdConfig(Location);
		Assert.True(Ads.ShowAd(Location, () => after++));
		Host.RunFrames(3);
		Assert.False(Ads.ShowAd(Location, () => after++));
		// The cap is lifted but 300 seconds must pass between ads; hasAd shows an ad is loaded yet
		// is still refused.
		AdConfig(Location, "max_ads_per_day", "999", "seconds_between_ads", "300");
		Assert.True(Ads.hasAd);
		Assert.False(Ads.ShowAd(Location, () => after++));
		AdConfig(Location, "max_ads_per_day", "999");
		// With payForTest the buy action completes the rockets.n10 purchase, making this player a
		// buyer, and buyers get no ads unless enable_for_buyers is set.
		Unibiller.payForTest = true;
		AnalyticsMessageButtonListener.HandleActions("buy?id=rockets.n10", "test");
		Host.RunFrames(10);
		try
		{
			Assert.True(Purchases.instance.HasBoughtAnything());
			Assert.False(Ads.ShowAd(Location, () => after++));
			Assert.Equal(4, after);
		}
		finally
		{
			// Deletes the saved purchase and the Purchases object so the tests ordered later start
			// with a player who bought nothing.
			File.Delete(Purchases.instance.GetSaveFilePath());
			UnityEngine.Object.DestroyImmediate(Purchases.instance.gameObject);
		}
	}

	[Fact]
	public void ARewardedVideoGrantsItsRocketsOnlyWhenWatchedToTheEnd()
	{
		Chartboost.fillForTest = true;
		AdConfig(Location);
		long before = Rockets;
		// The ad runs first and the gift after it; with fill and the full video watched, 3 rockets
		// are added.
		Swrve.GlobalCustomButtonListener.OnAction("ad|gift?rockets=3");
		Host.RunFrames(3);
		Assert.Equal(before + 3, Rockets);
		GameHost.Click("OnClickButton", "OK");
		// The video now closes early, so the second request adds nothing and shows the "Watch the
		// entire video" popup instead.
		Chartboost.closeEarlyForTest = true;
		Host.RunFrames(3);
		Swrve.GlobalCustomButtonListener.OnAction("ad|gift?rockets=3");
		Host.RunFrames(3);
		Assert.Equal(before + 3, Rockets);
		Assert.Contains("Watch the entire video", GameHost.Dump());
		GameHost.Click("OnClickButton", "Cancel");
	}

	[Fact]
	public void RemoteResourcesApplyOnEveryRefresh()
	{
		Remote("rocket.packs", "rockets_small", "12");
		Purchases.instance.TryGetRocketPurchaseCount(PurchaseId.Rockets10, out int count);
		Assert.Equal(12, count);
		Remote("rocket.packs", "rockets_small", "10");
		Remote("bugreports", "TestReport", "0.25");
		Assert.Equal(0.25f, GameABTests.GetSendBugReportChance("TestReport"));
		// Each id is set twice, and the asserts expect the last one, so values change on every
		// refresh, not just the first.
		foreach (string id in new[] { "rockets.n10", "rockets.n40" })
		{
			Remote("pvp", "reward_gold_purchase_id", id);
			Remote("premium_items", "helmet_purchase_id", id);
		}
		Assert.Equal(PurchaseId.Rockets40, GameABTests.pvp.GetRewardPurchaseId("gold"));
		Assert.Equal(PurchaseId.Rockets40, GameABTests.GetPremiumItemPurchaseId("helmet"));
	}

	[Fact]
	public void RemoteValuesParseByTheirRules()
	{
		// Priorities sort by number (1, 2, 10, not as strings), "prio x" is dropped, "TRUE" counts
		// as true in any case, and the unparsable "many" gives a cap of 0.
		Remote("ads", "prio 2", "chartboost", "prio 10", "applovin", "prio 1", "vungle", "prio x", "fuseboxx", "Exit Pits enabled", "false", "enable_for_buyers", "TRUE", "max_ads_per_day", "many");
		Assert.Equal(new[] { "vungle", "chartboost", "applovin" }, GameABTests.adWaterfall);
		// The test expects this location to stay enabled although its attribute says "false".
		Assert.True(GameABTests.IsAdLocationEnabled("Exit Pits"));
		Assert.True(GameABTests.enableAdsForBuyers);
		Assert.Equal(0, GameABTests.maxAdsPerDay);
		// "1" is not read as true.
		Remote("ads", "enable_for_buyers", "1");
		Assert.False(GameABTests.enableAdsForBuyers);
		// The two characters backslash and n in the remote text become a real line break; the word
		// "null" becomes a null value.
		Remote("premium.popup.texts", "text", "Two\\nlines", "title", "Jam");
		Assert.Equal("Two\nlines", GameABTests.premiumPopupText);
		Remote("premium.popup.texts", "text", "null", "title", "null");
		Assert.Null(GameABTests.premiumPopupTitle);
	}

	[Fact]
	public void AGiftActionGrantsItsRocketsThenRunsTheNextAction()
	{
		long before = Rockets;
		// The part after '|' runs after the gift: the Pits menu opens only once the gift popup is
		// dismissed with OK.
		Swrve.GlobalCustomButtonListener.OnAction("gift?rockets=10|shop");
		Host.RunFrames(3);
		Assert.Equal(before + 10, Rockets);
		Assert.Contains(SwrveEvents, e => e == "giveaway.rockets.message");
		// Payload values are doubles, hence the cast before comparing with 10.
		Assert.Contains(Swrve.queuedEvents.Concat(Swrve.sentEvents), e => e.type == "currency_given" && (double)e.payload["given_amount"] == 10);
		Assert.Contains("label messageLabel: You now have " + Rockets + " rockets!", GameHost.Dump());
		Assert.DoesNotContain("Pits", GameHost.Dump());
		GameHost.Click("OnClickButton", "OK");
		Host.RunFrames(30);
		Assert.Contains("MenuSystem: MainMenu > Pits\n", GameHost.Dump());
		// Pops Pits so the main menu is on top again for later tests.
		MonoSingleton<MenuSystem>.instance.Pop();
		Host.RunFrames(30);
	}

	[Fact]
	public void ActionStringsParseByTheirRules()
	{
		long before = Rockets, minutes = Purchases.instance.GetNumberOfAvailableTimeExtenders();
		// An unknown action name grants nothing, even with a rockets parameter.
		AnalyticsMessageButtonListener.HandleActions("nothing?rockets=5", "test");
		AnalyticsMessageButtonListener.HandleActions("gift?rockets=1&minutes=2|", "test");
		Host.RunFrames(3);
		Assert.Equal(before + 1, Rockets);
		Assert.Equal(minutes + 2, Purchases.instance.GetNumberOfAvailableTimeExtenders());
		GameHost.Click("OnClickButton", "OK");
		Host.RunFrames(30);
		Assert.True(MonoSingleton<PopupSystem>.instance.IsEmpty());
		Assert.Contains("MenuSystem: MainMenu\n", GameHost.Dump());
	}

	[Fact]
	public void APushIsShownAndItsActionRunsOnOkOrAtOnceWhenItOpenedTheGame()
	{
		var push = new Dictionary<string, object> { { "text", "Free rockets!" }, { "a", "gift?rockets=5" } };
		long before = Rockets;
		// A push that arrives while the game runs is shown, and its "a" action waits for OK.
		Swrve.PushNotificationListener.OnNotificationReceived(push);
		Host.RunFrames(3);
		Assert.Contains("label messageLabel: Free rockets!", GameHost.Dump());
		Assert.Equal(before, Rockets);
		GameHost.Click("OnClickButton", "OK");
		Assert.Equal(before + 5, Rockets);
		GameHost.Click("OnClickButton", "OK");
		// A push that opened the game runs its action at once, before its popup is dismissed.
		Swrve.PushNotificationListener.OnOpenedFromPushNotification(push);
		Host.RunFrames(3);
		Assert.Equal(before + 10, Rockets);
		GameHost.Click("OnClickButton", "OK");
	}

	[Fact]
	public void LocalNotificationsAreScheduledAtLeastTenSecondsAheadAndCancelled()
	{
		LocalNotification.CancelAll();
		LocalNotification.Schedule(DateTime.Now.AddHours(-1), "past");
		LocalNotification.Schedule(DateTime.Now.AddSeconds(3), "soon");
		LocalNotification.Schedule(DateTime.Now.AddHours(2), "New jam round");
		var scheduled = EtceteraAndroid.scheduled.Values.OrderBy(n => n.fireTime).ToList();
		Assert.Equal(new[] { "soon", "New jam round" }, scheduled.Select(n => n.subtitle));
		// The 3-second request fires about 10 seconds ahead; the range allows for time elapsed
		// since scheduling, and the past one is dropped.
		Assert.InRange((scheduled[0].fireTime - DateTime.Now).TotalSeconds, 8, 10);
		Assert.InRange((scheduled[1].fireTime - DateTime.Now).TotalHours, 1.99, 2);
		LocalNotification.CancelAll();
		Assert.Empty(EtceteraAndroid.scheduled);
	}

	[Fact]
	public void ABugReportReachesTheServer()
	{
		Device.StartServer();
		BugReportUtil.SendReport("AdsAnalyticsTests", "a test report", new Exception("boom"));
		var www = Drasania.Net.HTTPRequestHandler.latestWww;
		// Polls up to 500 frames with 10 ms sleeps, since the request completes over the network.
		for (int i = 0; i < 500 && !www.isDone; i++)
		{
			Host.RunFrame();
			Thread.Sleep(10);
		}
		Assert.EndsWith("/sendbugreport", www.url);
		Assert.Contains("\"result\":\"SUCCESS\"", www.text);
	}

}
