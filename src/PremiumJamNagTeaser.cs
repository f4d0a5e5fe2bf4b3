/*
 * Teaser popup: accepting replaces it with the full premium popup and passes onFinished on, and
 * backing out pops it and calls onFinished.
 */
using UnityEngine;

public class PremiumJamNagTeaser : Popup {

    public System.Action onFinished;

    protected override void Start()
    {
        base.Start();
    }

    protected void OnClickGetItNow()
    {
        var popupSystem = MonoSingleton<PopupSystem>.instance;
        // The teaser is popped first so it is not left under the new popup.
        popupSystem.Pop();
        var popup = popupSystem.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
        popup.Init("nag_teaser", null);
        popup.onFinished = onFinished;
        popupSystem.Push(popup);
    }

    protected override void OnClickBack()
    {
        DoBack();
    }

    protected override void DoBack()
    {
        MonoSingleton<PopupSystem>.instance.Pop();
        if (onFinished != null) {
            onFinished();
        }
    }
}
