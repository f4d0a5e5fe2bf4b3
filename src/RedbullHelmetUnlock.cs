/*
 * Fills the labels with the translated title and description of the named achievement; the equip
 * button puts that reward's parts on the player's skin before closing the popup, and OK only
 * closes it.
 */
using Achievements;
using UnityEngine;

/// <summary>
/// Tells the player the division helmet is unlocked and offers to put it on.
/// </summary>
public class RedbullHelmetUnlock : Popup
{
	const string achievementId = "redbull_helmet";

	[SerializeField]
	private UILabel titleLabel;

	[SerializeField]
	private UILabel descriptionLabel;

	protected override void Start()
	{
		base.Start();
		Achievement achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(achievementId);
		titleLabel.text = Language.GetTranslatedText(achievement.title);
		descriptionLabel.text = Language.GetTranslatedText(achievement.description);
	}

	private void OnClickEquip()
	{
		Achievement achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(achievementId);
		// ToggleEquip takes the parts off a reward that is already worn, so it runs only when the
		// helmet is not equipped.
		if (!PvPRewards.IsEquipped(achievement))
		{
			PvPRewards.ToggleEquip(achievement);
		}
		MonoSingleton<PopupSystem>.instance.Pop();
	}

	private void OnClickOK()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
	}
}
