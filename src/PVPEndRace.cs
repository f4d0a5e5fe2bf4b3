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
		SetText(opponentNameLabel, opponent != null ? opponent.name : "?");
		SetText(opponentTimeLabel, opponent != null ? RaceTimeUtil.FormatTime(opponentTime, "DNF") : "-");
		// A new challenge has no one to beat yet, so no result is shown.
		SetText(resultLabel, isCreator && opponent == null ? string.Empty : Language.GetTranslatedText(won ? "RACERESULTVS_YOUWON" : "RACERESULTVS_YOULOST"));
	}

	private static void SetText(UILabel label, string text)
	{
		if (label != null)
		{
			label.text = text;
		}
	}

	private void OnClickRestart()
	{
		RaceResults.RestartTrack();
	}

	/// <summary>
	/// Reports the result, shares the taunt if one was typed, then finishes the challenge.
	/// </summary>
	private void OnClickSend()
	{
		ChallengeController controller = MonoSingleton<ChallengeController>.instance;
		bool? result = isCreator && opponent == null ? (bool?)null : won;
		controller.TrackFinishResult(result, playerTime.HasValue);
		string taunt = tauntInput != null ? tauntInput.value : string.Empty;
		string timeDiff = playerTime.HasValue && opponentTime.HasValue ? RaceTimeUtil.FormatTime(Mathf.Abs(playerTime.Value - opponentTime.Value)) : string.Empty;
		controller.ShareTaunt(taunt, opponent, trackName, result, RaceTimeUtil.FormatTime(playerTime), timeDiff, () => controller.FinishChallenge(taunt));
	}
}
