/*
 * Routes game analytics to the Flurry and Swrve SDKs, with a static Settings class that switches
 * each service on or off and holds its keys. Init starts the Flurry session, registers purchase
 * callbacks, and configures Swrve with automatic downloads off, so campaigns and resources arrive
 * only through RefreshSwrveResourcesAndCampaigns. Each frame, Update pumps the push listener and,
 * unless useLowResources is set, refreshes the cached user id and flushes queued Swrve events at
 * most every 30 seconds. Purchase callbacks turn store events into Swrve stage events and a Flurry
 * event with a USD price derived from the item's Apple price tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;


public sealed class Analytics: MonoSingleton<Analytics>
{
	private static class Settings
	{
		public static class Swrve
		{
			/// <summary>
			/// Unlike the Flurry switch, this is a mutable static and not readonly, so Swrve can be
			/// turned off while running; every Swrve path except
			/// IsTimeToRefreshSwrveResourcesAndCampaigns checks it first.
			/// </summary>
			public static bool enabled = true;
			public const string googleCloudMessageSenderId = "YOUR_GCM_SENDER_ID";
			public const int gameId = 0;
			public const string apiKey = "YOUR_SWRVE_API_KEY";
		}

		public static class Flurry
		{
			public static readonly bool enabled = true;
			public static readonly string androidApiKey = "YOUR_FLURRY_ANDROID_API_KEY";
			public static readonly string iosApiKey = "YOUR_FLURRY_IOS_API_KEY";
		}

	}

	/// <summary>
	/// When true, Update skips the user id refresh and the periodic Swrve flush; the push listener
	/// is still pumped.
	/// </summary>
	private bool m_useLowResources;
	public PushNotificationListener pushNotificationListener;

	/// <summary>
	/// Holds the logged-in profile id once known, otherwise the device id; UpdateUserId compares
	/// against it so Flurry.SetUserId runs only when the id changes.
	/// </summary>
	private string cachedUserId;

	private const float SendEventsSeconds = 30f;

	/// <summary>
	/// DateTime.MinValue makes the first IsTimeToSendSwrveEvents call return true, so the first
	/// Update after start flushes at once.
	/// </summary>
	private DateTime lastSendSwrveEventsTime = DateTime.MinValue;

	private const float SwrveCampaignsReloadSeconds = 120f;

	private DateTime lastSwrveCampaignsReloadTime = DateTime.MinValue;

	// Swrve
	public bool isSwrveEnabled
	{
		get { return Settings.Swrve.enabled; }
	}

	public string swrveApiKey
	{
		get { return Settings.Swrve.apiKey; }
	}

	public int swrveGameId
	{
		get { return Settings.Swrve.gameId; }
	}

	public bool useLowResources
	{
		get { return m_useLowResources; }
		set { m_useLowResources = value; }
	}

	/// <summary>
	/// How many frames since we last was paused (i.e. backgrounded).
	/// If this is 0, it means we've just regained focus.
	/// </summary>
	public int framesSincePause { get; private set; }


	//--------------------------------------------------
	//
	// Public interface
	//
	//--------------------------------------------------

	public void Track([NotNull] string eventName, [CanBeNull] Dictionary<string, object> properties, double? revenue = null)
	{
		// Exceptions from flattening or the Flurry call are logged and swallowed, so a failing
		// analytics call never breaks the caller; only Flurry receives the event here.
		try
		{
			TrackWithFlurry(eventName, properties);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	public void TrackOnlySwrve([NotNull] string eventName, [CanBeNull] Dictionary<string, string> payload = null)
	{
		if (!Settings.Swrve.enabled) return;

		SwrveComponent.Instance.SDK.NamedEvent(eventName, payload);
	}


	public bool IsTimeToSendSwrveEvents()
	{
		if (!Settings.Swrve.enabled) return false;

		var now = DateTime.UtcNow;
		// timeout = lasttime + X seconds
		var timeoutMs = lastSendSwrveEventsTime.AddSeconds(SendEventsSeconds);
		// might lag... will have to see how it behaves seconds after boot
		return now > timeoutMs || now < lastSendSwrveEventsTime;
	}

	public void SendSwrveEvents()
	{
		if (!Settings.Swrve.enabled) return;

		// The timestamp is set before the SDK call, so a throwing send still waits the full
		// interval before the next try.
		lastSendSwrveEventsTime = DateTime.UtcNow;
		SwrveComponent.Instance.SDK.SendQueuedEvents();
	}

	public void TrackOnlyFlurry([NotNull] string eventName, [CanBeNull] Dictionary<string, object> properties = null)
	{
		TrackWithFlurry(eventName, properties);
	}

	void TrackWithFlurry(string eventName, Dictionary<string, object> properties)
	{
		if (Settings.Flurry.enabled)
		{
			if (null == properties)
			{
				Flurry.LogEvent(eventName);
			}
			else
			{
				// Nested property dictionaries are flattened to strings, then the shared player
				// properties are added; they overwrite any caller keys of the same name.
				var payload = Flatten(properties);
				AddFlurryProperties(payload);
				Flurry.LogEvent(eventName, payload);
			}
		}
	}

	public void SetSwrveUserProperties(Dictionary<string, string> properties)
	{
		if (!Settings.Swrve.enabled) return;

		SwrveComponent.Instance.SDK.UserUpdate(properties);
	}

	public void GetSwrveUserResources(Action<Dictionary<string, Dictionary<string, string>>, string> onResult, Action<Exception> onError)
	{
		if (!Settings.Swrve.enabled) return;

		SwrveComponent.Instance.SDK.GetUserResources(onResult, onError);
	}

	/// <summary>
	/// Same timing rule as IsTimeToSendSwrveEvents but with a 120 second window; it does not check
	/// whether Swrve is enabled.
	/// </summary>
	public bool IsTimeToRefreshSwrveResourcesAndCampaigns()
	{
		var now = DateTime.UtcNow;
		// timeout = lasttime + X seconds
		var timeoutMs = lastSwrveCampaignsReloadTime.AddSeconds(SwrveCampaignsReloadSeconds);
		// might lag... will have to see how it behaves seconds after boot
		return now > timeoutMs || now < lastSwrveCampaignsReloadTime;
	}

	public void RefreshSwrveResourcesAndCampaigns()
	{
		if (!Settings.Swrve.enabled) return;

		lastSwrveCampaignsReloadTime = DateTime.UtcNow;
		SwrveComponent.Instance.SDK.RefreshUserResourcesAndCampaigns();
	}

	public void RequestPushNotificationPermission()
	{
		if (!Settings.Swrve.enabled) return;

		SwrveComponent.Instance.SDK.NamedEvent("Swrve.push_notification_permission", null);
	}

	private void TrackStartedPurchase(string purchaseId)
	{
		TrackSwrvePurchaseStage("start_purchase", purchaseId);
	}

	private void TrackCompletedPurchase(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		var price = GetPrice(item);
		TrackPurchase("Purchased", item, price);

		if (Settings.Swrve.enabled)
		{
			TrackSwrvePurchaseStage("complete_purchase", item.Id);

			var rewards = GameAnalytics.GetSwrveRewards(item);
			// Google Play purchases pass the receipt and signature to the SDK; any other store
			// reports a plain purchase with quantity 1. Both use the tier-derived price in USD.
			if (receipt.store == Purchases.Store.Google)
			{
				SwrveComponent.Instance.SDK.IapGooglePlay(item.LocalId, price, "USD", rewards, receipt.googleReceipt, receipt.googleSignature);
			}
			else
			{
				SwrveComponent.Instance.SDK.Iap(1, item.LocalId, price, "USD", rewards);
			}
		}
	}

	private void TrackCancelledPurchase(PurchasableItem item, bool background)
	{
		TrackSwrvePurchaseStage("cancel_purchase", item.Id);
	}

	private void TrackFailedPurchase(PurchasableItem item, bool background)
	{
		if (null == item) return;

        double price = GetPrice(item);
		TrackSwrvePurchaseStage("fail_purchase", item.Id);
		TrackPurchase("Failed Purchase", item, price);
	}

	internal static double GetPrice(PurchasableItem item)
	{
		// Worked cases: price tier 6 gives tier 5 and returns 5.99; tier 51 gives tier 50, index
		// 1, returning 54.99; very high tiers clamp to the last entry, 999.99; tier 0 or below
		// gives tier -1 or less and returns 0.0.
		int tier = item.GetApplePriceTier() - 1;
		if( tier >= 50 )
		{
			int iahPrice = tier - 49;
			double[] iahPriceList = { 49.99, 54.99, 59.99, 64.99, 69.99, 74.99, 79.99, 84.99, 89.99, 94.99, 99.99, 109.99, 119.99, 124.99, 129.99, 139.99, 149.99, 159.99, 169.99, 174.99, 179.99, 189.99, 199.99, 209.99, 219.99, 229.99, 239.99, 249.99, 299.99, 349.99, 399.99, 449.99, 499.99, 599.99, 699.99, 799.99, 899.99, 999.99 };
			iahPrice = Mathf.Clamp(iahPrice, 0, iahPriceList.Length - 1);
			return iahPriceList[iahPrice];
		}
		else if( tier > -1 )
		{
			double price = (double)tier + 0.99;
			return price;
		}
		return 0.0;
	}

	private void TrackPurchase(string eventName, PurchasableItem item, double price)
	{
		Track(eventName, new Dictionary<string, object>
		{
			{"item", item.name},
			{"type", item.PurchaseType},
			{"id", item.Id}
		}, price);
	}

	private void TrackSwrvePurchaseStage(string stage, string purchaseId)
	{
		if (Settings.Swrve.enabled)
		{
			var itemName = ToAnalyticsPurchaseId(purchaseId);
			// Two events go out per stage: one naming the item, for example
			// monetization.store.start_purchase.bike3, and one aggregate event with the item name
			// in its payload.
			TrackOnlySwrve(string.Format("monetization.store.{0}.{1}", stage, itemName));
			TrackOnlySwrve(string.Format("monetization.store.{0}._all_items", stage), new Dictionary<string, string>
			{
				{"item_name", itemName}
			});
		}
	}

	public void TrackCurrencyGiven(string reason, string currency, double amount)
	{
		if (Settings.Swrve.enabled)
		{
			TrackOnlySwrve("giveaway." + currency + "." + reason);
			SwrveComponent.Instance.SDK.CurrencyGiven(currency, amount);
		}
	}

	//--------------------------------------------------
	//
	// MonoBehaviour
	//
	//--------------------------------------------------
	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);

		if (Settings.Flurry.enabled)
		{
			Flurry.StartSession(Settings.Flurry.androidApiKey, Settings.Flurry.iosApiKey);
		}


		Purchases.instance.purchaseStartedListener += TrackStartedPurchase;
		Purchases.instance.AddListeners(TrackCompletedPurchase, null, TrackCancelledPurchase, TrackFailedPurchase);

		if (Settings.Swrve.enabled)
		{
			// InitialiseOnStart is off so the component does not start on its own; the explicit
			// Init call below starts it after all Config values are set.
			var swrve = gameObject.AddComponent<SwrveComponent>();
			swrve.InitialiseOnStart = false;
			swrve.Config.AppVersion = Game.version;
			swrve.Config.UserId = SystemInfo.deviceUniqueIdentifier;
			// Raises the buffer size to at least 50000 characters but keeps a larger default.
			swrve.Config.MaxBufferChars = Mathf.Max(swrve.Config.MaxBufferChars, 50000);
			swrve.Config.Orientation = Swrve.Messaging.SwrveOrientation.Landscape;
			swrve.Config.PushNotificationEnabled = true;
			swrve.Config.GCMSenderId = Settings.Swrve.googleCloudMessageSenderId;
			swrve.Config.AutoDownloadCampaignsAndResources = false;
			swrve.Config.GCMPushNotificationTitle = "Mad Skills Motocross 2";
			SwrveComponent.Instance.Init(Settings.Swrve.gameId, Settings.Swrve.apiKey);

			var messageListener = new AnalyticsMessageListener();
			pushNotificationListener = new PushNotificationListener();
			// Listeners and the resources callback are attached only after Init has run.
			SwrveComponent.Instance.SDK.GlobalMessageListener = messageListener;
			SwrveComponent.Instance.SDK.GlobalCustomButtonListener = new AnalyticsMessageButtonListener(messageListener);
			SwrveComponent.Instance.SDK.PushNotificationListener = pushNotificationListener;
			SwrveComponent.Instance.SDK.ResourcesUpdatedCallback = GameABTests.OnResourcesUpdated;
			// Called once directly so A/B values are applied at start as well as on each later
			// resource update.
			GameABTests.OnResourcesUpdated();
			// Because automatic downloads are off, this first refresh is what fetches campaigns
			// and resources; it also stamps the reload time used by
			// IsTimeToRefreshSwrveResourcesAndCampaigns.
			RefreshSwrveResourcesAndCampaigns();
			SwrveLog.Verbose = DebugSettings.instance.verboseSwrveLog;
		}
	}

	private int CountCompletedTracks()
	{
		int total, completed, failed;
		Divisions.instance.CountTrackStatus(out total, out completed, out failed);
		return completed;
	}

	private int GetHighestAvailableBike()
	{
		// Result is one past the highest bike that is unlocked or purchased, defaulting to 1.
		// Bikes 1 to 9 are checked, stopping at the first missing achievement; with bikes 1 and 3
		// unlocked, the result is 4.
		var highestBike = 1;
		var bikeNumber = 1;
		do
		{
			var achievement = AchievementSystem.instance.GetAchievement("bike" + bikeNumber);
			if (null == achievement) break;
			if (achievement.unlocked)
			{
				highestBike = bikeNumber + 1;
			}
			if (Purchases.instance.IsBikePurchased(bikeNumber))
			{
				highestBike = bikeNumber + 1;
			}
			++bikeNumber;
		} while (bikeNumber < 10);
		return highestBike;
	}

	void AddFlurryProperties(Dictionary<string, string> dict)
	{
		// Flurry gets all values as strings, so the bools and ints are turned to text by
		// concatenation.
		dict["isPurchaser"] = string.Empty + (Purchases.hasInstance && Purchases.instance.HasBoughtAnything());
		dict["highestAvailableBike"] = string.Empty + GetHighestAvailableBike();
		dict["levelsCompleted"] = string.Empty + CountCompletedTracks();
		dict["buildNumber"] = Game.version ?? string.Empty;
	}


	/// <summary>
	/// Flattens one level deep: {"a": {"b": 1}, "c": 2} becomes {"a.b": "1", "c": "2"};
	/// dictionaries nested deeper than that are dropped.
	/// </summary>
	private Dictionary<string, string> Flatten(Dictionary<string, object> nestedDict)
	{
		if (null == nestedDict) return null;

		var dict = new Dictionary<string, string>();
		foreach (var pair in nestedDict)
		{
			if (pair.Value is Dictionary<string, object>)
			{
				var dict2 = pair.Value as Dictionary<string, object>;

				foreach (var pair2 in dict2)
				{
					// not going more levels deep!
					if (pair2.Value is Dictionary<string, object>)
					{
					}
					else
					{
						dict[pair.Key + "." + pair2.Key] = pair2.Value.ToString();
					}
				}
			}
			else
			{
				dict[pair.Key] = pair.Value.ToString();
			}
		}
		return dict;
	}

	private void UpdateUserId()
	{
		var localCache = PublicProfile.GetMe();
		var id = localCache.userId; // null if the user is not logged in
		// A null id means no login, so the cached id is left as is; a new non-null id replaces
		// even the device-id fallback and is pushed to Flurry.
		if ((null != id) && cachedUserId != id)
		{
			cachedUserId = id;
			if (Settings.Flurry.enabled)
			{
				Flurry.SetUserId(id);
			}
		}

		// we always want to set the system's unique id, so that by the time the user has logged in
		// at least once, we will have some history of what device-bound profile id they have,
		// so we can track them even if they don't login anymore
		if (null == cachedUserId)
		{
			// Runs only while nothing is cached yet, so the device id is kept until a profile id
			// replaces it.
			cachedUserId = UUID.deviceID;
		}
	}

	private void Update()
	{
		if (pushNotificationListener != null)
		{
			pushNotificationListener.Update();
		}

		if (!useLowResources)
		{
			UpdateUserId();

			// Send swrve events periodically
			if (IsTimeToSendSwrveEvents())
			{
				SendSwrveEvents();
			}
		}
	}

	private string ToString(Dictionary<string, string> dict)
	{
		// Each pair goes on its own line after a leading newline, for readable log output.
		var str = "\n";
		foreach (var pair in dict)
		{
			str = str + pair.Key + " = " + pair.Value + "\n";
		}
		return str;
	}

	public static string ToAnalyticsName(string name)
	{
		var strBuilder = new StringBuilder();
		// Example: "Big Air 2!" becomes "big_air_2"; characters are lowercased, spaces become
		// underscores, and any other non letter or digit is dropped.
		for (var i = 0; i < name.Count(); i++)
		{
			var c = Char.ToLower(name[i]);
			// replace spaces with underscores
			if( c == ' ' )
			{
				strBuilder.Append('_');
			}
			// strip everything that isn't an alfabetic character or a number,
			// these shorten lengths and are generally only sign of noise in the analytics history.
			else if (Char.IsLetterOrDigit(c))
			{
				strBuilder.Append(c);
			}
		}
		return strBuilder.ToString();
	}

	private static string ToAnalyticsPurchaseId(string purchaseId)
	{
		const string kPackagenamePrefix = "com.drasania.madskillsmotocross2";
		if (purchaseId.StartsWith(kPackagenamePrefix))
		{
			// Removes the prefix and one more character, the separator after it, so prefix plus
			// ".bike3" yields "bike3"; ids without the prefix pass through unchanged.
			return purchaseId.Remove(0, kPackagenamePrefix.Length + 1);
		}
		return purchaseId;
	}
}
