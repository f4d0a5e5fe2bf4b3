// Stand-in for the Unibill billing SDK's PurchasableItem (one store product with its price).
using System.Collections.Generic;
using System.Globalization;
using Unibill;
using Unibill.Impl;

public class PurchasableItem
{
	public string Id { get; private set; }
	public string LocalId { get; private set; }
	public string name { get; private set; }
	public PurchaseType PurchaseType { get; private set; }
	public decimal priceInLocalCurrency { get; private set; }
	public string localizedPriceString { get; private set; }
	public Dictionary<BillingPlatform, Dictionary<string, object>> platformBundles { get; private set; }

	// Apple price tier t costs t - 0.01 dollars (tier 1 is $0.99).
	public PurchasableItem(string id, string name, PurchaseType type, int applePriceTier)
	{
		Id = id;
		LocalId = id;
		this.name = name;
		PurchaseType = type;
		priceInLocalCurrency = applePriceTier - 0.01m;
		localizedPriceString = "$" + priceInLocalCurrency.ToString("0.00", CultureInfo.InvariantCulture);
		platformBundles = new Dictionary<BillingPlatform, Dictionary<string, object>>
		{
			{ BillingPlatform.AppleAppStore, new Dictionary<string, object> { { "appleAppStorePriceTier", applePriceTier } } }
		};
	}
}
