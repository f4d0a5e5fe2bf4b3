/*
 * Fades a label and its background in to show a message, then fades both out after the message's
 * duration plus the fade time. A new Show cancels any pending close, so the latest message gets
 * its full time.
 */
using UnityEngine;

public class TrackEditorTooltip : MonoBehaviour {
    const float fadeDuration = 0.5f;
    public UILabel label;
    public UISprite background;

    void Awake() {
        TweenAlpha.Begin(label.gameObject, 0, 0);
        TweenAlpha.Begin(background.gameObject, 0, 0);
    }

    public void Show(string message, float duration = 5) {
        label.text = message;
        TweenAlpha.Begin(label.gameObject, fadeDuration, 1);
        TweenAlpha.Begin(background.gameObject, fadeDuration, 1);
        CancelInvoke();
        Invoke("Close", duration + fadeDuration);
    }

    public void Hide() {
        CancelInvoke();
        Close();
    }

    void Close() {
        TweenAlpha.Begin(label.gameObject, fadeDuration, 0);
        TweenAlpha.Begin(background.gameObject, fadeDuration, 0);
    }
}
