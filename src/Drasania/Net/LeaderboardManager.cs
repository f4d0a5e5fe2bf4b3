using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// Fetches boards and uploads the player's scores. A score added with AddScore waits in the
	/// process queue while the player's following board is fetched (to learn which players it
	/// passed), then in the upload queue while sethighscore (and the replay blob) is sent. A
	/// better score on the same board replaces the pending work for it. A request that fails or
	/// stays unanswered is sent again from Poll: one request at most every retrySeconds, and the
	/// same task at most every taskRetrySeconds. Boards returned include the player's local score
	/// where the server does not have it yet.
	/// </summary>
	public class LeaderboardManager : Pollable
	{
		const double retrySeconds = 10;
		const double taskRetrySeconds = 30;
		const int worldPageSize = 20;

		/// <summary>
		/// A score on its way to the server.
		/// </summary>
		public class ScoreTask
		{
			public readonly string[] boardIds;
			public readonly string[] boardNames;
			public readonly string blobFilePath;
			public readonly long score;
			public readonly long? secondaryScore;
			public readonly IList<string> playedUserIds;
			public readonly Dictionary<string, string> properties;
			public readonly string scoreId = UUID.Generate();
			public string[] passedUserIds;
			public bool isUploading;
			public DateTime latestRetry;
			internal int attempt;

			public ScoreTask(string[] boardIds, string[] boardNames, string blobFilePath, long score, long? secondaryScore, IList<string> playedUserIds, Dictionary<string, string> properties)
			{
				this.boardIds = boardIds;
				this.boardNames = boardNames;
				this.blobFilePath = blobFilePath;
				this.score = score;
				this.secondaryScore = secondaryScore;
				this.playedUserIds = playedUserIds;
				this.properties = properties;
			}
		}

		/// <summary>
		/// A board (the player's friends, or one page of everybody) being fetched. Get gives the
		/// latest copy known at once: the one fetched before, with the local score inserted.
		/// </summary>
		public class CachedLeaderboard : Cached<Leaderboard>
		{
			readonly LeaderboardManager manager;
			readonly string boardId;
			readonly bool world;
			readonly string cursor;
			readonly long? previousWorst;

			internal CachedLeaderboard(LeaderboardManager manager, string boardId, bool world, string cursor, long? previousWorst)
				: base(null, false, FileCacheType.JSON, 0)
			{
				this.manager = manager;
				this.boardId = boardId;
				this.world = world;
				this.cursor = cursor;
				this.previousWorst = previousWorst;
				client = manager.CreateClient();
				Leaderboard known;
				if (cursor != null || !manager.boards.TryGetValue(key, out known))
				{
					known = new Leaderboard(boardId, null, null);
				}
				item = manager.InsertLocalScore(known, previousWorst);
				StartFetch();
			}

			string key
			{
				get { return (world ? "world:" : "friend:") + boardId; }
			}

			protected override void Fetch(Action<object> onData, Client.RequestFailedDelegate onFailure)
			{
				Action<Leaderboard> onBoard = board => onData(board);
				var authenticated = client as AuthenticatedClient;
				if (world)
				{
					client.GetLeaderboard(boardId, cursor, worldPageSize, onBoard, onFailure);
				}
				else if (authenticated != null)
				{
					authenticated.GetFollowingLeaderboard(boardId, onBoard, onFailure);
				}
				else
				{
					FacebookFriendManager friends = manager.facebookFriendManager;
					client.GetFriendLeaderboard(boardId, friends == null ? null : friends.facebookIds, null, null, null, onBoard, onFailure);
				}
			}

			protected override Leaderboard Parse(object data)
			{
				Leaderboard board = manager.InsertLocalScore((Leaderboard)data, previousWorst);
				board.isFetched = true;
				if (cursor == null)
				{
					manager.boards[key] = board;
				}
				return board;
			}
		}

		readonly string game;
		readonly string version;
		readonly string platform;
		readonly string protocolVersion;
		readonly User user;
		readonly Client client;
		readonly List<ScoreTask> processQueue = new List<ScoreTask>();
		readonly List<ScoreTask> uploadQueue = new List<ScoreTask>();
		readonly Dictionary<string, Leaderboard> boards = new Dictionary<string, Leaderboard>();
		FacebookFriendManager friendManager;
		FollowManager follows;

		public DateTime timeOfLastRequest;
		public LocalScores localScores { get; private set; }

		/// <summary>
		/// Without a player only boards can be fetched, and scores stay local.
		/// </summary>
		public LeaderboardManager(string game, string version, string platform, string protocolVersion, User user, LocalScores localScores)
		{
			this.game = game;
			this.version = version;
			this.platform = platform;
			this.protocolVersion = protocolVersion;
			this.user = user;
			this.localScores = localScores ?? new LocalScores();
			client = CreateClient();
		}

		public FacebookFriendManager facebookFriendManager
		{
			get { return friendManager; }
			set
			{
				friendManager = value;
				var authenticated = client as AuthenticatedClient;
				if (authenticated != null)
				{
					authenticated.facebookFriendManager = value;
				}
			}
		}

		public FollowManager followManager
		{
			get { return follows; }
			set
			{
				follows = value;
				var authenticated = client as AuthenticatedClient;
				if (authenticated != null)
				{
					authenticated.followManager = value;
				}
			}
		}

		public int processQueueSize
		{
			get { return processQueue.Count; }
		}

		public int uploadQueueSize
		{
			get { return uploadQueue.Count; }
		}

		Client CreateClient()
		{
			if (user == null)
			{
				return new Client(game, version, platform, protocolVersion);
			}
			return new AuthenticatedClient(game, version, platform, protocolVersion, user) { facebookFriendManager = friendManager, followManager = follows };
		}

		public CachedLeaderboard FetchFriendLeaderboard(string boardId)
		{
			return new CachedLeaderboard(this, boardId, false, null, null);
		}

		/// <summary>
		/// The first page of everybody's scores.
		/// </summary>
		public CachedLeaderboard FetchWorldLeaderboard(string boardId)
		{
			return new CachedLeaderboard(this, boardId, true, null, null);
		}

		/// <summary>
		/// The page after the given one (by its cursor).
		/// </summary>
		public CachedLeaderboard FetchNextLeaderboard(Leaderboard page)
		{
			return new CachedLeaderboard(this, page.boardId, true, page.cursor, page.worstScore);
		}

		/// <summary>
		/// A copy of the board with the player's local score in it, where the score is better than
		/// the player's entry there (which is then dropped) and falls on this page: after the
		/// previous page's worst score, and within this page unless it is the last.
		/// </summary>
		Leaderboard InsertLocalScore(Leaderboard board, long? previousWorst)
		{
			var copy = new Leaderboard(board.boardId, new List<Highscore>(board.highscores), board.cursor) { isFetched = board.isFetched };
			LocalScores.Score local = localScores.FindScore(board.boardId);
			string userId = user == null ? null : user.userId;
			Highscore mine = copy.highscores.FirstOrDefault(h => h.userId == userId);
			if (local == null || (mine != null && mine.score <= local.score))
			{
				return copy;
			}
			copy.highscores.RemoveAll(h => h.userId == userId);
			long? worst = copy.worstScore;
			if ((previousWorst == null || local.score > previousWorst) && (copy.cursor == null || (worst != null && local.score <= worst)))
			{
				copy.highscores.Add(user == null ? new Highscore { score = local.score, secondaryScore = local.secondaryScore }
					: new Highscore { userId = user.userId, username = user.username, name = user.name, score = local.score, secondaryScore = local.secondaryScore });
			}
			return copy;
		}

		/// <summary>
		/// Keeps the score among the local scores and, when it is the player's best on its board,
		/// starts uploading it (dropping the pending work for a worse one). Returns the task, or
		/// null when there is nothing to upload.
		/// </summary>
		public ScoreTask AddScore(string[] boardIds, string[] boardNames, string blobFilePath, long score, long? secondaryScore, IList<string> playedUserIds, Dictionary<string, string> properties)
		{
			if (localScores.AddScore(boardIds, boardNames, blobFilePath, score, secondaryScore, playedUserIds, properties) == null || user == null)
			{
				return null;
			}
			processQueue.RemoveAll(t => t.boardIds[0] == boardIds[0]);
			uploadQueue.RemoveAll(t => t.boardIds[0] == boardIds[0]);
			var task = new ScoreTask(boardIds, boardNames, blobFilePath, score, secondaryScore, playedUserIds, properties);
			processQueue.Add(task);
			Send(task);
			return task;
		}

		public void Poll()
		{
			client.Poll();
			DateTime now = DateTime.UtcNow;
			if (TimeUtil.IsUpToDate(now, timeOfLastRequest, retrySeconds))
			{
				return;
			}
			ScoreTask due = processQueue.Concat(uploadQueue).FirstOrDefault(t => !TimeUtil.IsUpToDate(now, t.latestRetry, taskRetrySeconds));
			if (due != null)
			{
				Send(due);
			}
		}

		/// <summary>
		/// Sends the task's current step; replies to earlier sends, or for a dropped task, are
		/// ignored.
		/// </summary>
		void Send(ScoreTask task)
		{
			timeOfLastRequest = task.latestRetry = DateTime.UtcNow;
			int attempt = ++task.attempt;
			Func<bool> current = () => attempt == task.attempt && (processQueue.Contains(task) || uploadQueue.Contains(task));
			Client.RequestFailedDelegate onFailure = (status, errorMessage) =>
			{
				if (current() && !IsWorthRetrying(status))
				{
					Finish(task);
				}
			};
			var authenticated = (AuthenticatedClient)client;
			if (!task.isUploading)
			{
				authenticated.GetFollowingLeaderboard(task.boardIds[0], board =>
				{
					if (current())
					{
						Upload(task, board);
					}
				}, onFailure);
			}
			else
			{
				byte[] blob = task.blobFilePath != null && File.Exists(task.blobFilePath) ? File.ReadAllBytes(task.blobFilePath) : null;
				AuthenticatedClient.RequestSucceededDelegate done = () =>
				{
					if (current())
					{
						Finish(task);
					}
				};
				authenticated.SetHighscore(task.boardIds, task.boardNames, task.score, task.secondaryScore, task.passedUserIds, task.playedUserIds == null ? null : task.playedUserIds.ToArray(),
					task.properties, blob, task.scoreId, done, onFailure, done);
			}
		}

		/// <summary>
		/// Works out the players the score passes (those it beats that the player's previous best
		/// on the board did not, in the board's order), then sends it; a score no better than that
		/// best is dropped.
		/// </summary>
		void Upload(ScoreTask task, Leaderboard board)
		{
			Highscore mine = board.GetScore(user.userId);
			if (mine != null && mine.score <= task.score)
			{
				Finish(task);
				return;
			}
			string[] passed = board.highscores
				.Where(h => h.userId != user.userId && task.score < h.score && (mine == null || h.score <= mine.score))
				.Select(h => h.userId).ToArray();
			task.passedUserIds = passed.Length > 0 ? passed : null;
			task.isUploading = true;
			processQueue.Remove(task);
			uploadQueue.Add(task);
			Send(task);
		}

		void Finish(ScoreTask task)
		{
			processQueue.Remove(task);
			uploadQueue.Remove(task);
			if (task.blobFilePath != null)
			{
				Paths.DeleteSafely(task.blobFilePath);
			}
		}

		static bool IsWorthRetrying(ResponseStatus status)
		{
			switch (status)
			{
				case ResponseStatus.WRONG_PARAMETERS:
				case ResponseStatus.OLD_VERSION:
				case ResponseStatus.DEVICE_BANNED:
				case ResponseStatus.BELONGS_TO_OTHER_USER:
				case ResponseStatus.USER_MESSAGE:
					return false;
				default:
					return true;
			}
		}
	}
}
