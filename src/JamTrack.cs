/*
 * Shows one jam track and starts races on it. Init stores the round, level index and current-round
 * flag, fills the info lines and the leaderboard summary, and may start a track download in the
 * background. Update polls any pending downloader, cache listener or client each frame, watches
 * for phase and division changes, and redraws the info text when trackInfo changes. Play makes
 * sure the track file exists, then fetches one better highscore or a mix of better and worse
 * highscores, and hands the chosen opponent profiles to a ReplayDownloader. Popup cancel callbacks
 * and completion callbacks null the pending helper fields so Update stops polling them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Drasania.Net;

public class JamTrack : JamMenu
{
	[SerializeField]
	private UILabel lblTitle;

	[SerializeField]
	private UILabel lblNextJam;

	[SerializeField]
	private GameObject trackActivityIndicator;

	[SerializeField]
	private LeaderboardSummary leaderboardSummary;

	[SerializeField]
	private MenuButton playButton;

	[SerializeField]
	private UILabel lblPlayTrackName;

	[SerializeField]
	private UILabel lblPlayTrackInfoText;

	[SerializeField]
	private MenuButton playButtonCompressed;

	[SerializeField]
	private UILabel lblCompressedTrackName;

	[SerializeField]
	private UILabel lblCompressedTrackInfoText;

	[SerializeField]
	private MenuButton playButtonGumbler;

	[SerializeField]
	private UILabel lblGumblerTrackName;

	[SerializeField]
	private GameObject background;

	[SerializeField]
	private UILabel lblTrackName;

	[SerializeField]
	private UILabel lblTrackInfoText;

	[SerializeField]
	private MenuButton cycleOpponentCountButton;

	[SerializeField]
	private NoConnection noConnection;

	[SerializeField]
	private UISprite spriteCycleOpponentCount;

	/// <summary>
	/// Along with jamRound and isCurrentRound, this is kept across a stash and fed back into Init
	/// by StashRestore.
	/// </summary>
	[RestoreFromStash]
	private int levelIndex;

	[RestoreFromStash]
	private JamRound jamRound;

	[RestoreFromStash]
	private bool isCurrentRound;

	/// <summary>
	/// Maps translated labels to display values. A null value hides that line in SetTrackInfoTexts,
	/// so a zero attempt count drops its line instead of showing 0.
	/// </summary>
	private Dictionary<string, string> trackInfo = new Dictionary<string, string>();

	/// <summary>
	/// Taken from jamRound.levels[levelIndex] in Init. Every click handler and Play read it, so
	/// Init must run first.
	/// </summary>
	private JamRound.Level level;

	/// <summary>
	/// Index into validOpponentCounts, not the count itself.
	/// </summary>
	private int currentOpponentIndex;

	/// <summary>
	/// Last phase passed to OnJamPhaseChanged. Update compares it with the current phase to detect
	/// a change.
	/// </summary>
	private JamRound.Phase jamRoundPhase;

	/// <summary>
	/// The division seen at the last check. When the jam manager reports a different one, the
	/// leaderboard summary is marked out of date.
	/// </summary>
	private int divisionNumber;

	/// <summary>
	/// This field and the next two are non-null only while a request is pending. Update polls them,
	/// and their callbacks or popup cancels set them back to null.
	/// </summary>
	private TrackDownloader trackDownloader;

	private ReplayDownloader replayDownloader;

	private FileCacheListener fileCacheListener;

	private AuthenticatedClient client;

	/// <summary>
	/// Copy of trackInfo as it was last drawn, used by Update to skip redrawing when nothing
	/// changed.
	/// </summary>
	private Dictionary<string, string> latestDisplayedTrackInfo;

	private string highlightColor = "[F9D042]";

	private static Action so;

	/// <summary>
	/// The cycle order of the opponent button. A stored count not in this list falls back to index
	/// 0.
	/// </summary>
	private static readonly int[] validOpponentCounts = new int[] { 1, 2, 3, 5, 7, 9 };

	private int opponentCount
	{
		get
		{
			return JamTrack.validOpponentCounts[this.currentOpponentIndex];
		}
		// Any value not in the list gives IndexOf = -1, which Max turns into index 0, so setting 4
		// stores index 0 and count 1. Setting 5 stores index 3, sets sprite "opponents-5" and
		// saves 5 to Config.
		set
		{
			this.currentOpponentIndex = Mathf.Max(Array.IndexOf<int>(JamTrack.validOpponentCounts, value), 0);
			int count = JamTrack.validOpponentCounts[this.currentOpponentIndex];
			this.spriteCycleOpponentCount.spriteName = "opponents-" + count;
			Config.instance.jamOpponentCount = count;
		}
	}

	public JamTrack()
	{
	}

	/// <summary>
	/// Starts with the activity indicator and no-connection notice hidden and all three info labels
	/// empty, until Init and Update fill them.
	/// </summary>
	private void Awake()
	{
		this.trackActivityIndicator.SetActive(false);
		this.lblTrackInfoText.text = string.Empty;
		this.lblPlayTrackInfoText.text = string.Empty;
		this.lblCompressedTrackInfoText.text = string.Empty;
		this.noConnection.Hide();
	}

	/// <summary>
	/// Steps to the next count and wraps from 9 (index 5) back to 1 (index 0). Assigning through
	/// the property updates the sprite and saves the count to Config as well.
	/// </summary>
	private void CycleOpponentCount()
	{
		this.currentOpponentIndex = (this.currentOpponentIndex + 1) % JamTrack.validOpponentCounts.Length;
		this.opponentCount = JamTrack.validOpponentCounts[this.currentOpponentIndex];
	}

	/// <summary>
	/// Sets up every piece of state the rest of the class reads, so it must run before OnEnter,
	/// Update or any click handler. It is also rerun by StashRestore.
	/// </summary>
	public void Init(JamRound jamRound, int levelIndex, bool isCurrentRound)
	{
		this.jamRound = jamRound;
		this.levelIndex = levelIndex;
		this.isCurrentRound = isCurrentRound;
		this.level = jamRound.levels[levelIndex];
		this.lblTitle.text = Language.GetTranslatedText("JAMTRACK_TRACK", new object[] { levelIndex + 1 });
		this.lblTrackName.text = this.level.name;
		this.lblPlayTrackName.text = this.level.name;
		this.lblCompressedTrackName.text = this.level.name;
		this.lblGumblerTrackName.text = this.level.name;
		string translatedText = Language.GetTranslatedText("JAMTRACK_INFO_DESIGNER");
		string designer = this.level.designer;
		// The designer entry is written once here. UpdateAttempts adds the attempt and time
		// entries later.
		this.trackInfo[translatedText] = designer;
		JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
		JamDivision jamDivision = jamManager.jamDivision;
		this.divisionNumber = jamDivision.division;
		// Runs after jamRound is stored, because the premium check reads it.
		this.LoadOpponentCount();
		this.leaderboardSummary.MarkOutOfDate();
		this.leaderboardSummary.Refresh(this.level.boardId);
		// For the current round, starts fetching a missing track file with no callbacks. Update
		// polls it, and Play or OnClickPreview download again if the file is still missing when
		// clicked.
		if (!this.level.hasTrackFile && isCurrentRound)
		{
			this.trackDownloader = new TrackDownloader();
			this.trackDownloader.DownloadTrack(this.level.CreateTrackDescriptor(), null, null);
		}
		this.SetupEvent(JamMenu.GetEvent(jamRound, isCurrentRound), true);
	}

	/// <summary>
	/// Without premium or the debug override, the count is forced to 1. Otherwise the saved Config
	/// count passes through the property setter, so an invalid saved value also becomes 1.
	/// </summary>
	private void LoadOpponentCount()
	{
		if (!this.jamRound.hasPremium && !DebugSettings.instance.forcePremium)
		{
			this.opponentCount = JamTrack.validOpponentCounts[0];
		}
		else
		{
			this.opponentCount = Config.instance.jamOpponentCount;
		}
	}

	public override void StashRestore()
	{
		this.Init(this.jamRound, this.levelIndex, this.isCurrentRound);
	}

	/// <summary>
	/// Negative server counts are treated as 0. Local attempts not yet uploaded or downloaded are
	/// added to both the global and the user total. For example, 120 global, 3 user and 2 not
	/// uploaded give 122 and 5. Totals of 0 are stored as null and are hidden.
	/// </summary>
	private void UpdateAttempts()
	{
		long globalAttempts = (this.level.attempts >= 0 ? this.level.attempts : 0);
		long userAttempts = (this.level.userAttempts >= 0 ? this.level.userAttempts : 0);
		TrackDescriptor trackDescriptor = this.level.CreateTrackDescriptor();
		long notUploaded = MonoSingleton<PrivateProfile>.instance.attempts.GetNotUploadedAttempts(trackDescriptor);
		long notDownloaded = MonoSingleton<PrivateProfile>.instance.attempts.GetNotDownloadedAttempts(trackDescriptor);
		globalAttempts += notUploaded + notDownloaded;
		userAttempts += notUploaded + notDownloaded;
		this.trackInfo[Language.GetTranslatedText("JAMTRACK_INFO_GLOBALATTEMPTS")] = (globalAttempts > 0 ? string.Format("{0:n0}", globalAttempts) : null);
		this.trackInfo[Language.GetTranslatedText("JAMTRACK_INFO_YOURATTEMPTS")] = (userAttempts > 0 ? string.Format("{0:n0}", userAttempts) : null);
		// The best score is formatted with "N/A" as the fallback text passed to RaceTimeUtil.
		this.trackInfo[Language.GetTranslatedText("JAMTRACK_INFO_YOURTIME")] = RaceTimeUtil.FormatScore(this.level.GetScore(), "N/A");
	}

	private void OnClickDesigner()
	{
		Debug.Log("Designer");
		Alert.Show(Language.GetTranslatedText("JAMTRACK_DESIGNER"), Language.GetTranslatedText("JAMTRACK_NOTYETAVAILABLE"), Alert.Type.Ok);
	}

	public void OnClickGumblerPlay()
	{
	}

	private void OnClickInfo()
	{
		TutorialPopup tutorialPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<TutorialPopup>("JamTutorialPopup");
		MonoSingleton<PopupSystem>.instance.Push(new Popup[] { tutorialPopup });
	}

	/// <summary>
	/// Analytics fire only for the current round. The leaderboard allows play only when this is the
	/// current round and the round is not closed.
	/// </summary>
	private void OnClickLeaderboard()
	{
		TrackDescriptor trackDescriptor = this.level.CreateTrackDescriptor();
		if (this.isCurrentRound)
		{
			string trackNumberName = trackDescriptor.ToTrackNumberName();
			MonoSingleton<Analytics>.instance.TrackOnlySwrve(string.Concat("feature.jam.open_leaderboard.", trackNumberName), null);
		}
		CachedJamEvent @event = JamMenu.GetEvent(this.jamRound, this.isCurrentRound);
		bool isRaceResults = false;
		bool enablePlay = (!this.isCurrentRound ? false : !this.jamRound.isClosed);
		TrackLeaderboard trackLeaderboard = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackLeaderboard>("TrackLeaderboard", null);
		trackLeaderboard.Init(trackDescriptor, isRaceResults, enablePlay, @event);
		MonoSingleton<MenuSystem>.instance.Push(new Menu[] { trackLeaderboard });
	}

	private void OnClickNemesis()
	{
		Debug.Log("Nemesis");
		Alert.Show(Language.GetTranslatedText("JAMTRACK_NEMESIS"), Language.GetTranslatedText("JAMTRACK_NOTYETAVAILABLE"), Alert.Type.Ok);
	}

	/// <summary>
	/// Premium is checked on the jam manager's live round, not the stored jamRound. A null live
	/// round is treated as no premium.
	/// </summary>
	private void OnClickOpponentCountCycle()
	{
		JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
		if (jamRound == null || (!jamRound.hasPremium && !DebugSettings.instance.forcePremium))
		{
			// Without premium, the intro popup's OK leads to the premium offer popup, and the
			// count never changes. The first-time flag is still marked as seen.
			MultiOpponentIntroPopup multiOpponentIntroPopup = MultiOpponentIntroPopup.Show();
			multiOpponentIntroPopup.onClickOK = () => {
				PremiumJamPopup premiumJamPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
				premiumJamPopup.Init("multi_opponents", null);
				MonoSingleton<PopupSystem>.instance.Push(new Popup[] { premiumJamPopup });
			};
			if (!MonoSingleton<PrivateProfile>.instance.HasSeen("firstTimeMultipleOpponents"))
			{
				MonoSingleton<PrivateProfile>.instance.DidSee("firstTimeMultipleOpponents", true);
			}
		}
		else if (!MonoSingleton<PrivateProfile>.instance.HasSeen("firstTimeMultipleOpponents"))
		{
			// The flag is marked before the popup opens, so when OK calls this method again it
			// reaches the else branch and cycles instead of showing the intro again.
			MonoSingleton<PrivateProfile>.instance.DidSee("firstTimeMultipleOpponents", true);
			MultiOpponentIntroPopup multiOpponentIntroPopup1 = MultiOpponentIntroPopup.Show();
			multiOpponentIntroPopup1.onClickOK = new Action(this.OnClickOpponentCountCycle);
		}
		else
		{
			this.CycleOpponentCount();
		}
	}

	private void OnClickPlay()
	{
		TrackDescriptor trackDescriptor = this.level.CreateTrackDescriptor();
		this.Play(trackDescriptor, false);
	}

	/// <summary>
	/// Same premium gate as the opponent button. With premium, a missing track file is downloaded
	/// first, and the success callback calls this method again.
	/// </summary>
	private void OnClickPreview()
	{
		JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
		if (jamRound == null || (!jamRound.hasPremium && !DebugSettings.instance.forcePremium))
		{
			PremiumTrackPreviewNag premiumTrackPreviewNag = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumTrackPreviewNag>("PremiumTrackPreviewNag");
			MonoSingleton<PopupSystem>.instance.Push(new Popup[] { premiumTrackPreviewNag });
		}
		else
		{
			if (!this.level.hasTrackFile)
			{
				// Canceling the activity popup nulls the downloader so Update stops polling it.
				ActivityPopup.Show(Language.GetTranslatedText("JAMTRACK_DOWNLOADINGTRACK"), (ActivityPopup popup) => this.trackDownloader = null);
				this.trackDownloader = new TrackDownloader();
				this.trackDownloader.DownloadTrack(this.level.CreateTrackDescriptor(), () => {
					this.trackDownloader = null;
					MonoSingleton<PopupSystem>.instance.Pop(null);
					this.OnClickPreview();
				}, (string errorMessage) => {
					this.trackDownloader = null;
					MonoSingleton<PopupSystem>.instance.Pop(null);
					Alert.ShowError(Language.GetTranslatedText("JAMTRACK_FAILEDTODOWNLOADTRACK"), errorMessage, Alert.Type.Ok);
				});
			}
			else
			{
				if (this.isCurrentRound)
				{
					// level.index is zero-based, so index 0 is sent as "track1".
					int index = this.level.index + 1;
					string trackName = string.Concat("track", index);
					MonoSingleton<Analytics>.instance.TrackOnlySwrve(string.Concat("feature.jam.preview_track.open.", trackName), null);
				}
				TrackPreview.PreviewTrack(this.level.CreateTrackDescriptor(), GameSystem.GameMode.Jam);
			}
			return;
		}
	}

	/// <summary>
	/// The first click argument is passed to the profile popup. With no arguments, nothing happens.
	/// </summary>
	private void OnClickProfile(MenuButton.ClickEvent e)
	{
		if (e.arguments.Count > 0)
		{
			PlayerProfilePopup.Show(e.arguments[0], null);
		}
	}

	private void OnClickPits()
	{
		MonoSingleton<MenuSystem>.instance.Push(new string[] { "Pits" });
	}

	private void OnClickPremium()
	{
		PremiumJamPopup premiumJamPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
		premiumJamPopup.Init("jam_track", null);
		MonoSingleton<PopupSystem>.instance.Push(new Popup[] { premiumJamPopup });
	}

	private void OnClickRateIt()
	{
		Debug.Log("Rate It");
		Alert.Show(Language.GetTranslatedText("JAMTRACK_RATETRACK"), Language.GetTranslatedText("JAMTRACK_NOTYETAVAILABLE"), Alert.Type.Ok);
	}

	/// <summary>
	/// Play buttons and the opponent count button show only for the current round in the OPEN
	/// phase. In every other case the background shows instead of the play buttons.
	/// </summary>
	private void OnJamPhaseChanged(JamRound.Phase phase)
	{
		this.jamRoundPhase = phase;
		bool isOpen = (!this.isCurrentRound ? false : phase == JamRound.Phase.OPEN);
		this.UpdatePlayButtons(isOpen);
		this.cycleOpponentCountButton.gameObject.SetActive(isOpen);
	}

	/// <summary>
	/// Refreshes the time label, phase-dependent buttons and attempt entries on each entry. The new
	/// trackInfo values are drawn by the next Update.
	/// </summary>
	public override void OnEnter()
	{
		base.OnEnter();
		this.UpdateTimeToNextJam();
		this.OnJamPhaseChanged(this.jamRound.GetPhaseFromCurrentTime());
		this.UpdateAttempts();
	}

	public override void OnExit()
	{
		base.OnExit();
	}

	/// <summary>
	/// With no local track file, the track is downloaded and Play is called again with the same
	/// arguments. A count of 1 races one better highscore, and any other count races several
	/// highscores at once. For a Gumbler race boardId stays new BoardId(null).
	/// </summary>
	public void Play(TrackDescriptor track, bool isGumblerJam = false)
	{
		JamRound jamRound = MonoSingleton<TurboNet>.instance.jamManager.jamRound;
		int numOpponents = this.opponentCount;
		float betterShare = 0.5f;
		GameSystem.GameMode gameMode = GameSystem.GameMode.Jam;
		BoardId boardId = new BoardId(null);
		if (this.level.hasTrackFile)
		{
			if (!isGumblerJam)
			{
				boardId = track.boardId;
			}
			if (jamRound == null || (!jamRound.hasPremium && !DebugSettings.instance.forcePremium))
			{
				// numOpponents was already read above, so this reset changes only later reads of
				// opponentCount and not this race. The saved Config value is left as it is.
				this.currentOpponentIndex = 0;
			}
			if (numOpponents != 1)
			{
				MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.jam.multi_opponents.race.start", null);
				ActivityPopup.Show(Language.GetTranslatedText("JAMTRACK_FINDINGOPPONENTS"), (ActivityPopup popup) => this.fileCacheListener = null);
				// The request is keyed by board id and numOpponents, with numOpponents * 2 passed
				// as a third argument. The listener's callback ignores its status arguments and
				// reads whatever the cache holds.
				CachedMultipleHighscores multipleHighscore = MonoSingleton<TurboNet>.instance.jamManager.GetCachedMultipleHighscore(boardId.id, numOpponents, numOpponents * 2);
				this.fileCacheListener = new FileCacheListener((FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage) => {
					this.fileCacheListener = null;
					MonoSingleton<PopupSystem>.instance.Pop(null);
					MultipleHighscores multipleHighscores = multipleHighscore.Get();
					this.replayDownloader = new ReplayDownloader();
					CachedJamEvent @event = JamMenu.GetEvent(jamRound, this.isCurrentRound);
					GameSystemSettings gameSystemSetting = new GameSystemSettings();
					gameSystemSetting.isPlayingMultiplePeople = true;
					gameSystemSetting.evnt = (@event != null ? @event.Get() : null);
					// No highscores at all, or an empty result, makes the player race their own
					// cached replay, with both replay downloader alerts cleared.
					if (multipleHighscores == null || multipleHighscores.betterScores.Count == 0 && multipleHighscores.worseScores.Count == 0)
					{
						gameSystemSetting.isPlayingAgainstMyself = true;
						this.replayDownloader.alertPlayAgainstMyself = null;
						this.replayDownloader.alertPlayWithoutOpponent = null;
						Profile profile = PublicProfile.GetMe().ToProfile();
						string cachedReplayPath = MonoSingleton<TurboNet>.instance.jamManager.GetCachedReplayPath(boardId.id, profile.userId);
						this.replayDownloader.DownloadAndPlayReplay(track, boardId.id, profile, gameSystemSetting, gameMode, true, cachedReplayPath, null, null, null, true);
					}
					else
					{
						List<Profile> profiles = new List<Profile>();
						int numBetter = multipleHighscores.betterScores.Count;
						int numWorse = multipleHighscores.worseScores.Count;
						// Worked split for numOpponents = 5 with 1 better and 10 worse scores:
						// numBetterWanted = floor(2.5) = 2 and numWorseWanted = 3, plus the 1 better
						// slot that cannot be filled, so 4 worse are taken.
						int numBetterWanted = Mathf.FloorToInt(numOpponents * betterShare);
						int numWorseWanted = numOpponents - numBetterWanted;
						numWorseWanted = numWorseWanted + Mathf.Max(0, numBetterWanted - numBetter);
						for (int i = 0; i < numWorseWanted && i < numWorse; i++)
						{
							// Indexing from numWorse - 1 downward takes the worse scores from the
							// end of that list.
							profiles.Add(multipleHighscores.worseScores[numWorse - 1 - i].ToProfile());
						}
						// Slots still open after the worse pass go to better scores, taken from
						// the start of that list. With 2 worse and 1 better for numOpponents = 5, only
						// 3 opponents race.
						numBetterWanted = Mathf.Max(0, numOpponents - profiles.Count);
						for (int j = 0; j < numBetterWanted && j < numBetter; j++)
						{
							profiles.Add(multipleHighscores.betterScores[j].ToProfile());
						}
						foreach (Profile opponentProfile in profiles)
						{
							// Each profile gets level 0. A missing name is replaced by the
							// translated placeholder.
							opponentProfile.level = 0;
							if (string.IsNullOrEmpty(opponentProfile.name))
							{
								opponentProfile.name = Language.GetTranslatedText("JAMTRACK_MISSINGNICKNAME");
							}
						}
						// Shuffles the opponents with a random key from 0 to 9999 each, so the
						// better and worse picks are no longer grouped in order.
						profiles = (
							from i in profiles
							orderby UnityEngine.Random.Range(0, 10000)
							select i).ToList<Profile>();
						this.replayDownloader.DownloadAndPlayReplays(gameMode, track, boardId.id, profiles.ToArray(), gameSystemSetting, null, null, true);
					}
				});
				// The request starts only after fileCacheListener is assigned, because that same
				// listener is passed in and then polled by Update.
				multipleHighscore.RefreshNow(this.fileCacheListener);
			}
			else
			{
				ActivityPopup.Show(Language.GetTranslatedText("JAMTRACK_FINDINGOPPONENTS"), (ActivityPopup popup) => this.fileCacheListener = null);
				CachedBetterHighscore cachedBetterHighscore = MonoSingleton<TurboNet>.instance.jamManager.GetCachedBetterHighscore(boardId.id);
				this.fileCacheListener = new FileCacheListener((FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage) => {
					this.fileCacheListener = null;
					MonoSingleton<PopupSystem>.instance.Pop(null);
					BetterHighscore betterHighscore = cachedBetterHighscore.Get();
					this.replayDownloader = new ReplayDownloader();
					CachedJamEvent @event = JamMenu.GetEvent(jamRound, this.isCurrentRound);
					GameSystemSettings gameSystemSetting = new GameSystemSettings();
					gameSystemSetting.evnt = (@event != null ? @event.Get() : null);
					Profile opponent;
					// A missing highscore, a null userId or a score of 0 all count as no better
					// opponent, so the player races their own replay.
					if (betterHighscore == null || betterHighscore.userId == null || betterHighscore.score == 0)
					{
						gameSystemSetting.isPlayingAgainstMyself = true;
						this.replayDownloader.alertPlayAgainstMyself = null;
						this.replayDownloader.alertPlayWithoutOpponent = null;
						opponent = PublicProfile.GetMe().ToProfile();
					}
					else
					{
						// Builds the opponent from the highscore fields. isFriend is always false
						// here.
						opponent = new Profile()
						{
							userId = betterHighscore.userId,
							name = betterHighscore.username,
							facebookId = betterHighscore.facebookId,
							twitterId = betterHighscore.twitterId,
							twitterHandle = betterHighscore.twitterHandle,
							isFriend = false
						};
						opponent.level = 0;
						if (string.IsNullOrEmpty(opponent.name))
						{
							opponent.name = Language.GetTranslatedText("JAMTRACK_MISSINGNICKNAME");
						}
						Debug.Log(string.Concat(new object[] { "Play against better score=", betterHighscore.score, " userId=", betterHighscore.userId, " name=", betterHighscore.name, "." }));
					}
					// The replay path is looked up by the chosen opponent's userId, which is the
					// player's own id in the self-race case.
					string cachedReplayPath1 = MonoSingleton<TurboNet>.instance.jamManager.GetCachedReplayPath(boardId.id, opponent.userId);
					this.replayDownloader.DownloadAndPlayReplay(track, boardId.id, opponent, gameSystemSetting, gameMode, true, cachedReplayPath1, null, null, null, true);
				});
				cachedBetterHighscore.RefreshNow(this.fileCacheListener);
			}
		}
		else
		{
			ActivityPopup.Show(Language.GetTranslatedText("JAMTRACK_DOWNLOADINGTRACK"), (ActivityPopup popup) => this.trackDownloader = null);
			this.trackDownloader = new TrackDownloader();
			this.trackDownloader.DownloadTrack(track, () => {
				this.trackDownloader = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				this.Play(track, isGumblerJam);
			}, (string errorMessage) => {
				this.trackDownloader = null;
				MonoSingleton<PopupSystem>.instance.Pop(null);
				Alert.ShowError(Language.GetTranslatedText("JAMTRACK_FAILEDTODOWNLOADTRACK"), errorMessage, Alert.Type.Ok);
			});
		}
	}

	/// <summary>
	/// Nothing below runs while the menu system is transitioning, including the polling that drives
	/// pending downloads and cache listeners.
	/// </summary>
	protected override void Update()
	{
		JamDivision jamDivision;
		base.Update();
		if (!MonoSingleton<MenuSystem>.instance.IsTransitioning())
		{
			if (this.trackDownloader != null)
			{
				this.trackDownloader.Poll();
			}
			if (this.replayDownloader != null)
			{
				this.replayDownloader.Poll();
			}
			if (this.fileCacheListener != null)
			{
				this.fileCacheListener.Poll();
			}
			if (this.client != null)
			{
				this.client.Poll();
			}
			JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
			jamDivision = jamManager.jamDivision;
			if (this.jamRound != null)
			{
				this.UpdateTimeToNextJam();
				JamRound.Phase phaseFromCurrentTime = this.jamRound.GetPhaseFromCurrentTime();
				if (this.jamRoundPhase != phaseFromCurrentTime)
				{
					this.OnJamPhaseChanged(phaseFromCurrentTime);
				}
				// A division change marks the summary out of date once and records the new number,
				// so it is not marked again every frame.
				if (this.divisionNumber != jamDivision.division)
				{
					this.divisionNumber = jamDivision.division;
					this.leaderboardSummary.MarkOutOfDate();
				}
				if (this.leaderboardSummary.DidPlayerUploadNewScore())
				{
					this.leaderboardSummary.MarkOutOfDate();
				}
				CachedJamEvent @event = JamMenu.GetEvent(this.jamRound, this.isCurrentRound);
				// Loaded means the leaderboard summary is up to date and, if the event exists, all
				// its event data is loaded. The spinner shows only when something is not loaded
				// and the no-connection notice is hidden.
				bool isLoaded = true;
				isLoaded &= this.leaderboardSummary.IsUpToDate();
				if (@event != null && @event.HasItem() && @event.Get().exists)
				{
					isLoaded = isLoaded & MonoSingleton<TurboNet>.instance.jamEventManager.IsAllEventDataLoaded(@event.Get());
				}
				this.trackActivityIndicator.SetActive(!isLoaded && !this.noConnection.isVisible);
			}
			// Redraws when there is no snapshot yet, the entry count differs, or the pairs differ
			// in enumeration order. Otherwise the labels are left untouched.
			if (this.latestDisplayedTrackInfo == null || this.trackInfo.Count != this.latestDisplayedTrackInfo.Count || !this.trackInfo.SequenceEqual<KeyValuePair<string, string>>(this.latestDisplayedTrackInfo))
			{
				this.SetTrackInfoTexts(this.trackInfo);
			}
			return;
		}
	}

	/// <summary>
	/// Builds one line per non-null entry as the key, ": ", highlightColor, the value, and "[-]",
	/// which closes the color tag. Lines are joined by newlines. For example, the key "Designer"
	/// with value "x" gives "Designer: [F9D042]x[-]".
	/// </summary>
	private void SetTrackInfoTexts(Dictionary<string, string> texts)
	{
		string text = string.Empty;
		foreach (string key in texts.Keys)
		{
			string item = texts[key];
			if (item == null)
			{
				continue;
			}
			if (text != string.Empty)
			{
				text = string.Concat(text, "\n");
			}
			text = string.Concat(new string[] { text, key, ": ", this.highlightColor, item, "[-]" });
		}
		this.lblTrackInfoText.text = text;
		this.lblPlayTrackInfoText.text = text;
		this.lblCompressedTrackInfoText.text = text;
		// Stores a copy, not a reference, so later writes to trackInfo still show up as
		// differences in Update.
		this.latestDisplayedTrackInfo = new Dictionary<string, string>(texts);
	}

	private void UpdatePlayButtons(bool showButtons)
	{
		// With useGumblerButtons false, only the main play button can show; the compressed and
		// Gumbler buttons stay hidden.
		bool useGumblerButtons = false;
		if (useGumblerButtons)
		{
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("gumbler.jam.button_shown", null);
		}
		this.playButton.gameObject.SetActive(showButtons && !useGumblerButtons);
		this.playButtonCompressed.gameObject.SetActive(showButtons && useGumblerButtons);
		this.playButtonGumbler.gameObject.SetActive(showButtons && useGumblerButtons);
		// The background replaces the buttons, so it is visible exactly when showButtons is false.
		this.background.gameObject.SetActive(!showButtons);
	}

	/// <summary>
	/// jamRound must be set before this runs, because it is dereferenced without a null check.
	/// Update checks first, but OnEnter relies on Init having run.
	/// </summary>
	private void UpdateTimeToNextJam()
	{
		this.lblNextJam.text = this.jamRound.GetJamTimeText(this.isCurrentRound);
	}
}
