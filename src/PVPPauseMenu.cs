using UnityEngine;

/// <summary>
/// Pause menu of a challenge race: shows the time to beat, and resumes, restarts or gives up
/// (which counts as not finished).
/// </summary>
public class PVPPauseMenu : Menu
{
	[SerializeField] private UILabel timeToBeatLabel;

	/// <summary>
	/// Null when there is no opponent replay yet; the label then stays empty.
	/// </summary>
	public void Setup(float? opponentFinishTime)
	{
		if (timeToBeatLabel != null)
		{
			timeToBeatLabel.text = opponentFinishTime.HasValue ? RaceTimeUtil.FormatTime(opponentFinishTime, "-") : string.Empty;
		}
	}

	private void OnClickResume()
	{
		MonoSingleton<MenuSystem>.instance.Pop();
	}

	private void OnClickRestart()
	{
		RaceResults.RestartTrack();
	}

	private void OnClickExit()
	{
		MonoSingleton<GameSystem>.instance.SendChallengeDNF(false);
		RaceResults.ExitToMenu();
	}
}
