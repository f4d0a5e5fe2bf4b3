using UnityEngine;

/// <summary>
/// Announces a showdown (a challenge with a bonus multiplier): before the race it shows the
/// stakes, and when the clock has run out it closes the challenge.
/// </summary>
public class PVPMegaShowdown : Menu
{
	[SerializeField] private UILabel multiplierLabel;

	private bool isStart;

	public void Setup(bool isStart)
	{
		this.isStart = isStart;
		if (multiplierLabel != null)
		{
			multiplierLabel.text = "x" + MonoSingleton<ChallengeController>.instance.currentChallenge.bonusMultiplier;
		}
	}

	private void OnClickContinue()
	{
		MonoSingleton<MenuSystem>.instance.Pop();
		if (!isStart)
		{
			MonoSingleton<ChallengeController>.instance.FinishChallenge(string.Empty);
		}
	}
}
