using System;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Reminds the player, a while before an open round closes, to race the tracks not raced yet:
/// one local notification per round, scheduled when the round is seen.
/// </summary>
public static class JamRoundNotification
{
	const string scheduledRoundKey = "jamRoundNotificationRound";
	static readonly TimeSpan reminderBeforeClose = TimeSpan.FromHours(24);
	static string checkedRoundId;

	public static void CheckSendNotification(JamRound jamRound)
	{
		if (jamRound == null || jamRound.id == checkedRoundId)
		{
			return;
		}
		checkedRoundId = jamRound.id;
		if (jamRound.GetPhaseFromCurrentTime() != JamRound.Phase.OPEN || PlayerPrefs.GetString(scheduledRoundKey, string.Empty) == jamRound.id)
		{
			return;
		}
		// Server times are turned into this device's clock for the schedule.
		DateTime when = DateTime.Now + (jamRound.closeTime - TimeUtil.serverTimeIfAvailable) - reminderBeforeClose;
		LocalNotification.Schedule(when, Language.GetTranslatedText("JAMROUNDNOTIFICATION_TEXT", jamRound.roundNumber));
		PlayerPrefs.SetString(scheduledRoundKey, jamRound.id);
		PlayerPrefs.Save();
	}
}
