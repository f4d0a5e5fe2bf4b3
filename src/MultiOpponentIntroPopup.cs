using System;

/// <summary>
/// Explains racing several opponents at once. OK closes it and runs onClickOK.
/// </summary>
public class MultiOpponentIntroPopup : Popup
{
	public Action onClickOK;

	public static MultiOpponentIntroPopup Show()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		MultiOpponentIntroPopup popup = popupSystem.CreatePopup<MultiOpponentIntroPopup>("MultiOpponentIntroPopup");
		popupSystem.Push(popup);
		return popup;
	}

	private void OnClickOK()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (onClickOK != null)
		{
			onClickOK();
		}
	}
}
