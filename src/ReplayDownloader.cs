using System;
using System.IO;
using System.Linq;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Downloads the replays of the players to race (or watch) on a board, then starts the race
/// against them. The replay of a player's best score is the blob named board id + "/" + user id.
/// Downloads finish inside Poll. When a replay cannot be had and failure alerts are on, the race
/// falls back to the player's own replay (asking alertPlayAgainstMyself first) and then to no
/// opponent (asking alertPlayWithoutOpponent); a null alert goes on without asking. Watching, or
/// failure alerts off, ends in onFailed instead.
/// </summary>
public class ReplayDownloader : Pollable
{
	/// <summary>
	/// Translation keys of the fallback questions.
	/// </summary>
	public string alertPlayAgainstMyself = "REPLAYDOWNLOADER_PLAYAGAINSTMYSELF";
	public string alertPlayWithoutOpponent = "REPLAYDOWNLOADER_PLAYWITHOUTOPPONENT";

	bool failureAlerts = true;
	Client client;
	int job;
	int pending;
	bool active;
	GameSystem.GameMode gameMode;
	TrackDescriptor track;
	string boardId;
	GameSystemSettings settings;
	Action onStarted;
	Action onCancelled;
	Action onFailed;
	bool showActivity;
	ActivityPopup activity;
	OpponentDetails[] opponents;
	string error;

	public void DisableFailureAlerts()
	{
		failureAlerts = false;
	}

	/// <summary>
	/// With useCachedReplay, a replay already at cachedReplayPath is raced without downloading;
	/// a download is kept there when the path is given. onCancelled runs when the player cancels
	/// the download or declines a fallback.
	/// </summary>
	public void DownloadAndPlayReplay(TrackDescriptor track, string boardId, Profile opponent, GameSystemSettings settings, GameSystem.GameMode gameMode, bool useCachedReplay, string cachedReplayPath,
		Action onStarted, Action onCancelled, Action onFailed, bool showActivity = false)
	{
		Begin(gameMode, track, boardId, settings, 1, onStarted, onCancelled, onFailed, showActivity);
		Download(0, opponent, cachedReplayPath, useCachedReplay);
	}

	/// <summary>
	/// With failure alerts on, the race starts with the replays that could be had.
	/// </summary>
	public void DownloadAndPlayReplays(GameSystem.GameMode gameMode, TrackDescriptor track, string boardId, Profile[] profiles, GameSystemSettings settings, Action onStarted, Action onFailed, bool showActivity = false)
	{
		Begin(gameMode, track, boardId, settings, profiles.Length, onStarted, null, onFailed, showActivity);
		for (int i = 0; i < profiles.Length; i++)
		{
			Download(i, profiles[i], null, false);
		}
	}

	void Begin(GameSystem.GameMode gameMode, TrackDescriptor track, string boardId, GameSystemSettings settings, int count, Action onStarted, Action onCancelled, Action onFailed, bool showActivity)
	{
		int cancelledJob = ++job;
		pending = 0;
		active = true;
		error = null;
		opponents = new OpponentDetails[count];
		this.gameMode = gameMode;
		this.track = track;
		this.boardId = boardId;
		this.settings = settings;
		this.onStarted = onStarted;
		this.onCancelled = onCancelled;
		this.onFailed = onFailed;
		this.showActivity = showActivity;
		if (showActivity)
		{
			ActivityPopup.CancelDelegate cancel = popup =>
			{
				activity = null;
				if (cancelledJob == job && active)
				{
					active = false;
					job++;
					Run(onCancelled);
				}
			};
			if (activity == null)
			{
				activity = ActivityPopup.Show(Language.GetTranslatedText("REPLAYDOWNLOADER_DOWNLOADING"), cancel);
			}
			else
			{
				activity.SetCancelDelegate(cancel);
			}
		}
	}

	void Download(int index, Profile profile, string path, bool useCache)
	{
		if (useCache && path != null && File.Exists(path))
		{
			Keep(index, profile, path);
			return;
		}
		if (client == null)
		{
			client = MonoSingleton<TurboNet>.instance.InstantiateClient();
		}
		string file = path ?? Paths.CreateTempFile();
		int current = job;
		pending++;
		client.GetReplayBlob(boardId + "/" + profile.userId, bytes =>
		{
			if (current != job)
			{
				return;
			}
			pending--;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllBytes(file, bytes);
				Keep(index, profile, file);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				error = e.Message;
			}
		}, message =>
		{
			if (current == job)
			{
				pending--;
				error = message;
			}
		});
	}

	void Keep(int index, Profile profile, string path)
	{
		var details = new OpponentDetails(profile, path);
		if (details.stream != null)
		{
			opponents[index] = details;
		}
		else
		{
			error = "Unreadable replay of " + profile.userId;
		}
	}

	public void Poll()
	{
		if (client != null)
		{
			client.Poll();
		}
		if (active && pending == 0)
		{
			Finish();
		}
	}

	void Finish()
	{
		active = false;
		if (activity != null)
		{
			activity = null;
			MonoSingleton<PopupSystem>.instance.Pop();
		}
		OpponentDetails[] got = opponents.Where(o => o != null).ToArray();
		if (got.Length == opponents.Length || (failureAlerts && got.Length > 0 && !settings.isWatchingReplay))
		{
			Start(got);
		}
		else if (!failureAlerts)
		{
			Run(onFailed);
		}
		else if (settings.isWatchingReplay)
		{
			Alert.ShowError(Language.GetTranslatedText("REPLAYDOWNLOADER_COULDNOTDOWNLOAD"), error);
			Run(onFailed);
		}
		else
		{
			Fallback();
		}
	}

	void Fallback()
	{
		TurboNet net = MonoSingleton<TurboNet>.instance;
		bool raceMyself = !settings.isPlayingAgainstMyself && net.IsAuthenticated();
		string question = raceMyself ? alertPlayAgainstMyself : alertPlayWithoutOpponent;
		Action go;
		if (raceMyself)
		{
			go = () =>
			{
				settings.isPlayingAgainstMyself = true;
				DownloadAndPlayReplay(track, boardId, PublicProfile.GetMe().ToProfile(), settings, gameMode, false, null, onStarted, onCancelled, onFailed, showActivity);
			};
		}
		else
		{
			go = () => Start(new OpponentDetails[0]);
		}
		if (question == null)
		{
			go();
			return;
		}
		Action cancelled = onCancelled;
		Alert.Show(Language.GetTranslatedText(question), Alert.Type.YesNo, (MessagePopup popup, string action) =>
		{
			if (action == Alert.ActionYes)
			{
				go();
			}
			else
			{
				Run(cancelled);
			}
		});
	}

	void Start(OpponentDetails[] racers)
	{
		Run(onStarted);
		GameSystem.StartLevel(gameMode, track, settings, racers);
	}

	static void Run(Action action)
	{
		if (action != null)
		{
			action();
		}
	}
}
