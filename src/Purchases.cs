/*
 * Tracks in-app store purchases and the rocket and time-extender balances they grant, keeps them
 * in a file, and reconciles them with server data. Init sets the save path, subscribes to the
 * Unibiller events, loads the file and registers with the Synchronizer. A purchase starts in
 * InitiatePurchase, which remembers the item; the Unibiller callbacks then route through
 * FinishPurchase to tell a foreground purchase from a background one and notify listeners.
 * AddPurchase applies each product's effects to the counters and the persisted dictionary.
 * AsDictionary copies the counters back into the dictionary before Save writes it, and Merge
 * combines local and server values by taking the larger counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Achievements;
using JetBrains.Annotations;
using Drasania.Net;
using UnityEngine;
using Unibill;
using Unibill.Impl;

/// <summary>
/// Implements Synchronizable; Init registers the instance with the Synchronizer, which uses
/// identifier, AsDictionary and Merge.
/// </summary>
public class Purchases : MonoSingleton<Purchases>, Synchronizable
{
	/// <summary>
	/// Store is derived from Unibill's current billing platform; None covers any platform other
	/// than the three listed.
	/// </summary>
	public enum Store
	{
		Apple,
		Google,
		Amazon,
		None
	}

	/// <summary>
	/// Init sets Initializing, and an exception during Unibill setup sets CriticalError;
	/// OnUnibillerReady moves it to Ready or CriticalError. InitiatePurchase can also force Ready
	/// in the Amazon sandbox.
	/// </summary>
	public enum PurchaseStatus
	{
		Initializing,
		Ready,
		CriticalError
	}

	// Hashtable keys
	static readonly string BikesKey = "Bikes";
	/// <summary>
	/// Persisted data: a Bikes sub-dictionary, a Customize Items sub-dictionary and the Bought
	/// Anything flag. The counter fields below are copied into it only by AsDictionary.
	/// </summary>
	internal MutableDictionary dictionary;
	static readonly string BoughtRocketsKey = "Bought Rockets";
	static readonly string FreeRocketsKey = "Free Rockets";
	static readonly string UsedRocketsKey = "Used Rockets";

	static readonly string BoughtTimeExtendersKey = "Bought TimeExtenders";
	static readonly string FreeTimeExtendersKey = "Free TimeExtenders";
	static readonly string UsedTimeExtendersKey = "Used TimeExtenders";

    static readonly string BoughtAnythingKey = "Bought Anything";
    static readonly string CustomizeItemsKey = "Customize Items";

    // Amount of rockets / time extenders
	long rocketsUsed = 0;
	/// <summary>
	/// Available amount is bought + free - used; for example 10 bought, 3 free and 5 used leaves 8.
	/// </summary>
	long rocketsObtainedPurchase = 0;
	long rocketsObtainedFree = 0;
	
	long timeExtendersUsed = 0;
	long timeExtendersObtainedPurchase = 0;
	long timeExtendersObtainedFree = 0;

	/// <summary>
	/// Used counts as of the last load, save or server merge, so callers can compare them with the
	/// current used counts.
	/// </summary>
	long previousRocketsUsed = 0;
	long previousTimeExtendersUsed = 0;

	/// <summary>
	/// Product id to granted amount, filled through the Set*PurchaseCount methods. AddPurchase
	/// grants nothing for an id that is missing here.
	/// </summary>
	readonly Dictionary<string, int> rocketPurchaseCounts = new Dictionary<string, int>(); // Purchase ID --> number of rockets
	readonly Dictionary<string, int> timeExtenderPurchaseCounts = new Dictionary<string, int>(); // Purchase ID --> number of time extenders

	/// <summary>
	/// Product id to premium rounds, which AddPurchase passes to the premium jam together with the
	/// receipt.
	/// </summary>
	readonly Dictionary<string, int> premiumPurchaseCounts = new Dictionary<string, int>(); // Purchase ID --> number of premium rounds

	public PurchaseStatus purchaseStatus { get; private set; }
	/// <summary>
	/// Set whenever a counter changes and cleared only by a successful Save. Bike and
	/// customize-item changes do not set it.
	/// </summary>
	public bool isDirty { get; private set; }
	/// <summary>
	/// True from a successful InitiatePurchase until any complete, deferred, cancelled or failed
	/// callback clears it.
	/// </summary>
	public bool isPurchaseInProgress { get; private set; }

	/// <summary>
	/// Added to the current challenge's timeAdded each time UseTimeExtender consumes one extender.
	/// </summary>
	static public readonly float TimeExtenderAmount = 60f;

	/// <summary>
	/// The item started by InitiatePurchase. FinishPurchase compares each callback's item with it
	/// to decide whether the result is foreground or background.
	/// </summary>
	PurchasableItem currentItemToPurchase;
	/// <summary>
	/// Non-null only while a restore is running; OnTransactionsRestored invokes it once and then
	/// drops it.
	/// </summary>
	Action<bool> onRestorePurchases;

	// Listeners
	public Action<string> purchaseStartedListener;
	/// <summary>
	/// Each listener receives the item and a background flag, which is true when the item was not
	/// the one started by InitiatePurchase.
	/// </summary>
	Action<PurchasableItem, PurchaseReceipt, bool> purchaseCompletedListener;
	Action<PurchasableItem, bool> purchaseDeferredListener;
	Action<PurchasableItem, bool> purchaseCancelledListener;
	Action<PurchasableItem, bool> purchaseFailedListener;
	public Action purchaseSaveListener;

	/// <summary>
	/// When true, OnPurchaseDeferred skips FinishPurchase and the deferred listeners, so the
	/// activity popup and currentItemToPurchase stay in place.
	/// </summary>
	public bool isDeferredPurchasesBlocking;

	public Store store {
		get {
			Store s = Store.None;
			switch (Unibiller.biller.InventoryDatabase.CurrentPlatform) {
				case BillingPlatform.GooglePlay:
					s = Store.Google;
					break;
				case BillingPlatform.iOS:
					s = Store.Apple;
					break;
				case BillingPlatform.AmazonAppStore:
					s = Store.Amazon;
					break;
			}
			return s;
		}
	}

	/// <summary>
	/// Store display name inserted into the translated alert texts.
	/// </summary>
	public string storeName {
		get {
			switch (store) {
				case Purchases.Store.Apple:
					return "Apple App Store";
				case Purchases.Store.Google:
					return "Google Play Store";
				case Purchases.Store.Amazon:
					return "Amazon App Store";
                default:
                    return "App Store";
			}
		}
	}

	bool isRestoringPurchases {
		get {
			return onRestorePurchases != null;
		}
	}

	/// <summary>
	/// The save path is set here only when it is still null, so an earlier SetSaveFilePath call
	/// wins. The raw-file debug flag picks a plain JSON file or an encrypted one, and LoadPurchases
	/// and Save read the same flag, so both always use the same format.
	/// </summary>
	protected override void Init() {
		DontDestroyOnLoad(gameObject);
		if(saveFilePath == null)
		{
			if(DebugSettings.instance.useRawUserFiles) {
				SetSaveFilePath(Path.Combine(Path.Combine(Paths.DocumentsPath, "Progress"), "purchases.json"));
			} else {
				SetSaveFilePath(Path.Combine(Path.Combine(Paths.DocumentsPath, "Progress"), "purchases.msm2"));
			}
		}
		
		purchaseStatus = PurchaseStatus.Initializing;
		// If subscribing or initialising throws, the status becomes CriticalError and loading
		// still continues below.
		try {
			Unibiller.onBillerReady += OnUnibillerReady;
			Unibiller.onPurchaseCompleteEvent += OnPurchaseComplete;
			Unibiller.onPurchaseDeferred += OnPurchaseDeferred;
			Unibiller.onPurchaseFailed += OnPurchaseFailed;
			Unibiller.onTransactionsRestored += OnTransactionsRestored;
			Unibiller.Initialise(null);
		} catch(Exception e) {
			Debug.LogException(e);
			purchaseStatus = PurchaseStatus.CriticalError;
		}

		isDirty = false;

		// Loading happens before registration so the dictionary and counters are filled by the
		// time the Synchronizer holds this object.
		LoadPurchases();
		Synchronizer.instance.AddSynchronizeable(this);
		GameABTests.SetPurchaseCounts();
	}

	/// <summary>
	/// A success, with or without errors, makes purchases possible; every other state is treated as
	/// a critical error.
	/// </summary>
	void OnUnibillerReady(UnibillState state) {
		Debug.Log("Unibiller ready: " + state + ".");
		switch(state) {
			case UnibillState.SUCCESS:
			case UnibillState.SUCCESS_WITH_ERRORS:
				purchaseStatus = PurchaseStatus.Ready;
				break;
			default:
				purchaseStatus = PurchaseStatus.CriticalError;
				break;
		}
	}

    /// <summary>
    /// Overwrites any earlier count for the same id.
    /// </summary>
    public void SetRocketPurchaseCount(string purchaseId, int numRockets)
	{
		rocketPurchaseCounts[purchaseId] = numRockets;
	}

	public bool TryGetRocketPurchaseCount(string purchaseId, out int numRockets)
    {
		return rocketPurchaseCounts.TryGetValue(purchaseId, out numRockets);
	}

	public void SetTimeExtenderPurchaseCount(string purchaseId, int numTimeExtenders)
	{
        timeExtenderPurchaseCounts[purchaseId] = numTimeExtenders;
	}

	public bool TryGetTimeExtenderPurchaseCount(string purchaseId, out int numTimeExtenders)
	{
        return timeExtenderPurchaseCounts.TryGetValue(purchaseId, out numTimeExtenders);
	}
	
	public void SetPremiumPurchaseCount(string purchaseId, int numRounds) {
        premiumPurchaseCounts[purchaseId] = numRounds;
	}
	
	public bool TryGetPremiumPurchaseCount(string purchaseId, out int numRounds) {
        return premiumPurchaseCounts.TryGetValue(purchaseId, out numRounds);
	}

	/// <summary>
	/// Nothing is fetched here; the caller has to call Poll on the returned retriever until the
	/// status leaves Initializing.
	/// </summary>
	public ItemRetriever GetAllPurchasableItems(Action<PurchasableItem[]> onSuccess, Action onFailure) {
		return new ItemRetriever {
			onSuccess = onSuccess,
			onFailure = onFailure
		};
	}

	public PurchasableItem GetPurchasableItem(string id) {
		return Unibiller.GetPurchasableItemById(id);
	}

	/// <summary>
	/// Null arguments are skipped. Adding the same delegate twice makes it fire twice, and
	/// RemoveListeners must be given the same delegate instances to detach them.
	/// </summary>
	public void AddListeners(Action<PurchasableItem, PurchaseReceipt, bool> onSuccess, Action<PurchasableItem, bool> onDeferred = null, Action<PurchasableItem, bool> onCancel = null, Action<PurchasableItem, bool> onFailure = null) {
		if(onSuccess != null)
			purchaseCompletedListener += onSuccess;

		if(onDeferred != null)
			purchaseDeferredListener += onDeferred;

		if(onCancel != null)
			purchaseCancelledListener += onCancel;
		
		if(onFailure != null)
			purchaseFailedListener += onFailure;
	}

	public void RemoveListeners(Action<PurchasableItem, PurchaseReceipt, bool> onSuccess, Action<PurchasableItem, bool> onDeferred = null, Action<PurchasableItem, bool> onCancel = null, Action<PurchasableItem, bool> onFailure = null) {
		if(onSuccess != null)
			purchaseCompletedListener -= onSuccess;
		
		if(onDeferred != null)
			purchaseDeferredListener -= onDeferred;

		if(onCancel != null)
			purchaseCancelledListener -= onCancel;
		
		if(onFailure != null)
			purchaseFailedListener -= onFailure;
	}

	/// <summary>
	/// The checks run in order: the start listener fires first, then the store status, then the
	/// item lookup. Every early exit notifies the failure listeners with background false, and the
	/// item may be null there.
	/// </summary>
	public void InitiatePurchase(string purchasableId) {
		Debug.Log("Initiate purchase: " + purchasableId);

		if(purchaseStartedListener != null) {
			purchaseStartedListener(purchasableId);
		}

		// Only the Amazon sandbox case is forced to Ready; any other Initializing status still
		// fails below.
		if(purchaseStatus == PurchaseStatus.Initializing &&
		   store == Store.Amazon &&
		   AmazonAppStoreBillingService.isSandbox)
		{
			// With Amazon App Store in sandbox mode, Unibiller doesn't continue initializing itself,
			// so we need to force it to become ready.
			Debug.Log("Forcing Unibiller to become ready in Amazon sandbox mode.");
			purchaseStatus = PurchaseStatus.Ready;
        }

		// Get the purchasable item
		PurchasableItem item = Unibiller.GetPurchasableItemById(purchasableId);

		// Initializing shows a plain alert, while CriticalError adds Unibill's error list as
		// detail.
		if(purchaseStatus == PurchaseStatus.Initializing) {
			Alert.Show(Language.GetTranslatedText("PURCHASES_COULDNOTCONTACTSTORE", storeName), Alert.Type.Ok);
			NotifyListeners(purchaseFailedListener, item, false);
			return;
		} else if(purchaseStatus == PurchaseStatus.CriticalError) {
			string s = ArrayUtil.ToString(Unibiller.Errors, null);
			Alert.ShowError(Language.GetTranslatedText("PURCHASES_COULDNOTCONTACTSTORE", storeName), s, Alert.Type.Ok);
			NotifyListeners(purchaseFailedListener, item, false);
			return;
		}

		if(item == null) {
			Alert.ShowError(Language.GetTranslatedText("PURCHASES_ITEMNOTINSTORE"), Language.GetTranslatedText("PURCHASES_NOITEM", purchasableId), Alert.Type.Ok);
			NotifyListeners(purchaseFailedListener, item, false);
			return;
		}

		// currentItemToPurchase is stored before the purchase starts so that the completion
		// callback can match it and FinishPurchase can pop the activity popup shown here.
		Unibiller.clearTransactions();
		currentItemToPurchase = item;
		ActivityPopup.Show(Language.GetTranslatedText("PURCHASES_CONTACTINGSTORE"));
		Unibiller.initiatePurchase(purchasableId);
		isPurchaseInProgress = true;
	}

	/// <summary>
	/// When the store is not ready, onRestore is called immediately with false; otherwise it is
	/// kept and called later by OnTransactionsRestored.
	/// </summary>
	public void RestorePurchases(Action<bool> onRestore) {
		Debug.Log("Restoring purchases.");

		if(purchaseStatus == PurchaseStatus.Initializing) {
			Alert.Show(Language.GetTranslatedText("PURCHASES_NEEDINTERNETCONNECTION"), Alert.Type.Ok);
			onRestore(false);
			return;
		} else if(purchaseStatus == PurchaseStatus.CriticalError) {
			string s = ArrayUtil.ToString(Unibiller.Errors, null);
			Alert.ShowError(Language.GetTranslatedText("PURCHASES_COULDNOTCONTACTSTORE", storeName), s, Alert.Type.Ok);
			onRestore(false);
			return;
		}

		ActivityPopup.Show(Language.GetTranslatedText("PURCHASES_RESTORINGPURCHASE"));
		onRestorePurchases = onRestore;
		Unibiller.restoreTransactions();
	}

	/// <summary>
	/// Pops the "restoring" activity popup. On success it saves once, because DoPurchaseComplete
	/// skips saving for each restored item while a restore is running.
	/// </summary>
	void OnTransactionsRestored(bool success) {
		MonoSingleton<PopupSystem>.instance.Pop(null);

		if(success) {
			Save();
			GameAchievements.CheckShowBikeUnlocked();
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
		} else {
			string s = ArrayUtil.ToString(Unibiller.Errors, null);
			Alert.ShowError(Language.GetTranslatedText("PURCHASES_PURCHASESNOTRESTORED"), Language.GetTranslatedText("PURCHASES_ERRORSCOLON") + s, Alert.Type.Ok);
		}

		// The field is cleared before the callback runs, so isRestoringPurchases is already false
		// inside it and the callback can start a new restore.
		Action<bool> tmp = onRestorePurchases;
		onRestorePurchases = null;
		tmp(success);
	}

	/// <summary>
	/// Returns null when the event carries no receipt; otherwise it pairs the receipt with the
	/// current store and the transaction id.
	/// </summary>
	public PurchaseReceipt GetLastReceipt(PurchaseEvent purchase) {
		if(purchase.Receipt == null)
			return null;
		
		PurchaseReceipt receipt = new PurchaseReceipt(store, purchase.Receipt, purchase.TransactionId);
		return receipt;
	}

	/// <summary>
	/// With the testDeferredPurchases debug flag, a completed purchase takes the deferred path
	/// instead and grants nothing.
	/// </summary>
	void OnPurchaseComplete(PurchaseEvent purchase) {
		isPurchaseInProgress = false;
		Startup.DelaySavingOnPause(5f);

		if(DebugSettings.instance.testDeferredPurchases) {
			OnPurchaseDeferred(purchase.PurchasedItem);
			return;
		}

		DoPurchaseComplete(purchase);
	}

	/// <summary>
	/// AddPurchase runs for every completion, restored ones included. Saving, achievement checks,
	/// the buy sound and listener notification happen only outside a restore.
	/// </summary>
	void DoPurchaseComplete(PurchaseEvent purchase) {
		Debug.Log("Purchase complete for " + purchase.PurchasedItem.Id);

		AddPurchase(purchase);

		if(!isRestoringPurchases) {
			Save();

			GameAchievements.CheckShowBikeUnlocked();
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();

			PurchaseReceipt receipt = GetLastReceipt(purchase);
			// The buy sound plays only for the item this instance started, not for background
			// transactions.
			if(purchase.PurchasedItem == currentItemToPurchase) {
				MonoSingleton<GameSoundManager>.instance.PlayMenuBuy();
			}
			bool background = FinishPurchase(purchase.PurchasedItem);
			NotifyListeners(purchaseCompletedListener, purchase.PurchasedItem, receipt, background);
		}
	}

	/// <summary>
	/// Unless deferred purchases are blocking, it ends the foreground flow and notifies the
	/// deferred listeners.
	/// </summary>
	void OnPurchaseDeferred(PurchasableItem item) {
		isPurchaseInProgress = false;
		Startup.DelaySavingOnPause(5f);

		Debug.Log("Purchase deferred for " + item.Id);
		if(!isDeferredPurchasesBlocking) {
			bool background = FinishPurchase(item);
			NotifyListeners(purchaseDeferredListener, item, background);
		}
	}

	/// <summary>
	/// Reached only through OnPurchaseFailed when the reason is UserCancelled, so cancellations
	/// show no failure alert.
	/// </summary>
	void OnPurchaseCancelled(PurchasableItem item) {
		isPurchaseInProgress = false;
		Startup.DelaySavingOnPause(5f);

		Debug.Log("Purchase cancelled for " + item.Id);
		bool background = FinishPurchase(item);
		NotifyListeners(purchaseCancelledListener, item, background);
	}

	void OnPurchaseFailed(PurchaseFailedEvent failedEvent) {
		isPurchaseInProgress = false;
		Startup.DelaySavingOnPause(5f);
		
		if(failedEvent.Reason == PurchaseFailureReason.UserCancelled) {
			OnPurchaseCancelled(failedEvent.PurchasedItem);
			return;
		}

		PurchasableItem item = failedEvent.PurchasedItem;
		Debug.Log("Purchase failed for " + item.Id + " reason: " + failedEvent.Reason + " message: " + failedEvent.Message);

		// A background failure shows no alert, but its listeners are still notified.
		bool background = FinishPurchase(item);
		if(!background) {
			ShowPurchaseFailedAlert(failedEvent);
		}

		NotifyListeners(purchaseFailedListener, item, background);
	}

	/// <summary>
	/// Unibill's error list is appended to the store's message. If both are empty, a plain alert is
	/// shown without detail.
	/// </summary>
	void ShowPurchaseFailedAlert(PurchaseFailedEvent failedEvent) {
		string errorMessage = failedEvent.Message;
		string purchaseErrors = GetPurchaseErrors();
		if(!string.IsNullOrEmpty(purchaseErrors)) {
			errorMessage += " " + purchaseErrors;
        }

		if(string.IsNullOrEmpty(errorMessage)) {
			Alert.Show(GetPurchaseFailedMessage(), Alert.Type.Ok);
		} else {
			Alert.ShowError(GetPurchaseFailedMessage(), errorMessage, Alert.Type.Ok);
		}
	}

	string GetPurchaseFailedMessage() {
		return Language.GetTranslatedText("PURCHASES_PURCHASEFAILED", storeName);
	}

	/// <summary>
	/// Returns null rather than an empty string when Unibill has no errors.
	/// </summary>
	public string GetPurchaseErrors() {
		UnibillError[] errors = Unibiller.Errors;
		if(errors == null || errors.Length == 0) {
			return null;
		}

		string s = ArrayUtil.ToString(Unibiller.Errors, null);
		return s;
	}

	/// <summary>
	/// Returns false (foreground) when the item is the one started by InitiatePurchase, which also
	/// clears it and pops the activity popup. Any other item, such as a transaction that arrives
	/// without InitiatePurchase, returns true (background). The comparison uses the == operator on
	/// the item objects.
	/// </summary>
	bool FinishPurchase(PurchasableItem item) {
		if(currentItemToPurchase == item) {
			currentItemToPurchase = null;
			MonoSingleton<PopupSystem>.instance.Pop(null);
			return false;
		} else {
			return true;
		}
	}

	void NotifyListeners(Action<PurchasableItem, PurchaseReceipt, bool> callback, PurchasableItem item, PurchaseReceipt receipt, bool background) {
		if(callback != null) {
			callback(item, receipt, background);
        }
    }

	void NotifyListeners(Action<PurchasableItem, bool> callback, PurchasableItem item, bool background) {
		if(callback != null) {
			callback(item, background);
        }
    }

	/// <summary>
	/// One product id can match several of the checks below, and each matching effect is applied on
	/// its own. The Bought Anything flag is set for every purchase.
	/// </summary>
	void AddPurchase(PurchaseEvent purchase) {
        PurchasableItem item = purchase.PurchasedItem;
        dictionary[BoughtAnythingKey] = true;

        if (rocketPurchaseCounts.ContainsKey(item.Id)) {
            int numRockets = rocketPurchaseCounts[item.Id];
            AddPurchaseRockets(numRockets);
        }

        if (timeExtenderPurchaseCounts.ContainsKey(item.Id)) {
            int numTimeExtenders = timeExtenderPurchaseCounts[item.Id];
            AddPurchaseTimeExtenders(numTimeExtenders);
        }

        // Index i matches either the regular or the discounted id, so BikesCut50 must have an
        // entry at every index of Bikes.
        for (int i = 0; i < PurchaseId.Bikes.Length; i++) {
            if (item.Id == PurchaseId.Bikes[i] || item.Id == PurchaseId.BikesCut50[i]) {
                PurchaseBike(i);
            }
        }

        // Premium rounds are saved only for an authenticated user; otherwise the purchase is only
        // logged.
        if (premiumPurchaseCounts.ContainsKey(item.Id)) {
            int numPremiumRounds = premiumPurchaseCounts[item.Id];
            PurchaseReceipt receipt = Purchases.instance.GetLastReceipt(purchase);
            TurboNet turboNet = TurboNet.instance;
            if (turboNet.IsAuthenticated()) {
                turboNet.jamManager.premiumJam.SavePurchase(numPremiumRounds, receipt);
            } else {
                Debug.LogError("User bought premium weeks but is not logged in.");
            }
        }

		string customizeItemKey = PurchaseId.GetCustomizeItemKey(item.Id);
		if(customizeItemKey != null) {
			PurchaseCustomizeItem(customizeItemKey);
		}

		// This bundle also grants the pro-colors and bike-numbers customize items, each through
		// its own key.
		if(item.Id == "com.drasania.madskillsmotocross2.custom.colors_numbers") {
			// Update creative achievements unlocked by purchasing colors + numbers
			string procolorsKey = PurchaseId.GetCustomizeItemKey("com.drasania.madskillsmotocross2.custom.procolors");
			string bikeNumbersKey = PurchaseId.GetCustomizeItemKey("com.drasania.madskillsmotocross2.custom.bikenumbers");
			PurchaseCustomizeItem(procolorsKey);
			PurchaseCustomizeItem(bikeNumbersKey);
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
		}

		// The matching achievement is unlocked silently, its reward is marked as shown, and the
		// achievement system is saved at once.
		string pvpRewardKey = PurchaseId.GetPvpRewardPurchaseKey(item.Id);
		if(pvpRewardKey != null) {
			AchievementSystem system = MonoSingleton<AchievementSystem>.instance;
			Achievement pvpRewardAchievement = system.GetAchievementByPurchaseKey(pvpRewardKey);
			pvpRewardAchievement.Unlock(DisplayMode.None);
			GameAchievements.SetRewardShown(pvpRewardAchievement);
			system.Save();
        }

		string premiumItemPurchaseKey = PurchaseId.GetPremiumItemPurchaseKey(item.Id);
		if(premiumItemPurchaseKey != null) {
			AchievementSystem system = MonoSingleton<AchievementSystem>.instance;
			Achievement premiumAchievement = system.GetAchievementByPurchaseKey(premiumItemPurchaseKey);
			premiumAchievement.Unlock(DisplayMode.None);
            GameAchievements.SetRewardShown(premiumAchievement);
			system.Save();
        }
	}

	///<summary>
	/// Unlock all purchased customize item achievements that should be unlocked.
	/// This needs to be called whenever an achievement is unlocked since some customize item
	/// achievements require specific achievements to be unlocked, so it's possible items were
	/// purchased but their achievements not unlocked until later.
	///</summary>
	public void UnlockPurchasedCustomizeItemAchievements() {
		UnlockCustomizeItemAchievement("bike numbers");
		UnlockCustomizeItemAchievement("pro colors");
		MonoSingleton<AchievementSystem>.instance.SaveIfDirty();
	}

	/// <summary>
	/// Acts only when the item counts as unlocked, either bought or via its achievement.
	/// CheckShowReward runs even when the achievement was already unlocked, and a key with no
	/// achievement is ignored.
	/// </summary>
	void UnlockCustomizeItemAchievement(string purchaseKey) {
		if(IsCustomizeItemUnlocked(purchaseKey)) {
			AchievementSystem system = MonoSingleton<AchievementSystem>.instance;
			Achievement achievement = system.GetAchievementByPurchaseKey(purchaseKey);
			if(achievement == null)
				return;
			
			if(!achievement.unlocked) {
				achievement.Unlock(DisplayMode.None);
			}
			GameAchievements.CheckShowReward(achievement);
		}
	}

	/// <summary>
	/// Marks the data dirty and reports the grant to analytics under the given reason.
	/// </summary>
	public void AddFreeRockets(int numberOfRockets, string reason) {
		rocketsObtainedFree += numberOfRockets;
		isDirty = true;
		Analytics analytics = MonoSingleton<Analytics>.instance;
		analytics.TrackCurrencyGiven(reason, "rockets", numberOfRockets);
    }

	/// <summary>
	/// Buying rockets also switches the rockets feature on in Config.
	/// </summary>
	internal void AddPurchaseRockets(int numberOfRockets) {
		rocketsObtainedPurchase += numberOfRockets;
		// Unlock rockets game feature if bought
		Config.instance.enableRockets = true;
		isDirty = true;
	}

	public long GetNumberOfAvailableRockets() {
		return rocketsObtainedPurchase + rocketsObtainedFree - rocketsUsed;
	}
	
	public long GetNumberOfUsedRockets() {
		return rocketsUsed;
	}
	
	public long GetNumberOfFreeRockets() {
		return rocketsObtainedFree;
	}

	public long GetNumberOfBoughtRockets() {
		return rocketsObtainedPurchase;
	}

	public long GetPreviousNumberOfUsedRockets() {
		return previousRocketsUsed;
	}

	/// <summary>
	/// Consumes one rocket only when the balance is positive; for example bought 2, free 0, used 2
	/// gives 0, so it returns false and changes nothing.
	/// </summary>
	public bool UseRocket() {
		bool rocketAvailable = GetNumberOfAvailableRockets() > 0;

		if(rocketAvailable) {
			rocketsUsed++;
			isDirty = true;
		}

		return rocketAvailable;
    }

	public void AddFreeTimeExtenders(int numberOfTimeExtenders, string reason) {
		timeExtendersObtainedFree += numberOfTimeExtenders;
		isDirty = true;
		Analytics analytics = MonoSingleton<Analytics>.instance;
		analytics.TrackCurrencyGiven(reason, "timeExtenders", numberOfTimeExtenders);
	}

	internal void AddPurchaseTimeExtenders(int numberOfTimeExtenders) {
		timeExtendersObtainedPurchase += numberOfTimeExtenders;
		isDirty = true;
    }

	public long GetNumberOfAvailableTimeExtenders() {
		return timeExtendersObtainedPurchase + timeExtendersObtainedFree - timeExtendersUsed;
	}

	public long GetNumberOfUsedTimeExtenders() {
		return timeExtendersUsed;
	}

	public long GetNumberOfFreeTimeExtenders() {
		return timeExtendersObtainedFree;
	}

	public long GetNumberOfBoughtTimeExtenders() {
		return timeExtendersObtainedPurchase;
	}

	public long GetPreviousNumberOfUsedTimeExtenders() {
		return previousTimeExtendersUsed;
	}

	/// <summary>
	/// An extender is consumed even when no challenge is running; the time is added only when there
	/// is a current challenge.
	/// </summary>
	public bool UseTimeExtender() {
		bool hasAvailableExtender = GetNumberOfAvailableTimeExtenders() > 0;

		if(hasAvailableExtender) {
			timeExtendersUsed++;
			if(ChallengeController.instance.currentChallenge != null) {
				ChallengeController.instance.currentChallenge.timeAdded += TimeExtenderAmount;
			}
			isDirty = true;
		}

		return hasAvailableExtender;
    }

	/// <summary>
	/// Stores true under the bike number as a string and silently unlocks the achievement named
	/// "bike" plus that number, if it exists. isDirty is not set, so the caller has to save.
	/// </summary>
	public void PurchaseBike(int bikeNumber) {
		MutableDictionary bikes = (MutableDictionary) dictionary[BikesKey];
		bikes[bikeNumber.ToString()] = true;
		Achievement achievement = AchievementSystem.instance.GetAchievement("bike" + bikeNumber);
		if(achievement != null) {
			achievement.Unlock(DisplayMode.None);
			GameAchievements.SetRewardShown(achievement);
        }
	}

	/// <summary>
	/// The unlock-all-bikes beta flag overrides the stored value; a bike with no entry counts as
	/// not purchased.
	/// </summary>
	public bool IsBikePurchased(int bikeNumber) {
		return BetaUtil.unlockAllBikes || dictionary[BikesKey][""+bikeNumber].WithDefault(false);
	}

	public void PurchaseCustomizeItem(string key) {
		MutableDictionary srk = (MutableDictionary) dictionary[CustomizeItemsKey];
		srk[key] = true;
		UnlockCustomizeItemAchievement(key);
	}

	/// <summary>
	/// An item counts as unlocked if it was bought or if the achievement tied to its key is
	/// unlocked. A key with neither returns false.
	/// </summary>
	public bool IsCustomizeItemUnlocked(string key) {
		MutableDictionary customizeItems = (MutableDictionary) dictionary[CustomizeItemsKey];
		bool predefinedUnlocked = customizeItems[key].WithDefault(false);
		if(predefinedUnlocked) {
			return true;
		}

		AchievementSystem system = MonoSingleton<AchievementSystem>.instance;
		Achievement unlockAchievement = system.GetAchievementByPurchaseKey(key);
		if(unlockAchievement == null) {
			return false;
        }

		return unlockAchievement.unlocked;
	}

    public bool HasBoughtAnything() {
		return dictionary[BoughtAnythingKey].WithDefault(false);
	}
	
	/// <summary>
	/// A missing file leaves the counters at their current values and starts an empty dictionary. A
	/// file that fails to load is reported, discarded and flags a forced synchronization so that
	/// server data can fill it.
	/// </summary>
	public void LoadPurchases() {
		string saveFilePath = GetSaveFilePath();

		if(File.Exists(saveFilePath))
		{
			try {
				if(DebugSettings.instance.useRawUserFiles) {
					dictionary = new MutableDictionary(saveFilePath, true);
				} else {
					dictionary = new MutableDictionary(ZipUtil.LoadJSONEncrypted(saveFilePath, true));
				}

                rocketsObtainedPurchase = dictionary[BoughtRocketsKey]; // Bought ones...
                rocketsObtainedFree = dictionary[FreeRocketsKey]; // ... and "free" ones from achievements
				rocketsUsed = dictionary[UsedRocketsKey];
                // The previous-used counts start equal to the loaded used counts.
                previousRocketsUsed = rocketsUsed;
				
                timeExtendersObtainedPurchase = dictionary[BoughtTimeExtendersKey]; // Bought ones...
                timeExtendersObtainedFree = dictionary[FreeTimeExtendersKey]; // ... and "free" ones from achievements
				timeExtendersUsed = dictionary[UsedTimeExtendersKey];
				previousTimeExtendersUsed = timeExtendersUsed;
            } catch(Exception e) {
				BugReportUtil.SendReport("LoadPurchases", "Exception while loading purchases.", e);
                Debug.LogException(e);
                dictionary = null;
                Synchronizer.instance.needsForcedSynchronization = true;
            }
		}

		if(dictionary == null) {
			// Couldn't load from file
			dictionary = new MutableDictionary();
        }

        // Insert dictionaries if they don't exist (i.e. first run)
		if(!dictionary.HasKey(BikesKey)) {
			dictionary[BikesKey] = new MutableDictionary();
		}
		if(!dictionary.HasKey(CustomizeItemsKey)) {
			dictionary[CustomizeItemsKey] = new MutableDictionary();
		}

        // Save if we made a backwards-compability-move (in order to not do it over and over again)
        bool backwardsCompabilityMove = BackwardsCompabilityMoveAvailableRocket();
		// Saving right away removes the old key from the file, so the move happens only once.
		if(backwardsCompabilityMove) {
			Save();
        }
    }

	/// <summary>
	/// A few versions ago, there was a variable called "Available Rockets" which stored how many bought rockets
	/// the player had which hadn't been give for free.
	/// Move that to "Free Rockets" if there is one.
	/// </summary>
    internal bool BackwardsCompabilityMoveAvailableRocket() {
        string availableRocketsKey = "Available Rockets";
        if (dictionary.HasKey(availableRocketsKey)) {
			rocketsObtainedFree += dictionary[availableRocketsKey];
            dictionary.hashtable.Remove(availableRocketsKey);
			return true;
        }
        return false;
    }

	// Save functions
    [UsedImplicitly]
	public string GetSaveDirectoryPath() {
		return saveDirectoryPath;
	}

	// Save functions
    [UsedImplicitly]
	public string GetSaveFilePath() {
		return saveFilePath;
	}

	/// <summary>
	/// The paths are static, so they are shared by all instances; the directory is derived here for
	/// Save's CreateDirectory.
	/// </summary>
	internal static void SetSaveFilePath(string path) {
		saveFilePath = path;
		saveDirectoryPath = Path.GetDirectoryName(path);
	}

	static string saveDirectoryPath;
	static string saveFilePath;

	// Synchronizable properties

	public void SaveIfDirty() {
		if(isDirty)
			Save();
	}
	
	public string identifier {
		get {
			return "Purchases";
		}
	}

	/// <summary>
	/// AsDictionary first copies the counters into the dictionary. The save listener runs only
	/// after a successful write, and the previous-used counts and isDirty are reset only then.
	/// Exceptions are logged and reported, and isDirty stays set.
	/// </summary>
	public void Save()
	{
		try {
			Directory.CreateDirectory(GetSaveDirectoryPath());

			string path = GetSaveFilePath();

			if(DebugSettings.instance.useRawUserFiles) {
				new MutableDictionary(AsDictionary()).SaveToFile(path);
			} else {
				ZipUtil.SaveJSONEncrypted(AsDictionary(), path);
			}

			if(purchaseSaveListener != null) {
				purchaseSaveListener();
            }
			
			previousRocketsUsed = rocketsUsed;
			previousTimeExtendersUsed = timeExtendersUsed;

			isDirty = false;
		} catch(Exception e) {
			Debug.LogException(e);
			BugReportUtil.SendReport("SavePurchases", "Exception while saving purchases.", e);
		}
	}


	// Server sync

	public bool isPublic {
		// Tells the synchronizer this data is private.
		get { return false; }
	}

	public void FromDictionary(Dictionary<string, object> dict) {}

	/// <summary>
	/// For each counter, a larger server value replaces the local one; a larger local value keeps
	/// the local value and asks for a switch to server data. For example, local bought rockets 5
	/// and server 8 gives 8, while local 10 and server 8 keeps 10 and returns true.
	/// </summary>
	public bool Merge(Dictionary<string, object> dictionayToMerge) {
		bool requiresSwitchToServerData = false;
		MutableDictionary mutableDict = new MutableDictionary(dictionayToMerge);

		long boughtRocketsServer = dictionayToMerge.GetValue<long>(BoughtRocketsKey);
		long freeRocketsServer = dictionayToMerge.GetValue<long>(FreeRocketsKey);
		long usedRocketsServer = dictionayToMerge.GetValue<long>(UsedRocketsKey);
		if (rocketsObtainedPurchase < boughtRocketsServer) {
			rocketsObtainedPurchase = boughtRocketsServer;
		} else if (rocketsObtainedPurchase > boughtRocketsServer) {
			requiresSwitchToServerData = true;
		}
		if(rocketsObtainedFree < freeRocketsServer) {
			rocketsObtainedFree = freeRocketsServer;
		} else if(rocketsObtainedFree > freeRocketsServer) {
			requiresSwitchToServerData = true;
		}
		if (rocketsUsed < usedRocketsServer) {
			rocketsUsed = usedRocketsServer;
			previousRocketsUsed = rocketsUsed;
		} else if (rocketsUsed > usedRocketsServer) {
			requiresSwitchToServerData = true;
		}

		long boughtTimeExtendersServer = dictionayToMerge.GetValue<long>(BoughtTimeExtendersKey);
		long freeTimeExtendersServer = dictionayToMerge.GetValue<long>(FreeTimeExtendersKey);
		long usedTimeExtendersServer = dictionayToMerge.GetValue<long>(UsedTimeExtendersKey);
		if (timeExtendersObtainedPurchase < boughtTimeExtendersServer) {
			timeExtendersObtainedPurchase = boughtTimeExtendersServer;
		} else if (timeExtendersObtainedPurchase > boughtTimeExtendersServer) {
			requiresSwitchToServerData = true;
		}
		if (timeExtendersObtainedFree < freeTimeExtendersServer) {
			timeExtendersObtainedFree = freeTimeExtendersServer;
		} else if (timeExtendersObtainedFree > freeTimeExtendersServer) {
			requiresSwitchToServerData = true;
		}
		if (timeExtendersUsed < usedTimeExtendersServer) {
			timeExtendersUsed = usedTimeExtendersServer;
			previousTimeExtendersUsed = timeExtendersUsed;
		} else if (timeExtendersUsed > usedTimeExtendersServer) {
			requiresSwitchToServerData = true;
		}

		// Bought Anything only moves from false to true; a local true against a server false asks
		// for a switch.
		bool boughtAnythingLocal = dictionary[BoughtAnythingKey].WithDefault(false);
		bool boughtAnythingServer = mutableDict[BoughtAnythingKey].WithDefault(false);
		if(!boughtAnythingLocal && boughtAnythingServer )
		{
			dictionary[BoughtAnythingKey] = true;
		}
		else if(boughtAnythingLocal && !boughtAnythingServer)
		{
			requiresSwitchToServerData = true;
        }

		var localBikes = dictionary.hashtable.GetRequiredValue<Dictionary<string, object>>(BikesKey);
		var localCustomizeItems = dictionary.hashtable.GetRequiredValue<Dictionary<string, object>>(CustomizeItemsKey);
		var serverBikes = dictionayToMerge.GetValue<Dictionary<string, object>>(BikesKey, null);
		var serverCustomizeItems = dictionayToMerge.GetValue<Dictionary<string, object>>(CustomizeItemsKey, null);
		// Local-only entries are checked only while no difference has been found yet; server
		// entries are merged in either case.
		requiresSwitchToServerData |= MergeBoolDictionary(localBikes, serverBikes, !requiresSwitchToServerData);
		requiresSwitchToServerData |= MergeBoolDictionary(localCustomizeItems, serverCustomizeItems, !requiresSwitchToServerData);

		return requiresSwitchToServerData;
	}

	/// <summary>
	/// Copies server entries into local unless the local entry is already true. When
	/// checkLocalUpdates is set, it reports true if any local key is missing on the server or has a
	/// different value. For example, local {0:true} and server {0:false, 1:true} becomes {0:true,
	/// 1:true} and returns true. A null server dictionary returns true, and values must be bools or
	/// the casts throw.
	/// </summary>
	static bool MergeBoolDictionary(Dictionary<string, object> local, Dictionary<string, object> server, bool checkLocalUpdates) {
		bool requiresSwitchToServerData = false;

		if(server == null) {
			// server didn't have anything - no merging needed
			return true;
		}

		if(checkLocalUpdates) {
			// check for updates in local data
			foreach(var localEntry in local) {
				object serverUnlock = null;
				if(server.TryGetValue(localEntry.Key, out serverUnlock) && (bool)serverUnlock == (bool)localEntry.Value) {
					// server has the same item and values equal
					continue;
				}

				requiresSwitchToServerData = true;
				break;
			}
		}

		foreach(var serverEntry in server) {
			object localUnlock = null;
			if(local.TryGetValue(serverEntry.Key, out localUnlock) && (bool)localUnlock) {
				// local has item and it's true (unlocked)
				continue;
			}

			local[serverEntry.Key] = serverEntry.Value;
		}

		return requiresSwitchToServerData;
	}

	/// <summary>
	/// Writes the six counters into the persisted dictionary before returning its hashtable, so
	/// callers get current counts.
	/// </summary>
	public Dictionary<string, object> AsDictionary() {
		dictionary[BoughtRocketsKey] = rocketsObtainedPurchase;
		dictionary[FreeRocketsKey] = rocketsObtainedFree;
		dictionary[UsedRocketsKey] = rocketsUsed;
		dictionary[BoughtTimeExtendersKey] = timeExtendersObtainedPurchase;
		dictionary[FreeTimeExtendersKey] = timeExtendersObtainedFree;
		dictionary[UsedTimeExtendersKey] = timeExtendersUsed;
		return dictionary.hashtable;
	}

	/// <summary>
	/// Empty, so a synchronizer wipe leaves purchases untouched.
	/// </summary>
	public void Wipe() { }

	/// <summary>
	/// Holds the callbacks from GetAllPurchasableItems until Poll sees a final store status.
	/// </summary>
	public class ItemRetriever {
		internal Action<PurchasableItem[]> onSuccess;
		internal Action onFailure;

		/// <summary>
		/// Does nothing while the status is Initializing. Once the status is Ready or
		/// CriticalError, it fires the matching callback once and clears both, so later polls
		/// return immediately.
		/// </summary>
		public void Poll() {
			// If we don't have any listeners, there is no need to do anything
			if(onSuccess == null && onFailure == null)
				return;
			
			switch(MonoSingleton<Purchases>.instance.purchaseStatus) {
				case PurchaseStatus.Ready:
					PurchasableItem[] items = Unibiller.AllPurchasableItems;
					onSuccess(items);
					onSuccess = null;
					onFailure = null;
					break;
				case PurchaseStatus.CriticalError:
					onFailure();
					onSuccess = null;
					onFailure = null;
					break;
			}
		}
	}
}
