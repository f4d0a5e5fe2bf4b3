/*
 * Closing by the back button or by DoBack calls onClose, if set, after the base DoBack runs.
 */
using System;

public class IosPushHowToPopup : Popup
{
	[NonSerialized]
	public Action onClose;

	protected override void OnClickBack()
	{
		this.DoBack();
	}

	protected override void DoBack()
	{
		base.DoBack();
		if (this.onClose != null)
		{
			this.onClose();
		}
	}
}
