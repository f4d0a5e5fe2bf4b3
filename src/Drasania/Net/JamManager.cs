using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The signed-in player's side of the weekly jam: the current round (refreshed while polled),
	/// the player's division, premium rounds, the race attempts counted on this device (uploaded
	/// with setjamattempts), the player's scores, and the caches that pick opponents' replays.
	/// </summary>
	public class JamManager : Pollable
	{
		const double attemptsRetrySeconds = 30;

		readonly string game;
		readonly string version;
		readonly string platform;
		readonly string protocolVersion;
		readonly User user;
		readonly AuthenticatedClient client;
		bool attemptsDirty;
		bool isUploadingAttempts;
		bool attemptsAwaitDownload;
		DateTime lastAttemptsUpload = DateTime.MinValue;

		public string userCacheDirectory { get; private set; }
		public CachedJamRound cachedJamRound { get; private set; }
		public JamDivision jamDivision { get; private set; }
		public PremiumJam premiumJam { get; private set; }

		/// <summary>
		/// Where downloaded jam tracks are kept, one file per board.
		/// </summary>
		public static string TrackDirectory
		{
			get
			{
				string path = Paths.Combine(Paths.AppTemporaryDataPath, "JamTracks");
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public JamManager(string game, string version, string platform, string protocolVersion, User user)
		{
			this.game = game;
			this.version = version;
			this.platform = platform;
			this.protocolVersion = protocolVersion;
			this.user = user;
			client = new AuthenticatedClient(game, version, platform, protocolVersion, user);
			userCacheDirectory = Paths.Combine(Paths.AppTemporaryDataPath, "Jam", Paths.RemoveInvalidCharacters(user.userId));
			Directory.CreateDirectory(userCacheDirectory);
			bool encrypt = !DebugSettings.instance.useRawUserFiles;
			jamDivision = new JamDivision(Paths.Combine(userCacheDirectory, "division.json"));
			cachedJamRound = new CachedJamRound(userCacheDirectory, null, encrypt);
			cachedJamRound.onUpdate = OnRoundUpdated;
			premiumJam = new PremiumJam(client, Paths.Combine(userCacheDirectory, "premium.json"), () => cachedJamRound.MarkOutOfDate());
		}

		/// <summary>
		/// The current round, or null before it was first fetched.
		/// </summary>
		public JamRound jamRound
		{
			get { return cachedJamRound.Get(); }
		}

		void OnRoundUpdated(JamRound round)
		{
			if (cachedJamRound.divisionData != null)
			{
				jamDivision.Update(cachedJamRound.divisionData);
			}
			// This round counts the attempts uploaded before it was fetched.
			if (attemptsAwaitDownload && !isUploadingAttempts && round != null)
			{
				attemptsAwaitDownload = false;
				foreach (JamRound.Level level in round.levels)
				{
					MonoSingleton<PrivateProfile>.instance.attempts.MarkDownloaded(level.boardId.id);
				}
			}
		}

		/// <summary>
		/// New race attempts were counted; they are uploaded on the next Poll.
		/// </summary>
		public void SetAttemptsDirty()
		{
			attemptsDirty = true;
		}

		void UploadAttempts()
		{
			JamRound round = jamRound;
			if (round == null)
			{
				return;
			}
			attemptsDirty = false;
			PrivateProfile.Attempts attempts = MonoSingleton<PrivateProfile>.instance.attempts;
			var counts = new Dictionary<string, object>();
			foreach (JamRound.Level level in round.levels)
			{
				long count = attempts.GetNotUploadedAttempts(level.CreateTrackDescriptor());
				if (count > 0)
				{
					counts[level.boardId.id] = count;
				}
			}
			if (counts.Count == 0)
			{
				return;
			}
			isUploadingAttempts = true;
			lastAttemptsUpload = DateTime.UtcNow;
			client.SendRequest("setjamattempts", new Dictionary<string, object> { { "roundId", round.id }, { "attempts", counts } }, (data, success, status) =>
			{
				isUploadingAttempts = false;
				if (!success)
				{
					attemptsDirty = true;
					return;
				}
				foreach (KeyValuePair<string, object> count in counts)
				{
					attempts.MarkUploaded(count.Key, (long)count.Value);
				}
				attemptsAwaitDownload = true;
				cachedJamRound.MarkOutOfDate();
			});
		}

		/// <summary>
		/// Sends a jam race's score (its replay zipped at blobFilePath) to the track's boards: the
		/// world, the player's division, nation and region. With every track of the round raced,
		/// the sum of the best times goes to the round's boards as well.
		/// </summary>
		public void SendHighscore(TrackDescriptor track, string blobFilePath, long score)
		{
			TurboNet turboNet = MonoSingleton<TurboNet>.instance;
			AddScore(turboNet, track.boardId, track.name, blobFilePath, score);
			JamRound round = jamRound;
			if (round != null && track.jamLevel != null && round.levels.Any(l => l.boardId.id == track.jamLevel.boardId.id))
			{
				long combined = round.GetCombinedScore();
				if (combined > 0)
				{
					AddScore(turboNet, round.boardId, round.name, null, combined);
				}
			}
		}

		void AddScore(TurboNet turboNet, BoardId boardId, string name, string blobFilePath, long score)
		{
			PublicProfile me = PublicProfile.GetMe();
			var properties = new Dictionary<string, string>();
			TurboNet.SetNationProperties(properties, me.nation, me.region);
			properties["division"] = jamDivision.division.ToString();
			List<string> ids = boardId.GetBoardIdList(me.nation, me.region).ToList();
			List<string> names = boardId.GetBoardNameList(name, me.nation, me.region).ToList();
			ids.Insert(1, boardId.GetDivisionId(jamDivision.division));
			names.Insert(1, name + " (" + (jamDivision.name ?? jamDivision.division.ToString()) + ")");
			turboNet.AddScore(ids.ToArray(), names.ToArray(), blobFilePath, score, null, null, properties, true);
		}

		/// <summary>
		/// The scores just above and below the player's own, to race several opponents.
		/// </summary>
		public CachedMultipleHighscores GetCachedMultipleHighscore(string boardId, int betterCount, int worseCount)
		{
			return new CachedMultipleHighscores(userCacheDirectory, boardId, betterCount, worseCount, !DebugSettings.instance.useRawUserFiles);
		}

		public CachedBetterHighscore GetCachedBetterHighscore(string boardId)
		{
			return new CachedBetterHighscore(userCacheDirectory, boardId, !DebugSettings.instance.useRawUserFiles);
		}

		/// <summary>
		/// Where a player's replay on a board is kept once downloaded.
		/// </summary>
		public string GetCachedReplayPath(string boardId, string userId)
		{
			return Paths.Combine(userCacheDirectory, "replays", Paths.RemoveInvalidCharacters(boardId) + "_" + Paths.RemoveInvalidCharacters(userId));
		}

		/// <summary>
		/// Signs the player up for the current event (email and phone for its sponsor when
		/// subscribe). The caller polls the returned request.
		/// </summary>
		public Pollable RegisterEmail(string email, string sms, string countryCode, string nationId, bool subscribe, Action onSuccess, Action<string> onFailure)
		{
			var registration = new AuthenticatedClient(game, version, platform, protocolVersion, user);
			JamEvent evnt = MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.Get();
			var fields = new Dictionary<string, object> {
				{ "eventId", evnt == null ? null : evnt.id }, { "email", email }, { "sms", sms }, { "countryCode", countryCode }, { "nation", nationId }, { "subscribe", subscribe }
			};
			registration.SendRequest("registeremail", fields, (data, success, status) =>
			{
				if (success)
				{
					if (onSuccess != null)
					{
						onSuccess();
					}
				}
				else if (onFailure != null)
				{
					onFailure(data.GetValue<string>("errorMessage", status.ToString()));
				}
			});
			return registration;
		}

		public void Poll()
		{
			client.Poll();
			cachedJamRound.Refresh(null);
			cachedJamRound.Poll();
			premiumJam.Poll();
			if (attemptsDirty && !isUploadingAttempts && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastAttemptsUpload, attemptsRetrySeconds))
			{
				UploadAttempts();
			}
		}
	}
}
