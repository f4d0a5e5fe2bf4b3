/*
 * Asks whether to restart and passes the answer to the delegate given to Init. Both buttons go
 * through DoBack(bool), which records the seen key when the don't-ask-again toggle is on, then
 * calls the delegate, then closes the popup.
 */
using System;
using UnityEngine;

public class GumblerRestartPopup : Popup
{
	public const string seenKey = "gumblerRestartPopup";

	public UILabel messageLabel;

	public UIToggle dontAskAgainToggle;

	private Action<bool> popupDelegate;

	private void Start()
	{
	}

	public void Init(Action<bool> popupDelegate = null)
	{
		this.popupDelegate = popupDelegate;
	}

	private void OnClickYes()
	{
		this.DoBack(true);
	}

	private void OnClickNo()
	{
		this.DoBack(false);
	}

	private void DoBack(bool wantsRestart)
	{
		if (this.dontAskAgainToggle.value)
		{
			MonoSingleton<PrivateProfile>.instance.DidSee("gumblerRestartPopup", false);
		}
		if (this.popupDelegate != null)
		{
			this.popupDelegate(wantsRestart);
		}
		// Calls the inherited parameterless DoBack, which closes the popup.
		this.DoBack();
	}
}
