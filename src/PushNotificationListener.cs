/*
 * Queues incoming push notification payloads and shows each one once the game is in a state that
 * allows it. Both receive callbacks go through GotNotification, which wraps the payload, copies
 * the startedFromNotification flag into it, clears that flag and appends the wrapper to the
 * waiting list. The class is not a MonoBehaviour, so Update runs only when its owner calls it;
 * each call dispatches every queued entry that CanShowNotification accepts. ShowNotification
 * dispatches one entry at once without those checks. Dispatch sends "pvp" payloads to the
 * challenge handler and every other type to the alert and action handler.
 */
using System;
using System.Collections.Generic;
using Swrve;
using Drasania.Net;
using UnityEngine;

public class PushNotificationListener : ISwrvePushNotificationListener
{
	public class Notification
	{
		public Dictionary<string, object> json;

		public bool startedFromNotification;

		public bool isPvp => json.GetValue<string>("ty") == "pvp";
	}

	/// <summary>
	/// Kept in arrival order; index 0 is what isNextNotificationPvp and nextNotification report.
	/// </summary>
	private List<Notification> waitingNotifications = new List<Notification>();

	private bool isShowingNotificationAlert;

	/// <summary>
	/// Set only by OnOpenedFromPushNotification and cleared by GotNotification, so only the payload
	/// that opened the app carries it.
	/// </summary>
	private bool startedFromNotification;

	public bool isNextNotificationPvp
	{
		get
		{
			if (waitingNotifications.Count > 0)
			{
				return waitingNotifications[0].isPvp;
			}
			return false;
		}
	}

	public Notification nextNotification
	{
		get
		{
			if (waitingNotifications.Count > 0)
			{
				return waitingNotifications[0];
			}
			return null;
		}
	}

	private bool canShowAlert => MonoSingleton<PopupSystem>.hasInstance;

	public void ShowNotification(Notification notification)
	{
		// Removing first stops a later Update from showing the same entry again.
		waitingNotifications.Remove(notification);
		DoShowNotification(notification);
	}

	public void Update()
	{
		for (int i = 0; i < waitingNotifications.Count; i++)
		{
			Notification notification = waitingNotifications[i];
			if (CanShowNotification(notification.json))
			{
				DoShowNotification(notification);
				waitingNotifications.RemoveAt(i);
				// RemoveAt shifts later entries down one place, so stepping back keeps the loop
				// from skipping the next one. For example, after removing index 1, the entry that
				// was at index 2 is checked next at index 1.
				i--;
			}
		}
	}

	private void DoShowNotification(Notification notification)
	{
		if (notification == null)
		{
			return;
		}
		// For example, framesSincePause of 12 gives true, and 30 or more gives false unless the
		// app was opened from this notification.
		bool wasInBackground = MonoSingleton<Analytics>.instance.framesSincePause < 30 || notification.startedFromNotification;
		Dictionary<string, object> json = notification.json;
		string text = json.GetValue<string>("text");
		string type = json.GetValue<string>("ty");
		Debug.Log("Show push notification text=" + text + " wasInBackground=" + wasInBackground + " startedFromPushNotification=" + notification.startedFromNotification);
		switch (type)
		{
		case "pvp":
			HandlePvpPushNotification(notification, wasInBackground);
			break;
		default:
			HandleSwrveNotification(notification);
			break;
		}
	}

	private void GotNotification(Dictionary<string, object> notificationJson)
	{
		Notification notification = new Notification();
		notification.json = notificationJson;
		notification.startedFromNotification = startedFromNotification;
		waitingNotifications.Add(notification);
		startedFromNotification = false;
	}

	private bool CanShowNotification(Dictionary<string, object> notification)
	{
		string type = notification.GetValue<string>("ty");
		bool isPvp;
		switch (type)
		{
		case "pvp":
			isPvp = true;
			break;
		default:
			isPvp = false;
			break;
		}
		// Non-pvp notifications wait during gameplay until the game is paused or the level is
		// finished. When there is no game, or the payload is pvp, only the installAssets scene
		// blocks here.
		if (MonoSingleton<GameSystem>.hasInstance && !isPvp)
		{
			if (!MonoSingleton<GameSystem>.instance.isPaused && !MonoSingleton<LogicSystem>.instance.isLevelFinished)
			{
				return false;
			}
		}
		else if (Scenes.IsCurrentScene(Scenes.installAssets))
		{
			return false;
		}
		if (SceneLoader.isLoading)
		{
			return false;
		}
		// Also waits while menus or popups are animating, or while an ActivityPopup is on top.
		if (MonoSingleton<MenuSystem>.hasInstance)
		{
			MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			if (menuSystem.IsTransitioning() || popupSystem.IsTransitioning())
			{
				return false;
			}
			Popup animatedPopup = popupSystem.Peek();
			if ((object)animatedPopup is ActivityPopup)
			{
				return false;
			}
		}
		// Holds everything while an alert from HandleSwrveNotification is open; its callback
		// clears this.
		if (isShowingNotificationAlert)
		{
			return false;
		}
		return true;
	}

	private void HandlePvpPushNotification(Notification notification, bool wasInBackground)
	{
		Dictionary<string, object> json = notification.json;
		string text = json.GetValue<string>("text");
		string challengeId = json.GetValue<string>("cid");
		string userId = json.GetValue<string>("uid");
		Debug.Log("Versus push notification challengeId=" + challengeId + " userId=" + userId);
		// The entry has already left the queue, so an unauthenticated pvp notification is dropped,
		// not retried.
		if (!MonoSingleton<TurboNet>.instance.IsAuthenticated())
		{
			return;
		}
		// A challenge can open only outside gameplay and when no challenge is current.
		bool canOpenChallenge = !MonoSingleton<GameSystem>.hasInstance && MonoSingleton<ChallengeController>.instance.currentChallenge == null;
		// A resumed or launched app jumps straight into the challenge. Otherwise a banner is
		// shown, and it gets a button only when the challenge can be opened.
		if (notification.startedFromNotification || wasInBackground)
		{
			if (canOpenChallenge)
			{
				ChallengeController instance = MonoSingleton<ChallengeController>.instance;
				instance.OpenPushNotificationChallenge(challengeId);
				return;
			}
		}
		if (MonoSingleton<NotificationDisplay>.hasInstance)
		{
			Action<PushNotification> buttonAction = null;
			if (canOpenChallenge)
			{
				buttonAction = delegate(PushNotification pushNotification)
				{
					MonoSingleton<GameSoundManager>.instance.PlayMenuClick();
					pushNotification.buttonAction = null;
					pushNotification.gameObject.SetActive(false);
					ChallengeController challengeController = MonoSingleton<ChallengeController>.instance;
					challengeController.OpenPushNotificationChallenge(challengeId);
				};
			}
			MonoSingleton<NotificationDisplay>.instance.ShowPushNotification(text, userId, buttonAction);
		}
		else
		{
			Debug.LogError("Trying to show pvp push notification without any notification display");
		}
	}

	private void HandleSwrveNotification(Notification notification)
	{
		Dictionary<string, object> json = notification.json;
		// By default there is no alert when the app was opened from this notification.
		bool showAlert = !notification.startedFromNotification;
		string action;
		string extraText;
		string forceAlert;
		string name;
		string bodyText;
		string type;
		try
		{
			action = json.GetValue<string>("a");
			bodyText = json.GetValue<string>("text");
			extraText = json.GetValue<string>("q");
			name = json.GetValue<string>("n", "push_notification");
			type = json.GetValue<string>("t");
			forceAlert = json.GetValue<string>("s", "0");
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			return;
		}
		bool hasAction = !string.IsNullOrEmpty(action);
		string text = bodyText ?? string.Empty;
		if (!string.IsNullOrEmpty(extraText))
		{
			text = text + " " + extraText;
		}
		// Any "a" action defaults to OkCancel and no action defaults to Ok; a known "t" value
		// overrides either.
		Alert.Type alertType = hasAction ? Alert.Type.OkCancel : Alert.Type.Ok;
		if (type == "yesno")
		{
			alertType = Alert.Type.YesNo;
		}
		else if (type == "ok")
		{
			alertType = Alert.Type.Ok;
		}
		else if (type == "okcancel")
		{
			alertType = Alert.Type.OkCancel;
		}
		if (forceAlert == "1")
		{
			showAlert = true;
		}
		// Empty text never alerts, text without an action always alerts, and text with an action
		// alerts unless the app was opened from it, though "s" set to "1" still forces an alert.
		// For example, a launch with text and action "x" and "s" of "0" skips the alert and runs
		// the action directly.
		if (string.IsNullOrEmpty(text))
		{
			showAlert = false;
		}
		else if (!hasAction)
		{
			showAlert = true;
		}
		if (showAlert)
		{
			// Ads stay off and the queue stays blocked until the alert callback restores both.
			MonoSingleton<AdManager>.instance.mayShowAds = false;
			isShowingNotificationAlert = true;
			Alert.Show(text, alertType, delegate(MessagePopup popup, string popupAction)
			{
				MonoSingleton<AdManager>.instance.mayShowAds = true;
				isShowingNotificationAlert = false;
				// Cancel or No only closes the alert; the action runs only on OK or Yes.
				if (popupAction == "OK" || popupAction == "Yes")
				{
					if (hasAction)
					{
						AnalyticsMessageButtonListener.HandleActions(action, name);
					}
				}
			});
		}
		else if (hasAction)
		{
			AnalyticsMessageButtonListener.HandleActions(action, name);
		}
	}

	public void OnNotificationReceived(Dictionary<string, object> notificationJson)
	{
		GotNotification(notificationJson);
	}

	public void OnOpenedFromPushNotification(Dictionary<string, object> notificationJson)
	{
		// Must come before GotNotification, which reads the flag and then clears it.
		startedFromNotification = true;
		GotNotification(notificationJson);
	}
}
