/*
 * Builds one buy row per premium pack in Start, then adds store prices to the rows as the
 * retriever, polled in Update, reports them. Each row's Buy button carries its pack's index as the
 * argument, and OnClickBuy parses it back. The purchase listener is added in OnEnter and removed
 * in OnExit, and again in OnDestroy. A successful purchase of any premium pack closes the popup.
 * Init has to run before Start so that the analytics event names contain openedFrom.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sells the premium jam packs of GameABTests.premiumPacks, one row each (cloned from the row
/// template, with the store's price once known). A bought pack reaches the server through
/// Purchases; the popup then closes. Closing in any way runs onFinished.
/// </summary>
public class PremiumJamPopup : Popup
{
	[SerializeField]
	private UILabel titleLabel;

	[SerializeField]
	private UILabel textLabel;

	[SerializeField]
	private UILabel packTemplate;

	[SerializeField]
	private UIGrid grid;

	public Action onFinished;

	private string openedFrom;
	private Dictionary<string, string> analyticsPayload;
	private readonly List<UILabel> packLabels = new List<UILabel>();
	private Purchases.ItemRetriever priceRetriever;

	private void Awake()
	{
		// The template stays hidden, and only its activated clones appear in the grid.
		packTemplate.gameObject.SetActive(false);
	}

	/// <summary>
	/// openedFrom names the place in analytics events, with the payload.
	/// </summary>
	public void Init(string openedFrom, Dictionary<string, string> analyticsPayload = null)
	{
		this.openedFrom = openedFrom;
		this.analyticsPayload = analyticsPayload;
	}

	protected override void Start()
	{
		base.Start();
		// A non-empty A/B test title or text replaces the translated default.
		titleLabel.text = string.IsNullOrEmpty(GameABTests.premiumPopupTitle) ? Language.GetTranslatedText("PREMIUMJAMPOPUP_TITLE") : GameABTests.premiumPopupTitle;
		textLabel.text = string.IsNullOrEmpty(GameABTests.premiumPopupText) ? Language.GetTranslatedText("PREMIUMJAMPOPUP_TEXT") : GameABTests.premiumPopupText;
		for (int i = 0; i < GameABTests.premiumPacks.Length; i++)
		{
			GameObject row = (GameObject)Instantiate(packTemplate.gameObject);
			row.SetActive(true);
			GameObjectTools.AddChild(grid.transform, row.transform);
			UILabel label = row.GetComponent<UILabel>();
			label.text = Language.GetTranslatedText("PREMIUMJAMPOPUP_ROUNDS", GameABTests.premiumPacks[i].numRounds);
			packLabels.Add(label);
			// The argument is the index into GameABTests.premiumPacks, so row i, packLabels[i] and
			// pack i always match.
			AddButton(row, "Buy", i.ToString());
		}
		grid.Reposition();
		priceRetriever = MonoSingleton<Purchases>.instance.GetAllPurchasableItems(items =>
		{
			foreach (PurchasableItem item in items)
			{
				// Store items that are not premium packs are skipped. A matching pack's label
				// becomes its rounds text, a space and the price string. On failure the labels
				// keep their text without a price.
				int index = Array.FindIndex(GameABTests.premiumPacks, pack => pack.purchaseId == item.Id);
				if (index >= 0)
				{
					packLabels[index].text = Language.GetTranslatedText("PREMIUMJAMPOPUP_ROUNDS", GameABTests.premiumPacks[index].numRounds) + " " + item.GetPriceString();
				}
			}
		}, () => { });
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.premium." + openedFrom + ".open", analyticsPayload);
	}

	public override void OnEnter()
	{
		MonoSingleton<Purchases>.instance.AddListeners(OnPurchaseSuccessful);
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
	}

	private void OnDestroy()
	{
		if (MonoSingleton<Purchases>.hasInstance)
		{
			MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
		}
	}

	private void OnClickBuy(MenuButton.ClickEvent e)
	{
		int index;
		// A missing, non-numeric or out-of-range argument does nothing. Otherwise the pack's round
		// count is handed to Purchases before the purchase starts.
		if (e.arguments.Count == 0 || !int.TryParse(e.arguments[0], out index) || index < 0 || index >= GameABTests.premiumPacks.Length)
		{
			return;
		}
		GameABTests.PremiumPack pack = GameABTests.premiumPacks[index];
		MonoSingleton<Purchases>.instance.SetPremiumPurchaseCount(pack.purchaseId, pack.numRounds);
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.premium." + openedFrom + ".buy", analyticsPayload);
		MonoSingleton<Purchases>.instance.InitiatePurchase(pack.purchaseId);
	}

	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		// A purchase of any premium pack closes the popup, not only the pack picked here, and
		// whether it came in the background is not checked.
		if (Array.Exists(GameABTests.premiumPacks, pack => pack.purchaseId == item.Id))
		{
			Close();
		}
	}

	private void Close()
	{
		// onFinished runs after Pop has been called.
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onFinished != null)
		{
			onFinished();
		}
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		// Back, from the button or from DoBack, is tracked as a cancel before closing.
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.premium." + openedFrom + ".cancel", analyticsPayload);
		Close();
	}

	protected override void Update()
	{
		base.Update();
		if (priceRetriever != null)
		{
			priceRetriever.Poll();
		}
	}
}
