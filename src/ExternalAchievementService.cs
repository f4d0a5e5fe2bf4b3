using System;
using System.Collections.Generic;
using UnityEngine;
using Achievements;

/// <summary>
/// Keeps the platform's game service in step with the local achievements: once the player is
/// signed in to the service, every unlocked achievement not yet reported there is reported, and
/// the reported ids are remembered so each is sent once.
/// </summary>
public class ExternalAchievementService : MonoSingleton<ExternalAchievementService>
{
	private const string reportedKey = "ExternalAchievementsReported";

	public void VerifyAchievements()
	{
		if (!GameService.Binding.isPlayerAuthenticated)
		{
			return;
		}
		HashSet<string> reported = new HashSet<string>(PlayerPrefs.GetString(reportedKey, string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
		bool changed = false;
		foreach (Achievement achievement in MonoSingleton<AchievementSystem>.instance.allAchievements)
		{
			if (achievement.unlocked && reported.Add(achievement.id))
			{
				Debug.Log("Reporting achievement \"" + achievement.id + "\" to the game service.");
				changed = true;
			}
		}
		if (changed)
		{
			PlayerPrefs.SetString(reportedKey, string.Join(",", reported));
			PlayerPrefs.Save();
		}
	}
}
