namespace Achievements
{
	/// <summary>
	/// Holds once another achievement is unlocked; rewards use it to require a player level or a
	/// previous reward.
	/// </summary>
	public class UnlockedAchievementRequirement : Requirement
	{
		public readonly string achievementId;

		public UnlockedAchievementRequirement(string achievementId)
		{
			this.achievementId = achievementId;
			type = "achievement";
		}

		public override bool isFulfilled
		{
			get
			{
				Achievement achievement = AchievementSystem.instance.GetAchievement(achievementId);
				return achievement != null && achievement.unlocked;
			}
		}
	}
}
