/*
 * Shows one bike in the pits and keeps its display current. Init sets the id and label, wires the
 * Equip and Buy buttons and draws the state. UpdateItem works out from the unlock check and the
 * profile's skin which of the equipped marker, equip button, buy button and lock to show. While
 * enabled, the item listens for purchases, so buying its own purchase id redraws it. Equipping
 * asks the pits menu to redraw every item, so the previous bike loses its marker.
 */
using UnityEngine;

/// <summary>
/// A bike in the pits: equipped, equippable once unlocked (bike 1 always, the others when bought or
/// earned through their "bikeN" achievement), or for sale.
/// </summary>
public class PitsBikeItem : PitsItem
{
	[SerializeField]
	private UILabel nameLabel;
	[SerializeField]
	private UILabel priceLabel;
	[SerializeField]
	private GameObject equipButton;
	[SerializeField]
	private GameObject buyButton;
	[SerializeField]
	private GameObject lockedRoot;
	[SerializeField]
	private GameObject equippedRoot;

	public int bikeNumber;

	/// <summary>
	/// Bike number 0 is always unlocked. For example, bike 2 with no purchase and no beta switch
	/// falls through to the "bike2" achievement, and if that achievement is missing the bike stays
	/// locked.
	/// </summary>
	public static bool IsBikeUnlocked(int bikeNumber)
	{
		if (bikeNumber == 0 || BetaUtil.unlockAllBikes || MonoSingleton<Purchases>.instance.IsBikePurchased(bikeNumber))
		{
			return true;
		}
		Achievements.Achievement achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("bike" + bikeNumber);
		return achievement != null && achievement.unlocked;
	}

	public override bool isUnlocked
	{
		get { return IsBikeUnlocked(bikeNumber); }
	}

	/// <summary>
	/// Null past the end of PurchaseId.Bikes, so such a bike is never offered for sale.
	/// </summary>
	private string purchaseId
	{
		get { return bikeNumber < PurchaseId.Bikes.Length ? PurchaseId.Bikes[bikeNumber] : null; }
	}

	public void Init(int bikeNumber)
	{
		this.bikeNumber = bikeNumber;
		id = "bike" + bikeNumber;
		// Bike numbers are zero-based; players count them from 1.
		nameLabel.text = "#" + (bikeNumber + 1);
		AddButton(equipButton, "Equip", id);
		AddButton(buyButton, "Buy", id);
		UpdateItem();
	}

	public void UpdateItem()
	{
		bool unlocked = isUnlocked;
		bool equipped = PublicProfile.GetMe().playerSkin.bikeId == bikeNumber;
		// The price stays empty when Purchases returns no item for the id.
		bool forSale = !unlocked && !string.IsNullOrEmpty(purchaseId);
		PurchasableItem item = forSale ? MonoSingleton<Purchases>.instance.GetPurchasableItem(purchaseId) : null;

		equippedRoot.SetActive(equipped);
		equipButton.SetActive(unlocked && !equipped);
		buyButton.SetActive(forSale);
		lockedRoot.SetActive(!unlocked);
		priceLabel.text = item != null ? item.localizedPriceString : string.Empty;
	}

	/// <summary>As for a newly unlocked bike: the skin and the bike class switch together.</summary>
	private void OnClickEquip()
	{
		PublicProfile me = PublicProfile.GetMe();
		me.playerSkin.bikeId = bikeNumber;
		me.bikeClass = bikeNumber;
		me.UpdateModificationDateAndSave();
		if (pits != null)
		{
			pits.UpdateItems();
		}
	}

	private void OnClickBuy()
	{
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (item.Id == purchaseId)
		{
			UpdateItem();
		}
	}

	private void OnEnable()
	{
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful);
	}

	/// <summary>
	/// Paired with OnEnable, so a hidden item gets no purchase callbacks.
	/// </summary>
	private void OnDisable()
	{
		if (MonoSingleton<Purchases>.hasInstance)
		{
			MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
		}
	}
}
