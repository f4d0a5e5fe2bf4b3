/*
 * Drives a bike-requirements panel. It shows a one-based bike number and lists, one per line, the
 * translated descriptions of the required achievements that are still locked.
 */
using UnityEngine;

public class BikeRequirements : MonoBehaviour
{
	public UILabel lblBikeNumber;
	public Transform bikePosition;
	public UILabel lblRequirements;

	[HideInInspector]
	public MenuBike bike;
	
	int m_bikeNumber;
	public int bikeNumber
	{
		get { return m_bikeNumber; }
		set 
		{ 
			m_bikeNumber = value;
			// The stored number is zero-based, so a value of 0 displays as "#1".
			lblBikeNumber.text = "#" + (m_bikeNumber+1);
		}
	}

	void LateUpdate()
	{
		// Runs every LateUpdate so the bike's render order follows the number label.
		if (bike != null)
			bike.SetRenderOrderTarget(lblBikeNumber);
	}

	/// <summary>
	/// Only UnlockedAchievementRequirement entries are checked; other requirement types add
	/// nothing. When every required achievement is unlocked, the label is set to an empty string.
	/// </summary>
	public void ShowAchievements(Achievements.Achievement achievement)
	{
		string message = string.Empty;
		
		if (achievement == null)
		{
			Debug.LogError("Achievement doesn't exist");
			// Returning here leaves the previous requirement text on the label.
			return;
		}
		
		for (int i = 0; i < achievement.requirements.Count; i++)
		{
			Achievements.Requirement requirement = achievement.requirements[i];
			
			if (requirement is Achievements.UnlockedAchievementRequirement)
			{
				Achievements.UnlockedAchievementRequirement unlockedAchievementRequirement = (Achievements.UnlockedAchievementRequirement)requirement;			
				Achievements.Achievement unlockedRequiredAchievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(unlockedAchievementRequirement.achievementId);

				if (unlockedRequiredAchievement.unlocked == false)
				{
					// A newline goes only between entries, so the text has no leading or trailing
					// break.
					if (message != string.Empty)
						message += "\n";
					
					message += 
						Language.GetTranslatedText(unlockedRequiredAchievement.description);
				}
			}
		}
		
		lblRequirements.text = message;
	}
}
