/*
 * Keeps at most one ActivityPopup open. Repeated Show calls update its message and cancel handler
 * instead of pushing new popups. Cancel and Hide both forget the popup, so the next Show creates a
 * fresh one.
 */
using System;
using UnityEngine;


public class SharedActivityPopup
{
	ActivityPopup popup;
	Action onCancel;

	public void Show(string message, Action onCancel = null)
	{
		this.onCancel = onCancel;
		var cancelDelegate = new ActivityPopup.CancelDelegate(Cancel);
		// Without a cancel action, the popup gets no cancel delegate.
		if (onCancel == null)
		{
			cancelDelegate = null;
		}

		if (popup == null)
		{
			popup = ActivityPopup.Show(message, cancelDelegate);
		}
		else
		{
			popup.SetMessage(message);
			popup.SetCancelDelegate(cancelDelegate);
		}
	}

	public void Cancel(ActivityPopup p)
	{
		popup = null;

		if (onCancel != null)
		{
			// Clearing the field before the call means the action runs once, and a handler set by
			// a Show inside it is not wiped.
			var a = onCancel;
			onCancel = null;
			a();
		}
	}

	public void Hide()
	{
		if (popup != null)
		{
			MonoSingleton<PopupSystem>.instance.Pop();
			popup = null;
			onCancel = null;
		}
	}
}
