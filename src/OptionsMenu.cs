/*
 * Each toggle click flips one Config flag and then calls Refresh, which copies all five flags back
 * into the toggles, so what the toggles show always comes from Config rather than from their own
 * state. The language, account and restore buttons hand off to a popup, a pushed menu or the
 * purchase service. Restoring purchases shows an activity popup that stays up until the purchase
 * callback pops it and shows the result.
 */
using UnityEngine;

/// <summary>
/// The "Options" menu: sound, auto throttle, tilt steering, inverted controls and rockets, each a
/// toggle kept in Config; the language choice, the player's account and restoring purchases.
/// </summary>
public class OptionsMenu : Menu
{
	[SerializeField]
	private UIToggle soundToggle;
	[SerializeField]
	private UIToggle autoThrottleToggle;
	[SerializeField]
	private UIToggle accelerometerToggle;
	[SerializeField]
	private UIToggle invertControlsToggle;
	[SerializeField]
	private UIToggle rocketsToggle;

	public override void OnEnter()
	{
		// Entering rereads Config, so values changed while the menu was away show correctly.
		Refresh();
	}

	/// <summary>
	/// Rewrites every toggle, not only the clicked one, so the toggles and Config never drift
	/// apart.
	/// </summary>
	private void Refresh()
	{
		Config config = Config.instance;
		soundToggle.value = config.enableSound;
		autoThrottleToggle.value = config.useAutoThrottle;
		accelerometerToggle.value = config.useAccelerometer;
		invertControlsToggle.value = config.invertControls;
		rocketsToggle.value = config.enableRockets;
	}

	private void OnClickSound()
	{
		Config.instance.enableSound = !Config.instance.enableSound;
		Refresh();
	}

	private void OnClickAutoThrottle()
	{
		Config.instance.useAutoThrottle = !Config.instance.useAutoThrottle;
		Refresh();
	}

	private void OnClickAccelerometer()
	{
		Config.instance.useAccelerometer = !Config.instance.useAccelerometer;
		Refresh();
	}

	private void OnClickInvertControls()
	{
		Config.instance.invertControls = !Config.instance.invertControls;
		Refresh();
	}

	private void OnClickRockets()
	{
		Config.instance.enableRockets = !Config.instance.enableRockets;
		Refresh();
	}

	private void OnClickLanguage()
	{
		SelectLanguagePopup.ShowPopup();
	}

	private void OnClickAccount()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		menuSystem.Push(menuSystem.CreateMenu<AccountSettingsMenu>());
	}

	private void OnClickRestorePurchases()
	{
		ActivityPopup.Show(Language.GetTranslatedText("OPTIONS_RESTORINGPURCHASES"));
		MonoSingleton<Purchases>.instance.RestorePurchases(restored =>
		{
			// Pops the activity popup first, then picks the message key by the restored flag.
			MonoSingleton<PopupSystem>.instance.Pop();
			Alert.Show(Language.GetTranslatedText(restored ? "OPTIONS_PURCHASESRESTORED" : "OPTIONS_PURCHASESNOTRESTORED"), Alert.Type.Ok);
		});
	}
}
