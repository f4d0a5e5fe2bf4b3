/*
 * Shows one achievement reward in a list, with its equip, customize or go-there button, an
 * optional buy button, a locked marker and a column of requirement cups. Init binds the
 * achievement and picks the button's action from its fields. UpdateItem refreshes equip and unlock
 * state and lays out the cups. Items can be chained through nextItem: a purchase success on one
 * item reveals the buy button on the next item that still needs buying. The item listens for
 * purchase results only while enabled.
 */
using UnityEngine;
using System.Collections.Generic;

public class EquipAchievementItem : PitsItem
{
    [SerializeField]
    private UILabel nameLabel;

    [SerializeField]
    private UILabel equipLabel;

    [SerializeField]
    private GameObject graphics;

    [SerializeField]
    private GameObject requirements;

    [SerializeField]
    private GameObject cupEnabled;

    [SerializeField]
    private GameObject cupDisabled;

    [SerializeField]
    private UILabel requirementLabel;

    [SerializeField]
    private MenuButton equipButton;

    public MenuButton buyButton;

    [SerializeField]
    private string equipButtonText;

    [SerializeField]
    private string unequipButtonText;

    [SerializeField]
    private GameObject lockedRoot;

    [SerializeField]
    private GameObject equippedRoot;

    public PitsItemCup templateCup;

    /// <summary>
    /// Cache of requirement cups, indexed like the achievement's requirements. Entry 0 is the
    /// template itself. Later entries are clones kept so that repeated UpdateItem calls reuse them
    /// instead of creating new ones.
    /// </summary>
    private List<PitsItemCup> achievementRequirements = new List<PitsItemCup>();

    private Achievements.Achievement achievement;

    public override bool isUnlocked
    {
        get
        {
            // An item is unlocked if its achievement is unlocked. Otherwise it counts as unlocked
            // only if it has a purchase key, has a "customizable" field and that key is recorded
            // as a purchased customize item.
            if (achievement == null)
            {
                return false;
            }

            if (achievement.unlocked)
            {
                return true;
            }

            string purchaseKey = this.achievement.purchaseKey;
            if (string.IsNullOrEmpty(purchaseKey))
            {
                return false;
            }

            if (achievement.fields.ContainsKey("customizable"))
            {
                return MonoSingleton<Purchases>.instance.IsCustomizeItemUnlocked(purchaseKey);
            }

            return false;
        }
    }

    public bool isPurchaseButtonShowing
    {
        get
        {
            return this.buyButton != null && this.buyButton.gameObject != null && this.buyButton.gameObject.activeSelf;
        }
    }

    public bool isPremiumItem
    {
        get
        {
            // Premium means the item can be bought, through either a purchase key or a purchaseId,
            // and has no requirements to earn it.
            return (!string.IsNullOrEmpty(achievement.purchaseKey) || !string.IsNullOrEmpty(purchaseId)) && achievement.requirements.Count == 0;
        }
    }

    public EquipAchievementItem nextItem;

    public string purchaseId;

    public void Init(
        Achievements.Achievement achievement, 
        string purchaseId = null,
        bool shouldSetSprite = false,
        string name = null)
    {
        this.achievement = achievement;
        this.id = achievement.id;
        this.purchaseId = purchaseId;
        

        // These translated defaults can be overridden below for customization and trackpack items.
        equipButtonText = Language.GetTranslatedText("BUTTON_EQUIP");
        unequipButtonText = Language.GetTranslatedText("BUTTON_UNEQUIP");

        if (shouldSetSprite)
        {
            bool setSprite = false;
            string path = achievement.iconPrefab;

            if (!string.IsNullOrEmpty(path))
            {
                // If a reward prefab loads, its instance takes the place of the default graphics
                // object: it is parented alongside it, the old object is destroyed, and the field
                // is re-pointed. Otherwise the sprite on the existing graphics is set instead.
                GameObject rewardPrefab = GameResources.LoadPrefab("PitsRewards/" + path) as GameObject;
                GameObject newRewardObject = rewardPrefab != null ? Instantiate(rewardPrefab) : null;
                if (newRewardObject != null)
                {
                    GameObjectTools.AddChild(this.graphics.transform.parent, newRewardObject);
                    GameObject.DestroyImmediate(this.graphics);
                    this.graphics = newRewardObject;
                    setSprite = true;
                }
            }

            if (!setSprite)
            {
                UISprite invidualSprite = graphics.GetComponent<UISprite>();
                invidualSprite.spriteName = PvPRewards.GetSpriteName(achievement);
                invidualSprite.MakePixelPerfect();
            }
        }

        if (name != null)
        {
            nameLabel.text = Language.GetTranslatedText(name);
        }

        if (this.buyButton != null)
        {
            // The buy button starts visible only when "require_previous_reward" is present and
            // false. In all other cases it stays hidden until ShowPurchaseButton is called.
            this.buyButton.gameObject.SetActive(achievement.fields.ContainsKey("require_previous_reward") && !achievement.fields.GetValue<bool>("require_previous_reward"));
        }

        if (achievement.fields.ContainsKey("customizable"))
        {
            // Handle customization achievements
            string category = achievement.fields.GetValue<string>("customizable");
            equipButtonText = Language.GetTranslatedText("BUTTON_CUSTOMIZE");
            // The function name matches the OnClickOpenCustomization handler below, and argument 0
            // carries the category it opens.
            equipButton.functionName = "OpenCustomization";
            equipButton.SetArgument(0, category);

            var purchaseKey = this.achievement.purchaseKey;
            // Customization items are never shown as equipped. Their unlocked state comes from the
            // purchase record of their purchase key.
            this.UpdateItem(isEquipped: false, isPurchased: MonoSingleton<Purchases>.instance.IsCustomizeItemUnlocked(purchaseKey));
        }
        else if (achievement.fields.ContainsKey("trackpack"))
        {
            // Handle trackpacks
            string trackpack = achievement.fields.GetValue<string>("trackpack");
            equipButtonText = Language.GetTranslatedText("BUTTON_GOTHERE");
            // The function name matches OnClickOpenTrackPack below, and argument 0 carries the
            // trackpack name matched against division filenames there.
            equipButton.functionName = "OpenTrackPack";
            equipButton.SetArgument(0, trackpack);

            this.UpdateItem(isEquipped: false);
        }
        else
        {
            UpdateItem();
        }
    }

    public void ShowPurchaseButton()
    {
        // Walks down the nextItem chain to the first item that is still locked and has a
        // purchaseId, then shows its buy button and hides its locked marker.
        if (!isUnlocked && !string.IsNullOrEmpty(this.purchaseId))
        {
            this.buyButton.gameObject.SetActive(true);
            this.lockedRoot.SetActive(false);
        }
        else if (this.nextItem != null)
        {
            this.nextItem.ShowPurchaseButton();
        }
    }

    public void UpdateItem(
        bool? isEquipped = null,
        bool? isPurchased = null)
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;

        // Customization and trackpack items have no equip state, so any passed value is overridden
        // with false. For all other items, null means asking PvPRewards.
        if (this.achievement.fields.ContainsKey("customizable") || this.achievement.fields.ContainsKey("trackpack"))
        {
            isEquipped = false;
        }

        isEquipped = isEquipped ?? PvPRewards.IsEquipped(this.achievement);

        this.equipLabel.text = isEquipped.Value ? unequipButtonText : equipButtonText;
        this.equippedRoot.SetActive(isEquipped.Value);

        // isPurchased lets a caller force the unlocked look, for example right after a purchase
        // succeeds.
        bool unlocked = this.isUnlocked || (isPurchased.HasValue ? isPurchased.Value : false);

        if (this.buyButton && unlocked)
        {
            this.buyButton.gameObject.SetActive(false);
        }
        
        // This must come after the buy button may have been hidden above, because
        // isPurchaseButtonShowing reads that button's active state. The locked marker shows only
        // for a locked, buyable item whose buy button is hidden.
        this.lockedRoot.SetActive(!unlocked && !isPurchaseButtonShowing && !string.IsNullOrEmpty(this.purchaseId));

        requirements.SetActive(true);

        cupEnabled.SetActive(unlocked);
        cupDisabled.SetActive(!unlocked);

        this.equipButton.gameObject.SetActive(unlocked);

        // Requirements are switched on first and then hidden again when there are none, so an item
        // that gains or loses requirements gets the right state.
        if (this.achievement.requirements.Count == 0)
        {
            this.requirements.SetActive(false);
        }

        for (int reqIndex = 0; reqIndex < achievement.requirements.Count; ++reqIndex)
        {
            Achievements.Requirement genericReq = this.achievement.requirements[reqIndex];

            // Only unlocked-achievement requirements produce a cup. Other requirement types are
            // skipped.
            if (genericReq is Achievements.UnlockedAchievementRequirement)
            {
                Achievements.UnlockedAchievementRequirement req = genericReq as Achievements.UnlockedAchievementRequirement;

                Achievements.Achievement requiredAchievement = achievementSystem.GetAchievement(req.achievementId);

                if (requiredAchievement != null)
                {
                    PitsItemCup curReq = this.templateCup;
                    
                    // Index 0 always uses the template cup. Higher indices reuse a cached clone if
                    // one exists, or clone the template and keep its name.
                    if (reqIndex != 0)
                    {
                        if (reqIndex < this.achievementRequirements.Count)
                        {
                            curReq = this.achievementRequirements[reqIndex];
                        }
                        else
                        {
                            curReq = GameObjectTools.Instantiate<PitsItemCup>(this.templateCup.gameObject);
                            curReq.name = this.templateCup.name;
                        }
                    }

                    if (reqIndex >= this.achievementRequirements.Count)
                    {
                        this.achievementRequirements.Add(curReq);
                    }

                    curReq.transform.parent = this.requirements.transform;

                    Vector2 pos = this.templateCup.transform.position;
                    // Cups stack downward from the template, 35 units apart. For example, index 2
                    // sits 70 units below it.
                    pos.y -= (reqIndex * 35);
                    curReq.transform.position = pos;

                    UILabel label = curReq.GetComponentInChildren<UILabel>();

                    string text = Language.GetTranslatedText(requiredAchievement.description);
                    label.text = text;

                    // Each cup shows the enabled or disabled icon depending on whether the
                    // required achievement is unlocked.
                    curReq.cupEnabled.gameObject.SetActive(requiredAchievement.unlocked);
                    curReq.cupDisabled.gameObject.SetActive(!requiredAchievement.unlocked);
                }
                else
                {
                    Debug.LogWarning("Failed to load achievement: " + req.achievementId);
                }
            }
        }
    }

    void OnClickOpenCustomization(MenuButton.ClickEvent e)
    {
        MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.customize.open");
        
        CustomizeCharacter menu = MonoSingleton<MenuSystem>.instance.CreateMenu<CustomizeCharacter>("CustomizeCharacter");
        menu.Init();

        menu.OpenCategory(e.arguments[0], false);

        MonoSingleton<MenuSystem>.instance.Push(menu);
    }

    void OnClickOpenTrackPack(MenuButton.ClickEvent e)
    {
        // Returns to the main menu first, then rebuilds the path through GameMode and
        // DivisionSelect.
        MonoSingleton<MenuSystem>.instance.PopUntil<MainMenu>(null);
        GameMode gameModeMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<GameMode>("GameMode");
        DivisionSelect divSelect = MonoSingleton<MenuSystem>.instance.CreateMenu<DivisionSelect>("DivisionSelect");

        int? divisionIndex = null;

        for (int divisionNum = 0; divisionNum < Divisions.instance.NumDivisions; ++divisionNum)
        {
            DivisionDescriptor descriptor = Divisions.instance.divisions[divisionNum];

            // Only an unlocked division whose filename matches the trackpack argument is selected,
            // and it also becomes the current division. If none matches, both menus are still
            // pushed but no division is clicked.
            if (descriptor.filename == e.arguments[0]
                && descriptor.unlocked)
            {
                divisionIndex = divisionNum;

                Divisions.instance.currentDivision = descriptor;
                break;
            }
        }

        // The callback runs with the pushed menus, so the division click happens in the division
        // select menu that was just created.
        MonoSingleton<MenuSystem>.instance.Push(
            delegate(Menu m)
            {
                if (divisionIndex.HasValue)
                {
                    divSelect.ClickDivision(divisionIndex.Value);
                }
            }, 
            gameModeMenu, divSelect);
    }

    public void OnClickToggleEquip()
    {
        // Toggling happens only if PvPRewards allows equipping this achievement.
        if (PvPRewards.CanEquipWithMessage(this.achievement))
        {
            PvPRewards.ToggleEquip(this.achievement, this.pits);
        }
    }

    private void OnClickBuy()
    {
        Purchases purchases = MonoSingleton<Purchases>.instance;
        purchases.InitiatePurchase(this.purchaseId);
    }

    private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
    {
        // Every purchase result reaches every enabled item, so only the item whose purchaseId
        // matches reacts. It then hands the buy button on to the next locked item in the chain.
        if (item.Id == this.purchaseId)
        {
            this.buyButton.gameObject.SetActive(false);
            this.UpdateItem(isEquipped: false, isPurchased: true);

            if (this.nextItem != null)
            {
                this.nextItem.ShowPurchaseButton();
            }
        }
    }

    void OnEnable()
    {
        // Listening is tied to being enabled, so hidden items ignore purchase results.
        MonoSingleton<Purchases>.instance.AddListeners(this.OnPurchaseSuccessful);
    }
    
    void OnDisable()
    {
        // The hasInstance check avoids reaching for the Purchases singleton when none exists
        // during teardown. Removing the listener in both OnDisable and OnDestroy covers either
        // order of shutdown.
        if (MonoSingleton<Purchases>.hasInstance)
        {
            MonoSingleton<Purchases>.instance.RemoveListeners(this.OnPurchaseSuccessful);
        }
    }
    
    void OnDestroy()
    {
        if (MonoSingleton<Purchases>.hasInstance)
        {
            MonoSingleton<Purchases>.instance.RemoveListeners(this.OnPurchaseSuccessful);
        }
    }
}
