/*
 * Modal popup shown while data is sent to the server. Its owner sets the label text and a "failed"
 * animator flag, and the popup forwards Try Again, Cancel and per-frame updates to optional
 * callbacks. The back action does nothing, so the popup must be popped by whoever opened it.
 */
using UnityEngine;
using System;

public class SendToServerPopup : Popup
{
	[SerializeField]
	private UILabel label;
	[SerializeField]
	private Animator animator;

	public Action onTryAgain;
	public Action onCancel;
	public Action onUpdate;

	public delegate void CancelDelegate(SendToServerPopup popup);

	/// <summary>
	/// The animator flag is the only store of the failure state; this property reads it back.
	/// </summary>
	public bool isFailure =>  animator.GetBool("failed");

	public static SendToServerPopup Show()
	{
		var system = MonoSingleton<PopupSystem>.instance;
		var popup = system.CreatePopup<SendToServerPopup>("SendToServerPopup");
		system.Push(popup);
		return popup;
	}

	void Awake()
	{
		// Every new instance starts in the non-failed animation state.
		SetFailure(false);
	}

	public void SetText(string text)
	{
		label.text = text;
	}

	public void SetFailure(bool failure) 
	{
		animator.SetBool("failed", failure);
	}

	void OnClickTryAgain()
	{
		if (onTryAgain != null)
		{
			onTryAgain();
		}
	}

	void OnClickCancel()
	{
		if (onCancel != null)
		{
			onCancel();
		}
	}

	protected override void Update()
	{
		base.Update();

		// Runs once per frame while the popup is active, so an owner can poll progress through it.
		if (onUpdate != null)
		{
			onUpdate();
		}
	}

	protected override void DoBack()
	{
		// cannot close this one!
	}
}
