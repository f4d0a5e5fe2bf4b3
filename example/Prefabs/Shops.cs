// The named parts of the shop popups' prefabs: three packs, each with its count, price and savings badge.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameHost
{
	static readonly bool buyRocketsParts = Parts("BuyRockets", go => Packs(go, "BuyRocketsPopup", "packageNumRockets"));

	static readonly bool buyTimeParts = Parts("BuyTimePopup", go => Packs(go, "BuyTimePopup", "packageNumTimeExtenders"));

	/// <summary>
	/// Builds three label arrays from the children Package1 to Package3 and stores them in three
	/// fields of the popup's component; the loop index i maps to names numbered i + 1, so i = 0
	/// reads Package1/count1, price1 and discount1.
	/// </summary>
	static void Packs(GameObject go, string popup, string countField)
	{
		var counts = new UILabel[3];
		var prices = new UILabel[3];
		var discounts = new UILabel[3];
		for (int i = 0; i < 3; i++)
		{
			var pack = Child(go, "Package" + (i + 1));
			counts[i] = Child(pack, "count" + (i + 1), "UILabel").GetComponent<UILabel>();
			prices[i] = Child(pack, "price" + (i + 1), "UILabel").GetComponent<UILabel>();
			// The discount label sits one level deeper, under the pack's badge child.
			discounts[i] = Child(Child(pack, "badge"), "discount" + (i + 1), "UILabel").GetComponent<UILabel>();
		}
		// The component is looked up on go through Find with the popup name, and the count field's
		// name differs per popup.
		var c = go.GetComponent(Find(popup));
		Set(c, countField, counts);
		Set(c, "pricePackages", prices);
		Set(c, "discounts", discounts);
	}
}
