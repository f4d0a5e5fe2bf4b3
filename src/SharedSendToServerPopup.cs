/*
 * Owns at most one SendToServerPopup. Each Show replaces the stored callbacks, but the popup is
 * created only on the first Show. The popup's hooks call this wrapper's methods, so later
 * callbacks take effect without rewiring. Hide pops the popup and clears every callback.
 */
using System;

public class SharedSendToServerPopup
{
	SendToServerPopup popup;
	public Action onTryAgain;
	public Action onCancel;
	public Action onUpdate;

	public bool isShowing =>  popup != null;

	public bool isFailure => popup != null && popup.isFailure;
	
	public void Show(Action onTryAgain = null, Action onCancel = null, Action onUpdate = null)
	{
		this.onTryAgain = onTryAgain;
		this.onCancel = onCancel;
		this.onUpdate = onUpdate;

		if (popup == null)
		{
			popup = SendToServerPopup.Show();
			// The hooks point at this wrapper's methods rather than at the current actions, so
			// replacing the actions in a later Show needs no rewiring.
			popup.onTryAgain = TryAgain;
			popup.onCancel = Cancel;
			popup.onUpdate = Update;
		}
	}

	public void SetText(string text)
	{
		if (popup != null)
		{
			popup.SetText(text);
		}
	}

	public void Cancel() 
	{
		// The action is captured first because Hide clears onCancel.
		var a = onCancel;
		Hide();
		if (a != null)
		{
			a();
		}
	}

	public void SetFailure()
	{
		if (popup != null)
		{
			popup.SetFailure(true);
		}
	}

	public void TryAgain() 
	{
		if (popup != null)
		{
			// Leaves the failed state before retrying, so a new failure can be shown again.
			popup.SetFailure(false);
		}

		if (onTryAgain != null)
		{
			onTryAgain();
		}
	}

	void Update()
	{
		if (onUpdate != null)
		{
			onUpdate();
		}
	}

	public void Hide()
	{
		if (popup != null)
		{
			MonoSingleton<PopupSystem>.instance.Pop();
			popup = null;
			onTryAgain = null;
			onCancel = null;
			onUpdate = null;
		}
	}
}
