/*
 * Extension helpers on PurchasableItem: one returns the localized price text, the other reads the
 * Apple price tier from the item's platform bundle as an int.
 */
using Unibill;
using Unibill.Impl;
using System;
using System.Collections.Generic;  


 public static class PurchasableItemExtensions  
 {  
	public static string GetPriceString(this PurchasableItem item)  
	{  
		return item.localizedPriceString;  
	}
	
	public static int GetApplePriceTier (this PurchasableItem item) {
		if (item.platformBundles == null) return 0;
		Dictionary<string, object> appleBundle = item.platformBundles[BillingPlatform.AppleAppStore];
		object priceTier = appleBundle["appleAppStorePriceTier"];
		return Convert.ToInt32(priceTier);
	}
}
