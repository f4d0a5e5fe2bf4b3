using UnityEngine;

/// <summary>
/// The setup half of the customize menu: the bike pose, the categories and their buttons, the
/// plate and emoji pickers and the back button's animations.
/// </summary>
public partial class CustomizeCharacter
{
	private static readonly string[] standardColors = { "FFFFFF", "202020", "D02020", "F07820", "F0D020", "30B030", "2050D0", "8030C0", "F070B0", "808080" };
	private static readonly string[] proColors = { "D4AF37:202020", "C0C0C0:2050D0", "D02020:FFFFFF", "2050D0:F0D020", "30B030:202020", "F07820:2050D0" };
	private static readonly string[] tireColors = { "000000", "FFFFFF", "D02020", "2050D0", "F0D020", "30B030" };
	/// <summary>The first one, without an id, takes the emoji off the plate.</summary>
	private static readonly string[] emojiIds = { "", "smile", "cool", "love", "laugh", "angry", "cry", "skull", "fire", "star", "heart", "thumbsup" };

	/// <summary>Sets the menu up once; callers may run it before the menu is pushed, to open a category.</summary>
	public void Init()
	{
		if (initialized)
		{
			return;
		}
		initialized = true;

		bikePose = new BikePose();
		bikePose.ReadFromFile(Paths.Combine(Paths.AppContentDataPath, "Menus", "PitsBikePose.data"));
		bikePose.CenterBikeAt(0f, 0f);

		categories.Clear();
		categories.Add(ColorCategory(standardColorsCategoryId, "CUSTOMIZECHARACTER_STANDARDCOLORS", colorCategoryLabels, ButtonIcon.None, standardColors));
		categories.Add(ColorCategory(proColorsCategoryId, "CUSTOMIZECHARACTER_PROCOLORS", colorCategoryLabels, ButtonIcon.Pro, proColors));
		categories.Add(ColorCategory(tireColorsCategoryId, "CUSTOMIZECHARACTER_TIRECOLORS", tireColorsCategoryLabels, ButtonIcon.TireColors, tireColors));
		numberPlateCategory = new Category(numberPlateCategoryId, Language.GetTranslatedText("CUSTOMIZECHARACTER_BIKENUMBERS"), platePicker.gameObject, ButtonIcon.Number);
		categories.Add(numberPlateCategory);
		emojiPlateCategory = new Category(emojiPlateCategoryId, Language.GetTranslatedText("CUSTOMIZECHARACTER_EMOJIPLATES"), null, ButtonIcon.Emoji);
		foreach (string id in emojiIds)
		{
			emojiPlateCategory.items.Add(new Category.Emoji(id));
		}
		categories.Add(emojiPlateCategory);

		// A typed plate number is taken when the field is submitted.
		platePicker.input.onSubmit.Add(new EventDelegate(OnSubmitPlate));

		// The back button's two animated parts play when a picker opens and closes.
		if (addBackButton && backButton == null)
		{
			CreateBackButton();
		}
		MenuAnimation[] backButtonParts = backButton != null ? backButton.GetComponentsInChildren<MenuAnimation>(true) : new MenuAnimation[0];
		if (backButtonParts.Length >= 2)
		{
			backButtonTipAnimation = backButtonParts[0];
			backButtonAssAnimation = backButtonParts[1];
		}

		// The category list shows first; the templates are only copied.
		InstantiateCategories();
		categoryButtonTemplate.SetActive(false);
		colorPackButtonTemplate.SetActive(false);
		colorItemButtonTemplate.SetActive(false);
		emojiButtonTemplate.gameObject.SetActive(false);
		colorCategoryLabels.SetActive(false);
		tireColorsCategoryLabels.SetActive(false);
		pickerPanel.gameObject.SetActive(false);
		pickerPlatePanel.gameObject.SetActive(false);
		emojiPlatePanel.gameObject.SetActive(false);
		categoryPanel.gameObject.SetActive(true);
	}

	/// <summary>Colours given as "RRGGBB" or "RRGGBB:secondary RRGGBB" (black by default).</summary>
	private static Category ColorCategory(string id, string nameKey, GameObject labels, ButtonIcon icon, string[] colors)
	{
		Category category = new Category(id, Language.GetTranslatedText(nameKey), labels, icon);
		foreach (string color in colors)
		{
			string[] parts = color.Split(':');
			category.items.Add(new Category.ColorItem(parts[0], ColorUtil.HexToColor(parts[0]), ColorUtil.HexToColor(parts.Length > 1 ? parts[1] : "000000")));
		}
		return category;
	}
}
