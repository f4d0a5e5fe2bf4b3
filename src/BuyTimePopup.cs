/*
 * Shows three time-extender packs for sale, fills in their store prices and savings badges, and
 * starts a purchase when one is clicked. Init sets the title, the description and the menu name
 * used in analytics. Start builds one TimeExtenderButton per pack and asks Purchases for the store
 * items; that request's callback writes the prices and calls UpdateDiscountLabels. Update polls
 * the request each frame. The purchase-success listener is added in OnEnter and removed in OnExit
 * and OnDestroy, and a time-extender purchase refreshes the owned count in the description.
 */
using System;
using UnityEngine;

public class BuyTimePopup : Popup
{
	[SerializeField]
	private UILabel[] packageNumTimeExtenders;

	[SerializeField]
	private UILabel[] pricePackages;

	[SerializeField]
	private UILabel[] discounts;

	[SerializeField]
	private UILabel title;

	[SerializeField]
	private UILabel desc;

	[NonSerialized]
	public int timeBought;

	/// <summary>
	/// Numeric store prices by pack index; an entry stays 0 until the store callback matches that
	/// pack's purchase ID.
	/// </summary>
	private decimal[] prices = new decimal[3];

	/// <summary>
	/// Index 0, 1 and 2 hold the small, medium and large packs, matching the three label arrays and
	/// the three click handlers.
	/// </summary>
	private BuyTimePopup.TimeExtenderButton[] timeExtenderButtons = new BuyTimePopup.TimeExtenderButton[3];

	private Purchases.ItemRetriever purchaseRetriever;

	/// <summary>
	/// Set by Init and appended to analytics event names in Start and BuyTimeExtenders, so Init has
	/// to run before the first frame for those names to carry a menu suffix.
	/// </summary>
	private string openedFromMenu;

	protected override void Start()
	{
		base.Start();
		// Price labels start blank, get a buy-now text in the loop below, and get the localized
		// store price once items arrive.
		this.pricePackages[0].text = string.Empty;
		this.pricePackages[1].text = string.Empty;
		this.pricePackages[2].text = string.Empty;
		for (int i = 0; i < this.timeExtenderButtons.Length; i++)
		{
			GameABTests.TimeExtenderPack pack;
			switch (i)
			{
			case 0:
				pack = GameABTests.pvp.timeExtenderPackSmall;
				break;
			case 1:
				pack = GameABTests.pvp.timeExtenderPackMedium;
				break;
			default:
				pack = GameABTests.pvp.timeExtenderPackLarge;
				break;
			}
			BuyTimePopup.TimeExtenderButton timeExtenderButton = new BuyTimePopup.TimeExtenderButton(pack, this.pricePackages[i], this.packageNumTimeExtenders[i], this.discounts[i]);
			timeExtenderButton.numTimeExtendersLabel.text = Language.GetTranslatedText("BUYTIMEPOPUP_TIMEMINUTES", timeExtenderButton.pack.numTimeExtenders);
			// Registers with Purchases how many extenders this purchase ID grants.
			MonoSingleton<Purchases>.instance.SetTimeExtenderPurchaseCount(timeExtenderButton.pack.purchaseId, timeExtenderButton.pack.numTimeExtenders);
			timeExtenderButton.priceLabel.text = Language.GetTranslatedText("BUYTIMEPOPUP_TIMEBUYNOW");
			this.timeExtenderButtons[i] = timeExtenderButton;
		}
		// The failure callback is empty, so if the store request fails the buttons keep the
		// buy-now text and the discount badges are left as they are.
		this.purchaseRetriever = MonoSingleton<Purchases>.instance.GetAllPurchasableItems(delegate(PurchasableItem[] items)
		{
			for (int j = 0; j < items.Length; j++)
			{
				PurchasableItem purchasableItem = items[j];
				for (int k = 0; k < this.timeExtenderButtons.Length; k++)
				{
					BuyTimePopup.TimeExtenderButton timeExtenderButton2 = this.timeExtenderButtons[k];
					// An item whose ID matches no pack is ignored; a pack with no matching item
					// keeps price 0, which UpdateDiscountLabels then handles.
					if (timeExtenderButton2.pack.purchaseId == purchasableItem.Id)
					{
						string priceString = purchasableItem.GetPriceString();
						timeExtenderButton2.priceLabel.text = priceString;
						this.prices[k] = purchasableItem.priceInLocalCurrency;
					}
				}
			}
			this.UpdateDiscountLabels();
		}, delegate()
		{
		});
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.timeextenders.open.all", null);
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.timeextenders.open.from_" + this.openedFromMenu, null);
	}

	public override void OnEnter()
	{
		MonoSingleton<Purchases>.instance.AddListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	private void OnDestroy()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	/// <summary>
	/// Compares the medium and large packs with the small pack's price per extender and shows the
	/// saving as a rounded percent on each badge, toggling the badge's parent object.
	/// </summary>
	private void UpdateDiscountLabels()
	{
		try
		{
			float smallPackPrice = Convert.ToSingle(this.prices[0]);
			float basePricePerUnit = smallPackPrice / this.timeExtenderButtons[0].pack.numTimeExtenders;
			for (int i = 1; i < this.timeExtenderButtons.Length; i++)
			{
				float purchaseCost = Convert.ToSingle(this.prices[i]);
				float oldCost = basePricePerUnit * this.timeExtenderButtons[i].pack.numTimeExtenders;
				// Example: the small pack at 0.99 for 5 costs 0.198 each; the large pack at 3.99
				// for 30 would cost 5.94 at that rate, so (5.94 - 3.99) / 5.94 * 100 ≈ 32.8, which
				// is shown as 33.
				float percentSaved = (oldCost - purchaseCost) / oldCost * 100f;
				// A zero small-pack price makes oldCost 0, giving NaN or infinity; throwing sends
				// control to the catch, which hides every savings badge.
				if (float.IsNaN(percentSaved) || float.IsInfinity(percentSaved))
				{
					throw new Exception("There's no such thing as free time");
				}
				this.timeExtenderButtons[i].discountLabel.text = Language.GetTranslatedText("BUYTIMEPOPUP_SAVE", Mathf.RoundToInt(percentSaved));
				this.timeExtenderButtons[i].discountLabel.transform.parent.gameObject.SetActive(true);
			}
		}
		catch (Exception exception)
		{
			// The exception is logged only when the debug free-purchase setting is off.
			if (!DebugSettings.instance.freeInAppPurchases)
			{
				Debug.LogException(exception);
			}
			for (int j = 1; j < this.timeExtenderButtons.Length; j++)
			{
				this.timeExtenderButtons[j].discountLabel.transform.parent.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Records the opening menu, then sets the title and description; showRefillDescription picks
	/// the out-of-time title instead of the get-more one.
	/// </summary>
	public void Init(bool showRefillDescription, string openedFromMenu)
	{
		this.openedFromMenu = openedFromMenu;
		if (!showRefillDescription)
		{
			this.title.text = Language.GetTranslatedText("BUYTIMEPOPUP_TIMEGETMORE");
		}
		else
		{
			this.title.text = Language.GetTranslatedText("BUYTIMEPOPUP_TIMEOUTOF");
		}
		this.desc.text = this.BuildHumanReadableTimeExtenderString(MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders());
		if (showRefillDescription)
		{
			if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupRefillTitle))
			{
				this.title.text = GameABTests.pvp.timeExtenderPopupRefillTitle;
			}
		}
		else if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupTitle))
		{
			this.title.text = GameABTests.pvp.timeExtenderPopupTitle;
		}
		this.UpdateNumTimeExtenders(showRefillDescription);
	}

	private void OnClickBuyPackage1()
	{
		this.BuyTimeExtenders(this.timeExtenderButtons[0].pack.purchaseId);
	}

	private void OnClickBuyPackage2()
	{
		this.BuyTimeExtenders(this.timeExtenderButtons[1].pack.purchaseId);
	}

	private void OnClickBuyPackage3()
	{
		this.BuyTimeExtenders(this.timeExtenderButtons[2].pack.purchaseId);
	}

	/// <summary>
	/// Logs the buy events, overall and per opening menu, then hands the purchase ID to Purchases;
	/// the result arrives later through OnPurchaseSuccessful.
	/// </summary>
	private void BuyTimeExtenders(string purchaseId)
	{
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.timeextenders.buy.all", null);
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.timeextenders.buy.from_" + this.openedFromMenu, null);
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		// Only time-extender items refresh the view; passing false switches to the get-more title
		// even when the popup opened in refill mode.
		if (PurchaseId.IsTimeExtender(item.Id))
		{
			this.UpdateNumTimeExtenders(false);
		}
	}

	private string BuildHumanReadableTimeExtenderString(long numberOfTimeExtenders)
	{
		return Language.GetTranslatedText("BUYTIMEPOPUP_TIMECURRENT", new object[]
		{
			numberOfTimeExtenders
		});
	}

	/// <summary>
	/// The title comes from the language table and is then replaced by the A/B-test title for that
	/// mode when that string is non-empty; the description shows how many extenders are owned now.
	/// </summary>
	private void UpdateNumTimeExtenders(bool showRefillDescription)
	{
		if (showRefillDescription)
		{
			this.title.text = Language.GetTranslatedText("BUYTIMEPOPUP_TIMEOUTOF");
		}
		else
		{
			this.title.text = Language.GetTranslatedText("BUYTIMEPOPUP_TIMEGETMORE");
		}
		this.desc.text = this.BuildHumanReadableTimeExtenderString(MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders());
		if (showRefillDescription)
		{
			if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupRefillTitle))
			{
				this.title.text = GameABTests.pvp.timeExtenderPopupRefillTitle;
			}
		}
		else if (!string.IsNullOrEmpty(GameABTests.pvp.timeExtenderPopupTitle))
		{
			this.title.text = GameABTests.pvp.timeExtenderPopupTitle;
		}
	}

	protected override void Update()
	{
		base.Update();
		// Unity runs Start before the first Update, so the retriever is already assigned here.
		this.purchaseRetriever.Poll();
	}

	private class TimeExtenderButton
	{
		public GameABTests.TimeExtenderPack pack;

		public UILabel priceLabel;

		public UILabel numTimeExtendersLabel;

		public UILabel discountLabel;

		public TimeExtenderButton(GameABTests.TimeExtenderPack pack, UILabel priceLabel, UILabel numTimeExtendersLabel, UILabel discountLabel)
		{
			// The button builds its own TimeExtenderPack from the A/B-test one instead of holding
			// the shared instance.
			this.pack = new GameABTests.TimeExtenderPack(pack);
			this.priceLabel = priceLabel;
			this.numTimeExtendersLabel = numTimeExtendersLabel;
			this.discountLabel = discountLabel;
		}
	}
}
