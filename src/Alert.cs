using System;
using UnityEngine;
using Drasania.Net;

/// Convenience class for showing alert messages.
public static class Alert {
	/// <summary>
	/// Action strings are compared with == against the result passed to the callback, so custom
	/// buttons that reuse these values get the same handling, including the Details rule in the
	/// main Show.
	/// </summary>
	public const string ActionOk = "OK";
	public const string ActionCancel = "Cancel";
	public const string ActionYes = "Yes";
	public const string ActionNo = "No";
	public const string ActionDetails = "Details";
	
	/// The type of MessagePopup to show.
	public enum Type {
		Ok,
		OkCancel,
		YesNo,
		OkDetails,
		YesNoCancel,
	}

	/// A button that will appear on an alert.
	public struct Button {
		/// The text to display on the button.
		public string label;
		/// The action to return.
		public string action;

		public Button(string label, string action) {
			this.label = label;
			this.action = action;
		}
	}

	/// Handle the result of an action. Can return either a MessagePopup and action string or a nil callback.
	public class Delegate {
		private Action noArgs;
		private Action<MessagePopup, string> withArgs;

		public Delegate(Action noArgs) {
			this.noArgs = noArgs;
		}

		public Delegate(Action<MessagePopup, string> withArgs) {
			this.withArgs = withArgs;
		}

		/// <summary>
		/// Each constructor sets only one of the two callbacks, so one call runs at most one of
		/// them. If the wrapped action itself is null, nothing runs.
		/// </summary>
		public void Run(MessagePopup popup, string action) {
			if (noArgs != null) {
				noArgs();
			}
			if (withArgs != null) {
				withArgs(popup, action);
			}
		}
	}

	/// <summary>
	/// This method purposefully obsoleted to alert developers not to use it
	/// for any production code.
	/// </summary>
	/// <param name="exception">Exception.</param>
	[System.Obsolete("Not allowed in release mode!", true)]
	public static MessagePopup Show(Exception exception) {
		// Marked obsolete as an error, so any call fails to compile.
		string errorDetails = exception.ToString();
		return Show(Language.GetTranslatedText("ALERT_ERRORPLEASEREPORTTHISMESSAGE"), errorDetails, Type.Ok);
	}

	/// <summary>
	/// Shows the alert with no caption. Includes a close button.
	/// Calls onFinished when exited with the selected result.
	/// </summary>
	public static MessagePopup Show(string message, Type type, Action onFinished) {
		// The Action and Action<MessagePopup, string> overloads only wrap the callback in a
		// Delegate and forward it.
		return Show(message, type, new Delegate(onFinished));
	}
	
	/// <summary>
	/// Shows the alert with no caption. Includes a close button.
	/// Calls onFinished when exited passing in the popup and selected result.
	/// </summary>
	public static MessagePopup Show(string message, Type type, Action<MessagePopup, string> onFinished) {
		return Show(message, type, new Delegate(onFinished));
	}
	
	/// <summary>
	/// Shows the alert with no caption. Includes a close button.
	/// Calls onFinished when exited passing in the popup and selected result.
	/// </summary>
	public static MessagePopup Show(string message, Type type = Type.Ok, Delegate onFinished = null) {
		// A null caption logs the message alone and leaves the popup without a caption.
		return Show(null, message, type, onFinished);
	}
	
	/// <summary>
	/// Shows the alert with a caption. Includes a close button.
	/// Calls onFinished when exited with the selected result.
	/// </summary>
	public static MessagePopup Show(string caption, string message, Type type, Action onFinished) {
		return Show(caption, message, type, new Delegate(onFinished));
	}
	
	/// <summary>
	/// Shows the alert with a caption. Includes a close button.
	/// Calls onFinished when exited passing in the popup and selected result.
	/// </summary>
	public static MessagePopup Show(string caption, string message, Type type, Action<MessagePopup, string> onFinished) {
		return Show(caption, message, type, new Delegate(onFinished));
	}
	
	/// <summary>
	/// Shows the alert with a caption. Includes a close button.
	/// Calls onFinished when exited passing in the popup and selected result.
	/// </summary>
	public static MessagePopup Show(string caption, string message, Type type = Type.Ok, Delegate onFinished = null) {
		// Every alert is logged, prefixed with "caption: " only when a caption is present.
		if (string.IsNullOrEmpty(caption)) {
			Debug.Log(message);
		} else {
			Debug.Log(caption + ": " + message);
		}

		// The second argument is the back action, the result reported when the alert is dismissed
		// without a button. Cancel-style types map it to the most negative choice: No for YesNo
		// and YesNoCancel, Cancel for OkCancel. Ok and OkDetails map it to OK.
		switch (type) {
			case Type.Ok:
			// Any value outside the enum is shown as a single OK alert.
			default:
				return Show(caption, message, onFinished, false, ActionOk, 
								new Button(Language.GetTranslatedText("BUTTON_OK"), ActionOk));
			case Type.YesNo:
				return Show(caption, message, onFinished, false, ActionNo, 
								new Button(Language.GetTranslatedText("BUTTON_YES"), ActionYes), 
								new Button(Language.GetTranslatedText("BUTTON_NO"), ActionNo));
			case Type.OkCancel:
				return Show(caption, message, onFinished, false, ActionCancel, 
								new Button(Language.GetTranslatedText("BUTTON_OK"), ActionOk), 
								new Button(Language.GetTranslatedText("BUTTON_CANCEL"), ActionCancel));
			case Type.YesNoCancel:
				return Show(caption, message, onFinished, false, ActionNo, 
								new Button(Language.GetTranslatedText("BUTTON_YES"), ActionYes), 
								new Button(Language.GetTranslatedText("BUTTON_NO"), ActionNo), 
								new Button(Language.GetTranslatedText("BUTTON_CANCEL"), ActionCancel));
			case Type.OkDetails:
				return Show(caption, message, onFinished, false, ActionOk, 
								new Button(Language.GetTranslatedText("BUTTON_OK"), ActionOk), 
								new Button(Language.GetTranslatedText("BUTTON_DETAILS"), ActionDetails));
		}
	}
	
	/// <summary>
	/// Shows the alert with custom buttons and an option to show a close button.
	/// Calls onFinished when exited with the selected result.
	/// </summary>
	public static MessagePopup Show(string caption, string message, Action onFinished, bool enableCloseButton, string backAction, params Button[] buttons) {
		return Show(caption, message, new Delegate(onFinished), enableCloseButton, backAction, buttons);
	}
	
	/// <summary>
	/// Shows the alert with custom buttons and an option to show a close button.
	/// Calls onFinished when exited passing in the popup and selected result.
	/// </summary>
	public static MessagePopup Show(string caption, string message, Action<MessagePopup, string> onFinished, bool enableCloseButton, string backAction, params Button[] buttons) {
		return Show(caption, message, new Delegate(onFinished), enableCloseButton, backAction, buttons);
	}
	
	/// <summary>
	/// Shows the alert with custom buttons and an option to show a close button.
	/// Calls onFinished when exited passing in the popup and selected result.
	/// </summary>
	public static MessagePopup Show(string caption, string message, Delegate onFinished, bool enableCloseButton, string backAction, params Button[] buttons) {
		// The popup is fully configured before Push, so it is shown with its caption, message,
		// buttons and back action already set.
		MessagePopup popup = MonoSingleton<PopupSystem>.instance.CreatePopup<MessagePopup>("MessagePopup");
		popup.caption = caption;
		popup.message = message;
		popup.popupDelegate = delegate(MessagePopup p, string action) {
			// Details leaves the alert on the stack so that the details popup opens above it and
			// closing the details returns to the same alert; every other action pops the top popup
			// before the callback runs.
			if (action != ActionDetails) {
				MonoSingleton<PopupSystem>.instance.Pop(null);
			}
			// A null onFinished is allowed; the popup is then still popped for non-Details
			// actions.
			if (onFinished != null) {
				onFinished.Run(p, action);
			}
		};
		popup.EnableCloseButton(enableCloseButton);
		// Buttons are added in array order, so for YesNoCancel that is Yes, No, then Cancel. An
		// empty array adds none, leaving only the close button, if enabled, and the back action.
		for (int i = 0; i < buttons.Length; i++) {
			popup.AddButton(buttons[i].label, buttons[i].action);
		}
		popup.backAction = backAction;

		MonoSingleton<PopupSystem>.instance.Push(popup);

		return popup;
	}
	
	/// <summary>
	/// Shows the alert with no caption and options to show an error, error details, and custom buttons.
	/// Calls onFinished when exited with the selected result, will show error details if details exist.
	/// </summary>
	public static MessagePopup ShowError(string message, string errorDetails, Type type, Action onFinished) {
		return ShowError(message, errorDetails, type, new Delegate(onFinished));
	}

	/// <summary>
	/// Shows the alert with no caption and options to show an error, error details, and custom buttons.
	/// Calls onFinished when exited passing in the popup and resulting action, will show error details if details exist.
	/// </summary>
	public static MessagePopup ShowError(string message, string errorDetails, Type type, Action<MessagePopup, string> onFinished) {
		return ShowError(message, errorDetails, type, new Delegate(onFinished));
	}

	/// <summary>
	/// Shows the alert with no caption and options to show an error, error details, and custom buttons.
	/// Calls onFinished when exited passing in the popup and resulting action, will show error details if details exist.
	/// </summary>
	public static MessagePopup ShowError(string message, string errorDetails, Type type = Type.Ok, Delegate onFinished = null) {
		// An empty caption behaves like no caption for logging.
		return ShowError(string.Empty, message, errorDetails, type, onFinished);
	}
	
	/// <summary>
	/// Shows the alert with a caption and options to show an error, error details, and custom buttons.
	/// Calls onFinished when exited with the selected result, will show error details if details exist.
	/// </summary>
	public static MessagePopup ShowError(string caption, string message, string errorDetails, Type type, Action onFinished) {
		return ShowError(caption, message, errorDetails, type, new Delegate(onFinished));
	}
	
	/// <summary>
	/// Shows the alert with a caption and options to show an error, error details, and custom buttons.
	/// Calls onFinished when exited passing in the popup and resulting action, will show error details if details exist.
	/// </summary>
	public static MessagePopup ShowError(string caption, string message, string errorDetails, Type type, Action<MessagePopup, string> onFinished) {
		return ShowError(caption, message, errorDetails, type, new Delegate(onFinished));
	}
	
	/// <summary>
	/// Shows the alert with a caption and options to show an error, error details, and custom buttons.
	/// Calls onFinished when exited passing in the popup and resulting action, will show error details if details exist.
	/// </summary>
	public static MessagePopup ShowError(string caption, string message, string errorDetails, Type type = Type.Ok, Delegate onFinished = null) {
		// With non-empty details the alert is always OkDetails, and a Details press opens a second
		// Ok alert captioned with the translated problem details text over the first one. Any
		// other press goes to onFinished.
		if (!string.IsNullOrEmpty(errorDetails)) {
			return Show(caption, message, Type.OkDetails, delegate(MessagePopup popup, string action) {
				if (action == ActionDetails) {
					Show(
						Language.GetTranslatedText("ALERT_PROBLEMDETAILS"), 
						errorDetails, 
						Type.Ok
					);
				} else if (onFinished != null) {
					onFinished.Run(popup, action);
				}
			});
		} else {
			// Null or empty details fall through to an ordinary alert with the given caption, type
			// and callback.
			return Show(caption, message, type, onFinished);
		}
	}
	
	/// <summary>
	/// Shows the error with an option to send the issue as a checkpoint to UnityPerf.
	/// </summary>
	public static MessagePopup ShowAndReportError(string userFriendlyMessage, Exception exception) {
		// A null stack trace is sent as an empty string; the popup still shows the full exception
		// text through the Details button.
		BugReportUtil.SendToUnityPerf(userFriendlyMessage, exception.StackTrace == null ? string.Empty : exception.StackTrace.ToString());
		return ShowError(userFriendlyMessage, exception.ToString(), Type.Ok);
	}

	/// <summary>
	/// Shows an error regarding a network issue. Uses the {status} to determine the context of the status.
	/// </summary>
	public static MessagePopup ShowNetworkError(ResponseStatus status, string errorDetails, string userMessage) {
		// A WWW_ERROR status gets the offline hint appended, and its details are dropped so that
		// ShowError takes the plain path without a Details button.
		if (status == ResponseStatus.WWW_ERROR) {
			userMessage += " " + Language.GetTranslatedText("ALERT_INTERNETCONNECTIONAPPEARSOFFLINE");
			errorDetails = null;
		}
		return ShowError(userMessage, errorDetails, Type.Ok);
	}
}
