/*
 * Runs the character customize menu. A column of category buttons opens a picker panel filled with
 * color packs, color items or emoji buttons built from the chosen category. Clicks write colors or
 * plate text into the player's skin on the local PublicProfile, save it, and reapply the skin to a
 * preview MenuBike. Categories tied to an achievement stay locked until that achievement or its
 * purchase is unlocked, and a successful purchase reopens the last requested category. Going back
 * returns to the category list and sends one "selected" analytics event for the last emoji and
 * tire colors clicked.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

/// <summary>
/// customize character menu.
/// </summary>
public partial class CustomizeCharacter : Menu
{
	/// <summary>
	/// Category ids that OpenCategory switches on to choose a panel and a locking achievement; the
	/// tire colors id also reroutes the left and right color clicks to the wheels.
	/// </summary>
	private const string standardColorsCategoryId = "standard colors";
	private const string proColorsCategoryId = "pro colors";
	private const string numberPlateCategoryId = "bike numbers";
	private const string emojiPlateCategoryId = "emoji plate";
	private const string tireColorsCategoryId = "tire colors";

	/// <summary>
	/// The group of bike parts a color click applies to; UseColor maps each value onto BikePart
	/// members.
	/// </summary>
	private enum ColoredPart
	{
		Rider,
		Bike,
		FrontWheel,
		RearWheel
	}

	/// <summary>
	/// SetTireColor compares the picked color against this to choose the black-rims wheel instead
	/// of the colored-tire wheel.
	/// </summary>
	readonly Color32 tireColorBlack = new Color32(0, 0, 0, 255);
	
	/// <summary>
	/// List order sets the button order, and a button's index in this list is the argument it sends
	/// back when clicked.
	/// </summary>
	public List<Category> categories = new List<Category>();
	public enum ButtonIcon
	{
		None,
		Pro,
		Number,
		Emoji,
		TireColors
	}
	
	public class Category
	{
		public class Item
		{
			public string name;
		}
		public class ColorItem: Item
		{
			public Color32 color;
			/// <summary>
			/// Defaults to black when an item is built without a secondary color.
			/// </summary>
			public Color32 secondaryColor = Color.black;

			public ColorItem()
			{
			}

			public ColorItem(string name, Color32 color, Color32 secondaryColor)
			{
				this.name = name;
				this.color = color;
				this.secondaryColor = secondaryColor;
			}
		}
		public class ColorPack: Item
		{
			public List<Color> colors = new List<Color>();
		}
		public class Emoji: Item
		{	
			public string id;
			public CustomizeCharacterEmojiItem item;

			public Emoji(string id)
			{
				this.id = id;
			}

			/// <summary>
			/// The plate text stored for this emoji, for example id "smile" gives "[EMOJI]smile".
			/// An empty id gives an empty plate; SetupPickers compares this value with the saved
			/// plate text to mark the current selection.
			/// </summary>
			public string emojiText
			{
				get
				{
					if (string.IsNullOrEmpty(id))
						return string.Empty;
					return "[EMOJI]" + id;
				}
			}
		}
		public string id;
		public string name;
		public bool unlocked;
		public GameObject objectToActivate;
		public List<Item> items = new List<Item>();
		public ButtonIcon icon = ButtonIcon.None;
		
		public Category(string id, string name, GameObject objectToActivate, ButtonIcon icon = ButtonIcon.None)
		{
			this.id = id;
			this.name = name;
			this.objectToActivate = objectToActivate;
			this.icon = icon;
		}
	}
	private BikePose bikePose;
	private MenuBike bike;
	
	public MenuAnimation categoryPanel;
	public MenuAnimation pickerPanel;
	public MenuAnimation pickerPlatePanel;
	public MenuAnimation emojiPlatePanel;
    public Animation blocker;
	
	public GameObject categoryButtonTemplate;
	public GameObject colorPackButtonTemplate;
	public GameObject colorItemButtonTemplate;
	public CustomizeCharacterEmojiItem emojiButtonTemplate;
	public GameObject itemButtonTemplate;
	
	public GameObject colorCategoryLabels;	
	public GameObject tireColorsCategoryLabels;
	public CustomizeCharacterPlateNumber platePicker;
	public UIScrollView[] scrollViews;
	public GameObject bikeNode;
	
	private MenuAnimation currentPanel;
	
	private Category numberPlateCategory;
	private Category emojiPlateCategory;

	private string analyticsSelectedEmoji;
	private string analyticsSelectedTireColorFront;
	private string analyticsSelectedTireColorBack;

    /// <summary>
    /// Null while the category list is showing; OnClickBack uses this to tell whether a picker is
    /// open.
    /// </summary>
    private Category currentCategory = null;
	/// <summary>
	/// Buttons built for the open category; SetupPickers destroys them all before building new
	/// ones.
	/// </summary>
	private List<GameObject> currentItemButtons = new List<GameObject>();
	
	private MenuAnimation backButtonTipAnimation;
	private MenuAnimation backButtonAssAnimation;

	private bool initialized = false;
	
	private string storedPlateText;
	/// <summary>
	/// Index in currentCategory.items of the emoji whose highlight is on, or -1 when none is.
	/// </summary>
	private int currentSelectedEmoji;	
	
	private void OnEnable()
	{
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful);
	}
		
	private void OnDisable()
	{
		// Listeners are removed only while a Purchases instance exists.
		if (MonoSingleton<Purchases>.hasInstance)
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
	}

	private void OnDestroy()
	{
		if (MonoSingleton<Purchases>.hasInstance)
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
	}
	
	/// <summary>
	/// Clones the category template once per category and stacks each copy 98 units lower, so index
	/// 2 sits at template y minus 196. Even indices mirror the label and icon across x, and index 0
	/// centers its label at x = 0.
	/// </summary>
	private void InstantiateCategories()
	{
		for (var i = 0; i < categories.Count; i++)
		{
			GameObject newbutton = Instantiate(categoryButtonTemplate) as GameObject;
			Transform label = newbutton.transform.FindChild("Label");
			
			newbutton.name = categories[i].name;
			
			Vector3 newpos = categoryButtonTemplate.transform.localPosition;
			newpos.y = newpos.y - (98 * i);
			newbutton.transform.localPosition = newpos;
			
			GameObjectTools.AddChild(categoryButtonTemplate.transform.parent, newbutton.transform);
			
			UILabel categoryLabel = newbutton.GetComponentInChildren<UILabel>();
			categoryLabel.text = categories[i].name;

			CustomizeCategoryButton report = newbutton.GetComponent<CustomizeCategoryButton>();
			GameObject proColor = report.iconProColors;
			GameObject bikeNumber = report.iconBikeNumbers;
			GameObject emojiPlate = report.iconEmojiPlate;
			GameObject tireColors = report.iconTireColors;
			// All four icons start hidden; at most one is turned back on according to the
			// category's icon value.
			proColor.SetActive(false);
			bikeNumber.SetActive(false);
			emojiPlate.SetActive(false);
			tireColors.SetActive(false);

			GameObject iconGameObject = null;
			switch (categories[i].icon)
			{
			case ButtonIcon.Pro:
				iconGameObject = proColor;
				break;
			case ButtonIcon.Number:
				iconGameObject = bikeNumber;
				break;
			case ButtonIcon.Emoji:
				iconGameObject = emojiPlate;
				break;
			case ButtonIcon.TireColors:
				iconGameObject = tireColors;
				break;
			}

			if (i % 2 == 0)
			{
				if (i == 0)
					label.localPosition = new Vector3(0, label.localPosition.y, label.localPosition.z);
				else
					label.localPosition = new Vector3(-label.localPosition.x, label.localPosition.y, label.localPosition.z);
			}

			if (iconGameObject != null)
			{
				iconGameObject.SetActive(true);
				if (i % 2 == 0)
				{
					Vector3 flippedKew = iconGameObject.transform.localPosition;
					flippedKew.x = -flippedKew.x;
					iconGameObject.transform.localPosition = flippedKew;
				}
			}

			MenuButton element = newbutton.GetComponentInChildren<MenuButton>();
			// The index string is what OnClickCategoryButton parses back into a category index.
			element.arguments.Add(i.ToString());
		}
	}
	
	protected override void Start()
	{
		base.Start();
		
		if (!initialized)
		{
			Init();
		}

		// The preview bike is created in a coroutine after init, so Start returns before the bike
		// exists.
		StartCoroutine(CreateBike());
		
		UIPanel panel = this.GetComponent<UIPanel>();
        panel.Refresh();
	}

	public override void OnEnter()
	{
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.customize.enter");
	}
	
	private IEnumerator CreateBike()
	{
		// Creation waits for the end of the frame. After setup it waits one more frame, then
		// unloads unused assets and forces a garbage collection.
		yield return new WaitForEndOfFrame();
		
		bike = MenuBike.Create(PublicProfile.GetMe().playerSkin.bikeSkin, true, false, 75f);
		GameObjectTools.AddChild(bikeNode.transform, bike.transform);
		
		SetupBike();
		
		yield return new WaitForEndOfFrame();
		Resources.UnloadUnusedAssets();
		System.GC.Collect();
	}
	
	private void SetupBike()
	{
		bike.SetPose(bikePose);
		
		bike.transform.localPosition = new Vector3(0, 0, 0);
	}
	
	/// <summary>
	/// Walks every BikePart value and colors only those in the requested group. Bike means every
	/// non-rider part except the two wheels. Bike and Rider parts get the primary color in channel
	/// 0 and the secondary in channel 1; a wheel gets only the primary, through SetTireColor.
	/// </summary>
	private void UseColor(Color primary, Color secondary, ColoredPart part)
	{
		PublicProfile pub = PublicProfile.GetMe();
		PlayerSkin pSkin = pub.playerSkin;
		
		// we iterate through all the parts, modify the right ones
		// and set the color of all the chosen part
		foreach (BikePart p in System.Enum.GetValues(typeof(BikePart)))
		{
			// we need to exclude the body part that is outside of the current category
			switch (part)
			{
			case ColoredPart.Bike:
				if (!BikeSkin.IsRiderPart(p) && p != BikePart.FrontWheel && p != BikePart.RearWheel)
				{
					pSkin.SetColor(p, primary, 0);
					pSkin.SetColor(p, secondary, 1);
				}
				break;
				
			case ColoredPart.Rider:
				if (BikeSkin.IsRiderPart(p))
				{
					pSkin.SetColor(p, primary, 0);
					pSkin.SetColor(p, secondary, 1);
				}
				break;

			case ColoredPart.FrontWheel:
				if (p == BikePart.FrontWheel)
				{
					SetTireColor(primary, p, pSkin);
				}
				break;

			case ColoredPart.RearWheel:
				if (p == BikePart.RearWheel)
				{
					SetTireColor(primary, p, pSkin);
				}
				break;
			}
		}
	}

	/// <summary>
	/// Black selects the wheelId field of the "pvpreward_black_rims" achievement, and any other
	/// color selects that of "pvpreward_tire_colors". That wheel is set as an override on the part
	/// before the color is written to channel 0.
	/// </summary>
	private void SetTireColor(Color color, BikePart bikePart, PlayerSkin playerSkin)
	{
		Achievements.Achievement blackRims;
		if (color == tireColorBlack)
		{
			blackRims = MonoSingleton<AchievementSystem>.instance.GetAchievement("pvpreward_black_rims");
		}
		else
		{
			blackRims = MonoSingleton<AchievementSystem>.instance.GetAchievement("pvpreward_tire_colors");
		}
		int wheelId = blackRims.fields.GetValue<int>("wheelId");
		playerSkin.SetOverride(bikePart, wheelId);
		playerSkin.SetColor(bikePart, color, 0);
	}

	private void SetupPickers()
	{
		// delete old pickers
		foreach(GameObject o in currentItemButtons)
		{
			Destroy(o);
		}
		currentItemButtons.Clear();
		
		// Reset before rebuilding, so it stays -1 unless the saved plate text matches one of the
		// emojis.
		currentSelectedEmoji = -1;
		
		for(int i = 0; i < currentCategory.items.Count; i++)
		{
			Category.Item item = currentCategory.items[i];

			Vector3 newpos = Vector3.zero;
			
			if (item is Category.ColorPack)
			{
				GameObject button = Instantiate(colorPackButtonTemplate) as GameObject;
				newpos = colorPackButtonTemplate.transform.localPosition;
				
				Category.ColorPack colorPack = item as Category.ColorPack;
				MenuButton buttonEquip = button.GetComponent<MenuButton>();
				
				// A color pack button carries the red, green and blue components of the pack's
				// first color as strings, so a pack needs at least one color.
				buttonEquip.SetArgument(0, colorPack.colors[0].r.ToString());
				buttonEquip.SetArgument(1, colorPack.colors[0].g.ToString());
				buttonEquip.SetArgument(2, colorPack.colors[0].b.ToString());
				
				CustomizeCharacterColorPack colorPackScript = button.GetComponent<CustomizeCharacterColorPack>();
				colorPackScript.Init(colorPack);
				
				button.SetActive(true);
				
				int COLUMNS = 1;
				// Color rows use a single column 80 units apart, so item 3 lands 240 below the
				// template.
				newpos.y = newpos.y - (80 * (int)(i / COLUMNS));
				button.transform.localPosition = newpos;
				
				GameObjectTools.AddChild(itemButtonTemplate.transform.parent, button.transform);
				currentItemButtons.Add(button);
			}
			else if (item is Category.ColorItem)
			{
				CustomizeCharacterColorItem colorItemScript = null;
				GameObject button = Instantiate(colorItemButtonTemplate) as GameObject;
				colorItemScript = button.GetComponent<CustomizeCharacterColorItem>();
				
				newpos = colorItemButtonTemplate.transform.localPosition;
				
				Category.ColorItem colorItem = item as Category.ColorItem;
				colorItemScript.Init(colorItem);
				
				button.SetActive(true);
				
				int COLUMNS = 1;
				newpos.y = newpos.y - (80 * (int)(i / COLUMNS));
				button.transform.localPosition = newpos;
				
				GameObjectTools.AddChild(itemButtonTemplate.transform.parent, button.transform);
				currentItemButtons.Add(button);
			}
			else if (item is Category.Emoji)
			{
				Category.Emoji emoji = item as Category.Emoji;
				CustomizeCharacterEmojiItem emojiItem = (CustomizeCharacterEmojiItem)Instantiate(emojiButtonTemplate);
				emoji.item = emojiItem;
				
				// An emoji counts as selected when the saved plate text equals its emoji text;
				// with an empty id that means an empty plate.
				bool selected = PublicProfile.GetMe().playerSkin.plateText == emoji.emojiText;
				emojiItem.gameObject.SetActive(true);
				emojiItem.selected.SetActive(selected);
				emojiItem.button.SetArgument(0, i.ToString());
				if (selected)
					currentSelectedEmoji = i;
				
				if (!string.IsNullOrEmpty(emoji.id))
					emojiItem.texture.mainTexture = GameResources.LoadTexture("Emojis/" + emoji.id);

				// Emojis start from the origin rather than a template position and fill four
				// columns 120 units apart, so item 5 is column 1, row 1, at (120, -120).
				int COLUMNS = 4;
				newpos.x = newpos.x + (120 * (int)(i % COLUMNS));
				newpos.y = newpos.y - (120 * (int)(i / COLUMNS));
				emojiItem.transform.localPosition = newpos;
				
				GameObjectTools.AddChild(emojiButtonTemplate.transform.parent, emojiItem.transform);
				currentItemButtons.Add(emojiItem.gameObject);
			}
		}
	}

	private void OnClickCategoryButton(MenuButton.ClickEvent e)
	{
		int index;
		if(int.TryParse(e.arguments[0], out index))
		{
			OpenCategory(index, true);
		}
		else
		{
			Debug.LogError("could not parse index: " + e.arguments[0]);
		}
	}

	/// <summary>
	/// Looks up the first category whose id matches and opens it; returns false without changing
	/// anything when no category has that id.
	/// </summary>
	public bool OpenCategory(string categoryId, bool animate)
	{
		for (int index=0; index<categories.Count; index++)
		{
			Category category = categories[index];
			if (category.id != categoryId)
				continue;
			OpenCategory(index, animate);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Recorded before the lock check, so a category that is blocked for purchase can be reopened
	/// by OnPurchaseSuccessful.
	/// </summary>
	private int openCategoryIndex;
	private bool openCategoryAnimate;

	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		// Reopens the last requested category after any successful purchase, whatever item was
		// bought.
		OpenCategory(openCategoryIndex, openCategoryAnimate);
	}

	private void OpenCategory(int index, bool animate)
	{
		Analytics a = MonoSingleton<Analytics>.instance;

		// track open for appropriate sections
		openCategoryIndex = index;
		openCategoryAnimate = animate;

		float animLength = 0;
		Category category = categories[index];
		Achievements.Achievement achievement = null;
		// Standard colors have no achievement and are never locked. An id that matches no case
		// keeps the previous currentPanel.
		switch(category.id)
		{
		case numberPlateCategoryId:
			achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("pvpreward_number_plates");
			a.TrackOnlySwrve("monetization.store.customize.bike_numbers.open");
			currentPanel = pickerPlatePanel;
			break;
		
		case emojiPlateCategoryId:
			achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("pvpreward_emoji_plates");
			currentPanel = emojiPlatePanel;
			break;
		
		case proColorsCategoryId:
			achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("pvpreward_pro_bike_colors");
			string proAnalyticsName = Analytics.ToAnalyticsName(proColorsCategoryId);
			a.TrackOnlySwrve("monetization.store.customize."+proAnalyticsName+".open");
			currentPanel = pickerPanel;
			break;

		case tireColorsCategoryId:
			achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("pvpreward_tire_colors");
			string tireAnalyticsName = Analytics.ToAnalyticsName(tireColorsCategoryId);
			a.TrackOnlySwrve("monetization.store.customize." + tireAnalyticsName + ".open");
			currentPanel = pickerPanel;
			break;

		case standardColorsCategoryId:
			currentPanel = pickerPanel;
			break;
		}

		// require unlock if there was a purchase key and it's not unlocked yet
		if (achievement != null && !BetaUtil.unlockAllCustomizables)
		{
			string id = achievement.purchaseKey;
			if (!achievement.unlocked && !MonoSingleton<Purchases>.instance.IsCustomizeItemUnlocked(id))
			{
				string packageId = GameABTests.pvp.GetRewardPurchaseId(id);

				if (packageId != null)
				{
					Analytics analytics = MonoSingleton<Analytics>.instance;
					string analyticsName = Analytics.ToAnalyticsName(id);
					analytics.TrackOnlySwrve("monetization.store.customize." + analyticsName + ".buy_popup");
					BuyCustomizeItemPopup.Show(category.id, id);
				}
				else
				{
					Alert.Show(Language.GetTranslatedText("CUSTOMIZECHARACTER_NEEDTOUNLOCKTHISFEATURE"), Alert.Type.Ok);
				}
				return;
			}
		}

		if (animate)
		{
			// Animated opening pushes the picker in and the category list out while the blocker
			// animation plays; otherwise the panels are just switched.
			currentPanel.Play(MenuAnimation.Direction.PushIn, 0, out animLength);
	        categoryPanel.Play(MenuAnimation.Direction.PushOut, 0, out animLength);
			blocker.Play();
		}
		else
		{
			currentPanel.gameObject.SetActive(true);
        	categoryPanel.gameObject.SetActive(false);
		}
        
		// Both label groups are hidden first; the category's own objectToActivate turns the one it
		// needs back on.
		colorCategoryLabels.SetActive(false);
		tireColorsCategoryLabels.SetActive(false);
		
		currentCategory = categories[index];
		
		if(currentCategory.objectToActivate != null)
			currentCategory.objectToActivate.SetActive(true);
		
		// SetupPickers reads currentCategory, so that field must be assigned before this call.
		SetupPickers();
		if (animate)
		{
			AnimateBackButtonOutThenIn();
		}

		foreach (UIScrollView scrollView in scrollViews)
		{
			// Each scroll view returns to its head so a newly opened category starts at the top.
			scrollView.JumpToHead();
		}

		a.TrackOnlySwrve("feature.customize." + category.id + ".open");
	}

	/// <summary>
	/// In the tire colors category the right button colors the front wheel; elsewhere it colors the
	/// bike.
	/// </summary>
	private void OnClickEquipColorRight(MenuButton.ClickEvent e)
	{
		if (currentCategory.id == tireColorsCategoryId)
		{
			ClickColor(e, ColoredPart.FrontWheel);
		}
		else
		{
			ClickColor(e, ColoredPart.Bike);
		}
	}
	
	/// <summary>
	/// In the tire colors category the left button colors the rear wheel; elsewhere it colors the
	/// rider.
	/// </summary>
	private void OnClickEquipColorLeft(MenuButton.ClickEvent e)
	{
		if (currentCategory.id == tireColorsCategoryId)
		{
			ClickColor(e, ColoredPart.RearWheel);
		}
		else
		{
			ClickColor(e, ColoredPart.Rider);
		}
	}

	/// <summary>
	/// The button arguments are hex strings for the primary and secondary colors.
	/// </summary>
	private void ClickColor(MenuButton.ClickEvent e, ColoredPart part)
	{
		Color32 primary = ColorUtil.HexToColor(e.arguments[0]);
		Color32 secondary = ColorUtil.HexToColor(e.arguments[1]);

		if (part == ColoredPart.Rider)
		{
			// Rider parts always get a fixed grey secondary, whatever the button carries.
			secondary = new Color32(186, 186, 186, 255);
		}

		if (part == ColoredPart.FrontWheel)
		{
			// The last tire color clicked is kept so OnClickPickerBackButton can report it as
			// selected on leaving.
			analyticsSelectedTireColorFront = ColorUtil.ColorToHex(primary);
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("customization.tirecolors.front.clicked", new Dictionary<string, string> { { "color", analyticsSelectedTireColorFront } });
		}
		else if (part == ColoredPart.RearWheel)
		{
			analyticsSelectedTireColorBack = ColorUtil.ColorToHex(primary);
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("customization.tirecolors.rear.clicked", new Dictionary<string, string> { { "color", analyticsSelectedTireColorBack } });
		}

        System.Action action = () =>
        {
            PublicProfile pub = PublicProfile.GetMe();
            UseColor(primary, secondary, part);

            // After the skin is changed, the preview bike is re-skinned, the profile saved and the
            // pose reapplied, in that order.
            bike.SetSkin(pub.playerSkin.bikeSkin, false);

            pub.UpdateModificationDateAndSave();
            SetupBike();

            GameAchievements.CustomizeChangedBikeColor();

            var userProperties = new Dictionary<string, string>();
            userProperties["bike.customized"] = "true";
            MonoSingleton<Analytics>.instance.SetSwrveUserProperties(userProperties);
        };

	    action();
	}

    /// <summary>
    /// Takes the plate text from the picker's input field. When it differs from the old text, the
    /// old plate's render is released at the bike's plate scale before saving and re-skinning.
    /// </summary>
    public void OnSubmitPlate()
	{	
		PublicProfile pub = PublicProfile.GetMe();
		PlayerSkin pSkin = pub.playerSkin;
		
		string oldPlateText = pSkin.plateText;
		pSkin.plateText = platePicker.input.value;
		
		if (oldPlateText != pSkin.plateText)
		{
			MonoSingleton<PlateRenderManager>.instance.ReleasePlate(oldPlateText, bike.bikeNode.plateScale);
		}
		
		pub.UpdateModificationDateAndSave();
		
		bike.SetSkin(pSkin.bikeSkin, false);
		
		SetupBike();
	}
	
	private void OnClickEmojiEquip(MenuButton.ClickEvent e)
	{
		// The index is the argument SetupPickers put on this emoji's button.
		int index = StringUtil.ToInt(e.arguments[0]);
		Category.Item item = currentCategory.items[index];
		Category.Emoji emoji = item as Category.Emoji;
		
		// Turns off the previous highlight before highlighting the clicked emoji, so only one
		// shows.
		if (currentSelectedEmoji >= 0)
		{
			Category.Emoji unselectEmoji = currentCategory.items[currentSelectedEmoji] as Category.Emoji;
			unselectEmoji.item.selected.SetActive(false);
		}
		
		currentSelectedEmoji = index;
		emoji.item.selected.SetActive(true);
		
		PublicProfile pub = PublicProfile.GetMe();
		PlayerSkin pSkin = pub.playerSkin;
		
		string oldPlateText = pSkin.plateText;
		pSkin.plateText = emoji.emojiText;

		analyticsSelectedEmoji = emoji.id;
		MonoSingleton<Analytics>.instance.TrackOnlySwrve(
			"customization.emoji.clicked",
			new Dictionary<string, string> { { "emoji.id", analyticsSelectedEmoji } });
		
		// As in OnSubmitPlate, the old plate render is released only when the text actually
		// changed.
		if (oldPlateText != pSkin.plateText)
		{
			MonoSingleton<PlateRenderManager>.instance.ReleasePlate(oldPlateText, bike.bikeNode.plateScale);
		}
		
		pub.UpdateModificationDateAndSave();
		
		bike.SetSkin(pSkin.bikeSkin, false);
		
		SetupBike();
	}

	/// <summary>
	/// Plays only when both back button animations are set, with the second starting 0.01 after the
	/// first.
	/// </summary>
	private void AnimateBackButtonIn()
	{
		if (backButtonAssAnimation == null || backButtonTipAnimation == null)
			return;

		float animationLength = 0;
		backButtonTipAnimation.Play(MenuAnimation.Direction.PopIn, 0, out animationLength);
		backButtonAssAnimation.Play(MenuAnimation.Direction.PopIn, 0.01f, out animationLength);
	}

	private void AnimateBackButtonOutThenIn()
	{
		if (backButtonAssAnimation == null || backButtonTipAnimation == null)
			return;

		float animationLength = 0;
		backButtonTipAnimation.Play(MenuAnimation.Direction.PopOut, 0, out animationLength);
		backButtonAssAnimation.Play(MenuAnimation.Direction.PopOut, 0.01f, out animationLength);
		// Invoke calls the method by name, so renaming AnimateBackButtonIn stops the return
		// animation.
		Invoke("AnimateBackButtonIn", 0.5f);
	}
	
	protected override void DoBack()
	{
		OnClickBack();
	}
	
	/// <summary>
	/// With a picker open, back returns to the category list; from the list it defers to the base
	/// menu.
	/// </summary>
	protected override void OnClickBack()
	{
		if (currentCategory != null)
		{
			OnClickPickerBackButton();
			AnimateBackButtonOutThenIn();
		}
		else
		{
			base.OnClickBack();
		}
	}
	
	/// <summary>
	/// Pickers the back button.
	/// </summary>
	private void OnClickPickerBackButton()
	{	
		float animLength = 0;
		
		// If we get the back button while the application is still running the startup screen animations, currentPanel will be null.
		if (currentPanel == null)
		{
			currentPanel = pickerPanel;
		}
		
		// The picker's pop-out runs with the category list's pop-in. Input stays off until the
		// pop-out finishes, and then the picker panel is deactivated.
		ActiveAnimation animationIn = currentPanel.Play(MenuAnimation.Direction.PopOut, 0, out animLength);
		blocker.Play();
		
		categoryPanel.Play(MenuAnimation.Direction.PopIn, 0, out animLength);
		
		if (animationIn != null)
		{	
			MenuSystem.instance.inputEnabled = false;
			
			animationIn.onFinished.Add(new EventDelegate(delegate() {
				currentPanel.gameObject.SetActive(false);
				MenuSystem.instance.inputEnabled = true;
			}));
		}
		
		// Clearing this marks the category list as showing again, so the next back leaves the
		// menu.
		currentCategory = null;
		// Each last selection is sent once and then cleared, so leaving a picker reports it only
		// once per visit.
		if (!string.IsNullOrEmpty(analyticsSelectedEmoji))
		{
			MonoSingleton<Analytics>.instance.TrackOnlySwrve(
				"customization.emoji.selected",
				new Dictionary<string, string> { { "emoji.id", analyticsSelectedEmoji } });
			analyticsSelectedEmoji = null;
		}

		if (!string.IsNullOrEmpty(analyticsSelectedTireColorFront))
		{
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("customization.tirecolors.front.selected", new Dictionary<string, string> { { "color", analyticsSelectedTireColorFront } });
			analyticsSelectedTireColorFront = null;
		}
		if (!string.IsNullOrEmpty(analyticsSelectedTireColorBack))
		{
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("customization.tirecolors.rear.selected", new Dictionary<string, string> { { "color", analyticsSelectedTireColorBack } });
			analyticsSelectedTireColorBack = null;
		}
	}
}
