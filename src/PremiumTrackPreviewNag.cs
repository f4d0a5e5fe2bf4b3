/*
 * Premium nag popup. Opening it logs an analytics event. Accepting replaces it with the premium
 * purchase popup and hands that popup the same onFinished callback. Backing out logs a cancel
 * event, shows an ad and invokes onFinished.
 */
using UnityEngine;
using System;


public class PremiumTrackPreviewNag : Popup
{
	public System.Action onFinished;
	public string analyticsName = "track_preview_nag";

	protected  override void Start()
	{
		base.Start();
		// The event key embeds analyticsName; with the default it becomes
		// monetization.store.premium.track_preview_nag.open.
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.premium." + analyticsName + ".open", null);
	}

	protected void OnClickGetIt()
	{
		var popupSystem = MonoSingleton<PopupSystem>.instance;
		// The nag is popped before the purchase popup is pushed, so the two are not stacked. On
		// this path onFinished is passed on rather than invoked here.
		popupSystem.Pop();

		PremiumJamPopup premiumJamPopup = popupSystem.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		premiumJamPopup.Init(analyticsName);
		premiumJamPopup.onFinished = this.onFinished;
		popupSystem.Push(premiumJamPopup);
	}

	protected  override void OnClickBack()
	{
		this.DoBack();
	}

	protected  override void DoBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();

		// Logs the same key pattern as Start, ending in .cancel instead of .open.
		MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.premium." + analyticsName + ".cancel", null);

		MonoSingleton<AdManager>.instance.ShowAd("Exit Buy Premium");

		if (this.onFinished != null)
		{
			this.onFinished.Invoke();
		}
	}
}
