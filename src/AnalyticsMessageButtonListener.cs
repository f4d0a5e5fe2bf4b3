/*
 * Turns button actions from in-app marketing messages into game behaviour. OnAction takes the
 * current message name from the shared message listener and passes the action string to
 * HandleActions. HandleActions splits off a chained follow-up, parses query parameters and
 * dispatches to a handler that opens menus or popups, shows an ad, starts a store purchase or
 * grants gifts. Purchases run asynchronously: Buy stores the pending request in static fields and
 * registers store callbacks, and the matching callback clears that state before running the
 * follow-up. NextActions carries result alerts and the chained action string, so they can run once
 * a purchase, gift or premium grant finishes.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using Swrve.Messaging;

public class AnalyticsMessageButtonListener : ISwrveCustomButtonListener {
	// GameMode.chosenMode is unset when going through the message flow.
	// These are fields so they can be set on the menu scene load during buyNextActions.

	private AnalyticsMessageListener messageListener;

	/// <summary>
	/// Pending purchase state; the id is non-null only between Buy and FinishBuy. These fields are
	/// static so the store callbacks and isBuying can see them, and a second Buy before completion
	/// overwrites them.
	/// </summary>
	private static string buyPurchaseId;
	private static int buyNumPremium;
	private static NextActions buyNextActions = null;

	public AnalyticsMessageButtonListener(AnalyticsMessageListener messageListener)
	{
		this.messageListener = messageListener;
	}

	public static bool isBuying
	{
		get
		{
			// True while a purchase started by Buy has not yet reported success, cancel or
			// failure.
			return buyPurchaseId != null;
		}
	}

	public void OnAction(string actionString)
	{
		// Read at click time, because the message listener resets the name to its default on
		// dismiss.
		var messageName = messageListener.currentMessageName;
		HandleActions(actionString, messageName);
	}

	/// <summary>
	/// Follow-up work for a finished buy or gift: an optional alert showing current rocket and time
	/// extender counts, then the chained action string run through HandleActions once the alert is
	/// acknowledged.
	/// </summary>
	public class NextActions {
		public string messageName = null;
		public bool showRocketCount = false;
		public bool showTimeExtenders = false;
		public string nextActions = null;

		public void DoActions() {
			// Both flags pick the combined alert. With neither flag set, the chained action runs
			// at once with no alert.
			if(showTimeExtenders && showRocketCount) {
				Alert.Show(null, Language.GetTranslatedText("ANALYTICSMESSAGEBUTTONLISTENER_EXTRAMINUTESANDROCKETS", MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders(), MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets()), Alert.Type.Ok, (popup, action) => {
					if (nextActions != null) {
						HandleActions(nextActions, messageName);
					}
				});
			} else if(showTimeExtenders) {
				Alert.Show(null, Language.GetTranslatedText("ANALYTICSMESSAGEBUTTONLISTENER_EXTRAMINUTES", MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders()), Alert.Type.Ok, (popup, action) => {
					if (nextActions != null) {
						HandleActions(nextActions, messageName);
					}
				});
			} else if(showRocketCount) {
				Alert.Show(null, Language.GetTranslatedText("ANALYTICSMESSAGEBUTTONLISTENER_EXTRAROCKETS", MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets()), Alert.Type.Ok, (popup, action) => {
					if (nextActions != null) {
						HandleActions(nextActions, messageName);
					}
				});
			} else {
				if (nextActions != null) {
					HandleActions(nextActions, messageName);
				}
			}
		}
	}

	/// <summary>
	/// Action strings have the form action?query|next. For example
	/// buy?id=40_rockets|shop?item=bull_suit gives action buy, parameters id=40_rockets and next
	/// shop?item=bull_suit. Only the first '|' and the first '?' split, so the next part keeps its
	/// own separators and is handled by a later call. Unknown actions do nothing beyond re-enabling
	/// ads.
	/// </summary>
	public static void HandleActions(string actionString, string messageName)
	{
        // Ads were disabled while the message showed; this re-enables them for whatever the action
        // opens.
        MonoSingleton<AdManager>.instance.mayShowAds = true;

		// Separate out the fields
		string actionStr = null;
		string nextActions = null;
		{
			int sepIndex = actionString.IndexOf('|');
			if (sepIndex >= 0) {
				actionStr = actionString.Substring(0, sepIndex);
				// A trailing '|' or '?' with nothing after it leaves the follow-up or parameter
				// string null.
				if (sepIndex + 1 < actionString.Length) {
					nextActions = actionString.Substring(sepIndex + 1, actionString.Length - (sepIndex + 1));
				}
			} else {
				actionStr = actionString;
			}
		}

		// Separate out the actions and parameters
		string action = null;
		string paramStr = null;
		{
			int sepIndex = actionStr.IndexOf('?');
			if (sepIndex >= 0) {
				action = actionStr.Substring(0, sepIndex);
				if (sepIndex + 1 < actionStr.Length) {
					paramStr = actionStr.Substring(sepIndex + 1, actionStr.Length - (sepIndex + 1));
				}
			} else {
				action = actionStr;
			}
		}
		
		var parameters = HTTPUtil.ParseQueryString(paramStr);
		
		switch (action)
		{
		case "buy": OpenBuy(parameters, messageName, nextActions); break;
		case "shop": OpenShop(parameters); break;
		case "jam": OpenJam(parameters); break;
		case "pvp": OpenPVP(); break;
		case "money_challenge": OpenMoneyChallenge(); break;
		case "gumbler_jam": OpenGumblerJam(parameters); break;
		case "rockets": OpenRockets(messageName); break;
		case "premium": OpenPremium(messageName); break;
		case "career": OpenCareer(parameters); break;
		case "customize": OpenCustomize(parameters); break;
		case "gift": Gift(parameters, messageName, nextActions); break;
		case "ad": ShowAd(messageName, nextActions); break;
		}
	}

	/// <summary>
	/// Reads id, rockets, minutes and premium, applies the counts to the purchasable item, then
	/// starts the purchase. The id is prefixed before lookup. The call returns without buying when
	/// the id is missing or unknown, or when premium is requested but the player is not
	/// authenticated. A parse error is logged, and the purchase still starts with the counts set
	/// before it.
	/// </summary>
	private static void OpenBuy(Dictionary<string, string> parameters, string messageName, string overrideNextActions)
	{
		// {"10": {"action": "buy?id=40_rockets", "trans_key": "BUY_ROCKETS"}},
		// {"14": {"action": "buy?id=milestone_mode_unlock&rockets=5&premium=3", "trans_key": "BUY_ROCKETS", "space": 1},

		string purchaseId = null;
		int numPremium = 0;
		NextActions nextActions = new NextActions();
		nextActions.messageName = messageName;
		try
		{
			parameters.TryGetValue("id", out purchaseId);
			if(string.IsNullOrEmpty(purchaseId)) return;
			purchaseId = PurchaseId.AddPrefix(purchaseId);

			// Unknown purchase ids will crash
			if(MonoSingleton<Purchases>.instance.GetPurchasableItem(purchaseId) == null) return;

			if (parameters.ContainsKey("rockets"))
			{
				int numRockets = int.Parse(parameters["rockets"]);
				MonoSingleton<Purchases>.instance.SetRocketPurchaseCount(purchaseId, numRockets);
				nextActions.showRocketCount = true;
			}
			if (parameters.ContainsKey("minutes"))
			{
				int numMinutes = int.Parse(parameters["minutes"]);
				MonoSingleton<Purchases>.instance.SetTimeExtenderPurchaseCount(purchaseId, numMinutes);
				nextActions.showTimeExtenders = true;
			}
			if (parameters.ContainsKey("premium"))
			{
				// {"13": {"action": "buy?id=milestone_mode_unlock_with_premium&rockets=5&premium=3", "trans_key": "BUY_ROCKETS"}},
				if (!MonoSingleton<TurboNet>.instance.IsAuthenticated()) return;
				numPremium = int.Parse(parameters["premium"]);
				MonoSingleton<Purchases>.instance.SetPremiumPurchaseCount(purchaseId, numPremium);
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}

		// A chained action from the message string becomes the follow-up.
		if(overrideNextActions != null) nextActions.nextActions = overrideNextActions;
		Buy(purchaseId, numPremium, nextActions);
	}

	/// <summary>
	/// Also used for retries after a failure. Listeners are added on each call and removed in
	/// CheckBuyFinished.
	/// </summary>
	private static void Buy(string purchaseId, int numPremium, NextActions actions)
	{
		buyPurchaseId = purchaseId;
		buyNumPremium = numPremium;
		buyNextActions = actions;

		// Stays on until FinishBuy clears it.
		MonoSingleton<Purchases>.instance.isDeferredPurchasesBlocking = true;
		MonoSingleton<Purchases>.instance.AddListeners(OnBuySuccess, null, OnBuyCancel, OnBuyFail);
		MonoSingleton<Purchases>.instance.InitiatePurchase(purchaseId);
	}

	private static void OnBuySuccess(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if(CheckBuyFinished(item))
		{
			// Copied before FinishBuy clears the static fields.
			int numPremium = buyNumPremium;
			NextActions actions = buyNextActions;
			FinishBuy();

			// When premium rounds were bought, the follow-up waits for them to apply instead of
			// running now.
			if(numPremium > 0)
				WaitForPremiumRoundsToApply(actions);
			else
				actions.DoActions();
		}
	}

	/// <summary>
	/// A cancel only clears the pending state; no follow-up runs.
	/// </summary>
	private static void OnBuyCancel(PurchasableItem item, bool background)
	{
		if(CheckBuyFinished(item))
		{
			FinishBuy();
		}
	}

	private static void OnBuyFail(PurchasableItem item, bool background)
	{
		if(CheckBuyFinished(item))
		{
			string purchaseId = buyPurchaseId;
			int numPremium = buyNumPremium;
			NextActions actions = buyNextActions;
			FinishBuy();

			string prefix = Language.GetTranslatedText("ANALYTICSMESSAGEBUTTONLISTENER_PURCHASEFAILED", MonoSingleton<Purchases>.instance.storeName);
			string message = MonoSingleton<Purchases>.instance.GetPurchaseErrors();

			// Yes retries the same purchase with the saved id, premium count and follow-up.
			Alert.ShowError(prefix, message, Alert.Type.YesNo, (popup, action) => {
				if(action == "Yes")
				{
					Buy(purchaseId, numPremium, actions);
				}
			});
		}
	}

	/// <summary>
	/// Callbacks for other items return false and leave the listeners registered; only the pending
	/// item removes them.
	/// </summary>
	private static bool CheckBuyFinished(PurchasableItem item)
	{
		if(item.Id == buyPurchaseId)
		{
			MonoSingleton<Purchases>.instance.RemoveListeners(OnBuySuccess, null, OnBuyCancel, OnBuyFail);
			return true;
		}
		return false;
	}

	private static void FinishBuy()
	{
		buyPurchaseId = null;
		buyNumPremium = 0;
		buyNextActions = null;
		MonoSingleton<Purchases>.instance.isDeferredPurchasesBlocking = false;
		// Runs on success, cancel and failure alike.
		GameABTests.SetPurchaseCounts();
	}

	private static void OpenShop(Dictionary<string, string> parameters)
	{
		// The menu stack is rebuilt after the menu scene loads, with the main menu pushed beneath
		// the shop.
		LoadMenuScene(() => {
			var mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>("MainMenu");
			var shop = MonoSingleton<MenuSystem>.instance.CreateMenu<Pits>();

			// {"4": {"action": "shop?item=bull_suit", "trans_key": "VIEW_SHOP"}},

			if(parameters.ContainsKey("item"))
			{
				string key = parameters["item"];
				// NOTE: we can't pass this item into the shop on construction, so we scroll to it afterwards.
				shop.ScrollToItem(key);
			}

			MonoSingleton<MenuSystem>.instance.Push(mainMenu, shop);
		});
	}

	private static void OpenJam(Dictionary<string, string> parameters)
	{
		// {"2": {"action": "jam?tutorial=no", "trans_key": "GAMEPLAY_INFO_SKIP_TUTORIAL"}},
		string tutorialStr;
		parameters.TryGetValue("tutorial", out tutorialStr);
		// Setting tutorial=no marks the pre-jam tutorial as seen before jam opens from the main
		// menu; any other value leaves it unchanged.
		if(tutorialStr == "no" && !MonoSingleton<PrivateProfile>.instance.HasSeen("PreJamTutorial"))
		{
			MonoSingleton<PrivateProfile>.instance.DidSee("PreJamTutorial", false);
		}

		LoadMenuScene(() => {
			var mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>("MainMenu");
			MonoSingleton<MenuSystem>.instance.Push(mainMenu);

			mainMenu.OnClickJam();
		});
	}

	private static void OpenPVP()
	{
		LoadMenuScene(() => {
			var mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>("MainMenu");
			MonoSingleton<MenuSystem>.instance.Push(mainMenu);

			mainMenu.OnClickChallenges();
		});
	}

	/// <summary>
	/// Works on the menu already on top, without loading the menu scene. On a track screen it
	/// presses gumbler play directly. On the jam main screen it opens a track and presses play once
	/// that track opens. On any other menu it does nothing.
	/// </summary>
	private static void OpenGumblerJam(Dictionary<string, string> parameters)
	{
		// {"5": {"action": "gumbler_jam?track_id=1", "trans_key": "PLAY_GUMBLER"}},

		string trackIdStr;
		parameters.TryGetValue("track_id", out trackIdStr);

		Menu menu = MonoSingleton<MenuSystem>.instance.Peek();
		if(menu is JamTrack)
		{
			JamTrack jamTrack = menu as JamTrack;
			jamTrack.OnClickGumblerPlay();
		}
		else if (menu is JamMain)
		{
			JamMain jamMain = menu as JamMain;
			System.Action<Menu> onFinishOpen = (Menu menu2) => {
				if(menu2 is JamTrack)
				{
					JamTrack jamTrack = menu2 as JamTrack;
					jamTrack.OnClickGumblerPlay();
				}
			};
		
			// Pick which track to hit gumbler play on
			int trackId = 0;
			// A missing or non-numeric track_id leaves 0.
			int.TryParse(trackIdStr, out trackId);

			// Clamp to valid track
			var jamRound = MonoSingleton<TurboNet>.instance.jamManager.cachedJamRound.Get();
			// For example, with three levels track_id=7 becomes 2 and -1 becomes 0.
			trackId = Mathf.Clamp(trackId, 0, jamRound.levels.Length-1);

			jamMain.OpenLevel(trackId, onFinishOpen);
		}
	}

	private static void OpenRockets(string messageName)
	{
		var gameOvers = new Dictionary<string,string>();
		// The message name goes to the popup under the key message, and message is also passed as
		// the source argument.
		gameOvers["message"] = messageName;

		var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
		popup.Init(false, "message", gameOvers);
		MonoSingleton<PopupSystem>.instance.Push(popup);
	}

	private static void OpenPremium(string messageName)
	{
		var gameOvers = new Dictionary<string,string>();
		gameOvers["message"] = messageName;
		
		var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		popup.Init("message", gameOvers);
		MonoSingleton<PopupSystem>.instance.Push(popup);
	}

	private static void OpenMoneyChallenge()
	{
	}

	private static void OpenCareer(Dictionary<string, string> parameters)
	{
		// {"12": {"action": "career?division=Pup", "trans_key": "PLAY_JUNIORS"}},
		
		string divisionName;
		parameters.TryGetValue("division", out divisionName);

		// The division must match by file name and be unlocked. With no match, the three menus are
		// still pushed but no division is entered.
		LoadMenuScene(() => {
			// Figure out the division
			int? divisionIndex = null;
			GameMode.chosenMode = GameSystem.GameMode.Career;
			var mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>("MainMenu");
			var modeScreen = MonoSingleton<MenuSystem>.instance.CreateMenu<GameMode>("GameMode");
			var careerSelect = MonoSingleton<MenuSystem>.instance.CreateMenu<DivisionSelect>("DivisionSelect");
			
			for(int i=0; i<Divisions.instance.NumDivisions; i++)
			{
				var divisionDescriptor = Divisions.instance.divisions[i];
				if(divisionDescriptor.filename == divisionName && divisionDescriptor.unlocked)
				{
					divisionIndex = i;
					Divisions.instance.currentDivision = divisionDescriptor;
					break;
				}
			}

			// Step into division if applicable
			MonoSingleton<MenuSystem>.instance.Push(menu => {
				// The callback given to Push enters the matched division, if any.
				if(divisionIndex != null) careerSelect.ClickDivision(divisionIndex.Value);
			}, mainMenu, modeScreen, careerSelect);
		});
	}

	private static void OpenCustomize(Dictionary<string, string> parameters)
	{
		// {"6": {"action": "customize?item=freak_hair", "trans_key": "GO_TO_CUSTOMIZE"}},


		LoadMenuScene(() => {
			var mainMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<MainMenu>();
			var shop = MonoSingleton<MenuSystem>.instance.CreateMenu<Pits>();
			var customizeCharacter = MonoSingleton<MenuSystem>.instance.CreateMenu<CustomizeCharacter>();
			customizeCharacter.Init();

			if(parameters.ContainsKey("item"))
			{
				// The backend key contains underscores, so it is decoded before the category
				// opens.
				string backendKey = DecodeCustomizeKey(parameters["item"]);
				customizeCharacter.OpenCategory(backendKey, false);
			}

			MonoSingleton<MenuSystem>.instance.Push(mainMenu, shop, customizeCharacter);
		});
	}
	
	/// <summary>
	/// Grants each reward named in the parameters, and several can be combined. Rockets and minutes
	/// are added as free items. Customize buys the item and chains to its customize screen, while
	/// helmet, frame and bike unlock achievements and chain to the shop. Later keys overwrite the
	/// chained action, so bike wins over the others. An exception is logged and stops the remaining
	/// keys, but saving and the follow-up still run.
	/// </summary>
	private static void Gift(Dictionary<string, string> parameters, string messageName, string overrideNextActions) 
	{
		// {"7": {"action": "gift?rockets=10", "trans_key": "FREE_REWARD"}},
		// {"8": {"action": "gift?minutes=60", "trans_key": "FREE_REWARD"}},
		// {"9": {"action": "gift?premium=3&code=test1", "trans_key": "GET_REWARD"}}
		// {"11": {"action": "gift?customize=fox_hair", "trans_key": "FREE_REWARD"}},
		// {"14": {"action": "gift?bike=11", "trans_key": "FREE_REWARD"}},
		// {"15": {"action": "gift?golden_bike_frame=1", "trans_key": "FREE_REWARD"}}, 
		// {"16": {"action": "gift?redbull_helmet=1", "trans_key": "FREE_REWARD"}}, 
		NextActions actions = new NextActions();
		actions.messageName = messageName;

		int numPremium = 0;
		string giftCode = null;

		bool purchasesChanged = false;
		bool achievementsChanged = false;

		try
		{
			if(parameters.ContainsKey("rockets"))
			{
				int numRockets = int.Parse(parameters["rockets"]);
				MonoSingleton<Purchases>.instance.AddFreeRockets(numRockets, "message");
				purchasesChanged = true;
				actions.showRocketCount = true;
			}
			if(parameters.ContainsKey("minutes"))
			{
				int numMinutes = int.Parse(parameters["minutes"]);
				MonoSingleton<Purchases>.instance.AddFreeTimeExtenders(numMinutes, "message");
				purchasesChanged = true;
				actions.showTimeExtenders = true;
			}
			if(parameters.ContainsKey("premium"))
			{
				numPremium = int.Parse(parameters["premium"]);
				// A premium gift needs a code key as well.
				giftCode = parameters["code"];
			}
			if(parameters.ContainsKey("customize"))
			{
				string backendKey = parameters["customize"];
				string key = DecodeCustomizeKey(backendKey);
				MonoSingleton<Purchases>.instance.PurchaseCustomizeItem(key);
				purchasesChanged = true;
				achievementsChanged = true;
				// The undecoded key is chained because OpenCustomize decodes it itself.
				actions.nextActions = "customize?item=" + backendKey;
			}
			foreach(var name in new string[]{"redbull_helmet", "golden_bike_frame"})
			{
				if(parameters.ContainsKey(name))
				{
					var achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(name);
					achievement.Unlock(Achievements.DisplayMode.None);
					achievementsChanged = true;
					actions.nextActions = "shop?item=" + name;
				}
			}
			if(parameters.ContainsKey("bike"))
			{
				int bno = int.Parse(parameters["bike"]);
				// For example, bike=11 looks up achievement bike11 and chains to shop?item=bike11.
				// A missing achievement is skipped but still counts as a change.
				var achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("bike" + bno);
				if (achievement != null) {
					achievement.Unlock(Achievements.DisplayMode.None);
				}
				achievementsChanged = true;
				actions.nextActions = "shop?item=bike" + bno;
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}

		// Each store is saved only when something in it changed.
		if(purchasesChanged) 
			MonoSingleton<Purchases>.instance.Save();

		if(achievementsChanged)
			MonoSingleton<AchievementSystem>.instance.Save();

		if(overrideNextActions != null)
			actions.nextActions = overrideNextActions;

		// Premium rounds are granted only to an authenticated player; otherwise the follow-up runs
		// without them.
		if(numPremium > 0 && MonoSingleton<TurboNet>.instance.IsAuthenticated())
		{
			GiftPremiumRounds(numPremium, giftCode);
			WaitForPremiumRoundsToApply(actions);
		}
		else
		{
			actions.DoActions();
		}
	}
	
	private static void GiftPremiumRounds(int numRounds, string giftCode)
	{
		Drasania.Net.PremiumJam premiumJamManager = MonoSingleton<TurboNet>.instance.jamManager.premiumJam;
		premiumJamManager.SavePurchase(numRounds, null, giftCode);
	}

	/// <summary>
	/// Passes the follow-up to GiftPremiumApplier with the premium jam manager instead of running
	/// it now.
	/// </summary>
	private static void WaitForPremiumRoundsToApply(NextActions actions)
	{
		Drasania.Net.PremiumJam premiumJamManager = MonoSingleton<TurboNet>.instance.jamManager.premiumJam;
		GiftPremiumApplier.Create(premiumJamManager, actions);
	}
	
	/// <summary>
	/// With no rewarded video available, nothing is shown and the chained action is dropped. A
	/// completed view runs the chained action. An incomplete view asks again, and OK replays the ad
	/// until the player cancels.
	/// </summary>
	private static void ShowAd(string messageName, string nextActions) 
	{
		// NOTE: ShowVideo handles stop/restart of everything and muting of sounds.
		var adMgr = MonoSingleton<AdManager>.instance;
		if(adMgr.hasRewardedVideo)
		{
			adMgr.ShowRewardedVideo(success => {
				if(success) 
				{
					if(nextActions != null) HandleActions(nextActions, messageName);
				}
				else 
				{
					Alert.Show(Language.GetTranslatedText("ANALYTICSMESSAGEBUTTONLISTENER_WATCHENTIREVIDEO"), Alert.Type.OkCancel, (popup, action) => {
						if(action == "OK") {
							// Rinse, wash, repeat until they cancel
							ShowAd(messageName, nextActions);
						}
					});
				}
			});
		}
	}
	


	
	/// <summary>
	/// Race sounds are muted before the menu scene loads; the callback builds the menu stack once
	/// loading is done.
	/// </summary>
	private static void LoadMenuScene(SceneLoader.OnDoneLoadingDelegate onDoneLoading)
	{
		// Nuke the sounds
		MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
		
		SceneLoader.Load(Scenes.menuScene, onDoneLoading);
	}

	/// <summary>
	/// Every underscore is replaced, so freak_hair becomes freak hair.
	/// </summary>
	private static string DecodeCustomizeKey(string key)
	{
		// Given from the backend we get an underscore-filled string. These get replaced with spaces when released via Interactons.
		return key.Replace("_", " ");
	}
}
