using System.Collections.Generic;

namespace Achievements
{
	/// <summary>
	/// One achievement as the definitions describe it. It unlocks once all its requirements hold at
	/// the same time, or directly through Unlock (purchases, gifts). title and description are
	/// translation keys; value is the score shown with the notification; fields carry the extra
	/// settings of rewards (wheelId, customizable, trackpack, parts, ...).
	/// </summary>
	public class Achievement
	{
		public string id;
		public List<Requirement> requirements = new List<Requirement>();
		public string purchaseKey;
		public Dictionary<string, object> fields = new Dictionary<string, object>();
		public string iconPrefab;
		public string title;
		public string description;
		public int value;

		public bool unlocked { get; internal set; }

		/// <summary>
		/// Does nothing when already unlocked. Otherwise the system records the unlock, shows it when
		/// displayMode asks for a notification, and checks the achievements that require this one.
		/// </summary>
		public void Unlock(DisplayMode displayMode)
		{
			if (unlocked)
			{
				return;
			}
			unlocked = true;
			AchievementSystem.instance.AchievementUnlocked(this, displayMode);
		}

		public void RequirementFulfilled(Requirement requirement, DisplayMode displayMode)
		{
			for (int i = 0; i < requirements.Count; i++)
			{
				if (!requirements[i].isFulfilled)
				{
					return;
				}
			}
			Unlock(displayMode);
		}
	}
}
