using UnityEngine;

/// <summary>
/// End of a challenge race: both riders' times, the player's best of this session and who won.
/// The player can race again while the clock lasts, or send the result (with an optional taunt).
/// </summary>
public class PVPEndRace : Menu
{
	[SerializeField] private UILabel trackLabel;
	[SerializeField] private UILabel playerNameLabel;
	[SerializeField] private UILabel playerTimeLabel;
	[SerializeField] private UILabel bestTimeLabel;
	[SerializeField] private UILabel opponentNameLabel;
	[SerializeField] private UILabel opponentTimeLabel;
	[SerializeField] private UILabel resultLabel;
	[SerializeField] private UIInput tauntInput;

	private Profile opponent;
	private string trackName;
	private float? playerTime;
	private float? opponentTime;
	private bool won;
	private bool isCreator;

	/// <summary>
	/// bestTime is null on the first race; opponent is null until someone has answered the
	/// challenge.
	/// </summary>
	public void Init(string trackName, Profile player, float? playerTime, float? bestTime, bool won, bool isCreator, Profile opponent, float? opponentTime)
	{
		this.trackName = trackName;
		this.playerTime = playerTime;
		this.opponentTime = opponentTime;
		this.won = won;
		this.isCreator = isCreator;
		this.opponent = opponent;

		SetText(trackLabel, trackName);
		SetText(playerNameLabel, player != null ? player.name : string.Empty);
		SetText(playerTimeLabel, RaceTimeUtil.FormatTime(playerTime, "DNF"));
		SetText(bestTimeLabel, bestTime.HasValue ? RaceTimeUtil.FormatTime(bestTime) : string.Empty);
		SetText(opponentNameLabel, opponent != null ? opponent.name : "Random");
		SetText(opponentTimeLabel, isCreator ? "-" : RaceTimeUtil.FormatTime(opponentTime, "DNF"));
		// The creator races first, so there is no one to beat yet and no result is shown.
		SetText(resultLabel, isCreator ? string.Empty : Language.GetTranslatedText(playerTime.HasValue && playerTime == opponentTime ? "PVPRESULTS_DRAW" : won ? "RACERESULTVS_YOUWON" : "RACERESULTVS_YOULOST"));
	}

	private static void SetText(UILabel label, string text)
	{
		if (label != null)
		{
			label.text = text;
		}
	}

	/// <summary>
	/// The run's score is kept once the level is finished, a few seconds after the finish line;
	/// until then the buttons wait.
	/// </summary>
	private static bool ready
	{
		get { return MonoSingleton<LogicSystem>.instance.isLevelFinished; }
	}

	private void OnClickRestart()
	{
		if (ready)
		{
			RaceResults.RestartTrack();
		}
	}

	/// <summary>
	/// Reports the result, shares the taunt if one was typed, then finishes the challenge.
	/// </summary>
	private void OnClickSend()
	{
		if (!ready)
		{
			return;
		}
		ChallengeController controller = MonoSingleton<ChallengeController>.instance;
		bool? result = isCreator ? (bool?)null : won;
		controller.TrackFinishResult(result, playerTime.HasValue);
		string taunt = tauntInput != null ? tauntInput.value : string.Empty;
		string timeDiff = playerTime.HasValue && opponentTime.HasValue ? RaceTimeUtil.FormatTime(Mathf.Abs(playerTime.Value - opponentTime.Value)) : string.Empty;
		controller.ShareTaunt(taunt, opponent, trackName, result, RaceTimeUtil.FormatTime(playerTime), timeDiff, () => controller.FinishChallenge(taunt));
	}
}
