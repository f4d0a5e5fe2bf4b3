// Stand-in for the Swrve analytics SDK's SwrveSDK: keeps every event, user property and resource it is sent or given.
using System;
using System.Collections.Generic;
using System.Linq;
using Swrve;
using Swrve.Messaging;
using Swrve.ResourceManager;
using SwrveUnity;

public class SwrveSDK
{
	public class Event
	{
		public string type;		// "event", "user", "iap", "currency_given" or "purchase"
		public string name;
		public Dictionary<string, object> payload;
	}

	public int appId;
	public string apiKey;
	public SwrveConfig config;
	public readonly List<Event> queuedEvents = new List<Event>();
	public readonly List<Event> sentEvents = new List<Event>();
	public readonly Dictionary<string, string> userProperties = new Dictionary<string, string>();

	public readonly SwrveResourceManager ResourceManager = new SwrveResourceManager();
	public Action ResourcesUpdatedCallback;
	public ISwrveMessageListener GlobalMessageListener;
	public ISwrveCustomButtonListener GlobalCustomButtonListener;
	public ISwrvePushNotificationListener PushNotificationListener;

	/// <summary>
	/// No server is contacted here, so resources exist only once a test sets them through
	/// ResourceManager.
	/// </summary>
	public void Init(int appId, string apiKey, SwrveConfig config)
	{
		this.appId = appId;
		this.apiKey = apiKey;
		this.config = config;
		if (config.AutoDownloadCampaignsAndResources)
		{
			RefreshUserResourcesAndCampaigns();
		}
	}

	public void NamedEvent(string name, Dictionary<string, string> payload = null)
	{
		Queue("event", name, payload == null ? null : payload.ToDictionary(p => p.Key, p => (object)p.Value));
	}

	public void UserUpdate(Dictionary<string, string> attributes)
	{
		foreach (KeyValuePair<string, string> pair in attributes)
		{
			userProperties[pair.Key] = pair.Value;
		}
		Queue("user", null, attributes.ToDictionary(p => p.Key, p => (object)p.Value));
	}

	public void Iap(int quantity, string productId, double productPrice, string currency, IapRewards rewards)
	{
		Queue("iap", productId, new Dictionary<string, object> { { "quantity", quantity }, { "cost", productPrice }, { "local_currency", currency }, { "rewards", rewards } });
	}

	public void IapGooglePlay(string productId, double productPrice, string currency, IapRewards rewards, string purchaseData, string dataSignature)
	{
		Queue("iap", productId, new Dictionary<string, object> { { "quantity", 1 }, { "cost", productPrice }, { "local_currency", currency }, { "rewards", rewards }, { "app_store", "google" }, { "receipt", purchaseData }, { "receipt_signature", dataSignature } });
	}

	public void CurrencyGiven(string givenCurrency, double amount)
	{
		Queue("currency_given", givenCurrency, new Dictionary<string, object> { { "given_amount", amount } });
	}

	public void Purchase(string item, string currency, int cost, int quantity)
	{
		Queue("purchase", item, new Dictionary<string, object> { { "currency", currency }, { "cost", cost }, { "quantity", quantity } });
	}

	/// <summary>
	/// This moves the queue into sentEvents and sends nothing, whereas the Swrve SDK posts the
	/// queued batch to its server.
	/// </summary>
	public void SendQueuedEvents()
	{
		sentEvents.AddRange(queuedEvents);
		SwrveLog.Log("sent " + queuedEvents.Count + " events");
		queuedEvents.Clear();
	}

	/// <summary>
	/// This answers at once from what a test set, or with an error if nothing was set; the SDK
	/// fetches them from Swrve's server.
	/// </summary>
	public void GetUserResources(Action<Dictionary<string, Dictionary<string, string>>, string> onResult, Action<Exception> onError)
	{
		if (ResourceManager.UserResources == null)
		{
			onError(new Exception("No user resources have been received."));
			return;
		}
		Dictionary<string, Dictionary<string, string>> resources = ResourceManager.UserResources.ToDictionary(p => p.Key, p => new Dictionary<string, string>(p.Value.Attributes));
		onResult(resources, MiniJSON.Json.Serialize(resources));
	}

	// The resources the service holds for this user are those a test set; the callback tells the game they arrived.
	public void RefreshUserResourcesAndCampaigns()
	{
		if (ResourceManager.UserResources != null && ResourcesUpdatedCallback != null)
		{
			ResourcesUpdatedCallback();
		}
	}

	void Queue(string type, string name, Dictionary<string, object> payload)
	{
		queuedEvents.Add(new Event { type = type, name = name, payload = payload });
		SwrveLog.Log(type + " " + name);
	}
}
