/// <summary>
/// Holds store product ids and converts between them and shorter keys. Bike ids are arrays indexed
/// by bike number, with empty entries where a number has no product. Customize items map keys to
/// ids through a dictionary built once in the static constructor. PvP reward and premium item ids
/// join a prefix, a key and an optional variant suffix, and the matching key methods strip those
/// parts again.
/// </summary>
public static class PurchaseId 
{
	public const string Prefix = "com.drasania.madskillsmotocross2";
	
	public const string Rockets10 = "com.drasania.madskillsmotocross2.rockets.n10";
	public const string Rockets40 = "com.drasania.madskillsmotocross2.rockets.n40";
	public const string Rockets400 = "com.drasania.madskillsmotocross2.rockets.n400";
	
	public const string TimeExtendersSmall = "com.drasania.madskillsmotocross2.pvp.timeextenders.pack";
	public const string TimeExtendersMedium = "com.drasania.madskillsmotocross2.pvp.timeextenders.big.pack";
	public const string TimeExtendersLarge = "com.drasania.madskillsmotocross2.pvp.timeextenders.huge.pack";

	public const string XPBoostA = "com.drasania.madskillsmotocross2.pvp.xpboost.a";
	public const string XPBoostB = "com.drasania.madskillsmotocross2.pvp.xpboost.b";
	
	public const string PremiumJam3 = "com.drasania.madskillsmotocross2.premium.n3";
	public const string PremiumJam10 = "com.drasania.madskillsmotocross2.premium.n10";
	public const string PremiumJam40 = "com.drasania.madskillsmotocross2.premium.n40";
	
	public const string ProColors = "com.drasania.madskillsmotocross2.custom.procolors";
	public const string BikeNumbers = "com.drasania.madskillsmotocross2.custom.bikenumbers";
	public const string ProColorBikeNumbers = "com.drasania.madskillsmotocross2.custom.colors_numbers";
	
	public const string ProColorsPurchaseKey = "pro colors";
	public const string BikeNumbersPurchaseKey = "bike numbers";
	
	public const string EmojiPlatesPurchaseKey = "emoji_plates";
	public const string TireColorsPurchaseKey = "tire_colors";

	public const string PvpRewardPrefix = "com.drasania.madskillsmotocross2.pvpreward.";
	public const string PremiumItemPrefix = "com.drasania.madskillsmotocross2.premiumitem.";

	/// <summary>
	/// Indexed by bike number; indices 0 and 1 are empty, so an empty purchaseId passed to
	/// GetBikeNumber returns 0.
	/// </summary>
	public static readonly string[] Bikes = 
	{
		string.Empty, string.Empty, 
		"com.drasania.madskillsmotocross2.bike.n2",
		"com.drasania.madskillsmotocross2.bike.n3",
		"com.drasania.madskillsmotocross2.bike.n4",
		"com.drasania.madskillsmotocross2.bike.n5",
		"com.drasania.madskillsmotocross2.bike.n6",
		"com.drasania.madskillsmotocross2.bike.n7",
		"com.drasania.madskillsmotocross2.bike.n8",
		"com.drasania.madskillsmotocross2.bike.n9"
	};
	
	/// <summary>
	/// Same indexing as Bikes with index 2 also empty; GetBikeNumber indexes both arrays together,
	/// so they must stay the same length.
	/// </summary>
	public static readonly string[] BikesCut50 = 
	{
		string.Empty, string.Empty, string.Empty,
		"com.drasania.madskillsmotocross2.bike.n3.cut50",
		"com.drasania.madskillsmotocross2.bike.n4.cut50",
		"com.drasania.madskillsmotocross2.bike.n5.cut50",
		"com.drasania.madskillsmotocross2.bike.n6.cut50",
		"com.drasania.madskillsmotocross2.bike.n7.cut50",
		"com.drasania.madskillsmotocross2.bike.n8.cut50",
		"com.drasania.madskillsmotocross2.bike.n9.cut50"
	};
	
	private static readonly System.Collections.Generic.Dictionary<string, string> customizeItems;

	/// <summary>
	/// The two reward entries come from GetPvpRewardPurchaseId, so their ids depend on PvPRewards
	/// data at the moment this type is first used.
	/// </summary>
	static PurchaseId ()
	{
		customizeItems = new System.Collections.Generic.Dictionary<string, string>();
		customizeItems.Add(ProColorsPurchaseKey, ProColors);
		customizeItems.Add(BikeNumbersPurchaseKey, BikeNumbers);
		customizeItems.Add(EmojiPlatesPurchaseKey, GetPvpRewardPurchaseId(EmojiPlatesPurchaseKey));
		customizeItems.Add(TireColorsPurchaseKey, GetPvpRewardPurchaseId(TireColorsPurchaseKey));
	}

	/// <summary>
	/// Checks the full-price and cut50 id at each index and returns -1 when neither matches; the
	/// n5.cut50 id returns 5.
	/// </summary>
	public static int GetBikeNumber (string purchaseId)
	{
		for(int i=0; i<Bikes.Length; i++)
		{
			if(Bikes[i] == purchaseId || BikesCut50[i] == purchaseId) return i;
		}
		return -1;
	}
	
	/// <summary>
	/// Substring test, so any id containing ".rockets." counts, whatever its prefix.
	/// </summary>
	public static bool IsRockets (string purchaseId)
	{
		return purchaseId.Contains(".rockets.");
	}
	
	public static bool IsTimeExtender (string purchaseId)
	{
		return purchaseId.Contains(".timeextenders.");
	}

	/// <summary>
	/// The two customize keys map straight to fixed ids. Other keys are looked up as "pvpreward_" +
	/// key, and rewards with alternate versions get the ".a" variant; key tire_colors gives
	/// PvpRewardPrefix + "tire_colors", plus ".a" if it has variants.
	/// </summary>
	public static string GetPvpRewardPurchaseId (string key)
	{
		if(key == PurchaseId.BikeNumbersPurchaseKey) {
			return PurchaseId.BikeNumbers;
		}
		if(key == PurchaseId.ProColorsPurchaseKey) {
			return PurchaseId.ProColors;
		}
		string rewardId = "pvpreward_" + key;
		PvPRewards.PvPReward reward = System.Linq.Enumerable.FirstOrDefault(PvPRewards.rewards, (PvPRewards.PvPReward r) => r.id == rewardId);
		bool hasMultipleVariants = reward.numberOfAlternateVersions > 0;
		if(hasMultipleVariants)
		{
			return PurchaseId.PvpRewardPrefix + key + ".a";
		}
		return PurchaseId.PvpRewardPrefix + key;
	}
	
	/// <summary>
	/// Reverses GetPvpRewardPurchaseId: strips the prefix and removes ".a" or ".b" when the id ends
	/// with one, so PvpRewardPrefix + "tire_colors.b" gives "tire_colors". Unrecognised ids return
	/// null.
	/// </summary>
	public static string GetPvpRewardPurchaseKey (string purchaseId)
	{
		if(purchaseId == PurchaseId.BikeNumbers) {
			return PurchaseId.BikeNumbersPurchaseKey;
		}
		if(purchaseId == PurchaseId.ProColors) {
			return PurchaseId.ProColorsPurchaseKey;
		}
		if(purchaseId.StartsWith(PurchaseId.PvpRewardPrefix))
		{
			string key = purchaseId.Replace(PurchaseId.PvpRewardPrefix, string.Empty);
			if(purchaseId.EndsWith(".a") || purchaseId.EndsWith(".b"))
			{
				key = key.Replace(".a", string.Empty);
				key = key.Replace(".b", string.Empty);
			}
			return key;
		}
		return null;
	}

	/// <summary>
	/// Always produces the ".a" variant.
	/// </summary>
	public static string GetPremiumItemPurchaseId (string key)
	{
		return PurchaseId.PremiumItemPrefix + key + ".a";
	}
	
	public static string GetPremiumItemPurchaseKey (string purchaseId)
	{
		if(purchaseId.StartsWith(PurchaseId.PremiumItemPrefix))
		{
			string key = purchaseId.Replace(PurchaseId.PremiumItemPrefix, string.Empty);
			if(purchaseId.EndsWith(".a") || purchaseId.EndsWith(".b"))
			{
				key = key.Replace(".a", string.Empty);
				key = key.Replace(".b", string.Empty);
			}
			return key;
		}
		return null;
	}

	/// <summary>
	/// Throws KeyNotFoundException for keys other than the four registered in the static
	/// constructor.
	/// </summary>
	public static string GetCustomizeItemPurchaseId (string key)
	{
		return customizeItems[key];
	}
	
	/// <summary>
	/// Linear reverse lookup over the values; returns null when no customize id matches.
	/// </summary>
	public static string GetCustomizeItemKey (string purchaseId)
	{
		foreach(var kvp in customizeItems)
		{
			if(purchaseId == kvp.Value) {
				return kvp.Key;
			}
		}
		return null;
	}

	/// <summary>
	/// Joins with a dot: itemId "x" gives Prefix + ".x".
	/// </summary>
	public static string AddPrefix (string itemId)
	{
		return PurchaseId.Prefix + "." + itemId;
	}
}
