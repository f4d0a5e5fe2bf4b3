/*
 * Store popup offering three rocket packs and a timed rewarded video that grants free rockets.
 * Start binds the small, medium and large packs to the three label sets, then requests the store
 * items; the returned prices fill the price labels and drive discount badges measured against the
 * small pack. Init is expected before Start, because Start sends the source menu name and payload
 * that Init stores to analytics. Update polls the price request and refreshes the video button
 * about once a second; a completed video grants rockets and, after the configured number of
 * videos, restarts the cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BuyRocketsPopup : Popup
{
	[SerializeField]
	private UILabel title;
	[SerializeField]
	private UILabel desc;
	
	// Quantity labels
	[SerializeField]
	private UILabel[] packageNumRockets;
	
	// Cost labels
	[SerializeField]
	private UILabel[] pricePackages;
	
	// Discount labels
	[SerializeField]
	private UILabel[] discounts;

	[SerializeField]
	private UIButton watchVideoButton;

	[SerializeField]
	private UILabel watchVideoText;

	/// <summary>
	/// One purchase slot: its own RocketPack built from the given one, plus the price, quantity and
	/// discount labels it writes to.
	/// </summary>
	private class RocketButton
	{
		public GameABTests.RocketPack pack;
		public UILabel priceLabel;
		public UILabel numRocketsLabel;
		public UILabel discountLabel;

		public RocketButton(GameABTests.RocketPack pack, UILabel priceLabel, UILabel numRocketsLabel, UILabel discountLabel)
		{
			this.pack = new GameABTests.RocketPack(pack);
			this.priceLabel = priceLabel;
			this.numRocketsLabel = numRocketsLabel;
			this.discountLabel = discountLabel;
		}
	}

	/// <summary>
	/// Slots 0, 1 and 2 hold the small, medium and large packs; the OnClickBuyPackage handlers and
	/// the discount maths rely on this order.
	/// </summary>
	private RocketButton[] rocketButtons = new RocketButton[3];


	private DateTime lastRocketVideoTime;

	/// <summary>
	/// Seconds until the next video button refresh; it starts at 0, so the first Update refreshes
	/// at once.
	/// </summary>
	private float timeToRocketVideoUpdate;

	/// <summary>
	/// Set when a video is started; it suppresses the ad shown on leaving.
	/// </summary>
	private bool didWatchVideo = false;

	/// <summary>
	/// Local-currency prices by slot, left at 0 until the store reply arrives; a 0 in slot 0 makes
	/// the discount maths fail and hides the badges.
	/// </summary>
	private decimal[] prices = new decimal[3];
	
	private Purchases.ItemRetriever purchaseRetriever;
	
	// Tracking where we opened this popup from
	private string openedFromMenu;
	private Dictionary<string, string> analyticsPayload;

	public override void OnEnter()
	{
		// Listeners are added on enter and removed on exit; OnDestroy removes them again if the
		// singleton still exists.
		MonoSingleton<Purchases>.instance.AddListeners(this.OnPurchaseSuccessful);
	}

	public override void OnExit()
	{
		MonoSingleton<Purchases>.instance.RemoveListeners(this.OnPurchaseSuccessful);
	}

	private void OnDestroy()
	{
		if (MonoSingleton<Purchases>.hasInstance)
		{
			MonoSingleton<Purchases>.instance.RemoveListeners(OnPurchaseSuccessful);
		}
	}
	
	protected override void Start()
	{
		base.Start();

		// init labels in case of failure
		this.pricePackages[0].text = string.Empty;
		this.pricePackages[1].text = string.Empty;
		this.pricePackages[2].text = string.Empty;


		// Index 2 falls to the default branch and takes the large pack.
		for (int i = 0; i < rocketButtons.Length; ++i)
		{
			GameABTests.RocketPack pack;
			switch (i)
			{
				case 0:
					pack = GameABTests.rocketPackSmall;
					break;
				case 1:
					pack = GameABTests.rocketPackMedium;
					break;
				default:
					pack = GameABTests.rocketPackLarge;
					break;
			}
			
			var rocketButton = new RocketButton(pack, pricePackages[i], packageNumRockets[i], discounts[i]);
			rocketButton.numRocketsLabel.text = Language.GetTranslatedText("BUYROCKETSPOPUP_ROCKETS", rocketButton.pack.numRockets);

			// Set the number of rockets
			MonoSingleton<Purchases>.instance.SetRocketPurchaseCount(rocketButton.pack.purchaseId, rocketButton.pack.numRockets);

			// Set Purchase Text
			rocketButton.priceLabel.text = Language.GetTranslatedText("BUYROCKETSPOPUP_BUYNOW");

			rocketButtons[i] = rocketButton;
		}
		
		// The success callback matches each returned item to slots by purchase id. The failure
		// callback is empty, so on failure the labels keep the "buy now" text and discounts are
		// never computed.
		this.purchaseRetriever = MonoSingleton<Purchases>.instance.GetAllPurchasableItems(
			items =>
			{
				foreach (var item in items)
				{
					for (int i = 0; i < rocketButtons.Length; ++i)
					{
						var rocketButton = rocketButtons[i];
						if (rocketButton.pack.purchaseId == item.Id)
						{
							rocketButton.priceLabel.text = item.GetPriceString();
							prices[i] = item.priceInLocalCurrency;
						}
					}
				}
				
				UpdateDiscountLabels();
			},
			() =>
			{
			});

		// Two events are sent per open: one overall and one keyed by the source menu name passed
		// to Init.
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.rockets.open.all", this.analyticsPayload);
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.rockets.open.from_" + this.openedFromMenu, this.analyticsPayload);

		this.lastRocketVideoTime = GamePrefs.lastRocketVideoTime;
	}

	/// <summary>
	/// The undiscounted cost of a pack is the small pack's per-rocket price times its rocket count,
	/// and the percent saved is (undiscounted - price) / undiscounted * 100. For example, with the
	/// small pack at 10 rockets for 1.00 and the medium at 50 rockets for 4.00, the per-rocket
	/// price is 0.1, the undiscounted cost is 5.0, and the label shows 20. Only slots 1 and 2 get a
	/// badge.
	/// </summary>
	private void UpdateDiscountLabels()
	{
		try
		{
			float basePriceForSingleRocketPack = Convert.ToSingle(prices[0]) / rocketButtons[0].pack.numRockets;
			for (int i = 1; i < rocketButtons.Length; ++i)
			{
				float purchaseCost = Convert.ToSingle(prices[i]);
				float oldCost = basePriceForSingleRocketPack * rocketButtons[i].pack.numRockets;
				float percentSaved = (oldCost - purchaseCost) / (oldCost) * 100;
				if (float.IsNaN(percentSaved) || float.IsInfinity(percentSaved))
				{
					throw new Exception("There's no such thing as free rockets");
				}

				rocketButtons[i].discountLabel.text = Language.GetTranslatedText("BUYROCKETSPOPUP_SAVEDYNAMIC", Mathf.RoundToInt(percentSaved));
				rocketButtons[i].discountLabel.transform.parent.gameObject.SetActive(true);
			}
		}
		catch (Exception ex)
		{
			// Any failure, including a zero small-pack price that yields NaN or infinity, hides
			// both discount badges; logging is skipped under the debug free-purchase setting.
			if (!DebugSettings.instance.freeInAppPurchases)
			{
				Debug.LogException(ex);
			}

			for (int i = 1; i < rocketButtons.Length; ++i)
			{
				rocketButtons[i].discountLabel.transform.parent.gameObject.SetActive(false);
			}
		}
	}

	
	/// <summary>
	/// The payload may be null. Init also sets the title and description immediately.
	/// </summary>
	public void Init(bool showRefillDescription, string openedFromMenu, Dictionary<string, string> analyticsPayload = null)
	{
		this.openedFromMenu = openedFromMenu;
		this.analyticsPayload = analyticsPayload;
		
		this.UpdateNumRockets(showRefillDescription);
	}
	
	private void OnClickBuyPackage1()
	{
		this.BuyRockets(rocketButtons[0].pack.purchaseId);
	}
	
	private void OnClickBuyPackage2()
	{
		this.BuyRockets(rocketButtons[1].pack.purchaseId);
	}

	private void OnClickBuyPackage3()
	{
		this.BuyRockets(rocketButtons[2].pack.purchaseId);
	}

	private void BuyRockets(string purchaseId)
	{
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.rockets.buy.all", this.analyticsPayload);
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.rockets.buy.from_" + this.openedFromMenu, this.analyticsPayload);
		
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}
	
	/// <summary>
	/// Only rocket purchases refresh the count, and the title reverts to the non-refill variant.
	/// </summary>
	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (PurchaseId.IsRockets(item.Id))
		{
			this.UpdateNumRockets(false);
		}
	}
	
	private string BuildHumanReadableRocketString(long numberOfRockets)
	{
		return Language.GetTranslatedText("BUYROCKETSPOPUP_DESCRIPTION", numberOfRockets);
	}
	
	/// <summary>
	/// The localized title is set first, then replaced by the A/B-test title when that string is
	/// non-empty; the description shows the currently available rockets.
	/// </summary>
	private void UpdateNumRockets(bool showRefillDescription)
	{
		if (showRefillDescription)
		{
			this.title.text = Language.GetTranslatedText("BUYROCKETSPOPUP_TITLE_REFILL");
		}
		else
		{
			this.title.text = Language.GetTranslatedText("BUYROCKETSPOPUP_TITLE");
		}

		this.desc.text = this.BuildHumanReadableRocketString(MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets());
		
		if (showRefillDescription)
		{
			if (!String.IsNullOrEmpty(GameABTests.rocketPopupRefillTitle))
			{
				this.title.text = GameABTests.rocketPopupRefillTitle;
			}
		}
		else
		{
			if (!String.IsNullOrEmpty(GameABTests.rocketPopupTitle))
			{
				this.title.text = GameABTests.rocketPopupTitle;
			}
		}
	}

	protected override void Update()
	{
		base.Update();
		
		// purchaseRetriever is assigned in Start, which Unity runs before the first Update.
		this.purchaseRetriever.Poll();

		// Throttles refreshes through the 1-second reset at the end of UpdateRocketVideoButton.
		if (this.timeToRocketVideoUpdate <= 0f)
		{
			this.UpdateRocketVideoButton();
		}
		else
		{
			this.timeToRocketVideoUpdate -= Time.deltaTime;
		}
	}

	/// <summary>
	/// Returns the interval minus the time elapsed; zero or negative means a video is available. A
	/// last time in the future is clamped to now, which gives the full interval. For example, with
	/// a 4-hour interval and a video 1h30m ago, the result is 2h30m.
	/// </summary>
	public static TimeSpan CalcTimeUtilNextVideo(DateTime lastVideoTime)
	{
		DateTime utcNow = DateTime.UtcNow;
		if (utcNow < lastVideoTime)
		{
			lastVideoTime = utcNow;
		}
		 
		TimeSpan deltaSinceLastVideo = utcNow - lastVideoTime;
		TimeSpan videoInterval = new TimeSpan(GameABTests.rocketVideoIntervalHours, 0, 0);
		TimeSpan timeToNextVideo = videoInterval - deltaSinceLastVideo;

		return timeToNextVideo;
	}

	private void UpdateRocketVideoButton()
	{
		TimeSpan timeToNextVideo = CalcTimeUtilNextVideo(lastRocketVideoTime);
		
		bool activateVideoButton = timeToNextVideo.Ticks <= 0;

		// Three outcomes: the feature is off (disabled), the cooldown is over (enabled only if an
		// ad is loaded), or the cooldown is running (disabled, with a countdown).
		if (!GameABTests.rocketVideoEnabled)
		{
			activateVideoButton = false;
		}
		else if (activateVideoButton)
		{
			var adManager = MonoSingleton<AdManager>.instance;
			if (adManager.hasRewardedVideo)
			{
				this.watchVideoText.text = Language.GetTranslatedText("BUYROCKETSPOPUP_WATCHTRAILER");
			}
			else
			{
				this.watchVideoText.text = Language.GetTranslatedText("BUYROCKETSPOPUP_NOTRAILER");
				activateVideoButton = false;
			}
		}
		else
		{
			// Hours are rounded up when minutes exceed 30, and seconds are dropped. For example,
			// 2h45m shows 3 hours, 2h20m shows 2 hours, and 0h40m shows 40 minutes.
			int hours = timeToNextVideo.Hours;
			int minutes = timeToNextVideo.Minutes;

			// suppose no games will be played while this menu is up
			// simple minded rounding
			string sStartTime;
			if (hours > 0)
			{
				if (minutes > 30)
				{
					hours++;
				}

				sStartTime = Language.GetTranslatedText("JAMTIME_HOURS", hours);
			}
			else
			{
				sStartTime = Language.GetTranslatedText("JAMTIME_MINUTES", minutes);
			}
			this.watchVideoText.text = Language.GetTranslatedText("BUYROCKETSPOPUP_NEXTTRAILER") + "\n" + sStartTime;
		}

		this.watchVideoButton.isEnabled = activateVideoButton;
		this.timeToRocketVideoUpdate = 1f;
	}

	private void OnClickWatchVideo()
	{
		if (!this.watchVideoButton.isEnabled)
		{
			return;
		}

		var adManager = MonoSingleton<AdManager>.instance;
		if (!adManager.hasRewardedVideo)
		{
			return;
		}
		
		// Set before the result is known, so even an unfinished video suppresses the exit ad.
		this.didWatchVideo = true;

		adManager.ShowRewardedVideo((success) =>
		{
			if (success)
			{
				int numNewRockets = GameABTests.rocketVideoNumRockets;
				MonoSingleton<Purchases>.instance.AddFreeRockets(numNewRockets, "rewarded-video");
				MonoSingleton<Purchases>.instance.Save();

				// Last video watched logic
				var numRocketVideosWatched = GamePrefs.numRocketVideosWatched + 1;
				if (numRocketVideosWatched < GameABTests.rocketVideoMaxVideos)
				{
					GamePrefs.numRocketVideosWatched = numRocketVideosWatched;
				}
				else
				{
					GamePrefs.lastRocketVideoTime = this.lastRocketVideoTime = DateTime.UtcNow;
					GamePrefs.numRocketVideosWatched = 0;
				}
				GamePrefs.Save();

				Alert.Show(Language.GetTranslatedText("BUYROCKETSPOPUP_THANKSFORWATCHING"), Language.GetTranslatedText("BUYROCKETSPOPUP_EXTRAROCKETS", numNewRockets));

				// Refreshes the rocket description and the button state at once instead of waiting
				// for the next timed refresh.
				this.UpdateNumRockets(false);
				this.UpdateRocketVideoButton();
			}
			else
			{
				Alert.Show(Language.GetTranslatedText("BUYROCKETSPOPUP_WATCHENTIRE"));
			}
		});
	}

	/// <summary>
	/// Callback for a message popup; only the "Yes" action opens the store, tagged with its source
	/// name.
	/// </summary>
	public static void DoYouWannaBuyRocketsPopupDelegate(MessagePopup popup, string action)
	{
		PopupSystem popups = MonoSingleton<PopupSystem>.instance;
		if (action == "Yes")
		{
			var buyRockets = popups.CreatePopup<BuyRocketsPopup>("BuyRockets");
			buyRockets.Init(false, "having_a_hard_time");
			popups.Push(buyRockets);
		}
	}

	/// <summary>
	/// Routes through DoBack so the exit ad logic runs for the back button as well.
	/// </summary>
	protected override void OnClickBack()
	{
		this.DoBack();
	}

	protected override void DoBack()
	{
		base.DoBack();

		if (!didWatchVideo)
		{
			MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Rockets");
		}
	}
}
