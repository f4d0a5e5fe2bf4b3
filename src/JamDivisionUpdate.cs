/*
 * Shows the result of a division change. Init picks one of two DivInfo panels, fills in its old
 * and new division numbers and the matching texts, and shows only that panel. OnEnter plays that
 * panel's animation after 1.5 seconds. OnClickOK closes the popup and may then push an achievement
 * unlock popup.
 */
using System;
using UnityEngine;

public class JamDivisionUpdate : Popup
{
	[Serializable]
	public class DivInfo
	{
		public GameObject divRoot;

		public Animation divAnim;

		public UILabel oldDivisionLabel;

		public UILabel newDivisionLabel;
	}

	public UILabel titleLabel;

	public UILabel descriptionLabel;

	/// <summary>
	/// Needs at least two entries: index 0 for the qualified case and index 1 for the unqualified
	/// one.
	/// </summary>
	public JamDivisionUpdate.DivInfo[] divInfo;

	private int divIndex;

	public void Init(int oldDivision, int newDivision)
	{
		// A new division number equal to or lower than the old one counts as qualified and uses
		// panel 0.
		if (newDivision <= oldDivision)
		{
			this.divIndex = 0;
			this.titleLabel.text = Language.GetTranslatedText("JAMDIVISIONUPDATE_QUALIFIED_TITLE");
			this.descriptionLabel.text = Language.GetTranslatedText("JAMDIVISIONUPDATE_QUALIFIED_DESCRIPTION", new object[]
			{
				newDivision
			});
		}
		else
		{
			this.divIndex = 1;
			this.titleLabel.text = Language.GetTranslatedText("JAMDIVISIONUPDATE_UNQUALIFIED_TITLE");
			this.descriptionLabel.text = Language.GetTranslatedText("JAMDIVISIONUPDATE_UNQUALIFIED_DESCRIPTION", new object[]
			{
				newDivision
			});
		}
		this.divInfo[this.divIndex].oldDivisionLabel.text = oldDivision.ToString();
		this.divInfo[this.divIndex].newDivisionLabel.text = newDivision.ToString();
		this.divInfo[0].divRoot.gameObject.SetActive(false);
		this.divInfo[1].divRoot.gameObject.SetActive(false);
		this.divInfo[this.divIndex].divRoot.gameObject.SetActive(true);
	}

	public override void OnEnter()
	{
		// StartAnim runs through Unity's Invoke and reads the divIndex that Init set.
		base.Invoke("StartAnim", 1.5f);
	}

	private void StartAnim()
	{
		this.divInfo[this.divIndex].divAnim.Play();
	}

	private void OnClickOK()
	{
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		Achievements.Achievement achievement = achievementSystem.GetAchievement("redbull_helmet");
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		// This popup is popped first, so the unlock popup pushed below goes on top of whatever was
		// beneath it.
		popupSystem.Pop(null);
		if (achievement.unlocked)
		{
			string key = "did_show_redbull_helmet";
			bool alreadyShown = achievementSystem.GetVariable<bool>(key, false);
			// Skips the unlock popup when it was shown before or the reward is already equipped.
			alreadyShown |= PvPRewards.IsEquipped(achievement);
			if (!alreadyShown)
			{
				achievementSystem.SetVariable<bool>(key, true);
				achievementSystem.MarkVariableAsPersisting(key, Achievements.MergeOperator.Max);
				// Saved before the popup is pushed, so the flag stays set even if the game closes
				// while the popup is open.
				achievementSystem.Save();
				RedbullHelmetUnlock popup = popupSystem.CreatePopup<RedbullHelmetUnlock>("RedBullHelmetUnlocked");
				popupSystem.Push(new Popup[]
				{
					popup
				});
			}
		}
	}
}
