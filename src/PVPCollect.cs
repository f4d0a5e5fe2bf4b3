using System;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Shows the experience a round earned and the player's level after it. A watched rewarded video
/// doubles the experience once (ChallengeController.AwardXPBoost). Continue (or back) runs
/// continueAction, or just closes without one.
/// </summary>
public class PVPCollect : Popup
{
	const float videoBoostMultiplier = 2f;

	[SerializeField]
	private UILabel titleLabel;

	[SerializeField]
	private UILabel experienceLabel;

	[SerializeField]
	private UILabel levelLabel;

	[SerializeField]
	private UIProgressBar levelProgress;

	[SerializeField]
	private GameObject boostButton;

	public Action continueAction;

	private bool boosted;

	public void Setup(ChallengeManager.PurchaseReward reward)
	{
		titleLabel.text = Language.GetTranslatedText(reward.won ? "PVPCOLLECT_WON" : "PVPCOLLECT_REWARD");
		experienceLabel.text = Language.GetTranslatedText("PVPCOLLECT_EXPERIENCE", reward.experience);
		levelLabel.text = Language.GetTranslatedText("PVPCOLLECT_LEVEL", reward.newLevel, Mathf.RoundToInt(reward.newLevelProgress * 100));
		levelProgress.value = reward.newLevelProgress;
		boostButton.SetActive(!boosted && reward.experience > 0 && MonoSingleton<AdManager>.instance.hasRewardedVideo);
	}

	private void OnClickBoost()
	{
		boostButton.SetActive(false);
		MonoSingleton<AdManager>.instance.ShowRewardedVideo(success =>
		{
			if (!success)
			{
				return;
			}
			boosted = true;
			MonoSingleton<ChallengeController>.instance.AwardXPBoost(videoBoostMultiplier, reward =>
			{
				PublicProfile me = PublicProfile.GetMe();
				me.level = reward.newLevel;
				me.paragon = reward.newParagon;
				me.levelProgress = reward.newLevelProgress;
				me.UpdateModificationDateAndSave();
				Setup(reward);
			});
		});
	}

	private void OnClickContinue()
	{
		if (continueAction != null)
		{
			continueAction();
		}
		else
		{
			base.DoBack();
		}
	}

	/// <summary>
	/// Leaving counts as continuing, so the challenge flow goes on.
	/// </summary>
	protected override void OnClickBack()
	{
		OnClickContinue();
	}

	protected override void DoBack()
	{
		OnClickContinue();
	}
}
