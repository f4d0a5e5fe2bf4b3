/*
 * Holds tunable game settings as static fields and fills them from Swrve resources: store purchase
 * ids and pack sizes, PVP options, ad limits and waterfalls, and rate-us, career and bug-report
 * settings. The static constructor sets built-in defaults. OnResourcesUpdated takes the SDK's
 * resource manager and hands it to UpdateResources, which looks up each named resource and passes
 * it to a private Update method. Those methods read string attributes through the TryGet helpers,
 * check purchase ids against the Purchases singleton before accepting them, and write straight
 * into the shared static fields. After each pass the rocket and premium pack counts are pushed to
 * Purchases and hasLoadedTests is set.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Swrve.ResourceManager;

public static class GameABTests
{
	/// <summary>
	/// Set true at the end of each UpdateResources pass that gets past the null UserResources
	/// check, even when that pass threw. It stays false until then.
	/// </summary>
	public static bool hasLoadedTests;

	// Purchase
	public static RocketPack rocketPackSmall = new RocketPack(); 
	public static RocketPack rocketPackMedium = new RocketPack(); 
	public static RocketPack rocketPackLarge = new RocketPack();
	
	// PVP
	public static PVP pvp = new PVP();

	/// <summary>
	/// Indexes 0, 1 and 2 go with the "small", "medium" and "large" attributes in UpdateResources
	/// and SetPurchaseCounts. The static constructor fills every slot.
	/// </summary>
	public static PremiumPack[] premiumPacks = new PremiumPack[3];

	public static string rocketPopupTitle;
	public static string rocketPopupRefillTitle;

	public static bool rocketPopupRefillEnabled;

	public static string premiumPopupTitle;
	public static string premiumPopupText;

	public static bool unlockCareerTracksOneByOne;

	public static bool gumblerEnabled;
	public static bool gumblerForceDisabled;
	public static bool gumblerForceRaceDisabled;
	public static bool gumblerForceJamDisabled;

	/// <summary>
	/// Null means no value has been applied. UpdateRateUs sets it back to null whenever its key is
	/// missing or is not an integer.
	/// </summary>
	public static int? rateUsJamAttemptsRequirement;
	public static int? rateUsShownNumberOfTimes;

	public static bool enableAdsForBuyers;
	public static int secondsBetweenAds;
	public static int maxAdsPerDay;
	public static int minStartedRacesForAds;
	public static int minCompletedTracksForAds;
	public static float preloadAdTimeout;
	public static float preloadRewardedVideoTimeout;
	public static int rocketVideoNumRockets;
	public static int rocketVideoMaxVideos;
	public static int rocketVideoIntervalHours;
	public static bool rocketVideoEnabled;

	public static bool dailyRocketEnabled;
	public static bool dailyRocketWinEnabled;

	/// <summary>
	/// Ad network names ordered by ascending priority number. UpdateAds rebuilds this list unless
	/// the debug setting lets the user pick managers.
	/// </summary>
	public static List<string> adWaterfall = new List<string>();
	/// <summary>
	/// Location names taken from attribute keys ending in " enabled". Only membership is read, and
	/// the attribute values are ignored. The set is emptied on each "ads" update before it is
	/// refilled.
	/// </summary>
	public static HashSet<string> enabledAdLocations = new HashSet<string>();
	public static List<string> rewardedVideoWaterfall = new List<string>();
	public const string ChartboostAdManager = "chartboost";
	public const string FuseboxxAdManager = "fuseboxx";
	public const string AppLovinAdManager = "applovin";
	public const string VungleAdManager = "vungle";

	/// <summary>
	/// Key shapes in the "ads" resource: "prio 2" puts a network at priority 2 in adWaterfall,
	/// "rewarded video prio 1" puts one at priority 1 in rewardedVideoWaterfall, and "menu enabled"
	/// enables the location "menu".
	/// </summary>
	private const string AdWaterfallPrioPrefix = "prio ";
	private const string EnabledAdLocationPostfix = " enabled";
	private const string RewardedVideoPrioPrefix = "rewarded video prio ";
	
	/// <summary>
	/// Per-item purchase id overrides from the "premium_items" resource. Entries are added or
	/// replaced, but never removed.
	/// </summary>
	private static Dictionary<string, string> premiumItemPurchaseIds = new Dictionary<string, string>();
	
	public static readonly HumanOpponent humanOpponent = new HumanOpponent();
	 
	/// <summary>
	/// Defaults that apply until a Swrve update overwrites them. C# runs every static field
	/// initializer before this body, including sendBugReportChance declared further down, so each
	/// Clear here acts on an existing collection.
	/// </summary>
	static GameABTests()
	{
		// new PremiumPack[3] holds only nulls, so every slot is filled before any Set call below
		// uses it.
		for (int i = 0; i < premiumPacks.Length; i++)
		{
			premiumPacks[i] = new PremiumPack();
		}

		rocketPackSmall.Set("com.drasania.madskillsmotocross2.rockets.n10", 10);
		rocketPackMedium.Set("com.drasania.madskillsmotocross2.rockets.n40", 40);
		rocketPackLarge.Set("com.drasania.madskillsmotocross2.rockets.n400", 400);

		rocketPopupRefillEnabled = true;
		
		pvp.timeExtenderPackSmall.Set("com.drasania.madskillsmotocross2.pvp.timeextenders.pack", 5);
		pvp.timeExtenderPackMedium.Set("com.drasania.madskillsmotocross2.pvp.timeextenders.big.pack", 12);
		pvp.timeExtenderPackLarge.Set("com.drasania.madskillsmotocross2.pvp.timeextenders.huge.pack", 30);
		pvp.xpBoostPurchaseId = "com.drasania.madskillsmotocross2.pvp.xpboost.a";
		pvp.matchesPlayedUntilFreeXPBoost = 3;
		pvp.facebookTagFriends = false;
		pvp.facebookUseIosComposer = false;
		
		pvp.xpBoostVideoMultiplier = 0.5f;
		pvp.xpBoostVideoDescription = "INCREASEXPMULTIPLIER_TEMPORARYBOOST_DESCRIPTION";
		
		pvp.xpBoostBuyMultiplier = 0.1f;
		pvp.xpBoostBuyDescription = "INCREASEXPMULTIPLIER_PERMANENTBOOST_DESCRIPTION";
		pvp.nextLevelUpRewardNagInterval = 3;
		
		pvp.rewardPurchaseIds.Clear();
		
		premiumPacks[0].Set("com.drasania.madskillsmotocross2.premium.n3", 3);
		premiumPacks[1].Set("com.drasania.madskillsmotocross2.premium.n10", 10);
		premiumPacks[2].Set("com.drasania.madskillsmotocross2.premium.n40", 40);

		rateUsJamAttemptsRequirement = null;
		rateUsShownNumberOfTimes = null;

		unlockCareerTracksOneByOne = false;
		
		gumblerEnabled = false;
		gumblerForceDisabled = false;
		gumblerForceRaceDisabled = true;
		gumblerForceJamDisabled = true;

		enableAdsForBuyers = false;
		secondsBetweenAds = 300;
		maxAdsPerDay = 5;
		minStartedRacesForAds = 0;
		minCompletedTracksForAds = 0;
		preloadAdTimeout = 20;
		preloadRewardedVideoTimeout = 20;
		rocketVideoNumRockets = 2;
		rocketVideoMaxVideos = 2;
		rocketVideoIntervalHours = 8;
		rocketVideoEnabled = true;

		dailyRocketEnabled = true;
		dailyRocketWinEnabled = true;

		enabledAdLocations.Clear();

		sendBugReportChance.Clear();
	}

	/// <summary>
	/// Returns the override loaded from "premium_items" when one exists for the key. Otherwise it
	/// falls back to PurchaseId's default id for that key.
	/// </summary>
	public static string GetPremiumItemPurchaseId(string key)
	{
		if (premiumItemPurchaseIds.ContainsKey(key))
		{
			return premiumItemPurchaseIds[key];
		}
		else
		{
			return PurchaseId.GetPremiumItemPurchaseId(key);
		}
	}

	private static Dictionary<string, float> sendBugReportChance = new Dictionary<string, float>();

	/// <summary>
	/// A key with no loaded value gives 1.0. A loaded value is returned as it is, with no clamping
	/// to the 0..1 range.
	/// </summary>
	public static float GetSendBugReportChance (string key)
	{
		float chance;
		if (sendBugReportChance.TryGetValue(key, out chance))
		{
			return chance;
		}
		return 1.0f;
	}

	public static bool IsAdLocationEnabled(string location)
	{
		return enabledAdLocations.Contains(location);
	}
	
	/// <summary>
	/// Uses the SDK on SwrveComponent.Instance. UpdateResources can also be called directly with
	/// another resource manager.
	/// </summary>
	public static void OnResourcesUpdated()
	{
		SwrveResourceManager resourceManager = SwrveComponent.Instance.SDK.ResourceManager;
		UpdateResources(resourceManager);
	}

	public static void UpdateResources(SwrveResourceManager resourceManager)
	{
		// With no user resources there is nothing to apply. The method returns before any field
		// changes, so purchase counts are not pushed and hasLoadedTests is not touched.
		if (resourceManager.UserResources == null)
		{
			return;
		}

		// Each inner block scopes its own data variable, and a missing resource leaves its fields
		// unchanged. The first exception jumps to the catch, for example int.Parse on a
		// non-numeric pack count or a duplicate priority in "ads". Resources later in this list
		// are then not applied in this pass.
		try
		{
			{
				SwrveResource data = resourceManager.GetResource("rocket.popup.texts");
				if (data != null)
				{
					UpdateRocketPopupTexts(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("rocket.packs");
				if (data != null)
				{
					// All three sizes read the same resource; the size word picks the attribute
					// pair.
					UpdateRocketPack(data, rocketPackSmall, "small");
					UpdateRocketPack(data, rocketPackMedium, "medium");
					UpdateRocketPack(data, rocketPackLarge, "large");
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("rocket.daily");
				if (data != null)
				{
					UpdateDailyRockets(data);
				}
			}
			{
				var data = resourceManager.GetResource("rocket.video");
				if (data != null)
				{
					UpdateRocketVideo(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("premium.popup.texts");
				if (data != null)
				{
					UpdatePremiumPopupTexts(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("premium.packs");
				if (data != null)
				{
					UpdatePremiumPack(data, premiumPacks[0], "small");
					UpdatePremiumPack(data, premiumPacks[1], "medium");
					UpdatePremiumPack(data, premiumPacks[2], "large");
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("rate_us.button");
				if (data != null)
				{
					UpdateRateUs(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("career");
				if (data != null)
				{
					UpdateCareer(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("gumbler");
				if (data != null)
				{
					UpdateGumbler(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("gumblerjam");
				if (data != null)
				{
					UpdateGumblerJam(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("ads");
				if (data != null)
				{
					UpdateAds(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("bugreports");
				if (data != null)
				{
					UpdateBugReports(data);
				}
			}
			{
				SwrveResource data = resourceManager.GetResource("pvp");
				if (data != null)
				{
					UpdatePVP(data);
				}
			}
			
			{
				SwrveResource data = resourceManager.GetResource("premium_items");
				if (data != null)
				{
					UpdatePremiumItems(data);
				}
			}

			{
				SwrveResource data = resourceManager.GetResource("human_opponent");
				if (data != null)
				{
					UpdateHumanOpponent(data);
				}
			}
		}
		catch (Exception e)
		{
			// After logging and reporting, control falls through, so counts are still pushed and
			// hasLoadedTests is still set.
			Debug.LogError("Exception while updating Swrve resources: " + e.Message);
			Debug.LogException(e);
			BugReportUtil.SendReport("GameABTests", "OnResourcesUpdated", e);
		}

		// Runs after the try/catch, so the counts reflect whatever was applied before any
		// exception.
		SetPurchaseCounts();

		hasLoadedTests = true;
	}

	/// <summary>
	/// Pushes each pack's purchase id and size to Purchases. While
	/// AnalyticsMessageButtonListener.isBuying is true nothing is pushed, and counts set earlier
	/// stay in place.
	/// </summary>
	public static void SetPurchaseCounts()
	{
		Purchases purchases = MonoSingleton<Purchases>.instance;

		if (!AnalyticsMessageButtonListener.isBuying)
		{
			purchases.SetRocketPurchaseCount(rocketPackSmall.purchaseId, rocketPackSmall.numRockets);
			purchases.SetRocketPurchaseCount(rocketPackMedium.purchaseId, rocketPackMedium.numRockets);
			purchases.SetRocketPurchaseCount(rocketPackLarge.purchaseId, rocketPackLarge.numRockets);

			purchases.SetPremiumPurchaseCount(premiumPacks[0].purchaseId, premiumPacks[0].numRounds);
			purchases.SetPremiumPurchaseCount(premiumPacks[1].purchaseId, premiumPacks[1].numRounds);
			purchases.SetPremiumPurchaseCount(premiumPacks[2].purchaseId, premiumPacks[2].numRounds);
		}
	}
	
	/// <summary>
	/// The TryGet helpers always assign their out parameter. A missing "title" sets
	/// rocketPopupTitle to null, and a missing "refill_enabled" sets the flag to false, replacing
	/// the constructor default of true.
	/// </summary>
	private static void UpdateRocketPopupTexts(SwrveResource data)
	{
		TryGetText(data, "title", out rocketPopupTitle);
		TryGetText(data, "refill_title_v2", out rocketPopupRefillTitle);
		TryGetBool(data, "refill_enabled", out rocketPopupRefillEnabled);
	}

	public class RocketPack
	{
		public string purchaseId;
		public int numRockets;

		public RocketPack()
		{
		}

		/// <summary>
		/// Copies both fields, so the copy is unaffected by later in-place updates to the source.
		/// </summary>
		public RocketPack(RocketPack other)
		{
			purchaseId = other.purchaseId;
			numRockets = other.numRockets;
		}

		public void Set(string purchaseId, int numRockets)
		{
			this.purchaseId = purchaseId;
			this.numRockets = numRockets;
		}
	}
	
	/// <summary>
	/// Reads "purchase_id_&lt;type&gt;" and "rockets_&lt;type&gt;", for example "purchase_id_small"
	/// and "rockets_small". Either may be absent, and then only the other is applied. The id gets
	/// PurchaseId's prefix and must be known to Purchases. An unknown id returns early and leaves
	/// both the id and the rocket count unchanged.
	/// </summary>
	private static void UpdateRocketPack(SwrveResource data, RocketPack pack, string type)
	{
		string newPurchaseId = data.GetAttribute<string>("purchase_id_" + type, null);
		string rocketsStr = data.GetAttribute<string>("rockets_" + type, null);
		if (newPurchaseId != null)
		{
			newPurchaseId = PurchaseId.AddPrefix(newPurchaseId);
			if (!IsValidPurchaseId(newPurchaseId))
			{
				return;
			}
			pack.purchaseId = newPurchaseId;
		}
		if (rocketsStr != null)
		{
			// int.Parse throws on non-numeric text, which ends the rest of the UpdateResources
			// pass.
			pack.numRockets = int.Parse(rocketsStr);
		}
	}

	/// <summary>
	/// Missing or unparseable keys set the counts to 0. A missing "enabled" sets rocketVideoEnabled
	/// to false, because the helpers assign their out value in every case.
	/// </summary>
	private static void UpdateRocketVideo(SwrveResource rocketVideo)
	{
		TryGetInt(rocketVideo, "num_rockets", out rocketVideoNumRockets);
		TryGetInt(rocketVideo, "max_videos", out rocketVideoMaxVideos);
		TryGetInt(rocketVideo, "interval_hours", out rocketVideoIntervalHours);
		TryGetBool(rocketVideo, "enabled", out rocketVideoEnabled);
	}

	private static void UpdateDailyRockets(SwrveResource dailyRockets)
	{
		TryGetBool(dailyRockets, "daily_enabled", out dailyRocketEnabled);
		TryGetBool(dailyRockets, "daily_win_enabled", out dailyRocketWinEnabled);
	}

	private static void UpdatePVP(SwrveResource data)
	{
		// The same out rule applies: missing keys reset these PVP ints and bools to 0 or false and
		// the titles to null.
		TryGetInt(data, "matches_played_until_free_boost", out pvp.matchesPlayedUntilFreeXPBoost);

		TryGetText(data, "timeextenders_title", out pvp.timeExtenderPopupTitle);
		TryGetText(data, "timeextenders_refill_title", out pvp.timeExtenderPopupRefillTitle);

		UpdateTimeExtenderPack(data, pvp.timeExtenderPackSmall, "small");
		UpdateTimeExtenderPack(data, pvp.timeExtenderPackMedium, "medium");
		UpdateTimeExtenderPack(data, pvp.timeExtenderPackLarge, "large");		

		UpdateXPBoost(data);

		TryGetBool(data, "facebook_tag_friends", out pvp.facebookTagFriends);
		TryGetBool(data, "facebook_use_ios_composer", out pvp.facebookUseIosComposer);

		// Descriptions go through a local, so a missing key keeps the localization key set in the
		// constructor. The multipliers and the nag interval are read directly and become 0 when
		// missing.
		string description;
		if (TryGetText(data, "xp_boost_video_description", out description))
		{
			pvp.xpBoostVideoDescription = description;
		}
		TryGetFloat(data, "xp_boost_video_multiplier", out pvp.xpBoostVideoMultiplier);

		if (TryGetText(data, "xp_boost_buy_description", out description))
		{
			pvp.xpBoostBuyDescription = description;
		}
		TryGetFloat(data, "xp_boost_buy_multiplier", out pvp.xpBoostBuyMultiplier);

		TryGetInt(data, "next_level_up_reward_nag_interval", out pvp.nextLevelUpRewardNagInterval);

		const string rewardPrefix = "reward_";
		const string rewardPostfix = "_purchase_id";

		// Keys shaped "reward_<id>_purchase_id" map a reward id to a purchase id. For
		// "reward_crate_purchase_id" (24 chars) the id starts at 7 and is 24 - 7 - 12 = 5 long,
		// giving "crate". An empty id, or an id unknown to Purchases, is skipped. Entries are
		// added or replaced.
		foreach (var pair in data.Attributes)
		{
			if (pair.Key.StartsWith(rewardPrefix) &&
				pair.Key.EndsWith(rewardPostfix))
			{
				int start = rewardPrefix.Length;
				int length = pair.Key.Length - rewardPrefix.Length - rewardPostfix.Length;

				var rewardId = pair.Key.Substring(start, length);
				if (!string.IsNullOrEmpty(rewardId))
				{
					var purchaseId = pair.Value;
					purchaseId = PurchaseId.AddPrefix(purchaseId);
					if (IsValidPurchaseId(purchaseId))
					{
						pvp.rewardPurchaseIds[rewardId] = purchaseId;
					}
				}
			}
		}
	}
	
	private static void UpdatePremiumItems(SwrveResource data)
	{
		const string purchaseIdField = "_purchase_id";
		
		// Any key ending in "_purchase_id" names an item, so "helmet_purchase_id" gives "helmet".
		// A bare "_purchase_id" yields an empty name and is skipped, as is any id unknown to
		// Purchases.
		foreach (var pair in data.Attributes)
		{
			if (pair.Key.EndsWith(purchaseIdField))
			{
				int nameLength = pair.Key.Length - purchaseIdField.Length;

				var name = pair.Key.Substring(0, nameLength);
				if (!string.IsNullOrEmpty(name))
				{
					var purchaseId = pair.Value;
					purchaseId = PurchaseId.AddPrefix(purchaseId);
					if (IsValidPurchaseId(purchaseId))
					{
						premiumItemPurchaseIds[name] = purchaseId;
					}
				}
			}
		}
	}

	/// <summary>
	/// Works like UpdateRocketPack with the keys "timeextenders_&lt;type&gt;_purchase_id" and
	/// "timeextenders_&lt;type&gt;_num". An unknown id leaves the pack untouched, and a non-numeric
	/// count throws.
	/// </summary>
	private static void UpdateTimeExtenderPack(SwrveResource data, TimeExtenderPack pack, string type)
	{
		string newPurchaseId = data.GetAttribute<string>("timeextenders_" + type + "_purchase_id", null);
		string timeExtenders = data.GetAttribute<string>("timeextenders_" + type + "_num", null);
		if (newPurchaseId != null)
		{
			newPurchaseId = PurchaseId.AddPrefix(newPurchaseId);
			if (!IsValidPurchaseId(newPurchaseId))
			{
				return;
			}
			pack.purchaseId = newPurchaseId;
		}
		if (timeExtenders != null)
		{
			pack.numTimeExtenders = int.Parse(timeExtenders);
		}
	}

	/// <summary>
	/// Only an id that is present and known to Purchases replaces the current one. Otherwise the
	/// existing id stays.
	/// </summary>
	private static void UpdateXPBoost(SwrveResource data)
	{
		string newXPBoostPurchaseId = data.GetAttribute<string>("xpboost_purchase_id", null);
		if (newXPBoostPurchaseId != null)
		{
			newXPBoostPurchaseId = PurchaseId.AddPrefix(newXPBoostPurchaseId);
			if (IsValidPurchaseId(newXPBoostPurchaseId))
			{
				pvp.xpBoostPurchaseId = newXPBoostPurchaseId;
			}
		}
	}
	
	/// <summary>
	/// A missing key sets the text or the title to null.
	/// </summary>
	private static void UpdatePremiumPopupTexts(SwrveResource data)
	{
		TryGetText(data, "text", out premiumPopupText);
		TryGetText(data, "title", out premiumPopupTitle);
	}

	public class PremiumPack
	{
		public string purchaseId;
		public int numRounds;

		public PremiumPack()
		{
		}

		public void Set(string purchaseId, int numRounds)
		{
			this.purchaseId = purchaseId;
			this.numRounds = numRounds;
		}
	}

	/// <summary>
	/// Works like UpdateRocketPack with "purchase_id_&lt;type&gt;" and "rounds_&lt;type&gt;", but
	/// it then pushes the count to Purchases itself. That push skips the isBuying check that
	/// SetPurchaseCounts applies. An unknown id returns before the push.
	/// </summary>
	private static void UpdatePremiumPack(SwrveResource data, PremiumPack pack, string type)
	{
		var purchaseId = data.GetAttribute<string>("purchase_id_" + type, null);
		var roundsStr = data.GetAttribute<string>("rounds_" + type, null);
		if (purchaseId != null)
		{
			purchaseId = PurchaseId.AddPrefix(purchaseId);
			if (!IsValidPurchaseId(purchaseId))
			{
				return;
			}
			pack.purchaseId = purchaseId;
		}
		if (roundsStr != null)
		{
			pack.numRounds = int.Parse(roundsStr);
		}

		MonoSingleton<Purchases>.instance.SetPremiumPurchaseCount(pack.purchaseId, pack.numRounds);
	}

	/// <summary>
	/// A missing or non-integer key sets the value back to null rather than keeping the previous
	/// one.
	/// </summary>
	private static void UpdateRateUs(SwrveResource data)
	{
		TryGetIntNullable(data, "jam_attempts", out rateUsJamAttemptsRequirement);
		TryGetIntNullable(data, "shown_number_of_times", out rateUsShownNumberOfTimes);
	}

	private static void UpdateCareer(SwrveResource data)
	{
		TryGetBool(data, "unlock_tracks_one_by_one", out unlockCareerTracksOneByOne);
	}

	/// <summary>
	/// Difficulty offsets chosen by win/loss record. All values here are instance defaults.
	/// </summary>
	public class HumanOpponent
	{
		public float[] normalDifficulty = {-0.15f, -0.1f, -0.05f, 0f, 0.05f, 0.1f, 0.15f};
		public int normalStartDifficultyIndex = 2;
		
		public float[] aceDifficulty = {-0.05f, 0f, 0.05f, 0.1f, 0.15f};
		public int aceStartDifficultyIndex = 1;
		
		public int successAttempts = 2;
		public int failureAttempts = 4;
		
		public float maxDifficultyDiff = 0.05f;

		/// <summary>
		/// Starts at the table's start index, shifts by winLossRecord, and clamps to the table
		/// bounds. Normal: 2 + 3 = 5 gives 0.1, and 2 - 5 = -3 clamps to 0, giving -0.15. Ace: 1 +
		/// 10 clamps to 4, giving 0.15.
		/// </summary>
		public float GetDifficulty(int winLossRecord, bool ace)
		{
			if (ace)
			{
				int aceStrategyIndex = Mathf.Clamp(aceStartDifficultyIndex + winLossRecord, 0, aceDifficulty.Length - 1);
				return aceDifficulty[aceStrategyIndex];
			}
			else
			{
				int strategyIndex = Mathf.Clamp(normalStartDifficultyIndex + winLossRecord, 0, normalDifficulty.Length - 1);
				return normalDifficulty[strategyIndex];
			}
		}
	}

	private static void UpdateHumanOpponent(SwrveResource data)
	{
	}

	/// <summary>
	/// One shared instance lives in GameABTests.pvp; UpdatePVP changes it in place.
	/// </summary>
	public class PVP
	{
		public string timeExtenderPopupTitle;
		public string timeExtenderPopupRefillTitle;

		public TimeExtenderPack timeExtenderPackSmall = new TimeExtenderPack();
		public TimeExtenderPack timeExtenderPackMedium = new TimeExtenderPack();
		public TimeExtenderPack timeExtenderPackLarge = new TimeExtenderPack();
		
		public string xpBoostPurchaseId;
		
		public int matchesPlayedUntilFreeXPBoost;
			
		public bool facebookTagFriends;
		public bool facebookUseIosComposer;
		
		private string m_xpBoostVideoDescription;
		/// <summary>
		/// When the stored text has a translation, returns the temporary-boost translation
		/// formatted with the multiplier as a rounded percentage, so 0.5 becomes 50. Otherwise it
		/// returns the stored text as it is. The multiplier is read from GameABTests.pvp, not from
		/// this instance.
		/// </summary>
		public string xpBoostVideoDescription
		{
			get
			{
				if (Language.HasTranslation(m_xpBoostVideoDescription))
				{
					return Language.GetTranslatedText("INCREASEXPMULTIPLIER_TEMPORARYBOOST_DESCRIPTION", Mathf.RoundToInt(GameABTests.pvp.xpBoostVideoMultiplier * 100.0f)); 
				}
				else
				{
					return m_xpBoostVideoDescription;
				}
			}
			set
			{
				m_xpBoostVideoDescription = value;
			}
		}

		public float xpBoostVideoMultiplier;

		private string m_xpBoostBuyDescription;
		/// <summary>
		/// Same rule for the permanent boost: a multiplier of 0.1 is shown as 10.
		/// </summary>
		public string xpBoostBuyDescription
		{
			get
			{
				if (Language.HasTranslation(m_xpBoostBuyDescription))
				{
					return Language.GetTranslatedText("INCREASEXPMULTIPLIER_PERMANENTBOOST_DESCRIPTION", Mathf.RoundToInt(GameABTests.pvp.xpBoostBuyMultiplier * 100.0f)); 
				}
				else
				{
					return m_xpBoostBuyDescription;
				}
			}
			set
			{
				m_xpBoostBuyDescription = value;
			}
		}

		public float xpBoostBuyMultiplier;

		public int nextLevelUpRewardNagInterval;

		public Dictionary<string, string /* Purchase ID */> rewardPurchaseIds = new Dictionary<string, string>();

		/// <summary>
		/// Returns the loaded override first, otherwise PurchaseId's default id for the reward key.
		/// </summary>
		public string GetRewardPurchaseId(string key)
		{
			if (rewardPurchaseIds.ContainsKey(key))
			{
				return rewardPurchaseIds[key];
			}
			else
			{
				return PurchaseId.GetPvpRewardPurchaseId(key);
			}
		}
	}
	
	public class TimeExtenderPack
	{
		public string purchaseId;
		public int numTimeExtenders;
		
		public TimeExtenderPack()
		{
		}
		
		/// <summary>
		/// Copies both fields, so the copy is unaffected by later in-place updates to the source.
		/// </summary>
		public TimeExtenderPack(TimeExtenderPack other)
		{
			purchaseId = other.purchaseId;
			numTimeExtenders = other.numTimeExtenders;
		}
		
		public void Set(string purchaseId, int numTimeExtenders)
		{
			this.purchaseId = purchaseId;
			this.numTimeExtenders = numTimeExtenders;
		}
	}

	/// <summary>
	/// Missing keys set the flags to false. An absent "race_force_disabled" therefore turns
	/// gumblerForceRaceDisabled off, although its constructor default is true.
	/// </summary>
	private static void UpdateGumbler(SwrveResource data)
	{
		TryGetBool(data, "enabled", out gumblerEnabled);
		TryGetBool(data, "force_disabled", out gumblerForceDisabled);
		TryGetBool(data, "race_force_disabled", out gumblerForceRaceDisabled);
	}

	/// <summary>
	/// An absent "jam_force_disabled" sets gumblerForceJamDisabled to false, replacing its default
	/// of true.
	/// </summary>
	private static void UpdateGumblerJam(SwrveResource data)
	{
		TryGetBool(data, "jam_force_disabled", out gumblerForceJamDisabled);
	}

	private static void UpdateAds(SwrveResource data)
	{
		// Missing scalar keys reset these limits and timeouts to false or 0, for example a
		// secondsBetweenAds of 300 becomes 0.
		TryGetBool(data, "enable_for_buyers", out enableAdsForBuyers);
		TryGetInt(data, "seconds_between_ads", out secondsBetweenAds);
		TryGetInt(data, "max_ads_per_day", out maxAdsPerDay);
		TryGetInt(data, "min_started_races", out minStartedRacesForAds);
		TryGetInt(data, "min_completed_tracks", out minCompletedTracksForAds);
		TryGetFloat(data, "preload_ad_timeout", out preloadAdTimeout);
		TryGetFloat(data, "preload_rewarded_video_timeout", out preloadRewardedVideoTimeout);

		// SortedList orders networks by ascending priority number, so "prio 1" comes before "prio
		// 2". Keys whose suffix is not an integer are ignored. Two keys that parse to the same
		// number, such as "prio 1" and "prio 01", make Add throw.
		SortedList<int, string> loadedAdWaterfall = new SortedList<int, string>();
		SortedList<int, string> loadedRewardedVideoWaterfall = new SortedList<int, string>();
		// Cleared before parsing, so an exception in the loop below leaves only the locations
		// added before it.
		enabledAdLocations.Clear();

		foreach (var pair in data.Attributes)
		{
			// The "prio " test runs first. Keys starting "rewarded video prio " don't start with
			// "prio ", so they reach the next branch.
			if (pair.Key.StartsWith(AdWaterfallPrioPrefix))
			{
				var priorityStr = pair.Key.Substring(AdWaterfallPrioPrefix.Length);
				string adNetwork = pair.Value;
				int priority;
				if (int.TryParse(priorityStr, out priority))
				{
					loadedAdWaterfall.Add(priority, adNetwork);
				}
			}
			else if (pair.Key.StartsWith(RewardedVideoPrioPrefix))
			{
				var priorityStr = pair.Key.Substring(RewardedVideoPrioPrefix.Length);
				string adNetwork = pair.Value;
				int priority;
				if (int.TryParse(priorityStr, out priority))
				{
					loadedRewardedVideoWaterfall.Add(priority, adNetwork);
				}
			}
			else if (pair.Key.EndsWith(EnabledAdLocationPostfix))
			{
				var location = pair.Key.Substring(0, pair.Key.Length - EnabledAdLocationPostfix.Length);
				enabledAdLocations.Add(location);
				if (AdManager.isVerboseLog)
				{
					Debug.Log("Enable ad location: " + location);
				}
			}
		}

		// When the debug setting lets the user choose managers, the loaded orders are dropped and
		// the current lists are kept. The enabled locations above are applied either way.
		if (!DebugSettings.instance.userSelectsAdManagers)
		{
			adWaterfall.Clear();
			rewardedVideoWaterfall.Clear();

			foreach (KeyValuePair<int, string> pair in loadedAdWaterfall)
			{
				adWaterfall.Add(pair.Value);
			}
			foreach (KeyValuePair<int, string> pair in loadedRewardedVideoWaterfall)
			{
				rewardedVideoWaterfall.Add(pair.Value);
			}
		}
	}

	/// <summary>
	/// Compiled in only when TURBO_DEBUG is defined; otherwise calls to it are removed. A non-empty
	/// debug adManager replaces both waterfalls. "all" loads fixed orders of three and two
	/// networks, and any other value becomes the single network in both lists.
	/// </summary>
	[System.Diagnostics.Conditional("TURBO_DEBUG")]
	private static void DebugAdWaterfall()
	{
		string debugAdWaterFall = DebugSettings.instance.adManager;
		if (!string.IsNullOrEmpty(debugAdWaterFall))
		{
			adWaterfall.Clear();
			rewardedVideoWaterfall.Clear();

			if (debugAdWaterFall == "all")
			{
				adWaterfall.Add(AppLovinAdManager);
				adWaterfall.Add(FuseboxxAdManager);
				adWaterfall.Add(ChartboostAdManager);

				rewardedVideoWaterfall.Add(AppLovinAdManager);
				rewardedVideoWaterfall.Add(ChartboostAdManager);
			}
			else
			{
				adWaterfall.Add(debugAdWaterFall);
				rewardedVideoWaterfall.Add(debugAdWaterFall);
			}
		}
	}

	/// <summary>
	/// Every attribute whose value parses as a float sets the chance for its key, and other values
	/// are ignored. Entries from earlier updates stay when their key is absent.
	/// </summary>
	private static void UpdateBugReports(SwrveResource data)
	{
		foreach (var pair in data.Attributes)
		{
			float value;
			if (float.TryParse(pair.Value, out value))
			{
				sendBugReportChance[pair.Key] = value;
			}
		}
	}

	/// <summary>
	/// Returns false and sets null when the key is absent. The literal string "null" also yields
	/// null, but returns true. Otherwise the two-character sequence backslash-n becomes a real
	/// newline, so "A\nB" becomes two lines.
	/// </summary>
	private static bool TryGetText(SwrveResource data, string key, out string text)
	{
		text = data.GetAttribute<string>(key, null);
		if (text != null)
		{
			if (text == "null")
			{
				text = null;
			}
			else
			{
				text = text.Replace("\\n", "\n");
			}
		}
		else
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// A present value counts as true only when it equals "true" ignoring case; "yes" or "1" give
	/// false. The method returns whether the key was present and sets false when it is absent.
	/// </summary>
	private static bool TryGetBool(SwrveResource data, string key, out bool result)
	{
		string gumblerEnabledStr = data.GetAttribute<string>(key, null);
		result = gumblerEnabledStr != null && gumblerEnabledStr.ToLower() == "true";
		return gumblerEnabledStr != null;
	}

	/// <summary>
	/// Sets 0 when the key is missing or unparseable, and returns true only on a successful parse.
	/// </summary>
	private static bool TryGetInt(SwrveResource data, string key, out int result)
	{
		string valueStr = data.GetAttribute<string>(key, null);
		result = 0;
		if (valueStr != null)
		{
			try
			{
				if (!int.TryParse(valueStr, out result))
				{
					return false;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return false;
			}
		}
		else
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Sets 0 on failure. Parsing uses the current culture's number format, as float.TryParse does
	/// without a format provider, so the decimal separator depends on device settings.
	/// </summary>
	private static bool TryGetFloat(SwrveResource data, string key, out float result)
	{
		string valueStr = data.GetAttribute<string>(key, null);
		result = 0;
		if (valueStr != null)
		{
			try
			{
				if (!float.TryParse(valueStr, out result))
				{
					return false;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return false;
			}
		}
		else
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Maps any TryGetInt failure to null instead of 0.
	/// </summary>
	private static bool TryGetIntNullable(SwrveResource data, string key, out int? result)
	{
		int value = 0;
		if (TryGetInt(data, key, out value))
		{
			result = value;
			return true;
		}
		result = null;
		return false;
	}

	private static bool TryGetFloatArray(SwrveResource data, string key, ref float[] result)
	{
		string valueStr = data.GetAttribute<string>(key, null);
		return TryGetFloatArray(valueStr, ref result);
	}

	/// <summary>
	/// Splits on commas and parses each entry, so "0.1,0.2" gives {0.1f, 0.2f}. The result is
	/// replaced only when every entry parses; otherwise the method returns false and leaves it
	/// unchanged.
	/// </summary>
	private static bool TryGetFloatArray(string commaSeparatedList, ref float[] result)
	{
		if (commaSeparatedList == null)
		{
			return false;
		}
		try
		{
			string[] strDifficulties = commaSeparatedList.Split(',');
			float[] diffs = new float[strDifficulties.Length];
			for (int i = 0; i < strDifficulties.Length; i++)
			{
				float diff;
				if (!float.TryParse(strDifficulties[i], out diff))
				{
					return false;
				}
				diffs[i] = diff;
			}
			result = diffs;
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Looks the id up in the Purchases singleton. An id that is not found logs an error and is
	/// rejected.
	/// </summary>
	private static bool IsValidPurchaseId(string purchaseId)
	{
		PurchasableItem item = MonoSingleton<Purchases>.instance.GetPurchasableItem(purchaseId);
		if (item == null)
		{
			Debug.LogError("Unknown purchase id: " + purchaseId);
			return false;
		}
		return true;
	}
}
