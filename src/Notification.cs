/*
 * Three notification types extend a shared Notification base, which supplies the title and
 * description labels they fill. Each Reset override calls the base Reset first and then stops and
 * replays its animations, so a reused notification plays again from the start.
 * AchievementNotification shows translated achievement text and its value. PushNotification shows
 * its button only when it is given an action, and passes itself to that action when clicked.
 */
using UnityEngine;
using System;

public class AchievementNotification : Notification {

	[SerializeField] UILabel value;

	Animation achievementAnimation;
	private float waitDuration;

	void Awake () {
		achievementAnimation = GetComponent<Animation>();
	}

	public override void Reset () {
		base.Reset ();
		RestartAnimation(achievementAnimation);
	}

	void RestartAnimation(Animation animation) {
		// Stop before Play makes an animation that is already running rewind to its first frame
		// instead of carrying on.
		animation.Stop ();
		animation.Play();
	}
	
	public void SetAchievement(Achievements.Achievement achievement) {

		title.text = Language.GetTranslatedText(achievement.title);
		// MarkAsChanged makes NGUI rebuild the label with the new text.
		title.MarkAsChanged();

		description.text = Language.GetTranslatedText(achievement.description);
		description.MarkAsChanged();

		value.text = achievement.value.ToString();
		value.MarkAsChanged();
	}
}

public class DailyRocket : Notification {

	Animation[] animations;

	void Start () {
		// Passing true includes inactive children, so animations under currently hidden nodes are
		// also restarted by Reset.
		animations = GetComponentsInChildren<Animation>(true);
	}

	public void SetText(string text, string subText) {
		title.text = text;
		description.text = subText;
	}

	public override void Reset () {
		base.Reset ();
		// The null check covers a Reset that runs before Start has filled the array.
		for(int i = 0; animations != null && i < animations.Length; ++i) {
			var animation = animations [i];
			animation.Stop ();
			animation.Play ();
		}
	}

}

public class PushNotification : Notification {

	public Animation animation;
	public UITexture avatar;
	public GameObject buttonNode;
	public Action<PushNotification> buttonAction;

	public override void Reset () {
		base.Reset ();
		RestartAnimation(animation);
	}

	void RestartAnimation(Animation animation) {
		animation.Stop ();
		animation.Play();
	}

	public void SetPushNotification(string description, Action<PushNotification> buttonAction, Texture2D avatar) {
		this.description.text = description;
		this.buttonAction = buttonAction;
		// Without a new avatar, the texture shown last time is kept.
		if(avatar) {
			this.avatar.mainTexture = avatar;
		}

		// The button node is hidden when there is no action to run.
		buttonNode.SetActive (buttonAction != null);
	}

	public void OnClickButton () {
		if(buttonAction != null) {
			buttonAction (this);
		}
	}

}
