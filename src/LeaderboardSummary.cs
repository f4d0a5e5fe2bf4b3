using Drasania.Net;
using UnityEngine;

/// <summary>
/// The top of a jam board in the player's division, with the player's own place: one line per
/// player ("1. name 0:41.250"). Refresh chooses the board; the board is fetched again once marked
/// out of date, a failed fetch after a pause.
/// </summary>
public class LeaderboardSummary : MonoBehaviour
{
	const int topCount = 3;
	const float retrySeconds = 10f;

	[SerializeField]
	UILabel summaryLabel;

	BoardId boardId;
	string fetchedBoardId;
	bool outOfDate = true;
	LeaderboardManager.CachedLeaderboard fetch;
	long? shownLocalScore;
	float nextTryTime;

	public void Refresh(BoardId boardId)
	{
		this.boardId = boardId;
		if (fetch == null && (outOfDate || GetBoardId() != fetchedBoardId))
		{
			Fetch();
		}
	}

	public void MarkOutOfDate()
	{
		outOfDate = true;
		nextTryTime = 0f;
	}

	public bool IsUpToDate()
	{
		return !outOfDate && fetch == null && GetBoardId() == fetchedBoardId;
	}

	/// <summary>
	/// True when the player's local best on the board changed since it was last fetched.
	/// </summary>
	public bool DidPlayerUploadNewScore()
	{
		return boardId != null && fetchedBoardId != null && GetLocalScore() != shownLocalScore;
	}

	string GetBoardId()
	{
		if (boardId == null)
		{
			return null;
		}
		JamManager jamManager = TurboNet.instance.jamManager;
		return jamManager == null ? boardId.id : boardId.GetDivisionId(jamManager.jamDivision.division);
	}

	long? GetLocalScore()
	{
		LocalScores scores = TurboNet.instance.GetLocalScores();
		LocalScores.Score score = scores == null ? null : scores.FindScore(boardId.id);
		return score == null ? (long?)null : score.score;
	}

	void Fetch()
	{
		if (!TurboNet.instance.IsAuthenticated())
		{
			return;
		}
		string id = GetBoardId();
		fetchedBoardId = id;
		shownLocalScore = GetLocalScore();
		outOfDate = false;
		fetch = TurboNet.instance.leaderboardManager.FetchWorldLeaderboard(id);
		fetch.onUpdate = board =>
		{
			fetch = null;
			Show(board);
		};
		fetch.onFail = status =>
		{
			fetch = null;
			outOfDate = true;
			nextTryTime = Time.realtimeSinceStartup + retrySeconds;
		};
		Show(fetch.Get());
	}

	void Show(Leaderboard board)
	{
		var list = board.GetSortedList();
		string me = TurboNet.instance.user == null ? null : TurboNet.instance.user.userId;
		string text = string.Empty;
		for (int i = 0; i < list.Count; i++)
		{
			if (i < topCount || list[i].userId == me)
			{
				string name = string.IsNullOrEmpty(list[i].username) ? list[i].name : list[i].username;
				text += (text.Length > 0 ? "\n" : string.Empty) + (i + 1) + ". " + name + " " + RaceTimeUtil.FormatScore(list[i].score, "N/A");
			}
		}
		summaryLabel.text = text;
	}

	void Update()
	{
		if (fetch != null)
		{
			fetch.Poll();
		}
		else if (boardId != null && (outOfDate || GetBoardId() != fetchedBoardId) && Time.realtimeSinceStartup >= nextTryTime)
		{
			Fetch();
		}
	}
}
