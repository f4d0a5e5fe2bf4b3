/*
 * Shows a purchase popup for one customize item. Show builds it through the popup system, Init
 * stores the callbacks and resolves the store id from the key, and Start begins fetching the
 * price. While the popup is on screen it listens for purchase successes: a matching item fires
 * onPurchaseComplete and closes the popup, while backing out fires onPurchaseCancel. Update polls
 * the retriever that GetPrice starts.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class BuyCustomizeItemPopup : Popup
{
	[SerializeField]
	private UILabel priceLabel;

	[SerializeField]
	private List<GameObject> categories;

	public Action onPurchaseComplete;
	public Action onPurchaseCancel;

	private Purchases.ItemRetriever purchaseRetriever;
	private string purchaseKey;
	private string purchaseId;

	public static BuyCustomizeItemPopup Show(string categoryId, string purchaseKey, Action onPurchaseComplete = null, Action onPurchaseCancel = null)
	{
		var popupSystem = MonoSingleton<PopupSystem>.instance;

		var popup = popupSystem.CreatePopup<BuyCustomizeItemPopup>("BuyCustomizeItemPopup");
		popup.Init(categoryId, purchaseKey, onPurchaseComplete, onPurchaseCancel);

		popupSystem.Push(popup);

		return popup;
	}

	private void Init(string categoryId, string purchaseKey, Action onPurchaseComplete, Action onPurchaseCancel)
	{
		this.onPurchaseComplete = onPurchaseComplete;
		this.onPurchaseCancel = onPurchaseCancel;

		this.purchaseKey = purchaseKey;
		purchaseId = PurchaseId.GetCustomizeItemPurchaseId(purchaseKey); 

		// Cleared so that no stale price shows before GetPrice fills it in.
		priceLabel.text = string.Empty;

		for (var i = 0; i < categories.Count; i++)
		{
			// Only the category object whose name equals categoryId stays active; if none matches,
			// all are hidden.
			categories[i].SetActive(categoryId == categories[i].name);
		}
	}

	protected override void Start()
	{
		base.Start();

		GetPrice();
	}

	public override void OnEnter()
	{
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful, null, null, null);
	}

    public override void OnExit()
    {
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
	}

    void OnDestroy()
	{
		// Also removed here in case the popup is destroyed without OnExit running.
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
	}

	private void GetPrice()
	{
		purchaseRetriever = MonoSingleton<Purchases>.instance.GetAllPurchasableItems((items) =>
		{
			var item = MonoSingleton<Purchases>.instance.GetPurchasableItem(purchaseId);

			if (item != null)
			{
				priceLabel.text = item.GetPriceString();
			}
		}, () =>
		{
			// On failure the whole fetch runs again 0.1 seconds later, and it keeps repeating for
			// as long as it fails.
			Invoke("GetPrice", 0.1f);
		});
	}

	private void OnClickBuy()
	{
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		// Success events for other items are ignored.
		if (item.Id == purchaseId)
		{
			if (onPurchaseComplete != null)
			{
				onPurchaseComplete();
			}

			// Pops only when this popup is on top, so that a popup pushed above it is not closed
			// instead.
			if (MonoSingleton<PopupSystem>.instance.Peek() == this)
			{
				MonoSingleton<PopupSystem>.instance.Pop(null);
			}
		}
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		if (onPurchaseCancel != null)
		{
			onPurchaseCancel();
		}

		base.DoBack();
	}

	protected override void Update()
	{
		base.Update();

		purchaseRetriever.Poll();
	}
}
