/*
 * Each frame, reads the jam round's premium rounds left and, only when that count changes, shows
 * the number and one icon when positive, or hides the number and shows the other icon at zero or
 * below.
 */
using UnityEngine;

public class PremiumButton : MenuButton
{
	[SerializeField]
	private UILabel lblNumPremiumLeft;

	[SerializeField]
	private UISprite iconWhenZero;

	[SerializeField]
	private UILabel iconWhenNotZero;

	/// <summary>
	/// Starts at -1 so the first count read updates the widgets unless that count is also -1.
	/// </summary>
	private long premiumRoundsLeft = -1L;

	private void Update()
	{
		if (!MonoSingleton<TurboNet>.hasInstance)
		{
			return;
		}
		if (MonoSingleton<TurboNet>.instance.jamManager == null)
		{
			return;
		}
		if (MonoSingleton<TurboNet>.instance.jamManager.jamRound == null)
		{
			return;
		}
		long roundsLeft = MonoSingleton<TurboNet>.instance.jamManager.jamRound.premiumRoundsLeft;
		if (premiumRoundsLeft == roundsLeft)
		{
			return;
		}
		if (roundsLeft > 0)
		{
			lblNumPremiumLeft.enabled = true;
			lblNumPremiumLeft.text = $"{roundsLeft}";
			iconWhenNotZero.enabled = true;
			iconWhenZero.enabled = false;
		}
		else
		{
			lblNumPremiumLeft.enabled = false;
			iconWhenNotZero.enabled = false;
			iconWhenZero.enabled = true;
		}
		premiumRoundsLeft = roundsLeft;
	}
}
