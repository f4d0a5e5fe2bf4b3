// Stand-in for the Unibill billing SDK's Unibiller: a store of the game's products where nothing is ever paid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unibill;
using Unibill.Impl;
using UnityEngine;

public static class Unibiller
{
	public static event Action<UnibillState> onBillerReady;
	public static event Action<PurchaseEvent> onPurchaseCompleteEvent;
	public static event Action<PurchasableItem> onPurchaseDeferred;
	public static event Action<PurchaseFailedEvent> onPurchaseFailed;
	public static event Action<bool> onTransactionsRestored;

	public static readonly Biller biller = new Biller();

	static Dictionary<string, PurchasableItem> items;
	static readonly List<UnibillError> errors = new List<UnibillError>();
	static readonly List<string> pendingPurchases = new List<string>();
	static readonly List<PurchaseEvent> transactions = new List<PurchaseEvent>();
	static bool pendingRestore;
	static int transactionCount;
	static Answerer answerer;

	// Set only by a test's own code: each purchase is then paid at once, as CompletePurchaseForTest does.
	public static bool payForTest;

	public static UnibillError[] Errors
	{
		get { return errors.ToArray(); }
	}

	public static PurchasableItem[] AllPurchasableItems
	{
		get { return Inventory.Values.ToArray(); }
	}

	static Dictionary<string, PurchasableItem> Inventory
	{
		get
		{
			if (items == null)
			{
				items = BuildInventory();
			}
			return items;
		}
	}

	public static void Initialise(List<PurchasableItem> runtimeItems = null)
	{
		if (runtimeItems != null)
		{
			foreach (PurchasableItem item in runtimeItems)
			{
				Inventory[item.Id] = item;
			}
		}
		if (onBillerReady != null)
		{
			onBillerReady(errors.Count == 0 ? UnibillState.SUCCESS : UnibillState.SUCCESS_WITH_ERRORS);
		}
	}

	public static PurchasableItem GetPurchasableItemById(string id)
	{
		PurchasableItem item;
		return id != null && Inventory.TryGetValue(id, out item) ? item : null;
	}

	// Forgets the completed transactions held on the device.
	public static void clearTransactions()
	{
		transactions.Clear();
	}

	// The store is asked; its answer (payment not made) arrives on the next frame.
	public static void initiatePurchase(string id)
	{
		if (GetPurchasableItemById(id) == null)
		{
			errors.Add(UnibillError.ITEM_UNAVAILABLE);
			Debug.LogError("Unibill: unknown purchasable item " + id);
			return;
		}
		if (payForTest)
		{
			CompletePurchaseForTest(id);
			return;
		}
		pendingPurchases.Add(id);
		EnsureAnswerer();
	}

	// Replays the non-consumables among the completed transactions held on the device, then reports done.
	public static void restoreTransactions()
	{
		pendingRestore = true;
		EnsureAnswerer();
	}

	// Only a test's own call makes a purchase complete: it pays for the item (and for its pending purchase, if any).
	public static void CompletePurchaseForTest(string id)
	{
		PurchasableItem item = GetPurchasableItemById(id);
		if (item == null)
		{
			throw new ArgumentException("Unknown purchasable item " + id);
		}
		pendingPurchases.Remove(id);
		string transactionId = "transaction." + (++transactionCount);
		PurchaseEvent purchase = new PurchaseEvent(item, MakeReceipt(id, transactionId), transactionId);
		transactions.Add(purchase);
		if (onPurchaseCompleteEvent != null)
		{
			onPurchaseCompleteEvent(purchase);
		}
	}

	static void Answer()
	{
		string[] unpaid = pendingPurchases.ToArray();
		pendingPurchases.Clear();
		foreach (string id in unpaid)
		{
			if (onPurchaseFailed != null)
			{
				onPurchaseFailed(new PurchaseFailedEvent(GetPurchasableItemById(id), PurchaseFailureReason.PaymentDeclined, "Payment was not made."));
			}
		}
		if (pendingRestore)
		{
			pendingRestore = false;
			foreach (PurchaseEvent purchase in transactions.ToArray())
			{
				if (purchase.PurchasedItem.PurchaseType == PurchaseType.NonConsumable && onPurchaseCompleteEvent != null)
				{
					onPurchaseCompleteEvent(purchase);
				}
			}
			if (onTransactionsRestored != null)
			{
				onTransactionsRestored(true);
			}
		}
	}

	// Receipts in each store's own form: Google Play's {json, signature}, Apple's base64, else the raw json.
	static string MakeReceipt(string id, string transactionId)
	{
		string json = "{\"orderId\":\"" + transactionId + "\",\"productId\":\"" + id + "\",\"purchaseState\":0}";
		switch (biller.InventoryDatabase.CurrentPlatform)
		{
			case BillingPlatform.GooglePlay:
				return "{\"json\":\"" + json.Replace("\"", "\\\"") + "\",\"signature\":\"\"}";
			case BillingPlatform.iOS:
				return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
			default:
				return json;
		}
	}

	// The game's products (PurchaseId) with their Apple price tiers.
	static Dictionary<string, PurchasableItem> BuildInventory()
	{
		Dictionary<string, PurchasableItem> inventory = new Dictionary<string, PurchasableItem>();
		object[] consumables =
		{
			PurchaseId.Rockets10, 1, PurchaseId.Rockets40, 3, PurchaseId.Rockets400, 20,
			PurchaseId.TimeExtendersSmall, 1, PurchaseId.TimeExtendersMedium, 3, PurchaseId.TimeExtendersLarge, 10,
			PurchaseId.XPBoostA, 2, PurchaseId.XPBoostB, 3,
			PurchaseId.PremiumJam3, 2, PurchaseId.PremiumJam10, 5, PurchaseId.PremiumJam40, 15
		};
		for (int i = 0; i < consumables.Length; i += 2)
		{
			Add(inventory, (string)consumables[i], PurchaseType.Consumable, (int)consumables[i + 1]);
		}
		Add(inventory, PurchaseId.ProColors, PurchaseType.NonConsumable, 2);
		Add(inventory, PurchaseId.BikeNumbers, PurchaseType.NonConsumable, 2);
		Add(inventory, PurchaseId.ProColorBikeNumbers, PurchaseType.NonConsumable, 3);
		for (int i = 0; i < PurchaseId.Bikes.Length; i++)
		{
			Add(inventory, PurchaseId.Bikes[i], PurchaseType.NonConsumable, 2);
			Add(inventory, PurchaseId.BikesCut50[i], PurchaseType.NonConsumable, 1);
		}
		foreach (PvPRewards.PvPReward reward in PvPRewards.rewards)
		{
			string id = PurchaseId.PvpRewardPrefix + reward.id.Replace("pvpreward_", string.Empty);
			if (reward.numberOfAlternateVersions > 0)
			{
				Add(inventory, id + ".a", PurchaseType.NonConsumable, 1);
				Add(inventory, id + ".b", PurchaseType.NonConsumable, 1);
			}
			else
			{
				Add(inventory, id, PurchaseType.NonConsumable, 1);
			}
		}
		return inventory;
	}

	static void Add(Dictionary<string, PurchasableItem> inventory, string id, PurchaseType type, int applePriceTier)
	{
		if (!string.IsNullOrEmpty(id))
		{
			inventory[id] = new PurchasableItem(id, id.Replace(PurchaseId.Prefix + ".", string.Empty), type, applePriceTier);
		}
	}

	static void EnsureAnswerer()
	{
		if (answerer == null)
		{
			GameObject go = new GameObject("Unibill");
			UnityEngine.Object.DontDestroyOnLoad(go);
			answerer = go.AddComponent<Answerer>();
		}
	}

	// Delivers the store's answers on the frame after the request, as the real store answers later.
	class Answerer : MonoBehaviour
	{
		void Update()
		{
			Answer();
		}
	}
}
