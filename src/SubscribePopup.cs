/*
 * Yes/no subscription prompt. Init sets the message, stores both answer callbacks and shows the
 * privacy button only when a link is given. Each answer pops the popup and then runs its callback.
 */
using UnityEngine;
using System;

public class SubscribePopup : Popup 
{
	Action onYes;
	Action onNo;

	string privacyLink;

	[SerializeField]
	private UILabel messageLabel;
	[SerializeField]
	private GameObject privacyButton;
	
	public void Init(Action onYes, Action onNo, string privacyLink, string subscribeText)
	{ 
		messageLabel.text = subscribeText;
		privacyButton.SetActive(!string.IsNullOrEmpty(privacyLink));

		this.privacyLink = privacyLink;

		this.onNo = onNo;
		this.onYes = onYes;
	}

	/// <summary>
	/// The new modifier hides any inherited member with the same name.
	/// </summary>
	private new void OnClickYes()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onYes != null) onYes();
	}

	private new void OnClickNo()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onNo != null) onNo();
	}

	private void OnClickPrivacy()
	{
		// Opens the link passed to Init; the button is inactive when that link is null or empty.
		Application.OpenURL(privacyLink);
	}
}
