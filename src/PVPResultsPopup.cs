using System;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// The last round of a match: both players' times (a race not finished shows its distance), who
/// won, and the match record. Continue goes on to collecting the reward, Watch plays both replays,
/// and leaving ends the visit to the match. The popup closes itself before each of them.
/// </summary>
public class PVPResultsPopup : Popup
{
	[SerializeField]
	private UILabel titleLabel;

	[SerializeField]
	private UILabel myNameLabel;

	[SerializeField]
	private UILabel myTimeLabel;

	[SerializeField]
	private UILabel opponentNameLabel;

	[SerializeField]
	private UILabel opponentTimeLabel;

	[SerializeField]
	private UILabel recordLabel;

	private Action onContinue;
	private Action onWatchReplay;
	private Action onClose;

	public void Setup(ChallengeResults results, Profile me, Profile opponent, Action onContinue, Action onWatchReplay, Action onClose)
	{
		this.onContinue = onContinue;
		this.onWatchReplay = onWatchReplay;
		this.onClose = onClose;
		titleLabel.text = Language.GetTranslatedText(!results.won.HasValue ? "PVPRESULTS_DRAW" : results.won.Value ? "PVPRESULTS_WON" : "PVPRESULTS_LOST");
		myNameLabel.text = me.name;
		opponentNameLabel.text = opponent == null ? "Random" : opponent.name;
		myTimeLabel.text = FormatRun(results.myScore, results.myDistance);
		opponentTimeLabel.text = FormatRun(results.opponentScore, results.opponentDistance);
		recordLabel.text = string.Format(Language.GetTranslatedText("ACTIVECHALLENGES_RECORD"), results.wins, results.losses);
	}

	private static string FormatRun(long? score, long distance)
	{
		return score.HasValue ? RaceTimeUtil.FormatScore(score) : Language.GetTranslatedText("PVPRESULTS_DNF", distance);
	}

	private void Close(Action then)
	{
		MonoSingleton<PopupSystem>.instance.Pop();
		if (then != null)
		{
			then();
		}
	}

	private void OnClickContinue()
	{
		Close(onContinue);
	}

	private void OnClickWatchReplay()
	{
		Close(onWatchReplay);
	}

	protected override void OnClickBack()
	{
		Close(onClose);
	}

	protected override void DoBack()
	{
		Close(onClose);
	}
}
