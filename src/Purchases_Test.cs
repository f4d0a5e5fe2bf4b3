/*
 * Unit tests for the purchase store: each test starts from a fresh singleton pointed at a
 * nonexistent save file and destroys it afterwards, then checks merging server purchase JSON into
 * local state, rocket counter syncing, legacy data migration, and that buying items or PvP rewards
 * unlocks matching achievements already marked as shown.
 */
using UnityEngine;
using System.Collections.Generic;

public class Purchases_Test : SharpUnit.TestCase
{
	public Purchases_Test() {}

	/// <summary>
	/// Server-side purchase snapshot with bikes 2 to 4 and one customize item; the larger and empty
	/// variants below are compared against it to test each merge direction.
	/// </summary>
	private static string purchasesJson =
@"{""Bikes"":{""2"":true,""3"":true,""4"":true},
		""Customize Items"":{""pro colors"":true},
		""Bought Anything"":true}";

	private static string morePurchasesJson =
@"{""Bikes"":{""2"":true,""3"":true,""4"":true,""5"":true,""6"":true},
		""Customize Items"":{""pro colors"":true, ""heart decals"":true},
		""Bought Anything"":true}";

	private static string emptyPurchasesJson =
@"{""Bikes"":{}}";

	/// <summary>
	/// Rocket counters where bought is lower than the local test value of 5, but free and used are
	/// higher than the local 5 and 3, so each field's merge can be checked separately.
	/// </summary>
	private static string rocketJson1 =
@"{""Bought Rockets"":3, 
        ""Free Rockets"":6, 
        ""Used Rockets"":4}";

	/// <summary>
	/// Second rocket snapshot, whose bought count exceeds the local one while free is lower.
	/// </summary>
	private static string rocketJson2 =
@"{""Bought Rockets"":10, 
        ""Free Rockets"":2, 
        ""Used Rockets"":8}";

	public override void SetUp()
	{
		// The instance created next has no save data to load, which is why every merge test can
		// assert that nothing has been bought yet.
		Purchases.SetSaveFilePath("non-existing file");
		Purchases.EnsureExistance();
	}

	public override void TearDown()
	{
		// Both singletons are destroyed immediately rather than at frame end, so the next test's
		// SetUp builds fresh instances instead of finding this test's state.
		if (Purchases.hasInstance)
		{
			Object.DestroyImmediate(Purchases.instance.gameObject);
		}
		if (AchievementSystem.hasInstance)
		{
			Object.DestroyImmediate(AchievementSystem.instance.gameObject);
		}
	}

	[SharpUnit.UnitTest]
	public void TestAllPurchasableItemsExist()
	{
		// Every item in the store inventory must have a positive price in the analytics table, so
		// adding a product without a price fails here.
		PurchasableItem[] items = Unibiller.AllPurchasableItems;
		for (int i = 0; i < items.Length; i++)
		{
			SharpUnit.Assert.True(Analytics.GetPrice(items[i]) > 0, "Missing analytics price for " + items[i].Id);
		}
	}

	[SharpUnit.UnitTest]
	public void TestMergeEmptyLocalPurchases()
	{
		Purchases purchases = Purchases.instance;
		SharpUnit.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");

		Dictionary<string, object> json = JSON.DeserializeString(purchasesJson);
		// The tests expect Merge to return true when local data holds something the server lacks;
		// here local is empty, so the result is false while all server items are still copied in.
		bool modified = purchases.Merge(json);

		SharpUnit.Assert.True(!modified, "The local purchases shouldn't have anything that the server doesn't.");
		SharpUnit.Assert.True(purchases.HasBoughtAnything());
		SharpUnit.Assert.True(purchases.IsBikePurchased(2));
		SharpUnit.Assert.True(purchases.IsBikePurchased(3));
		SharpUnit.Assert.True(purchases.IsBikePurchased(4));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("pro colors"));
	}

	[SharpUnit.UnitTest]
	public void TestMergeEmptyServerPurchases()
	{
		Purchases purchases = Purchases.instance;
		SharpUnit.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");

		Dictionary<string, object> json1 = JSON.DeserializeString(purchasesJson);
		purchases.Merge(json1);

		Dictionary<string, object> json2 = JSON.DeserializeString(emptyPurchasesJson);
		// Merging a snapshot with an empty Bikes map must not remove local items, and it reports
		// true because local now has more than the server.
		bool modified = purchases.Merge(json2);

		SharpUnit.Assert.True(modified, "The local purchases should contain items that the server doesn't have.");
		SharpUnit.Assert.True(purchases.HasBoughtAnything());
		SharpUnit.Assert.True(purchases.IsBikePurchased(2));
		SharpUnit.Assert.True(purchases.IsBikePurchased(3));
		SharpUnit.Assert.True(purchases.IsBikePurchased(4));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("pro colors"));
	}

	[SharpUnit.UnitTest]
	public void TestMergeEqualPurchases()
	{
		Purchases purchases = Purchases.instance;
		SharpUnit.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");

		Dictionary<string, object> json1 = JSON.DeserializeString(purchasesJson);
		purchases.Merge(json1);

		// The same dictionary instance is merged twice, so nothing differs and the result must be
		// false.
		Dictionary<string, object> json2 = json1;
		bool modified = purchases.Merge(json2);

		SharpUnit.Assert.True(!modified, "The local purchases shouldn't have anything that the server doesn't.");
		SharpUnit.Assert.True(purchases.HasBoughtAnything());
		SharpUnit.Assert.True(purchases.IsBikePurchased(2));
		SharpUnit.Assert.True(purchases.IsBikePurchased(3));
		SharpUnit.Assert.True(purchases.IsBikePurchased(4));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("pro colors"));
	}

	[SharpUnit.UnitTest]
	public void TestMergeMoreServerPurchases()
	{
		Purchases purchases = Purchases.instance;
		SharpUnit.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");

		Dictionary<string, object> json1 = JSON.DeserializeString(purchasesJson);
		purchases.Merge(json1);

		Dictionary<string, object> json2 = JSON.DeserializeString(morePurchasesJson);
		// A server superset adds bikes 5 and 6 and the heart decals without leaving local extras,
		// so modified stays false.
		bool modified = purchases.Merge(json2);

		SharpUnit.Assert.True(!modified, "The local purchases shouldn't have anything that the server doesn't.");
		SharpUnit.Assert.True(purchases.HasBoughtAnything());
		SharpUnit.Assert.True(purchases.IsBikePurchased(2));
		SharpUnit.Assert.True(purchases.IsBikePurchased(3));
		SharpUnit.Assert.True(purchases.IsBikePurchased(4));
		SharpUnit.Assert.True(purchases.IsBikePurchased(5));
		SharpUnit.Assert.True(purchases.IsBikePurchased(6));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("pro colors"));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("heart decals"));
	}

	[SharpUnit.UnitTest]
	public void TestMergeMoreLocalPurchases()
	{
		Purchases purchases = Purchases.instance;
		SharpUnit.Assert.True(!purchases.HasBoughtAnything(), "The local purchases must be empty.");

		Dictionary<string, object> json1 = JSON.DeserializeString(morePurchasesJson);
		purchases.Merge(json1);

		Dictionary<string, object> json2 = JSON.DeserializeString(purchasesJson);
		// Merging the smaller snapshot after the larger one keeps bikes 5 and 6 and reports true,
		// since the server copy lacks them.
		bool modified = purchases.Merge(json2);

		SharpUnit.Assert.True(modified, "The local purchases should contain items that the server doesn't have.");
		SharpUnit.Assert.True(purchases.HasBoughtAnything());
		SharpUnit.Assert.True(purchases.IsBikePurchased(2));
		SharpUnit.Assert.True(purchases.IsBikePurchased(3));
		SharpUnit.Assert.True(purchases.IsBikePurchased(4));
		SharpUnit.Assert.True(purchases.IsBikePurchased(5));
		SharpUnit.Assert.True(purchases.IsBikePurchased(6));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("pro colors"));
		SharpUnit.Assert.True(purchases.IsCustomizeItemUnlocked("heart decals"));
	}

	[SharpUnit.UnitTest]
	public void TestSyncRockets()
	{
		// Get local rockets
		Purchases purchases = Purchases.instance;
		// Local counts become bought 5, free 5 and used 3, and available is bought plus free minus
		// used: 5 + 5 - 3 = 7.
		purchases.AddFreeRockets(5, "test");
		purchases.AddPurchaseRockets(5);
		purchases.UseRocket();
		purchases.UseRocket();
		purchases.UseRocket();

		SharpUnit.Assert.True(purchases.GetNumberOfBoughtRockets() == 5);
		SharpUnit.Assert.True(purchases.GetNumberOfFreeRockets() == 5);
		SharpUnit.Assert.True(purchases.GetNumberOfUsedRockets() == 3);
		SharpUnit.Assert.True(purchases.GetNumberOfAvailableRockets() == 7);

		// test a json where local has more bought, server has more free, server has more used
		Dictionary<string, object> json1 = JSON.DeserializeString(rocketJson1);
		// Each counter keeps the larger of the local and server values: bought stays 5, free rises
		// to 6 and used to 4, so available is 5 + 6 - 4 = 7.
		purchases.Merge(json1);

		SharpUnit.Assert.True(purchases.GetNumberOfBoughtRockets() == 5);
		SharpUnit.Assert.True(purchases.GetNumberOfFreeRockets() == 6);
		SharpUnit.Assert.True(purchases.GetNumberOfUsedRockets() == 4);
		SharpUnit.Assert.True(purchases.GetNumberOfAvailableRockets() == 7);

		// test a json where server has more bought
		json1 = JSON.DeserializeString(rocketJson2);
		// With server values 10, 2 and 8, the maxima are bought 10, free 6 and used 8, giving 10 +
		// 6 - 8 = 8 available.
		purchases.Merge(json1);

		SharpUnit.Assert.True(purchases.GetNumberOfBoughtRockets() == 10);
		SharpUnit.Assert.True(purchases.GetNumberOfFreeRockets() == 6);
		SharpUnit.Assert.True(purchases.GetNumberOfUsedRockets() == 8);
		SharpUnit.Assert.True(purchases.GetNumberOfAvailableRockets() == 8);
	}

	[SharpUnit.UnitTest]
	public void TestRocketsBackwardsCompability()
	{
		Purchases purchases = Purchases.instance;

		const string key = "Available Rockets";
		long originalRockets = purchases.GetNumberOfAvailableRockets();
		// A legacy available-rockets entry of 5 is planted directly in the store; migration must
		// remove the key and add those 5 to the computed available count.
		purchases.dictionary[key] = 5L;
		purchases.BackwardsCompabilityMoveAvailableRocket();
		SharpUnit.Assert.False(purchases.dictionary.HasKey(key));
		SharpUnit.Assert.True(purchases.GetNumberOfAvailableRockets() == originalRockets + 5);
	}

	[SharpUnit.UnitTest]
	public void TestPvpRewards()
	{
		// For each reward that has a purchase key, the test checks the round trip from key to
		// product id and back, that the achievement is found again by that key, and that the store
		// inventory lists the product.
		foreach (PvPRewards.PvPReward reward in PvPRewards.rewards)
		{
			string id = reward.id;
			Achievements.Achievement achievement = AchievementSystem.instance.GetAchievement(id);
			SharpUnit.Assert.NotNull(achievement, "Missing achievement for reward " + id);
			// Rewards whose achievement has no purchase key have no product id to check, so they
			// are skipped.
			if (achievement.purchaseKey == null)
			{
				continue;
			}

			string productId = PurchaseId.GetPvpRewardPurchaseId(achievement.purchaseKey);
			SharpUnit.Assert.False(string.IsNullOrEmpty(productId));

			string purchaseKey = PurchaseId.GetPvpRewardPurchaseKey(productId);
			SharpUnit.Assert.False(string.IsNullOrEmpty(purchaseKey));

			SharpUnit.Assert.Equal(achievement.purchaseKey, purchaseKey);

			Achievements.Achievement achievement2 = AchievementSystem.instance.GetAchievementByPurchaseKey(purchaseKey);
			SharpUnit.Assert.Equal(achievement2, achievement);

			PurchasableItem item = Purchases.instance.GetPurchasableItem(productId);
			SharpUnit.Assert.NotNull(item, productId + " is missing in Unibill inventory");

			// Rewards with alternate versions also need a second product, whose id is the prefixed
			// purchase key with a ".b" suffix.
			if (reward.numberOfAlternateVersions >= 1)
			{
				string alternateProductId = "com.drasania.madskillsmotocross2.pvpreward." + purchaseKey + ".b";
				PurchasableItem alternative = Purchases.instance.GetPurchasableItem(alternateProductId);
				SharpUnit.Assert.NotNull(alternative, alternateProductId + " is missing in Unibill inventory");
			}
		}
	}

	[SharpUnit.UnitTest]
	public void TestPreviouslyBoughtColorsAndNumbers()
	{
		Purchases purchases = Purchases.instance;
		AchievementSystem achievements = AchievementSystem.instance;

		// Bought pro colors and number in the uncertain past.
		MutableDictionary customizeItems = (MutableDictionary)purchases.dictionary["Customize Items"];
		customizeItems["pro colors"] = true;
		customizeItems["bike numbers"] = true;

		// Upgrade old purchases
		purchases.UnlockPurchasedCustomizeItemAchievements();

		// Check that purchases give achievements and are not shown.
		SharpUnit.Assert.True(achievements.GetAchievement("pvpreward_pro_bike_colors").unlocked);
		SharpUnit.Assert.True(achievements.GetAchievement("pvpreward_number_plates").unlocked);
		// GetVariable is given false as the default, so a variable that was never set fails the
		// check.
		SharpUnit.Assert.True(achievements.GetVariable("did_show_pvpreward_pro_bike_colors", false));
		SharpUnit.Assert.True(achievements.GetVariable("did_show_pvpreward_number_plates", false));
	}

	[SharpUnit.UnitTest]
	public void TestBuyingCustomizeItems()
	{
		Purchases purchases = Purchases.instance;
		AchievementSystem achievements = AchievementSystem.instance;

		// Two products are named by literal ids and two are built by PurchaseId; the assertions
		// run right after, so unlocking must finish within InitiatePurchase.
		purchases.InitiatePurchase("com.drasania.madskillsmotocross2.custom.bikenumbers");
		purchases.InitiatePurchase("com.drasania.madskillsmotocross2.custom.procolors");
		purchases.InitiatePurchase(PurchaseId.GetCustomizeItemPurchaseId("emoji_plates"));
		purchases.InitiatePurchase(PurchaseId.GetCustomizeItemPurchaseId("tire_colors"));

		// Check that purchases give achievements and are not shown.
		SharpUnit.Assert.True(achievements.GetAchievement("pvpreward_pro_bike_colors").unlocked);
		SharpUnit.Assert.True(achievements.GetAchievement("pvpreward_number_plates").unlocked);
		SharpUnit.Assert.True(achievements.GetAchievement("pvpreward_emoji_plates").unlocked);
		SharpUnit.Assert.True(achievements.GetAchievement("pvpreward_tire_colors").unlocked);
		SharpUnit.Assert.True(achievements.GetVariable("did_show_pvpreward_pro_bike_colors", false));
		SharpUnit.Assert.True(achievements.GetVariable("did_show_pvpreward_number_plates", false));
		SharpUnit.Assert.True(achievements.GetVariable("did_show_pvpreward_emoji_plates", false));
		SharpUnit.Assert.True(achievements.GetVariable("did_show_pvpreward_tire_colors", false));
	}

	[SharpUnit.UnitTest]
	public void TestBuyingPvpRewards()
	{
		Purchases purchases = Purchases.instance;
		AchievementSystem achievements = AchievementSystem.instance;

		foreach (PvPRewards.PvPReward reward in PvPRewards.rewards)
		{
			string id = reward.id;
			Achievements.Achievement achievement = AchievementSystem.instance.GetAchievement(id);
			SharpUnit.Assert.NotNull(achievement, "Missing achievement for reward " + id);
			if (achievement.purchaseKey == null)
			{
				continue;
			}

			string productId = PurchaseId.GetPvpRewardPurchaseId(achievement.purchaseKey);
			// Buying each reward's product must unlock its achievement and set its did_show
			// variable before InitiatePurchase returns, because the checks follow immediately.
			purchases.InitiatePurchase(productId);

			// Check that purchases give achievements and are not shown.
			SharpUnit.Assert.True(achievement.unlocked);
			SharpUnit.Assert.True(achievements.GetVariable("did_show_" + reward.id, false));
		}
	}
}
