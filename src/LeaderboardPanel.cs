using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// One scrolling list of a leaderboard page. Rows are gathered with Clear and the Insert calls
/// (chained), then shown by ApplyChanges, best score first and players without a score last.
/// Scrolling to the end of a longer-than-view list asks for more through onLoadMoreRequest.
/// </summary>
public class LeaderboardPanel : MonoBehaviour
{
	public enum Type
	{
		Career,
		Jam,
		JamCombined
	}

	class Row
	{
		public string userId;
		public string name;
		public string username;
		public string facebookId;
		public string twitterId;
		public string twitterHandle;
		public long? score;
		public LeaderboardItem.ItemType type;
		public bool isFriend;
	}

	[SerializeField]
	LeaderboardItem itemTemplate;

	[SerializeField]
	UIScrollView scrollView;

	[SerializeField]
	UIGrid grid;

	[SerializeField]
	UILabel messageLabel;

	[SerializeField]
	GameObject retryPanel;

	[SerializeField]
	GameObject friendFinder;

	public Type type;
	public bool enablePlay = true;
	public Action<Leaderboard> onLoadMoreRequest;

	readonly List<Row> rows = new List<Row>();
	readonly List<LeaderboardItem> items = new List<LeaderboardItem>();
	bool showNotPlayedYet;
	bool showMessageIfEmpty;
	bool showFriendFinder;
	bool loadMoreRequested;

	public Leaderboard lastRemoteLeaderboard { get; private set; }

	public bool isShowingRetry
	{
		get { return retryPanel.activeSelf; }
	}

	public void Init()
	{
		itemTemplate.gameObject.SetActive(false);
		retryPanel.SetActive(false);
		messageLabel.gameObject.SetActive(false);
		friendFinder.SetActive(false);
	}

	/// <summary>
	/// Shows or hides the panel, animated unless instant; nothing happens when already so.
	/// </summary>
	public void SetLeaderboardActive(bool active, bool instant = false)
	{
		if (gameObject.activeSelf == active)
		{
			return;
		}
		if (active)
		{
			gameObject.SetActive(true);
			if (!instant)
			{
				MenuAnimation.PlayAnimations(gameObject, MenuAnimation.Direction.PushIn);
			}
		}
		else if (instant)
		{
			gameObject.SetActive(false);
		}
		else
		{
			MenuAnimation.PlayAnimations(gameObject, MenuAnimation.Direction.PopOut, 0f, new EventDelegate(() => gameObject.SetActive(false)));
		}
	}

	public LeaderboardPanel Clear()
	{
		rows.Clear();
		lastRemoteLeaderboard = null;
		showNotPlayedYet = false;
		showMessageIfEmpty = false;
		showFriendFinder = false;
		return this;
	}

	/// <summary>
	/// Adds the board's scores; a player already listed (an earlier page) is not added again.
	/// </summary>
	public LeaderboardPanel InsertRemoteBoard(Leaderboard board)
	{
		lastRemoteLeaderboard = board;
		loadMoreRequested = false;
		TurboNet net = TurboNet.instance;
		string me = net.user == null ? null : net.user.userId;
		foreach (Highscore h in board.GetSortedList())
		{
			if (rows.Any(r => r.userId == h.userId && (r.userId != null || r.type == LeaderboardItem.ItemType.MYSELF)))
			{
				continue;
			}
			bool facebookFriend = h.facebookId != null && net.facebookFriendManager != null && net.facebookFriendManager.isUpdated && net.facebookFriendManager.friends.ContainsKey(h.facebookId);
			bool twitterFriend = h.twitterId != null && net.twitterFriendManager != null && net.twitterFriendManager.isUpdated && net.twitterFriendManager.friends.ContainsKey(h.twitterId);
			rows.Add(new Row
			{
				userId = h.userId,
				name = h.name,
				username = h.username,
				facebookId = h.facebookId,
				twitterId = h.twitterId,
				twitterHandle = h.twitterHandle,
				score = h.score,
				type = h.userId == me ? LeaderboardItem.ItemType.MYSELF : facebookFriend ? LeaderboardItem.ItemType.FACEBOOK_FRIEND
					: twitterFriend ? LeaderboardItem.ItemType.TWITTER_FOLLOWING : LeaderboardItem.ItemType.OTHER,
				isFriend = facebookFriend || twitterFriend || (h.userId != null && net.followManager != null && net.followManager.IsFollowing(h.userId))
			});
		}
		return this;
	}

	/// <summary>
	/// Lists the player with the local best score when the board lacks the player, or has a
	/// worse score for the player; without a local score the player is listed without a time.
	/// </summary>
	public LeaderboardPanel InsertMissingSelf(LocalScores.Score localScore)
	{
		long? score = localScore == null ? (long?)null : localScore.score;
		Row self = rows.FirstOrDefault(r => r.type == LeaderboardItem.ItemType.MYSELF);
		if (self == null)
		{
			PublicProfile me = PublicProfile.GetMe();
			rows.Add(new Row { userId = me.userId, username = me.name, facebookId = me.facebookId, twitterId = me.twitterId, twitterHandle = me.twitterHandle, score = score, type = LeaderboardItem.ItemType.MYSELF });
		}
		else if (score != null && (self.score == null || score < self.score))
		{
			self.score = score;
		}
		return this;
	}

	/// <summary>
	/// Lists the Facebook friends that have no score on the board.
	/// </summary>
	public LeaderboardPanel InsertMissingFacebookFriends()
	{
		FacebookFriendManager friends = TurboNet.instance.facebookFriendManager;
		if (friends != null && friends.isUpdated)
		{
			foreach (KeyValuePair<string, string> friend in friends.friends)
			{
				if (!rows.Any(r => r.facebookId == friend.Key))
				{
					rows.Add(new Row { facebookId = friend.Key, name = friend.Value, type = LeaderboardItem.ItemType.FACEBOOK_FRIEND, isFriend = true });
				}
			}
		}
		return this;
	}

	/// <summary>
	/// Made-up Facebook and Twitter friends without scores, when the debug settings ask for them.
	/// </summary>
	public LeaderboardPanel InsertTestData(int facebookCount, int twitterCount)
	{
		DebugSettings settings = DebugSettings.instance;
		for (int i = 0; settings.insertLeaderboardFacebookTestData && i < facebookCount; i++)
		{
			rows.Add(new Row { facebookId = "test-facebook-" + i, name = "Facebook Friend " + (i + 1), type = LeaderboardItem.ItemType.FACEBOOK_FRIEND, isFriend = true });
		}
		for (int i = 0; settings.insertLeaderboardTwitterTestData && i < twitterCount; i++)
		{
			rows.Add(new Row { twitterId = "test-twitter-" + i, twitterHandle = "test" + i, name = "Twitter Friend " + (i + 1), type = LeaderboardItem.ItemType.TWITTER_FOLLOWING, isFriend = true });
		}
		return this;
	}

	public LeaderboardPanel ShowNotPlayedYet(bool show)
	{
		showNotPlayedYet = show;
		return this;
	}

	public LeaderboardPanel ShowMessageIfEmpty(bool show)
	{
		showMessageIfEmpty = show;
		return this;
	}

	public LeaderboardPanel ShowFriendFinder(bool show)
	{
		showFriendFinder = show;
		return this;
	}

	public void ShowRetry(bool show)
	{
		retryPanel.SetActive(show);
	}

	/// <summary>
	/// Shows the gathered rows (ranked from 1), reusing the rows already made; scrolls back to
	/// the top when asked.
	/// </summary>
	public void ApplyChanges(bool scrollToTop)
	{
		List<Row> ordered = rows.Where(r => r.score != null).OrderBy(r => r.score.Value).Concat(rows.Where(r => r.score == null)).ToList();
		while (items.Count < ordered.Count)
		{
			LeaderboardItem item = GameObjectTools.Instantiate<LeaderboardItem>(itemTemplate.gameObject);
			GameObjectTools.AddChild(grid.transform, item.transform);
			items.Add(item);
		}
		for (int i = 0; i < items.Count; i++)
		{
			items[i].gameObject.SetActive(i < ordered.Count);
			if (i < ordered.Count)
			{
				Show(items[i], ordered[i], i);
			}
		}
		messageLabel.gameObject.SetActive(showMessageIfEmpty && ordered.Count == 0);
		if (messageLabel.gameObject.activeSelf)
		{
			messageLabel.text = Language.GetTranslatedText("TRACKLEADERBOARD_EMPTY");
		}
		friendFinder.SetActive(showFriendFinder);
		grid.Reposition();
		scrollView.UpdatePosition();
		if (scrollToTop)
		{
			ScrollToTopInstant();
		}
	}

	void Show(LeaderboardItem item, Row row, int index)
	{
		bool combined = type == Type.JamCombined;
		item.userId = row.userId;
		item.type = row.type;
		item.score = row.score;
		item.facebookId = row.facebookId;
		item.twitterId = row.twitterId;
		item.twitterHandle = row.twitterHandle;
		item.isFriend = row.isFriend;
		item.rank = (uint)(index + 1);
		float? time = row.score == null ? (float?)null : row.score.Value / 100000f;
		item.SetNameAndTime(row.name, row.username, time, showNotPlayedYet, uint.MaxValue, combined);
		item.playButtonEnabled = enablePlay && !combined;
		item.watchButtonEnabled = !combined && row.score != null;
		item.deleteButtonEnabled = false;
	}

	public void ScrollToTopInstant()
	{
		scrollView.JumpToHead();
	}

	public void RestrictWithinBounds(bool instant)
	{
		scrollView.RestrictWithinBounds(instant);
	}

	/// <summary>
	/// Asks once per page for more when the end of a list taller than the view comes into view.
	/// </summary>
	void Update()
	{
		if (onLoadMoreRequest == null || loadMoreRequested || lastRemoteLeaderboard == null)
		{
			return;
		}
		Bounds b = scrollView.bounds;
		Vector4 clip = scrollView.panel.finalClipRegion;
		if (b.size.y > clip.w && b.min.y >= clip.y - clip.w * 0.5f)
		{
			loadMoreRequested = true;
			onLoadMoreRequest(lastRemoteLeaderboard);
		}
	}

	/// <summary>
	/// Races (or watches) the chosen players' replays on the board: Jam mode on a jam track, else
	/// replay attack. A player without a score has no replay, so the race starts without one.
	/// </summary>
	public static void WatchOrPlay(ReplayDownloader replayDownloader, TrackDescriptor track, string boardId, List<Profile> profiles, LeaderboardItem.ItemType type, long? score, GameSystemSettings settings)
	{
		GameSystem.GameMode mode = track.isJamTrack ? GameSystem.GameMode.Jam : GameSystem.GameMode.ReplayAttack;
		settings.isPlayingAgainstMyself = type == LeaderboardItem.ItemType.MYSELF && !settings.isWatchingReplay;
		settings.isPlayingMultiplePeople = profiles.Count > 1;
		if (score == null && profiles.Count == 1)
		{
			if (!settings.isWatchingReplay)
			{
				GameSystem.StartLevel(mode, track, settings, new OpponentDetails[0]);
			}
		}
		else if (profiles.Count == 1)
		{
			replayDownloader.DownloadAndPlayReplay(track, boardId, profiles[0], settings, mode, false, null, null, null, null, true);
		}
		else
		{
			replayDownloader.DownloadAndPlayReplays(mode, track, boardId, profiles.ToArray(), settings, null, null, true);
		}
	}
}
