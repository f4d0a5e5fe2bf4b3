/*
 * Checks the shops, the store's answers, inventory rules and free rockets. Scripted sessions on
 * new data folders have their output split into dumps. In-process tests boot the game, push a shop
 * popup and click it. A refused purchase must leave no purchases file under the folder. The paid
 * path, the test ad fill and the extra waterfall entry are switched on only inside try/finally
 * blocks. Counts are read before acting and compared afterwards, so totals left by other tests
 * don't matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>The shops, the store's answers, the inventory rules and the free rockets.</summary>
public class PurchaseTests
{
	/// <summary>
	/// No account steps come first, so the script goes straight into Career and division 0's rocket
	/// shop.
	/// </summary>
	static readonly string[] toRocketShop = { "click", "OnClickCareer", "frames", "20", "click", "OnClickCareer", "frames", "20",
		"click", "OnClickDivision", "0", "frames", "20", "click", "OnClickBuyRockets", "frames", "30" };

	static string[] Dumps(string folder, params string[] steps)
	{
		// The piece before the first dump is skipped, and unlike LeaderboardFixture.Dumps the
		// "scene: " prefix is not put back.
		return Device.Start(folder, steps).Split("scene: ").Skip(1).ToArray();
	}

	static string PurchasesFile(string folder)
	{
		return Path.Combine(folder, "persistent", "Progress", "purchases.msm2");
	}

	[Fact]
	public void RocketShopShowsStorePricesAndRefusesAnUnpaidPack()
	{
		string folder = Device.NewDataFolder();
		// Clicks pack 1 without a payment, dumps the message popup, then dismisses it with Ok.
		string[] dumps = Dumps(folder, toRocketShop.Concat(new[] { "dump", "click", "OnClickBuyPackage1", "frames", "30", "dump",
			"click", "OnClickButton", "Ok", "frames", "30", "dump" }).ToArray());
		Assert.Contains("label price1: $0.99", dumps[0]);
		Assert.Contains("label discount3: Save 50%", dumps[0]);
		Assert.Contains("label watchVideoText: No video available right now", dumps[0]);
		Assert.Contains("PopupSystem: BuyRockets > MessagePopup", dumps[1]);
		Assert.Contains("The purchase failed", dumps[1]);
		// The rocket count is unchanged and no purchases file was written.
		Assert.Contains("You have 0 rockets", dumps[2]);
		Assert.False(File.Exists(PurchasesFile(folder)));
	}

	[Fact]
	public void CustomizeShopShowsTheStorePriceAndRefusesAnUnpaidItem()
	{
		string folder = Device.NewDataFolder();
		string[] dumps = Dumps(folder, "click", "OnClickCustomize", "frames", "30", "click", "OnClickCategoryButton", "1", "frames", "30", "dump",
			"click", "OnClickBuy", "frames", "30", "dump");
		Assert.Contains("PopupSystem: BuyCustomizeItemPopup\n", dumps[0]);
		Assert.Contains("label priceLabel: $1.99", dumps[0]);
		Assert.Contains("PopupSystem: BuyCustomizeItemPopup > MessagePopup", dumps[1]);
		Assert.False(File.Exists(PurchasesFile(folder)));
	}

	[Fact]
	public void DailyRocketComesOnANewDayAndIsKeptAfterARestart()
	{
		string folder = Device.NewDataFolder();
		Assert.DoesNotContain("Daily rocket", Device.Start(folder, "frames", "5", "dump"));
		// The next day: the day of the last daily rocket, as the game saves it, is yesterday.
		var days = new MutableDictionary();
		// Yesterday's day of year makes today a new day. On 1 January this is 365 or 366, which
		// still differs from today's 1.
		days["dailyFreeRocketDayOfYear"] = DateTime.UtcNow.AddDays(-1).DayOfYear;
		// DayOfYear runs from 1 to 366, so 0 never matches a real day.
		days["dailyWinRocketDayOfYear"] = 0;
		// Written the way the game saves it: the serialized dictionary packed as frm.json into
		// frm.msm2. The assert checks that the packing succeeded.
		using (var json = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(days.Serialize())))
		using (var file = File.Create(Path.Combine(folder, "persistent", "frm.msm2")))
			Assert.True(ZipUtil.PackFile("frm.json", json, file));
		Assert.Contains("label title: Daily rocket", Device.Start(folder, "frames", "5", "dump"));
		// The next start shows no popup because the claimed day was saved, and the rocket is kept.
		string[] restart = Dumps(folder, toRocketShop.Concat(new[] { "dump" }).ToArray());
		Assert.DoesNotContain("Daily rocket", restart[0]);
		Assert.Contains("You have 1 rockets", restart[0]);
	}

	[Fact]
	public void RestorePurchasesFromOptions()
	{
		string[] dumps = Dumps(Device.NewDataFolder(), "click", "OnClickOptions", "frames", "30", "click", "OnClickRestorePurchases", "frames", "30", "dump");
		Assert.Contains("label messageLabel: Your purchases have been restored.", dumps[0]);
	}

	/// <summary>
	/// Boots the game, creates the popup from its prefab name and initialises it before the push,
	/// then gives it 30 frames.
	/// </summary>
	static T Open<T>(string prefab, Action<T> init) where T : Popup
	{
		Device.Boot();
		var popups = MonoSingleton<PopupSystem>.instance;
		T popup = popups.CreatePopup<T>(prefab);
		init(popup);
		popups.Push(popup);
		Host.RunFrames(30);
		return popup;
	}

	static void Close()
	{
		// Pops one popup at a time with 30 frames after each, until none is left.
		while (!MonoSingleton<PopupSystem>.instance.IsEmpty())
		{
			MonoSingleton<PopupSystem>.instance.Pop(null);
			Host.RunFrames(30);
		}
	}

	[Fact]
	public void TimeShopRefusesAnUnpaidPack()
	{
		Open<BuyTimePopup>("BuyTimePopup", p => p.Init(false, "test"));
		long extenders = Purchases.instance.GetNumberOfAvailableTimeExtenders();
		Assert.Contains("label price3: $9.99", GameHost.Dump());
		GameHost.Click("OnClickBuyPackage3");
		Host.RunFrames(30);
		Assert.Contains("The purchase failed", GameHost.Dump());
		Assert.Equal(extenders, Purchases.instance.GetNumberOfAvailableTimeExtenders());
		Close();
	}

	[Fact]
	public void PaidPurchasesGrantTheirItems()
	{
		Open<BuyRocketsPopup>("BuyRockets", p => p.Init(false, "test"));
		Purchases purchases = Purchases.instance;
		long rockets = purchases.GetNumberOfAvailableRockets();
		// payForTest lets the click get past the store. CompletePurchaseForTest then finishes the
		// purchase, which grants 40 rockets and bike 4, as the asserts expect.
		Unibiller.payForTest = true;
		try
		{
			GameHost.Click("OnClickBuyPackage2");
			Host.RunFrames(30);
			Unibiller.CompletePurchaseForTest(PurchaseId.BikesCut50[4]);
		}
		finally
		{
			Unibiller.payForTest = false;
		}
		Assert.Equal(rockets + 40, purchases.GetNumberOfAvailableRockets());
		Assert.Contains("You have " + (rockets + 40) + " rockets", GameHost.Dump());
		Assert.True(purchases.IsBikePurchased(4));
		Close();
	}

	[Fact]
	public void RocketsAndTimeAreBoughtPlusFreeMinusUsed()
	{
		Device.Boot();
		Purchases purchases = Purchases.instance;
		purchases.AddFreeRockets(2, "test");
		purchases.AddFreeTimeExtenders(1, "test");
		Assert.True(purchases.UseRocket());
		// Available equals bought plus free minus used. For example, with none bought, 2 free and
		// 1 used, 1 is available.
		Assert.Equal(purchases.GetNumberOfBoughtRockets() + purchases.GetNumberOfFreeRockets() - purchases.GetNumberOfUsedRockets(), purchases.GetNumberOfAvailableRockets());
		// Spends everything; each loop stops when Use returns false.
		while (purchases.UseRocket())
		{
		}
		while (purchases.UseTimeExtender())
		{
		}
		long usedRockets = purchases.GetNumberOfUsedRockets(), usedTime = purchases.GetNumberOfUsedTimeExtenders();
		// Once nothing is left, Use fails and the used counts do not grow.
		Assert.False(purchases.UseRocket());
		Assert.False(purchases.UseTimeExtender());
		Assert.Equal(usedRockets, purchases.GetNumberOfUsedRockets());
		Assert.Equal(usedTime, purchases.GetNumberOfUsedTimeExtenders());
		Assert.Equal(0, purchases.GetNumberOfAvailableRockets());
	}

	[Fact]
	public void WinRocketComesOnceADay()
	{
		Device.Boot();
		// Any rocket this first call grants is counted before the free total is read.
		FreeRocketManager.TryGetDailyWinRocket();
		// No win rocket yet today, whatever an earlier test won.
		typeof(FreeRocketManager).GetField("dailyWinRocketDayOfYear", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
		long free = Purchases.instance.GetNumberOfFreeRockets();
		// Two calls grant one rocket, because the first stores today.
		FreeRocketManager.TryGetDailyWinRocket();
		FreeRocketManager.TryGetDailyWinRocket();
		Assert.Equal(free + 1, Purchases.instance.GetNumberOfFreeRockets());
	}

	[Fact]
	public void RewardedVideoGivesRocketsUntilItsCooldown()
	{
		// Resets the video count and moves the last video to yesterday, so no cooldown applies.
		GamePrefs.numRocketVideosWatched = 0;
		GamePrefs.lastRocketVideoTime = DateTime.UtcNow.AddDays(-1);
		Open<BuyRocketsPopup>("BuyRockets", p => p.Init(false, "test"));
		GameABTests.rewardedVideoWaterfall.Add("vungle");
		MonoSingleton<AdManager>.instance.InitAdManager("vungle");
		Vungle.fillForTest = true;
		long free = Purchases.instance.GetNumberOfFreeRockets();
		try
		{
			// One click beyond the maximum, which must grant nothing. Each round waits, clicks
			// Watch, waits, then dismisses the popup with Ok.
			for (int i = 0; i < GameABTests.rocketVideoMaxVideos + 1; i++)
			{
				Host.RunFrames(70);
				GameHost.Click("OnClickWatchVideo");
				Host.RunFrames(30);
				GameHost.Click("OnClickButton", "Ok");
			}
		}
		finally
		{
			Vungle.fillForTest = false;
			GameABTests.rewardedVideoWaterfall.Remove("vungle");
		}
		// Only the maximum number of videos pay out. For example, a maximum of 3 videos at 2
		// rockets each would add 6.
		Assert.Equal(free + GameABTests.rocketVideoMaxVideos * GameABTests.rocketVideoNumRockets, Purchases.instance.GetNumberOfFreeRockets());
		Assert.Contains("Next free video in\n" + GameABTests.rocketVideoIntervalHours + "h", GameHost.Dump());
		Close();
	}
}
