// The named parts of the customize, pits reward and buy-customization prefabs.
using UnityEngine;

public static partial class GameHost
{
	static readonly bool customizeParts = Parts("CustomizeCharacter", go =>
	{
		var menu = go.GetComponent(Find("CustomizeCharacter"));
		// Adds a child named after a menu field and stores it in that field. A GameObject field
		// gets the child itself; any other field gets the child's component of the field's type,
		// or null if the child lacks one. GetField here sees public fields only.
		GameObject Part(GameObject parent, string field, params string[] components)
		{
			var part = Child(parent, field, components);
			var type = menu.GetType().GetField(field).FieldType;
			Set(menu, field, type == typeof(GameObject) ? part : (object)part.GetComponent(type));
			return part;
		}
		// The handler name lacks the OnClick prefix, because Click matches "OnClick" +
		// functionName.
		void Calls(GameObject button, string function)
		{
			Set(button.GetComponent(Find("MenuButton")), "functionName", function);
		}
		// The category button template sits inside categoryPanel, and its Label child carries the
		// caption.
		var category = Part(Part(go, "categoryPanel", "MenuAnimation"), "categoryButtonTemplate", "CustomizeCategoryButton", "MenuButton");
		Calls(category, "CategoryButton");
		Child(category, "Label", "UILabel");
		var picker = Part(go, "pickerPanel", "MenuAnimation");
		// These three parts get no components, so each field gets the bare GameObject, or null if
		// its type is a component.
		Part(picker, "colorCategoryLabels");
		Part(picker, "tireColorsCategoryLabels");
		Part(picker, "itemButtonTemplate");
		// The filled parts of a colour item and an emoji button get their buttons' handlers.
		var colorItem = Part(picker, "colorItemButtonTemplate", "CustomizeCharacterColorItem");
		// transform.Find expects children named riderButton and bikeButton already under the
		// colour item, and a missing one throws. Each gets a MenuButton calling EquipColorLeft or
		// EquipColorRight.
		foreach (var side in new[] { "riderButton:Left", "bikeButton:Right" })
		{
			var button = colorItem.transform.Find(side.Split(':')[0]).gameObject;
			// The button is filled before Calls sets its function name, so the name set here is
			// the last value written.
			Host.Fill(button.AddComponent(Find("MenuButton")));
			Calls(button, "EquipColor" + side.Split(':')[1]);
		}
		Part(Part(go, "pickerPlatePanel", "MenuAnimation"), "platePicker", "CustomizeCharacterPlateNumber");
		// No MenuButton is added to the emoji item's button child, so it must already carry one
		// for Calls to find.
		Calls(Part(Part(go, "emojiPlatePanel", "MenuAnimation"), "emojiButtonTemplate", "CustomizeCharacterEmojiItem").transform.Find("button").gameObject, "EmojiEquip");
	});

	/// <summary>A row of the pits: equip and buy buttons, and the requirement cup copied for each requirement.</summary>
	static readonly bool rewardItemParts = Parts("EquipAchievementItem", go =>
	{
		var item = go.GetComponent(Find("EquipAchievementItem"));
		Set(item, "graphics", Child(go, "graphics", "UISprite"));
		foreach (var button in new[] { "equipButton:ToggleEquip", "buyButton:Buy" })
		{
			// Each child's name is also the item field it fills, so part.name serves as the field
			// name in the Set below.
			var part = Child(go, button.Split(':')[0], "MenuButton");
			Set(part.GetComponent(Find("MenuButton")), "functionName", button.Split(':')[1]);
			Set(item, part.name, part.GetComponent(Find("MenuButton")));
		}
		// equipLabel is looked up under the equipButton child made in the loop above, so that loop
		// must run first.
		Set(item, "equipLabel", Child(go.transform.Find("equipButton").gameObject, "equipLabel", "UILabel").GetComponent<UILabel>());
		var requirements = Child(go, "requirements");
		Set(item, "requirements", requirements);
		var cup = Child(requirements, "templateCup", "PitsItemCup");
		Child(cup, "Label", "UILabel");
		Set(item, "templateCup", cup.GetComponent(Find("PitsItemCup")));
	});

	/// <summary>The popup shows the part named after the category being bought.</summary>
	static readonly bool buyCustomizeParts = Parts("BuyCustomizeItemPopup", go =>
	{
		var categories = new System.Collections.Generic.List<GameObject>();
		// The list keeps this order, so index 3 is "tire colors" and its title reads "Unlock tire
		// colors".
		foreach (var category in new[] { "pro colors", "bike numbers", "emoji plate", "tire colors" })
		{
			categories.Add(Child(go, category));
			Child(categories[categories.Count - 1], "title", "UILabel").GetComponent<UILabel>().text = "Unlock " + category;
		}
		Set(go.GetComponent(Find("BuyCustomizeItemPopup")), "categories", categories);
	});
}
