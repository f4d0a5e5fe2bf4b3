using UnityEngine;

/// <summary>
/// Shown when the challenge clock has run out: spend a time extender to race on, buy more, or
/// finish the challenge with the time set so far.
/// </summary>
public class PVPUseOneClockPopup : Popup
{
	[SerializeField] private UILabel clocksLabel;

	protected override void Start()
	{
		base.Start();
		if (clocksLabel != null)
		{
			clocksLabel.text = MonoSingleton<Purchases>.instance.GetNumberOfAvailableTimeExtenders().ToString();
		}
	}

	private void OnClickUseClock()
	{
		PopupSystem popups = MonoSingleton<PopupSystem>.instance;
		if (MonoSingleton<Purchases>.instance.UseTimeExtender())
		{
			popups.Pop(popup => MonoSingleton<GameSystem>.instance.RestartLevel());
		}
		else
		{
			popups.Push(popups.CreatePopup<BuyTimePopup>("BuyTimePopup"));
		}
	}

	private void OnClickFinish()
	{
		MonoSingleton<PopupSystem>.instance.Pop(popup => MonoSingleton<ChallengeController>.instance.FinishChallenge(string.Empty));
	}
}
