/*
 * Keeps the player's private progress. Init loads it from the save directory and registers it with
 * the Synchronizer, and it is exchanged through the Synchronizable members AsDictionary,
 * FromDictionary and Merge. Changes that should count as new call UpdateModificationDateAndSave,
 * which stamps the time, while Save alone keeps the old date. The file is plain JSON or encrypted
 * JSON, chosen by DebugSettings.useRawUserFiles. Jam attempt counts live apart in Attempts, which
 * rewrites its own JSON file after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// The player's own progress that others don't see: one-time rewards taken, what the player has
/// seen, jam participation and event sign-up. Saved under Progress and synchronized with the
/// player's online copy.
/// </summary>
public class PrivateProfile : MonoSingleton<PrivateProfile>, Synchronizable
{
	public bool hasChosenAvatar;
	public bool gotFacebookRockets;
	public bool gotTwitterRockets;
	public bool gotGameCenterRockets;
	public bool gotGooglePlayRockets;
	public bool gotGameCircleRockets;
	public bool gameCompleted;
	public long totalJamAttempts;
	public long numPlayedJamRounds;
	public long premiumRoundsBought;
	public long premiumRoundsFree;
	public long? lastPlayedJamRound;
	public string lastOptedEvent;
	public string eventEmail;
	public string eventSMS;

	public Attempts attempts { get; private set; }

	/// <summary>
	/// Ids of everything marked seen. FromDictionary replaces this set with a new one.
	/// </summary>
	HashSet<string> seen = new HashSet<string>();
	/// <summary>
	/// MinValue until a stamped change or a loaded date sets it.
	/// </summary>
	DateTime modificationDate = DateTime.MinValue;

	/// <summary>
	/// Race attempts on jam tracks counted on this device and not yet part of the server's
	/// totals: first waiting for upload, then uploaded but not yet in a downloaded round.
	/// </summary>
	public class Attempts
	{
		readonly string path;
		/// <summary>
		/// Per board id, attempts counted on this device and not yet uploaded.
		/// </summary>
		readonly Dictionary<string, long> notUploaded = new Dictionary<string, long>();
		/// <summary>
		/// Per board id, attempts uploaded but not yet included in downloaded server totals.
		/// </summary>
		readonly Dictionary<string, long> notDownloaded = new Dictionary<string, long>();

		public Attempts(string path)
		{
			this.path = path;
			// A missing file leaves both maps empty. A failed read is logged, and whatever was
			// read before the failure stays, so the counts can be partial.
			try
			{
				if (File.Exists(path))
				{
					var data = JSON.LoadFromFile(path, true);
					Read(data.GetRequiredValue<Dictionary<string, object>>("notUploaded"), notUploaded);
					Read(data.GetRequiredValue<Dictionary<string, object>>("notDownloaded"), notDownloaded);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		static void Read(Dictionary<string, object> from, Dictionary<string, long> to)
		{
			foreach (KeyValuePair<string, object> pair in from)
			{
				// Each value is cast straight to long, and a value of another type throws, which
				// the constructor catches.
				to[pair.Key] = (long)pair.Value;
			}
		}

		void Save()
		{
			JSON.SaveToFile(path, new Dictionary<string, object> {
				{ "notUploaded", notUploaded.ToDictionary(p => p.Key, p => (object)p.Value) },
				{ "notDownloaded", notDownloaded.ToDictionary(p => p.Key, p => (object)p.Value) }
			});
		}

		static long Get(Dictionary<string, long> counts, string boardId)
		{
			long count;
			// A null or unknown board id counts as 0.
			return boardId != null && counts.TryGetValue(boardId, out count) ? count : 0;
		}

		public void IncreaseAttempts(TrackDescriptor track)
		{
			string boardId = track.boardId.id;
			// Tracks without a board id are never counted.
			if (boardId != null)
			{
				notUploaded[boardId] = Get(notUploaded, boardId) + 1;
				Save();
			}
		}

		public long GetNotUploadedAttempts(TrackDescriptor track)
		{
			return Get(notUploaded, track.boardId.id);
		}

		public long GetNotDownloadedAttempts(TrackDescriptor track)
		{
			return Get(notDownloaded, track.boardId.id);
		}

		/// <summary>
		/// Moves count uploaded attempts of a board from waiting for upload to waiting for the
		/// server's totals.
		/// </summary>
		public void MarkUploaded(string boardId, long count)
		{
			// The count is capped at what is waiting. For example, with 5 waiting and count 7, 5
			// move, leaving 0 in notUploaded and adding 5 to notDownloaded.
			count = Math.Min(count, Get(notUploaded, boardId));
			notUploaded[boardId] = Get(notUploaded, boardId) - count;
			notDownloaded[boardId] = Get(notDownloaded, boardId) + count;
			Save();
		}

		/// <summary>
		/// The server's totals for a board now include every uploaded attempt.
		/// </summary>
		public void MarkDownloaded(string boardId)
		{
			// Drops the board's whole entry and leaves its not-uploaded count untouched.
			notDownloaded.Remove(boardId);
			Save();
		}
	}

	string savePath
	{
		// The file name follows useRawUserFiles, so switching the setting reads and writes a
		// different file.
		get { return Path.Combine(PublicProfile.GetSaveDirectoryPath(), DebugSettings.instance.useRawUserFiles ? "private_profile.json" : "private_profile.msm2"); }
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
		// The directory has to exist before Attempts and Load read from it and before any later
		// Save writes to it.
		Directory.CreateDirectory(PublicProfile.GetSaveDirectoryPath());
		attempts = new Attempts(Path.Combine(PublicProfile.GetSaveDirectoryPath(), "jam_attempts.json"));
		Load();
		// Registered after Load, so the Synchronizer starts from the saved values.
		MonoSingleton<Synchronizer>.instance.AddSynchronizeable(this);
	}

	void Load()
	{
		// Resetting first means a missing or unreadable file leaves defaults, not earlier values.
		Reset();
		try
		{
			if (File.Exists(savePath))
			{
				FromDictionary(DebugSettings.instance.useRawUserFiles ? JSON.LoadFromFile(savePath, true) : ZipUtil.LoadJSONEncrypted(savePath, true));
			}
		}
		catch (Exception e)
		{
			Debug.LogError("Failed to load the private profile.");
			Debug.LogException(e);
		}
	}

	void Reset()
	{
		hasChosenAvatar = gotFacebookRockets = gotTwitterRockets = gotGameCenterRockets = gotGooglePlayRockets = gotGameCircleRockets = gameCompleted = false;
		totalJamAttempts = numPlayedJamRounds = premiumRoundsBought = premiumRoundsFree = 0;
		lastPlayedJamRound = null;
		lastOptedEvent = eventEmail = eventSMS = null;
		seen.Clear();
		modificationDate = DateTime.MinValue;
	}

	public bool HasSeen(string id)
	{
		return seen.Contains(id);
	}

	/// <summary>
	/// Marks something as seen; with synchronize the change also wins the next merge.
	/// </summary>
	public void DidSee(string id, bool synchronize)
	{
		seen.Add(id);
		// Merge unites the seen ids either way. The date decides only which copy's texts, such as
		// eventEmail, win.
		if (synchronize)
		{
			UpdateModificationDateAndSave();
		}
		else
		{
			Save();
		}
	}

	/// <summary>
	/// Counts a new jam round the first time a score is sent in it.
	/// </summary>
	public void UpdateLastPlayedJamRound(JamRound jamRound)
	{
		// A null lastPlayedJamRound differs from every round number, so the first round counts.
		// Sending again in the same round changes nothing.
		if (jamRound != null && lastPlayedJamRound != jamRound.roundNumber)
		{
			lastPlayedJamRound = jamRound.roundNumber;
			numPlayedJamRounds++;
			UpdateModificationDateAndSave();
		}
	}

	public void UpdateModificationDateAndSave()
	{
		modificationDate = TimeUtil.serverTimeIfAvailable;
		Save();
	}

	#region Synchronizable

	public string identifier
	{
		get { return "private-profile"; }
	}

	public bool isPublic
	{
		get { return false; }
	}

	public Dictionary<string, object> AsDictionary()
	{
		// The seen ids are sorted ordinally so that the same set always serializes the same way,
		// which matters when Merge compares serialized text. The date goes out as ticks.
		return new Dictionary<string, object> {
			{ "hasChosenAvatar", hasChosenAvatar }, { "gotFacebookRockets", gotFacebookRockets }, { "gotTwitterRockets", gotTwitterRockets },
			{ "gotGameCenterRockets", gotGameCenterRockets }, { "gotGooglePlayRockets", gotGooglePlayRockets }, { "gotGameCircleRockets", gotGameCircleRockets },
			{ "gameCompleted", gameCompleted }, { "totalJamAttempts", totalJamAttempts }, { "numPlayedJamRounds", numPlayedJamRounds },
			{ "premiumRoundsBought", premiumRoundsBought }, { "premiumRoundsFree", premiumRoundsFree }, { "lastPlayedJamRound", lastPlayedJamRound }, { "lastOptedEvent", lastOptedEvent }, { "eventEmail", eventEmail }, { "eventSMS", eventSMS },
			{ "seen", seen.OrderBy(s => s, StringComparer.Ordinal).Cast<object>().ToList() }, { "modification date", modificationDate.Ticks }
		};
	}

	public void FromDictionary(Dictionary<string, object> dict)
	{
		var data = new MutableDictionary(dict);
		hasChosenAvatar = data["hasChosenAvatar"].WithDefault(false);
		gotFacebookRockets = data["gotFacebookRockets"].WithDefault(false);
		gotTwitterRockets = data["gotTwitterRockets"].WithDefault(false);
		gotGameCenterRockets = data["gotGameCenterRockets"].WithDefault(false);
		gotGooglePlayRockets = data["gotGooglePlayRockets"].WithDefault(false);
		gotGameCircleRockets = data["gotGameCircleRockets"].WithDefault(false);
		gameCompleted = data["gameCompleted"].WithDefault(false);
		totalJamAttempts = data["totalJamAttempts"].WithDefault(0L);
		numPlayedJamRounds = data["numPlayedJamRounds"].WithDefault(0L);
		premiumRoundsBought = data["premiumRoundsBought"].WithDefault(0L);
		premiumRoundsFree = data["premiumRoundsFree"].WithDefault(0L);
		lastPlayedJamRound = data["lastPlayedJamRound"].WithDefault<long?>(null);
		lastOptedEvent = data["lastOptedEvent"];
		eventEmail = data["eventEmail"];
		eventSMS = data["eventSMS"];
		// A missing seen list gives an empty set.
		seen = new HashSet<string>(dict.GetValue<List<object>>("seen", new List<object>()).Cast<string>());
		// A missing date loads as MinValue.
		modificationDate = new DateTime(data["modification date"].WithDefault(DateTime.MinValue.Ticks));
	}

	public void Save()
	{
		if (DebugSettings.instance.useRawUserFiles)
		{
			JSON.SaveToFile(savePath, AsDictionary());
		}
		else
		{
			ZipUtil.SaveJSONEncrypted(AsDictionary(), savePath);
		}
	}

	/// <summary>
	/// Rewards taken and things seen on either side stay taken and seen, counters keep the larger
	/// value, and texts come from the newer copy. Asks for an upload when the result differs from
	/// the server's copy.
	/// </summary>
	public bool Merge(Dictionary<string, object> server)
	{
		// A server copy without a date gets MaxValue ticks, the latest possible date.
		long serverTicks = server.GetValue<long>("modification date", DateTime.MaxValue.Ticks);
		bool localNewer = SyncUtil.IsLocalNewerThanServer(modificationDate, new DateTime(serverTicks));
		Dictionary<string, object> local = AsDictionary();
		var merged = new Dictionary<string, object>();
		// Only keys of the local dictionary are merged, and server keys it lacks are dropped.
		foreach (string key in local.Keys)
		{
			object mine = local[key];
			object theirs;
			server.TryGetValue(key, out theirs);
			if (mine is bool && theirs is bool)
			{
				merged[key] = (bool)mine || (bool)theirs;
			}
			else if (mine is long && theirs is long)
			{
				// The larger long wins. This covers the date ticks, so the merged date is the
				// later of the two, and lastPlayedJamRound when both sides have one.
				merged[key] = Math.Max((long)mine, (long)theirs);
			}
			else if (mine is List<object> && theirs is List<object>)
			{
				// Union keeps each seen id once, with the local ones first.
				merged[key] = ((List<object>)mine).Union((List<object>)theirs).ToList();
			}
			else
			{
				// Texts, and values that are null or of a different type on one side, take the
				// non-null side. When both are set, they take the newer copy's value.
				merged[key] = mine == null ? theirs : theirs == null ? mine : localNewer ? mine : theirs;
			}
		}
		FromDictionary(merged);
		// For example, a seen id that only this device had makes the serialized lists differ, so
		// an upload is asked for.
		return JSON.Serialize(AsDictionary()) != JSON.Serialize(server);
	}

	public void Wipe()
	{
		// Deletes only the profile file and clears memory. The jam attempts file is left as it is.
		Paths.DeleteSafely(savePath);
		Reset();
	}

	#endregion
}
