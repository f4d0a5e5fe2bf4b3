/*
 * Shows a busy popup with a message and a looping activity indicator. Show creates and pushes it.
 * An optional cancel callback both reveals the cancel label and lets the back action close the
 * popup.
 */
using UnityEngine;

public class ActivityPopup : Popup
{

	[SerializeField]
	private Animation activityIndicator;
	[SerializeField]
	private float animationSpeed;
	[SerializeField]
	private UILabel messageLabel;
	[SerializeField]
	private UILabel cancelLabel;
	
	public delegate void CancelDelegate(ActivityPopup popup);
	
	private CancelDelegate cancelDelegate;
	
	private float animationTime = 0f;
	
	
	public static ActivityPopup Show(string message, CancelDelegate cancelDelegate = null)
	{
		PopupSystem popups = MonoSingleton<PopupSystem>.instance;
		var popup = popups.CreatePopup<ActivityPopup>("ActivityPopup");
		popup.SetMessage(message);
		popup.SetCancelDelegate(cancelDelegate);
		
		popups.Push(popup);
		return popup;
	}
	
	public void SetMessage(string message)
	{
		this.messageLabel.text = message;
	}
	
	public void SetCancelDelegate(CancelDelegate cancelDelegate = null)
	{
		this.cancelDelegate = cancelDelegate;
		// The label is visible only when a callback exists, which matches OnClickCancel ignoring
		// clicks that have no callback.
		cancelLabel.gameObject.SetActive(cancelDelegate != null);
	}
	
	private void OnClickCancel()
	{
		if (cancelDelegate == null)
		{
			return;
		}
		
		// Pops the popup system's top entry before invoking the callback.
		MonoSingleton<PopupSystem>.instance.Pop();
		cancelDelegate(this);
	}
	
	
	protected override void Update()
	{
		base.Update();

		// Speed is reapplied every frame, so changes to animationSpeed take effect immediately.
		this.activityIndicator["Activity Indicator"].speed = this.animationSpeed;
	}

	/// <summary>
	/// Without a cancel callback, back does nothing.
	/// </summary>
	protected override void DoBack()
	{
		this.OnClickCancel();
	}
}
