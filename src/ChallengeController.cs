/*
 * Runs the player-versus-player challenge mode as a state machine. TransitionToNextState and
 * TransitionBack pick the next State, and BootupState runs the handler for it: menus, opponent and
 * track selection, creating or continuing a challenge, the race, finishing, results and reward
 * collection. Five ChallengeCache objects hold the server's challenge lists, one per status, and
 * merge in race times kept in storedTimes, which is saved to an encrypted file. SendHighscore
 * queues a score that LateUpdate uploads, retries after failures and follows with periodic time
 * updates, while it also polls every pending network object. Tracks are kept in one zip archive in
 * the cache directory and read back as streams, and one shared popup shows progress for each step,
 * with retry and cancel callbacks that re-enter that step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// A single instance is reached through MonoSingleton&lt;ChallengeController&gt;.instance, which
/// the nested ChallengeCache also uses to reach storedTimes and challengeManager.
/// </summary>
public class ChallengeController : MonoSingleton<ChallengeController>
{
    #region Types

    /// <summary>
    /// BootupState maps each value to a handler. SelectTrack and SelectTrackRandom share the same
    /// handler but lead to different next states: StartChallenge for a chosen opponent and
    /// CreateRandomMatch after matchmaking found nobody.
    /// </summary>
    private enum State
    {
        ChallengeMenu,
        SelectOpponent,
        SelectTrack,
        SelectTrackRandom,
        StartChallenge,
        CreateRandomMatch,
        Race,
        FinishChallenge,
        ChallengeResults,
        Collect
    }

    /// <summary>
    /// Keeps the server's invite and reciprocation counts. UpdateIfNeeded asks for them at most
    /// once per interval, and Clear resets them when the challenge menu opens.
    /// </summary>
    public class Badges
    {
        /// <summary>
        /// DateTime(0) is the earliest representable time, so the first check compares against a
        /// time far in the past.
        /// </summary>
        public DateTime lastRequest = new DateTime(0);
        public readonly TimeSpan interval = new TimeSpan(0, 10, 0);
        public long numberOfInvites;
        public long numberOfReciprocations;
        public long totalNumberOfUpdates
        {
            get { return numberOfInvites + numberOfReciprocations; }
        }

        /// <summary>
        /// The local counts are zeroed before the server answers. A failed clear is only logged, so
        /// the server can report the old counts again on the next fetch.
        /// </summary>
        public void Clear(ChallengeManager challengeManager)
        {
            numberOfInvites = 0;
            numberOfReciprocations = 0;
            challengeManager.ClearBadges(() =>
            {
                Debug.Log("Badges successfully cleared");
            }, (status, message) =>
            {
                Debug.LogWarning("Failed to clear badges: " + message);
            });
        }

        public void UpdateIfNeeded(ChallengeManager challengeManager)
        {
            if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastRequest, interval))
            {
                // The timestamp is set before the request goes out, so later frames within the
                // interval do not start a second request while this one is still pending.
                lastRequest = DateTime.UtcNow;
                challengeManager.GetBadges((badges) =>
                {
                    numberOfInvites = badges.numberOfInvites;
                    numberOfReciprocations = badges.numberOfReciprocations;
                }, (status, message) =>
                {
                    // Turn back time to try again in 10 seconds if the above request failed
                    lastRequest = DateTime.UtcNow - interval + new TimeSpan(0, 0, 10);
                });
            }
        }
    }


    #region PVPTime

    /// <summary>
    /// Used for caching time added on top of what the server sends
    /// </summary>
    class PVPTime
    {
        /// <summary>
        /// Both values are seconds of challenge time for one challenge. timeUsed is capped at
        /// timeAdded by UpdateTimeUsed.
        /// </summary>
        public float timeUsed;
        public float timeAdded;
    }

    #endregion
    #endregion

    #region Constants
    private const int maxNumberOfChallengesPerOpponent = 1;
    /// <summary>
    /// LateUpdate sends a time update once timeUsed has grown by more than this amount since the
    /// last upload.
    /// </summary>
    private const float uploadTimeInterval = 30f;
    /// <summary>
    /// Retry delays for a score whose upload failed, passed to TimeUtil.IsUpToDate in LateUpdate.
    /// The fast value applies only while FinishChallenge is waiting with its popup shown.
    /// </summary>
    private const float retryUploadAfterSeconds = 10f;
    private const float retryUploadFastAfterSeconds = 2f;
    #endregion

    #region PVPChallengeCache

    /// <summary>
    /// One list of challenges for a single server status. Refresh from RequestMaker leads to
    /// RefreshInternal, which fetches the list, merges local times into it, replaces the list and
    /// then reports through CallSuccess or CallFailure.
    /// </summary>
    class ChallengeCache : RequestMaker
    {
        public List<Challenge> challenges = new List<Challenge>();
        public Challenge.Status status { get; private set; }
        /// <summary>
        /// Ticks of the newest challenge modificationDate in the last successful fetch. Each
        /// success resets it to 0, so an empty list leaves 0.
        /// </summary>
        public long modificationDate = 0;
        public bool moreChallengesExists = false;

        /// <summary>
        /// While a fetch is pending, further RefreshInternal calls return at once instead of
        /// starting a second request.
        /// </summary>
        bool isFetchingChallenges = false;

        /// <summary>
        /// Status is fixed at construction. The private parameterless constructor exists only so
        /// this one can chain to it.
        /// </summary>
        public ChallengeCache(Challenge.Status status) : this()
        {
            this.status = status;
        }

        private ChallengeCache()
        {
        }

        protected override void RefreshInternal()
        {
            if (isFetchingChallenges)
            {
                return;
            }

            isFetchingChallenges = true;

            FetchChallenges(null, (challengeList) =>
            {
                var instance = MonoSingleton<ChallengeController>.instance;
                var storedTimes = instance.storedTimes;

                modificationDate = 0;
                bool hasInChallengeList = false;

                foreach (var challenge in challengeList)
                {
                    // Fresh server entries are matched to cached ones by challengeId, and the
                    // larger value of each time wins so progress made locally is not lost. For
                    // example, a server timeUsed of 40 and a cached 55 leave 55.
                    var existingChallange = challenges.FirstOrDefault(e => e.challengeId == challenge.challengeId);
                    if (existingChallange != null)
                    {
                        challenge.timeUsed = Mathf.Max(challenge.timeUsed, existingChallange.timeUsed);
                        challenge.timeAdded = Mathf.Max(challenge.timeAdded, existingChallange.timeAdded);
                        challenge.modificationDateMilli = Math.Max(challenge.modificationDateMilli, existingChallange.modificationDateMilli);

                        // For a waiting-for-opponent challenge already in the cache, the stored
                        // times of it and of the challenge it followed are dropped.
                        // hasInChallengeList then forces a save so the file matches.
                        if (status == Challenge.Status.WaitingForOpponent)
                        {
                            storedTimes.Remove(existingChallange.challengeId);
                            if (existingChallange.previousChallengeId != null)
                            {
                                storedTimes.Remove(existingChallange.previousChallengeId);
                            }
                            hasInChallengeList = true;
                        }
                    }
                    // The cache-wide date is taken from DateTime ticks of modificationDate, not
                    // from the millisecond field merged above.
                    modificationDate = Math.Max(modificationDate, challenge.modificationDate.Ticks);

                    // Stored times are applied after the merge, so a locally recorded value larger
                    // than both the server and the cache still wins. Entries removed just above
                    // are no longer found.
                    if (storedTimes.ContainsKey(challenge.challengeId))
                    {
                        challenge.timeUsed = Mathf.Max(challenge.timeUsed, storedTimes[challenge.challengeId].timeUsed);
                        challenge.timeAdded = Mathf.Max(challenge.timeAdded, storedTimes[challenge.challengeId].timeAdded);
                    }
                }

                if (hasInChallengeList)
                {
                    MonoSingleton<ChallengeController>.instance.SaveStoredTimes();
                }

                // The fetched list replaces the old one, so a challenge the server no longer
                // returns disappears. Any list reference handed out earlier by GetChallengeList
                // keeps the old contents.
                this.challenges = challengeList;
                this.isFetchingChallenges = false;

                CallSuccess();
            }, (error) =>
            {
                this.isFetchingChallenges = false;

                CallFailure();
            });
        }

        /// <summary>
        /// Issues one request for up to 25 challenges of this cache's status from pageCursor and
        /// appends them to fetchedChallenges, which is created when null. The next cursor only sets
        /// moreChallengesExists.
        /// </summary>
        private void FetchChallenges(string pageCursor, Action<List<Challenge>> onSuccess, Action<string> onFailure, List<Challenge> fetchedChallenges = null)
        {
            var challengeManager = MonoSingleton<ChallengeController>.instance.challengeManager;

            fetchedChallenges = fetchedChallenges ?? new List<Challenge>();

            challengeManager.GetChallenges(status, pageCursor, 25, (page) =>
            {
                fetchedChallenges.AddRange(page.challenges);
                moreChallengesExists = (page.nextPageCursor != null);

                onSuccess(fetchedChallenges);
            }, (responseStatus, error) =>
            {
                onFailure(error);
            });
        }
    }

    #endregion

    #region Score

    /// <summary>
    /// One race result waiting for upload. The constructor reads the replay blob into memory and
    /// then deletes the file, so the path cannot be used again afterwards. If the read throws, the
    /// exception reaches the caller and the file stays.
    /// </summary>
    class Score
    {
        public string challengeId;
        public byte[] blobFile;
        /// <summary>
        /// Null when there is no primary score. IsScoreBetter then compares raceDistanceScore
        /// instead, and PlayChallenge sends null with distance 0 for a challenge whose time has run
        /// out.
        /// </summary>
        public long? primaryScore;
        public long raceDistanceScore;
        public bool didUploadFail;
        public float timeUsed, timeAdded;

        public Score(string challengeId, string blobFilePath, long? primaryScore, long raceDistanceScore, float timeUsed, float timeAdded)
        {
            this.challengeId = challengeId;
            this.blobFile = File.ReadAllBytes(blobFilePath);
            this.primaryScore = primaryScore;
            this.raceDistanceScore = raceDistanceScore;
            this.timeUsed = timeUsed;
            this.timeAdded = timeAdded;

            Paths.DeleteSafely(blobFilePath);
        }
    }
    #endregion

    #region Properties
    public Drasania.Net.ChallengeManager challengeManager { get; private set; }

    public Badges badges { get; private set; }

    /// <summary>
    /// The score that has been uploaded to server
    /// </summary>
    public long? bestScore { get; private set; }
    /// <summary>
    /// Ties bestScore and bestDistance to one challenge. IsScoreBetter treats any other challenge
    /// id as an improvement.
    /// </summary>
    string bestScoreChallengeId;
    public long bestDistance { get; private set; }

    /// <summary>
    /// True while a score upload, time update or finish request is pending. LateUpdate starts no
    /// upload while it is set.
    /// </summary>
    bool isUploading = false;
    /// <summary>
    /// Set by a failed score upload and read by the popup callback in FinishChallenge to switch the
    /// popup to its failure display.
    /// </summary>
    bool finishChallengeScoreUploadFailed = false;

    /// <summary>
    /// Pending score and score waiting for a retry. SendHighscore, LateUpdate and the upload
    /// callbacks each clear one field when they set the other. hasScoreToUpload is true while
    /// either is set.
    /// </summary>
    Score scoreToUpload;
    Score scoreFailedToUpload;

    ReplayDownloader replayDownloader = new ReplayDownloader();

    /// <summary>
    /// One popup instance shared by every step. Each step sets its own text and its retry and
    /// cancel callbacks.
    /// </summary>
    SharedSendToServerPopup sharedSendToServerPopup = new SharedSendToServerPopup();

    public bool hasScoreToUpload
    {
        get
        {
            return scoreToUpload != null || scoreFailedToUpload != null;
        }
    }

    /// <summary>
    /// Each access calls Directory.CreateDirectory, which does nothing for an existing folder, so
    /// the file paths below always point into an existing directory.
    /// </summary>
    public static string cacheDirectory
    {
        get
        {
            var directoryPath = Path.Combine(Paths.AppTemporaryDataPath, "Challenge");
            Directory.CreateDirectory(directoryPath);

            return directoryPath;
        }
    }

    public static string trackZipFilePath
    {
        // A single archive holds every downloaded track, each under its own pathInTrackZip entry.
        get { return Paths.Combine(cacheDirectory, "tracks.msm2"); }
    }

    public static string storedTimesPath
    {
        get { return Paths.Combine(cacheDirectory, "st.msm2"); }
    }

    public static string levelUserSettingsPath
    {
        get { return Paths.Combine(cacheDirectory, "levelUserSettings.msm2"); }
    }

    public Challenge currentChallenge { get; private set; }

    #endregion

    /// <summary>
    /// One cache per challenge status. GetChallengeList and MoreChallengesExists map a status to
    /// its cache, and DeleteChallenge removes an id from all five.
    /// </summary>
    ChallengeCache deletedChallenges = new ChallengeCache(Challenge.Status.ToBeDeleted);
    ChallengeCache completedChallenges = new ChallengeCache(Challenge.Status.Completed);
    ChallengeCache inviteChallenges = new ChallengeCache(Challenge.Status.Invited);
    ChallengeCache activeChallenges = new ChallengeCache(Challenge.Status.Active);
    ChallengeCache waitingChallenges = new ChallengeCache(Challenge.Status.WaitingForOpponent);

    /// <summary>
    /// Keyed by challengeId. UpdateTimeUsed writes it as the race runs, and it is saved on app
    /// pause, in SendHighscore and after a refresh removes entries. Init loads it.
    /// </summary>
    Dictionary<string, ChallengeController.PVPTime> storedTimes = new Dictionary<string, PVPTime>();

    /// <summary>
    /// Levels from the last successful RefreshLevels. SelectTrack needs at least three, and
    /// DeleteRemovedLevels compares them with the next response.
    /// </summary>
    List<Level> cachedLevels = new List<Level>();

    /// <summary>
    /// Level ids saved together in levelUserSettingsPath. They are rewritten in full on every
    /// change.
    /// </summary>
    HashSet<string> favouriteLevels = new HashSet<string>();
    HashSet<string> seenLevels = new HashSet<string>();

    /// <summary>
    /// challengeManager is created before anything can use it. Badges must exist before LateUpdate
    /// calls UpdateIfNeeded, and both files are loaded here so the first refresh can merge stored
    /// times.
    /// </summary>
    protected override void Init()
    {
        DontDestroyOnLoad(this);

        var turboNet = MonoSingleton<TurboNet>.instance;
        challengeManager = new ChallengeManager(turboNet.game, turboNet.platform, "0.7", turboNet.user);
        RefreshMyUserData();

        badges = new Badges();

        LoadStoredTimes();
        LoadLevelUserSettings();
    }

    /// <summary>
    /// Leaves the dictionary as it is when the file is missing. Any failure, such as an unreadable
    /// file or a value that is not a dictionary, is logged and the file is deleted so later
    /// launches start without it.
    /// </summary>
    private void LoadStoredTimes()
    {
        try
        {
            if (File.Exists(storedTimesPath))
            {
                var data = ZipUtil.LoadJSONEncrypted(storedTimesPath);

                // Cleared only after the file loaded, so a load error keeps the entries already in
                // memory.
                storedTimes.Clear();
                foreach (var kvp in data)
                {
                    storedTimes[kvp.Key] = ObjectMapper.Map<PVPTime>((Dictionary<string, object>)kvp.Value);
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            Paths.DeleteSafely(storedTimesPath);
        }
    }

    public void SaveStoredTimes()
    {
        try
        {
            // Each entry is written as a dictionary with timeUsed and timeAdded keys, the shape
            // that LoadStoredTimes maps back into PVPTime. A failed save is only logged and the
            // in-memory values stay.
            var data = new Dictionary<string, object>();
            foreach (var kvp in storedTimes)
            {
                data[kvp.Key] = new Dictionary<string, object>
                {
                    { "timeUsed", kvp.Value.timeUsed },
                    { "timeAdded", kvp.Value.timeAdded }
                };
            }

            ZipUtil.SaveJSONEncrypted(data, storedTimesPath);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    /// <summary>
    /// A missing key gives a null list, which leaves that set empty after the clear. A non-string
    /// element makes the cast throw, and the file is then deleted.
    /// </summary>
    private void LoadLevelUserSettings()
    {
        try
        {
            if (File.Exists(levelUserSettingsPath))
            {
                var data = ZipUtil.LoadJSONEncrypted(levelUserSettingsPath);

                var favList = data.GetValue<List<object>>("favouriteLevels");
                favouriteLevels.Clear();
                if (favList != null)
                {
                    foreach (var fav in favList)
                    {
                        favouriteLevels.Add((string)fav);
                    }
                }

                var seenList = data.GetValue<List<object>>("seenLevels");
                seenLevels.Clear();
                if (seenList != null)
                {
                    foreach (var seen in seenList)
                    {
                        seenLevels.Add((string)seen);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            Paths.DeleteSafely(levelUserSettingsPath);
        }
    }

    /// <summary>
    /// Both sets are written out whole every time, so a single toggle rewrites the file.
    /// </summary>
    private void SaveLevelUserSettings()
    {
        try
        {
            var data = new Dictionary<string, object>();
            data.Add("favouriteLevels", new List<string>(favouriteLevels));
            data.Add("seenLevels", new List<string>(seenLevels));

            ZipUtil.SaveJSONEncrypted(data, levelUserSettingsPath);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    /// <summary>
    /// Deserializes currentChallenge.level on every access, so it needs a current challenge.
    /// </summary>
    public bool isCurrentLevelFavourite
    {
        get
        {
            var levelId = ChallengeTrack.Deserialize(currentChallenge.level).levelId;

            return favouriteLevels.Contains(levelId);
        }
    }

    public bool IsLevelFavourite(Level level)
    {
        return favouriteLevels.Contains(level.id);
    }

    /// <summary>
    /// Adds the current track's level id to the favourites if absent and removes it if present,
    /// then saves at once.
    /// </summary>
    public void ToggleCurrentTrackAsFavourite()
    {
        var levelId = ChallengeTrack.Deserialize(currentChallenge.level).levelId;

        if (favouriteLevels.Contains(levelId))
        {
            favouriteLevels.Remove(levelId);
        }
        else
        {
            favouriteLevels.Add(levelId);
        }

        SaveLevelUserSettings();
    }

    public bool IsLevelSeen(Level level)
    {
        return seenLevels.Contains(level.id);
    }

    /// <summary>
    /// Called when a finish succeeds. Adding an id that is already present changes nothing, but the
    /// file is written again anyway.
    /// </summary>
    private void MarkLevelAsSeen(string levelId)
    {
        seenLevels.Add(levelId);

        SaveLevelUserSettings();
    }

    /// <summary>
    /// Adds dt to the current challenge and caps it at timeAdded. For example, timeUsed 118.5,
    /// timeAdded 120 and dt 2 give 120. The values are mirrored into storedTimes, creating the
    /// entry on first use, and reach disk only when SaveStoredTimes runs.
    /// </summary>
    public void UpdateTimeUsed(float dt)
    {
        var challenge = currentChallenge;

        if (challenge == null)
            return;

        challenge.timeUsed = Mathf.Min(challenge.timeUsed + dt, challenge.timeAdded);

        PVPTime storedTime = null;
        if (!storedTimes.TryGetValue(challenge.challengeId, out storedTime))
        {
            storedTime = new PVPTime();
            storedTimes.Add(challenge.challengeId, storedTime);
        }

        storedTime.timeUsed = challenge.timeUsed;
        storedTime.timeAdded = challenge.timeAdded;
    }

    /// <summary>
    /// Polled by LateUpdate until didDownloadMyUser turns true. CreateNewChallenge refuses to run
    /// before then.
    /// </summary>
    Client myUserClient;
    bool didDownloadMyUser = false;
    /// <summary>
    /// Each call creates a new client that replaces the previous one. On success it copies level,
    /// paragon and progress into the local profile and the player_level achievement variable. A
    /// failure is only logged, and RefreshChallenges and CreateNewChallenge call this again.
    /// </summary>
    private void RefreshMyUserData()
    {
        myUserClient = MonoSingleton<TurboNet>.instance.InstantiateClient();
        myUserClient.GetUserWithId(PublicProfile.GetMe().userId, (userdata) =>
        {
            var profile = PublicProfile.GetMe();
            profile.level = userdata.level;
            profile.paragon = userdata.paragon;
            profile.levelProgress = userdata.experienceProgress;
            profile.UpdateModificationDateAndSave();

            var achievementSystem = MonoSingleton<AchievementSystem>.instance;
            achievementSystem.SetVariable("player_level", (int)userdata.level);
            achievementSystem.MarkVariableAsPersisting("player_level", Achievements.MergeOperator.Newest);
            achievementSystem.SaveIfDirty();

            didDownloadMyUser = true;
        }, (status, errorMsg) =>
        {
            Debug.LogWarning("Failed to download my own user data: " + errorMsg);
        });
    }

    bool didDownloadMyAvatar = false;
    AvatarManager myAvatarDownloadManager;
    /// <summary>
    /// A non-null manager means a download is running, so a second call returns. Success clears the
    /// manager and sets the flag. LateUpdate also drops the manager when it reports retrying, which
    /// lets the next OpenChallengeMenu start over.
    /// </summary>
    private void DownloadMyAvatar()
    {
        if (myAvatarDownloadManager != null)
        {
            return;
        }

        var profile = PublicProfile.GetMe();

        myAvatarDownloadManager = new AvatarManager();
        myAvatarDownloadManager.GetAvatar(profile, (avatar) =>
        {
            myAvatarDownloadManager = null;
            didDownloadMyAvatar = true;
        });
    }

    /// <summary>
    /// Returns the cache's current list object itself. Changes made to it, as RandomMatchmaking and
    /// DeleteChallenge do, show up in the cache until the next refresh replaces the list.
    /// </summary>
    public List<Challenge> GetChallengeList(Challenge.Status status)
    {
        switch (status)
        {
            case Challenge.Status.ToBeDeleted:
                return deletedChallenges.challenges;
            case Challenge.Status.Completed:
                return completedChallenges.challenges;
            case Challenge.Status.Invited:
                return inviteChallenges.challenges;
            case Challenge.Status.Active:
                return activeChallenges.challenges;
            case Challenge.Status.WaitingForOpponent:
                return waitingChallenges.challenges;
            default:
                Debug.LogError("There are no challenges for this status: " + status);
                return null;
        }
    }

    public bool MoreChallengesExists(Challenge.Status status)
    {
        switch (status)
        {
            case Challenge.Status.ToBeDeleted:
                return deletedChallenges.moreChallengesExists;
            case Challenge.Status.Completed:
                return completedChallenges.moreChallengesExists;
            case Challenge.Status.Invited:
                return inviteChallenges.moreChallengesExists;
            case Challenge.Status.Active:
                return activeChallenges.moreChallengesExists;
            case Challenge.Status.WaitingForOpponent:
                return waitingChallenges.moreChallengesExists;
            default:
                Debug.LogError("There are no challenges for this status: " + status);
                return false;
        }
    }

    /// <summary>
    /// Largest modification ticks over all five caches, or 0 when none has fetched anything.
    /// </summary>
    public long GetChallengeListModificationDate()
    {
        long latestModDate = inviteChallenges.modificationDate;
        latestModDate = Math.Max(latestModDate, deletedChallenges.modificationDate);
        latestModDate = Math.Max(latestModDate, completedChallenges.modificationDate);
        latestModDate = Math.Max(latestModDate, activeChallenges.modificationDate);
        latestModDate = Math.Max(latestModDate, waitingChallenges.modificationDate);

        return latestModDate;
    }


    /// <summary>
    /// The same listener goes to every cache, and each cache reports its own result to it. A
    /// missing download of the player's own user data is retried along the way.
    /// </summary>
    public void RefreshChallenges(RequestMakerListener listener)
    {
        deletedChallenges.Refresh(listener);
        completedChallenges.Refresh(listener);
        inviteChallenges.Refresh(listener);
        activeChallenges.Refresh(listener);
        waitingChallenges.Refresh(listener);

        if (!didDownloadMyUser)
        {
            RefreshMyUserData();
        }
    }

    /// <summary>
    /// Handles that LateUpdate polls while they are non-null. The callbacks set pollableRace back
    /// to null.
    /// </summary>
    Pollable pollableRace;
    Pollable levelsDownload;

    /// <summary>
    /// On success, entries for levels dropped by the server are deleted before cachedLevels is
    /// replaced. The order matters because DeleteRemovedLevels reads the old cachedLevels:
    /// assigning first would compare the new list with itself and delete nothing.
    /// </summary>
    private Pollable RefreshLevels(Action<List<Level>> onSuccess = null, Action<ResponseStatus> onFailed = null)
    {
        return challengeManager.GetLevels((response) =>
        {
            DeleteRemovedLevels(response.levels);
            cachedLevels = response.levels;

            if (onSuccess != null)
            {
                onSuccess(response.levels);
            }

        }, (status) =>
        {
            if (onFailed != null)
            {
                onFailed(status);
            }
        });
    }

    /// <summary>
    /// Downloads the track bytes and appends them to the archive under levelPath. If the append
    /// fails, the whole archive is deleted, so every track will be fetched again rather than read
    /// from a damaged file. The returned downloader must be polled by the caller.
    /// </summary>
    private static Pollable DownloadLevel(string levelId, string levelPath, Action onSuccess, Action<string> onFailed)
    {
        Debug.Log("Downloading level " + levelId + " to " + trackZipFilePath);

        var trackDownloader = new TrackDownloader();
        trackDownloader.DownloadTurboNetTrack(levelId, (bytes) =>
        {
            Debug.Log("Level download success");

            using (var memoryStream = new MemoryStream(bytes))
            {
                memoryStream.Seek(0, SeekOrigin.Begin);

                if (ZipUtil.AppendZip(levelPath, memoryStream, trackZipFilePath))
                {
                    if (onSuccess != null)
                    {
                        onSuccess();
                    }
                }
                else
                {
                    Debug.LogError("Failed to append level to archive.");

                    Paths.DeleteSafely(trackZipFilePath);

                    if (onFailed != null)
                    {
                        onFailed("Failed to append level to archive.");
                    }
                }
            }
        }, (wwwError) =>
        {
            Debug.Log("Level download failed: " + wwwError);

            if (onFailed != null)
            {
                onFailed(wwwError);
            }
        });

        return trackDownloader;
    }

    /// <summary>
    /// When the archive exists and holds levelPath, onSuccess runs before this returns and the
    /// result is null. In every other case the track is downloaded, appended, read back and passed
    /// on, and the downloader is returned. Race uses a null result to know that no download popup
    /// is needed.
    /// </summary>
    public static Pollable GetLevel(string levelId, string levelPath, Action<Stream> onSuccess, Action<string> onFailed)
    {
        Func<Pollable> download = () =>
        {
            return DownloadLevel(levelId, levelPath, () =>
            {
                var stream = GetLevelStreamFromZip(levelPath);

                if (stream == null)
                {
                    // The entry could not be read right after appending it, so the archive is
                    // discarded as above.
                    Paths.DeleteSafely(trackZipFilePath);

                    if (onFailed != null)
                    {
                        onFailed("Failed to unpack level from archive.");
                    }
                }
                else
                {
                    onSuccess(stream);
                }
            }, (message) =>
            {
                if (onFailed != null)
                {
                    onFailed(message);
                }
            });
        };

        if (File.Exists(trackZipFilePath))
        {
            var stream = GetLevelStreamFromZip(levelPath);

            if (stream == null)
            {
                // Someting fishy is going on, redownload level
                return download();
            }

            onSuccess(stream);
            return null;
        }
        else
        {
            return download();
        }
    }

    /// <summary>
    /// Unpacks one entry into a new MemoryStream and returns null when ZipUtil reports failure.
    /// File.OpenRead throws if the archive does not exist, so callers check for it or have just
    /// written it.
    /// </summary>
    private static Stream GetLevelStreamFromZip(string levelPath)
    {
        var memoryStream = new MemoryStream();

        using (var fileStream = File.OpenRead(trackZipFilePath))
        {
            if (ZipUtil.UnpackFile(levelPath, fileStream, memoryStream))
            {
                return memoryStream;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes the archive entry of every previously cached level whose id is missing from the new
    /// list. For example, cached A, B and C against new A and C removes only B. On the first
    /// refresh cachedLevels is empty, so nothing is deleted.
    /// </summary>
    private void DeleteRemovedLevels(List<Level> newLevels)
    {
        foreach (var cachedLevel in cachedLevels)
        {
            if (newLevels.All(newLevel => newLevel.id != cachedLevel.id))
            {
                Debug.Log("Deleting file: " + cachedLevel.id);

                ZipUtil.DeleteZipEntry(cachedLevel.pathInTrackZip, trackZipFilePath);
            }
        }
    }

    /// <summary>
    /// The step the mode is in, starting at the menu. The opponent and track picked for the next
    /// challenge wait here until CreateNewChallenge, ContinueChallenge or CreateRandomChallenge
    /// sends them and clears both.
    /// </summary>
    State currentState = State.ChallengeMenu;
    Challenge.User nextChallengeOpponent;
    ChallengeTrack nextChallengeTrack;

    /// <summary>
    /// Forward moves: opponent to track, track to start or random creation, start to race, race to
    /// finish. From ChallengeMenu it logs an error and returns without calling BootupState.
    /// </summary>
    public void TransitionToNextState()
    {
        var previousState = currentState;

        switch (currentState)
        {
            case State.SelectOpponent:
                currentState = State.SelectTrack;
                break;
            case State.SelectTrack:
                currentState = State.StartChallenge;
                break;
            case State.SelectTrackRandom:
                currentState = State.CreateRandomMatch;
                break;
            case State.StartChallenge:
            case State.CreateRandomMatch:
                currentState = State.Race;
                break;
            case State.Race:
                currentState = State.FinishChallenge;
                break;
            case State.FinishChallenge:
                // After finishing, the creator goes back to the menu, while the receiving player
                // goes on to collect the reward. currentChallenge must be set here.
                if (currentChallenge.isCreator)
                {
                    sharedSendToServerPopup.Hide();
                    currentState = State.ChallengeMenu;
                }
                else
                {
                    currentState = State.Collect;
                }
                break;
            case State.ChallengeResults:
                currentState = State.Collect;
                break;
            // After collecting, a creator returns to the menu. A receiver of an unfinished
            // challenge races it, and a receiver of a completed one picks a track to send back.
            case State.Collect:
                if (currentChallenge.isCreator)
                {
                    currentState = State.ChallengeMenu;
                }
                else if (currentChallenge.status != Challenge.Status.Completed)
                {
                    currentState = State.StartChallenge;
                }
                else
                {
                    currentState = State.SelectTrack;
                }
                break;
            default:
                Debug.LogError("Transistion from " + currentState + " is not implemented");
                return;
        }

        Debug.Log("From " + previousState + " to " + currentState);

        BootupState();
    }

    /// <summary>
    /// Backward moves mostly lead to the menu. Leaving a race first clears all challenge state.
    /// </summary>
    public void TransitionBack()
    {
        var previousState = currentState;

        switch (currentState)
        {
            case State.SelectOpponent:
                // If the race has started there is a chance that there is a currentChallenge
                currentState = State.ChallengeMenu;
                break;
            case State.SelectTrack:
            case State.SelectTrackRandom:
            case State.StartChallenge:
                {
                    // Without a current challenge this is a new challenge being set up, so back
                    // returns to opponent selection.
                    if (currentChallenge == null)
                    {
                        currentState = State.SelectOpponent;
                    }
                    else
                    {
                        currentState = State.ChallengeMenu;
                    }
                }
                break;
            case State.Race:
                {
                    ClearChallengeState();

                    var menuSystem = MonoSingleton<MenuSystem>.instance;
                    // If the opponent chooser is still on top of the menu stack, the race was
                    // started from it, so back returns there.
                    if (menuSystem.Peek() is PVPChooseOpponent)
                    {
                        currentState = State.SelectOpponent;
                    }
                    else
                    {
                        currentState = State.ChallengeMenu;
                    }
                }
                break;
            case State.FinishChallenge:
                currentState = State.ChallengeMenu;
                break;
            case State.Collect:
                currentState = State.ChallengeMenu;
                break;
            case State.ChallengeResults:
                currentState = State.ChallengeMenu;
                break;
            default:
                Debug.LogError("Transistion back from " + currentState + " is not implemented");
                return;
        }

        Debug.Log("Back from " + previousState + " to " + currentState);

        BootupState();
    }

    /// <summary>
    /// Runs the handler for currentState without changing it, except where the handler changes it
    /// itself. FinishChallenge is entered with an empty taunt.
    /// </summary>
    public void BootupState()
    {
        switch (currentState)
        {
            case State.ChallengeMenu:
                OpenChallengeMenu(null, false, null, true);
                break;
            case State.SelectOpponent:
                SelectOpponent();
                break;
            case State.SelectTrack:
            case State.SelectTrackRandom:
                SelectTrack();
                break;
            case State.StartChallenge:
                StartChallenge();
                break;
            case State.CreateRandomMatch:
                CreateRandomChallenge();
                break;
            case State.Race:
                Race();
                break;
            case State.FinishChallenge:
                FinishChallenge(string.Empty);
                break;
            case State.ChallengeResults:
                ChallengeResults(currentChallenge);
                break;
            case State.Collect:
                OpenCollect(currentChallenge);
                break;
        }
    }

    public void OpenChallengeMode()
    {
        BootupState();
    }

    /// <summary>
    /// Ignored while a challenge is in progress. The menu scene is reloaded unless the challenges
    /// menu is already on top, and the requested challenge is passed along to be shown.
    /// </summary>
    public void OpenPushNotificationChallenge(string challengeId)
    {
        if (currentChallenge != null)
        {
            // Seems like the user is already in a challenge. Since mode changes suspend the app until done, this might happen
            return;
        }

        bool refresh = true;

        if (MonoSingleton<MenuSystem>.hasInstance)
        {
            var system = MonoSingleton<MenuSystem>.instance;
            refresh = system.IsEmpty() || (!(system.Peek() is PvPChallengesMenu));
        }

        OpenChallengeMenu(null, refresh, challengeId, true);
    }

    /// <summary>
    /// Sets this challenge as current. With a previous round it fetches that round's results and
    /// shows them with three choices: continue to the next state, watch the replay, or close, which
    /// clears state and sets the menu state without booting it. With no previous round it moves
    /// straight on to Collect.
    /// </summary>
    public void ChallengeResults(Challenge challenge)
    {
        var popupSystem = MonoSingleton<PopupSystem>.instance;

        currentState = State.ChallengeResults;

        this.currentChallenge = challenge;

        if (!string.IsNullOrEmpty(challenge.previousChallengeId))
        {
            sharedSendToServerPopup.Show(() =>
            {
                ChallengeResults(challenge);
            }, () =>
            {
                TransitionBack();
            });

            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_LOADINGRESULTS"));

            challengeManager.GetChallengeResults(challenge.previousChallengeId, (results) =>
            {
                sharedSendToServerPopup.Hide();

                var me = PublicProfile.GetMe();
                // Results exist only for a challenge that has an opponent, and ToProfile needs it
                // non-null.
                var opponent = currentChallenge.opponent.ToProfile();

                var pvpResult = popupSystem.CreatePopup<PVPResultsPopup>("PVPResultsPopup");
                pvpResult.Setup(results, me, opponent,
                    () =>
                    {
                        TransitionToNextState();
                    }, () =>
                    {
                        WatchReplay(results, me, opponent);
                    }, () =>
                    {
                        ClearChallengeState();
                        currentState = State.ChallengeMenu;
                    });

                popupSystem.Push(pvpResult);
            }, (status, msg) =>
            {
                sharedSendToServerPopup.SetFailure();
            });
        }
        else
        {
            TransitionToNextState();
        }
    }

    /// <summary>
    /// Loads the track from the archive or by download, then downloads and plays both boards'
    /// replays. Alerts from the replay downloader are turned off so failures show on the shared
    /// popup instead, and the cancel callback is empty.
    /// </summary>
    private void WatchReplay(ChallengeResults results, Profile me, Profile opponent)
    {
        var track = ChallengeTrack.Deserialize(results.level);

        sharedSendToServerPopup.Show(() =>
        {
            WatchReplay(results, me, opponent);
        }, () => { });

        sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_LOADINGREPLAY"));

        pollableRace = GetLevel(track.levelId, track.pathInTrackZip, stream =>
        {
            pollableRace = null;
            var trackDescriptor = new TrackDescriptor(track.levelId, stream, track.name, track.environment, track.laps, new BoardId(results.boardId));

            var settings = new GameSystemSettings();
            settings.isWatchingReplay = true;

            // Opponent first, then the local player.
            var profiles = new Profile[] { opponent, me };

            replayDownloader.DisableFailureAlerts();
            replayDownloader.DownloadAndPlayReplays(GameSystem.GameMode.Challenge, trackDescriptor, results.boardId, profiles, settings, () =>
            {
                sharedSendToServerPopup.Hide();
            }, () =>
            {
                sharedSendToServerPopup.SetFailure();
            });


        }, error =>
        {
            pollableRace = null;
            sharedSendToServerPopup.SetFailure();
        });
    }

    /// <summary>
    /// Claims the reward when rewardId is set. On success the local profile's level values are
    /// updated and rewardId is cleared so re-entering does not claim twice. If the server reports
    /// the reward missing, it is treated as already claimed and the flow moves on. Without a
    /// rewardId the flow returns to the menu.
    /// </summary>
    public void OpenCollect(Challenge challenge)
    {
        var popupSystem = MonoSingleton<PopupSystem>.instance;

        currentState = State.Collect;
        this.currentChallenge = challenge;

        if (currentChallenge.rewardId != null)
        {
            sharedSendToServerPopup.Show(() =>
            {
                OpenCollect(challenge);
            }, () =>
            {
                TransitionBack();
            });

            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_COLLECTINGREWARD"));

            challengeManager.ClaimReward(currentChallenge.rewardId, (reward) =>
            {
                sharedSendToServerPopup.Hide();

                var pvpCollect = popupSystem.CreatePopup<PVPCollect>("PVPCollectPopup");
                pvpCollect.continueAction = () =>
                {
                    popupSystem.Pop(null);
                    TransitionToNextState();
                };

                var me = PublicProfile.GetMe();
                me.level = reward.newLevel;
                me.paragon = reward.newParagon;
                me.levelProgress = reward.newLevelProgress;
                me.UpdateModificationDateAndSave();

                pvpCollect.Setup(reward);
                popupSystem.Push(pvpCollect);

                currentChallenge.rewardId = null;
            }, (errorMessage, missingReward) =>
            {
                if (missingReward)
                {
                    this.currentChallenge.rewardId = null;
                    sharedSendToServerPopup.Hide();
                    TransitionToNextState();
                }
                else
                {
                    sharedSendToServerPopup.SetFailure();
                }
            });
        }
        else
        {
            Debug.LogError("Nothing to collect");
            currentState = State.ChallengeMenu;
            BootupState();
        }
    }

    /// <summary>
    /// Outside a menu scene a scene change is forced. The swap path mutes race sounds, loads the
    /// menu scene and then calls itself with swapScene false and the default refresh of false. The
    /// other path clears challenge state, reuses or builds the challenges menu, refreshes levels,
    /// clears badges, fetches the avatar if needed and finally runs onFinished.
    /// </summary>
    private void OpenChallengeMenu(Action onFinished = null, bool swapScene = false, string showChallengeId = null, bool refresh = false)
    {
        if (!Scenes.IsCurrentSceneAny(Scenes.menuScene, Scenes.testMenuScene))
        {
            swapScene = true;
        }

        if (swapScene)
        {
            GameSoundManager gameSound = MonoSingleton<GameSoundManager>.instance;
            gameSound.muteRaceSounds = true;//Mute the race that we are exiting to menu

            // Read before the scene loads, because the callback runs only after the new scene is
            // in place.
            bool wasRacing = MonoSingleton<GameSystem>.hasInstance;

            SceneLoader.Load(Scenes.menuScene, () =>
            {
                OpenChallengeMenu(onFinished, false, showChallengeId);

                if (wasRacing)
                {
                    MonoSingleton<Analytics>.instance.TrackOnlySwrve("gameplay.challenge.back_to_menus");
                }
            });
        }
        else
        {
            ClearChallengeState();

            sharedSendToServerPopup.Hide();

            var menuSystem = MonoSingleton<MenuSystem>.instance;

            // If this works we are coming from an operation where another PvPChallengesMenu already was pushed (such as race, or collect)
            if (menuSystem.PopUntil<PvPChallengesMenu>())
            {
                var menu = menuSystem.Peek() as PvPChallengesMenu;

                if (showChallengeId != null)
                {
                    menu.challengeToShow = showChallengeId;
                }

                if (refresh)
                {
                    menu.RefreshChallenges();
                }
            }
            else
            {
                var menuList = new List<Menu>();

                // If this is the first time we need to add the main menu
                if (!menuSystem.PopUntil<MainMenu>())
                {
                    menuList.Add(menuSystem.CreateMenu<MainMenu>());
                }

                PvPChallengesMenu challengesMenu = menuSystem.CreateMenu<PvPChallengesMenu>("PvPChallenges");
                challengesMenu.Init(showChallengeId);
                menuList.Add(challengesMenu);
                menuSystem.Push(menuList);
            }

            // Replaces any earlier handle, so only the newest levels request is polled.
            levelsDownload = RefreshLevels();

            badges.Clear(challengeManager);

            if (!didDownloadMyAvatar)
            {
                DownloadMyAvatar();
            }

            if (onFinished != null)
            {
                onFinished();
            }
        }
    }

    /// <summary>
    /// Forgets the challenge, the pending selections and any unsent score, including one waiting
    /// for a retry. storedTimes is left as it is.
    /// </summary>
    private void ClearChallengeState()
    {
        currentChallenge = null;
        nextChallengeOpponent = null;
        nextChallengeTrack = null;

        scoreToUpload = null;
        scoreFailedToUpload = null;

        uploadedTimeUsed = 0;

        ClearBestScore();
    }

    void ClearBestScore()
    {
        bestScore = null;
        bestScoreChallengeId = null;
        bestDistance = 0;
    }

    /// <summary>
    /// Needs currentChallenge. For another challenge any result counts as better. With a primary
    /// score, lower wins: best 61000 and new 59500 gives true. Without one, only a longer distance
    /// with no stored primary wins: best distance 300 and new 450 gives true, while any stored
    /// primary score gives false.
    /// </summary>
    public bool IsScoreBetter(long? primaryScore, long raceDistanceScore)
    {
        if (bestScoreChallengeId != currentChallenge.challengeId)
        {
            return true;
        }

        if (primaryScore.HasValue)
        {
            return !bestScore.HasValue || primaryScore.Value < bestScore.Value;
        }
        else
        {
            return !bestScore.HasValue && raceDistanceScore > this.bestDistance;
        }
    }

    public void SendHighscore(string blobFilePath, long? primaryScore, long raceDistanceScore)
    {
        SendHighscore(currentChallenge.challengeId, blobFilePath, primaryScore, raceDistanceScore, currentChallenge.timeUsed, currentChallenge.timeAdded);
    }

    /// <summary>
    /// The best values are recorded before the upload succeeds, so IsScoreBetter compares against
    /// what was queued. A new Score replaces any pending or failed one, and stored times are saved
    /// so the time used survives.
    /// </summary>
    private void SendHighscore(string challengeId, string blobFilePath, long? primaryScore, long raceDistanceScore, float timeUsed, float timeAdded)
    {
        this.bestScore = primaryScore;
        this.bestDistance = raceDistanceScore;
        this.bestScoreChallengeId = challengeId;

        scoreToUpload = new Score(challengeId, blobFilePath, primaryScore, raceDistanceScore, timeUsed, timeAdded);
        scoreFailedToUpload = null;

        SaveStoredTimes();
    }

    /// <summary>
    /// Starts a new challenge from opponent selection.
    /// </summary>
    public void CreateChallenge()
    {
        currentState = State.SelectOpponent;

        BootupState();
    }

    /// <summary>
    /// A completed challenge goes to track selection so the player can send one back. One with time
    /// left is raced. With no time left, an empty temp file is queued as a score with no primary
    /// value and zero distance, and FinishChallenge waits for that upload before finishing.
    /// </summary>
    public void PlayChallenge(Challenge challenge)
    {
        currentChallenge = challenge;
        if (challenge.status == Challenge.Status.Completed)
        {
            currentState = State.SelectTrack;
        }
        else if (challenge.timeLeft > 0)
        {
            currentState = State.StartChallenge;
        }
        else
        {
            string file = Paths.CreateTempFile();
            SendHighscore(file, null, 0);
            FinishChallenge(null);
            return;
        }

        BootupState();
    }

    /// <summary>
    /// Needs at least three cached levels. With fewer it refreshes the list and calls itself again,
    /// or alerts and goes back when the server still has fewer than three. With enough, it offers
    /// three random tracks in a popup whose choice becomes nextChallengeTrack.
    /// </summary>
    void SelectTrack()
    {
        levelsDownload = null;

        if (cachedLevels.Count < 3)
        {
            levelsDownload = RefreshLevels((levels) =>
            {
                sharedSendToServerPopup.Hide();

                if (levels.Count >= 3)
                {
                    SelectTrack();
                }
                else
                {
                    Alert.ShowError(Language.GetTranslatedText("ALERT_SERVERERROR"),
                        Language.GetTranslatedText("ALERT_NOTENOUGHTRACKS"),
                        Alert.Type.Ok,
                        () => { TransitionBack(); });
                }
            }, (status) =>
            {
                sharedSendToServerPopup.SetFailure();
            });

            sharedSendToServerPopup.Show(() =>
            {
                SelectTrack();
            }, () =>
            {
                TransitionBack();
            });

            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_FETCHINGTRACKS"));
        }
        else
        {
            ChallengeTrack existingTrack = null;
            if (currentChallenge != null)
            {
                existingTrack = ChallengeTrack.Deserialize(currentChallenge.level);
            }

            var selectedLevels = new List<Level>();

            // For the first 99 attempts, duplicates and the current challenge's track are
            // rejected. From attempt 100 every pick is accepted, so the loop ends even with, say,
            // levels A, B and C when A is current: B and C are taken, and A is accepted at attempt
            // 100.
            int attempts = 0;
            while (selectedLevels.Count < 3)
            {
                attempts++;
                var level = cachedLevels[UnityEngine.Random.Range(0, cachedLevels.Count)];

                if (attempts < 100)
                {
                    if (selectedLevels.Contains(level))
                        continue;

                    if (existingTrack != null && existingTrack.levelId == level.id)
                        continue;
                }

                selectedLevels.Add(level);
            }

            sharedSendToServerPopup.Hide();

            var trackSelect = MonoSingleton<PopupSystem>.instance.CreatePopup<PVPTrackSelect>("PVPTrackSelect");
            // The second argument is true only when no challenge exists yet, that is, when a new
            // challenge is being created.
            trackSelect.Init(selectedLevels.ToArray(), currentChallenge == null);
            trackSelect.onSelectedTrack = (track) =>
            {
                MonoSingleton<PopupSystem>.instance.Pop(null);

                nextChallengeTrack = track;

                TransitionToNextState();
            };

            trackSelect.onClose = () =>
            {
                MonoSingleton<PopupSystem>.instance.Pop(null);

                TransitionBack();
            };

            MonoSingleton<PopupSystem>.instance.Push(trackSelect);
        }
    }

    /// <summary>
    /// A chosen opponent means a new challenge, a chosen track means continuing the current one,
    /// and a current challenge with neither goes straight to the race. With nothing at all it logs
    /// an error and opens the menu.
    /// </summary>
    void StartChallenge()
    {
        if (nextChallengeOpponent != null)
        {
            CreateNewChallenge(() => { TransitionToNextState(); });
        }
        else if (nextChallengeTrack != null)
        {
            ContinueChallenge(() => { TransitionToNextState(); });
        }
        else if (currentChallenge != null)
        {
            TransitionToNextState();
        }
        else
        {
            Debug.LogError("Bork bork");

            currentState = State.ChallengeMenu;

            OpenChallengeMenu();
        }
    }

    /// <summary>
    /// Returns to an opponent chooser already on the stack, or opens the challenges menu and pushes
    /// a new chooser once that is done.
    /// </summary>
    void SelectOpponent()
    {
        var menuSystem = MonoSingleton<MenuSystem>.instance;
        var selectOpponent = menuSystem.PopUntil<PVPChooseOpponent>();

        if (!selectOpponent)
        {
            OpenChallengeMenu(() => { this.ShowSelectOpponentMenu(); });
        }
    }

    /// <summary>
    /// Casts the top menu to PvPChallengesMenu, which OpenChallengeMenu has just pushed or found.
    /// Picking an opponent asks for up to 20 existing challenges with them and proceeds only when
    /// there are none. The random option starts matchmaking with a retry count of 0.
    /// </summary>
    void ShowSelectOpponentMenu()
    {
        var menuSystem = MonoSingleton<MenuSystem>.instance;

        var challengesMenu = (PvPChallengesMenu)menuSystem.Peek();

        PVPChooseOpponent popup = menuSystem.CreateMenu<PVPChooseOpponent>();

        popup.Init(challengesMenu, (opponent) =>
        {
            sharedSendToServerPopup.Show();
            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_LOADING"));

            GetChallengesWithOpponent(opponent, (challenges) =>
            {
                if (challenges.Count < 1)
                {
                    this.nextChallengeOpponent = opponent;
                    // The loading popup stays visible here, and SelectTrack hides it.
                    TransitionToNextState();
                }
                else
                {
                    sharedSendToServerPopup.Hide();
                    Alert.Show(Language.GetTranslatedText("ALERT_ALREADYHAVECHALLENGE"), Alert.Type.Ok);
                }
            }, (errorMessage) =>
            {
                sharedSendToServerPopup.Hide();
                Alert.ShowError(Language.GetTranslatedText("ALERT_COULDNOTCREATECHALLENGE"), errorMessage, Alert.Type.Ok);
            });
        }, () =>
        {
            var findingOpponentPopup = FindingOpponentPopup.Show();
            RandomMatchmaking(findingOpponentPopup, 0);
        });

        menuSystem.Push(popup);
    }

    private void GetChallengesWithOpponent(Challenge.User opponent, Action<List<Challenge>> onSuccess, Action<string> onFailed)
    {
        challengeManager.GetChallengesWithOpponent(opponent, string.Empty, 20, (page) =>
        {
            onSuccess(page.challenges);
        }, (status, errorMessage) =>
        {
            onFailed(errorMessage);
        });
    }

    /// <summary>
    /// Sends the chosen track with initialChallengeTime. On success the selections are cleared, the
    /// challenge becomes current and the flow moves on to the race.
    /// </summary>
    void CreateRandomChallenge()
    {
        sharedSendToServerPopup.Show();
        sharedSendToServerPopup.SetText(Language.GetTranslatedText("SHAREDSENDTOSERVERPOPUP_CREATINGCHALLENGE"));

        challengeManager.CreateRandomChallenge(this.nextChallengeTrack.Serialize(), initialChallengeTime,
            (challenge) =>
        {
            Debug.Log("Created challenge " + challenge.challengeId);
            sharedSendToServerPopup.Hide();

            this.nextChallengeOpponent = null;
            this.nextChallengeTrack = null;
            this.currentChallenge = challenge;

            PublicProfile.GetMe().pvpStats.randomMatchesCreated++;
            PublicProfile.GetMe().UpdateModificationDateAndSave();

            TransitionToNextState();
        }, (status, message) =>
        {
            sharedSendToServerPopup.SetFailure();
            Debug.LogError(message);
        });
    }

    /// <summary>
    /// tryAgain repeats the request with the retry count raised for display. A null challenge means
    /// no match, so the player picks a track to create their own random challenge. A found
    /// challenge is added to the active list and started after 2 seconds. Invoke calls BootupState
    /// by its method name.
    /// </summary>
    void RandomMatchmaking(FindingOpponentPopup popup, int retry = 0)
    {
        popup.SetRetryCount(retry);

        PublicProfile myProfile = PublicProfile.GetMe();
        long myLevel = myProfile.level;
        int bikeClass = myProfile.bikeClass;
        int divisionLevel = MonoSingleton<AchievementSystem>.instance.GetVariable("jam_reach_division", 11);

        challengeManager.FindRandomChallenge(myLevel, bikeClass, divisionLevel, ChallengeController.initialChallengeTime,
            (challenge, tryAgain) =>
        {
            if (tryAgain)
            {
                RandomMatchmaking(popup, retry + 1);
            }
            else if (challenge == null)
            {
                // No match found
                popup.Hide();

                currentState = State.SelectTrackRandom;
                SelectTrack();
            }
            else
            {
                popup.SetSuccess(challenge.opponent.ToProfile());

                activeChallenges.challenges.Add(challenge);
                this.currentChallenge = challenge;
                currentState = State.StartChallenge;
                popup.Invoke("Hide", 2f);
                Invoke("BootupState", 2f);

                myProfile.pvpStats.randomMatchesAccepted++;
                myProfile.UpdateModificationDateAndSave();
            }
        }, (status, message) =>
        {
            popup.SetFailure(() =>
            {
                // A retry after a failed request starts the count again at 0.
                RandomMatchmaking(popup, 0);
            });
        });
    }

    /// <summary>
    /// The player's own user data must have been downloaded first. Without it, the code shows an
    /// alert, requests the data again and goes back. A failed request sets retry and cancel
    /// callbacks on the popup, because it was shown without them.
    /// </summary>
    void CreateNewChallenge(Action onChallengeCreated)
    {
        if (!didDownloadMyUser)
        {
            sharedSendToServerPopup.Hide();

            Debug.LogWarning("Can't create challenge before downloading my own user data.");

            Alert.Show(Language.GetTranslatedText("ALERT_COULDNOTSTARTCHALLENGE"), Alert.Type.Ok);

            RefreshMyUserData();

            TransitionBack();
        }
        else
        {
            sharedSendToServerPopup.Show();
            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_STARTINGCHALLENGE"));

            challengeManager.CreateChallenge(nextChallengeOpponent, nextChallengeTrack.Serialize(), ChallengeController.initialChallengeTime,
                (challenge) =>
                {
                    Debug.Log("Created challenge " + challenge.challengeId);

                    this.nextChallengeOpponent = null;
                    this.nextChallengeTrack = null;
                    this.currentChallenge = challenge;

                    PublicProfile.GetMe().pvpStats.challengesCreated++;
                    PublicProfile.GetMe().UpdateModificationDateAndSave();

                    if (onChallengeCreated != null)
                    {
                        onChallengeCreated();
                    }
                }, (status, error) =>
                {
                    sharedSendToServerPopup.SetFailure();
                    sharedSendToServerPopup.onTryAgain = () =>
                    {
                        CreateNewChallenge(onChallengeCreated);
                    };
                    sharedSendToServerPopup.onCancel = () =>
                    {
                        TransitionBack();
                    };
                });
        }
    }

    /// <summary>
    /// Sends the next track for the current challenge. The challenge returned by the server
    /// replaces currentChallenge.
    /// </summary>
    void ContinueChallenge(Action onChallengeCreated)
    {
        sharedSendToServerPopup.Show(() =>
        {
            ContinueChallenge(onChallengeCreated);
        }, () =>
        {
            TransitionBack();
        });
        sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_STARTINGCHALLENGE"));

        challengeManager.ContinueChallenge(currentChallenge, nextChallengeTrack.Serialize(), ChallengeController.initialChallengeTime,
            (challenge) =>
            {
                Debug.Log("Continue challenge " + challenge.challengeId);

                this.nextChallengeOpponent = null;
                this.nextChallengeTrack = null;
                this.currentChallenge = challenge;

                if (onChallengeCreated != null)
                {
                    onChallengeCreated();
                }
            }, (status, error) =>
            {
                sharedSendToServerPopup.SetFailure();
            });
    }

    /// <summary>
    /// A creator's race starts directly once the track is ready. Any other player first downloads
    /// the opponent's replay, and the replay downloader then starts the race. The best score and
    /// uploaded time are reset just before the race starts.
    /// </summary>
    void Race()
    {
        var track = ChallengeTrack.Deserialize(currentChallenge.level);
        var settings = new GameSystemSettings();

        pollableRace = GetLevel(track.levelId, track.pathInTrackZip, (stream) =>
        {
            pollableRace = null;
            var trackDescriptor = new TrackDescriptor(track.levelId, stream, track.name, track.environment, track.laps, new BoardId(currentChallenge.boardId));

            if (currentChallenge.isCreator)
            {
                sharedSendToServerPopup.Hide();
                ClearBestScore();
                uploadedTimeUsed = 0;
                GameSystem.StartLevel(GameSystem.GameMode.Challenge, trackDescriptor, settings);
            }
            else
            {
                // Download opponent data before starting race
                var opponent = currentChallenge.opponent.ToProfile();

                sharedSendToServerPopup.Show();
                sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_DOWNLOADINGOPPONENT"));

                replayDownloader.DisableFailureAlerts();
                replayDownloader.DownloadAndPlayReplay(trackDescriptor, currentChallenge.boardId, opponent, settings, GameSystem.GameMode.Challenge, false, null, () =>
                {
                    sharedSendToServerPopup.Hide();
                    ClearBestScore();
                    uploadedTimeUsed = 0;
                }, null, () =>
                {
                    sharedSendToServerPopup.SetFailure();
                    sharedSendToServerPopup.onTryAgain = () =>
                    {
                        Race();
                    };
                    sharedSendToServerPopup.onCancel = () =>
                    {
                        TransitionBack();
                    };
                });
            }
        }, (error) =>
        {
            pollableRace = null;
            if (sharedSendToServerPopup.isShowing)
            {
                sharedSendToServerPopup.SetFailure();
                sharedSendToServerPopup.onTryAgain = () =>
                {
                    Race();
                };
                sharedSendToServerPopup.onCancel = () =>
                {
                    TransitionBack();
                };
            }
            else
            {
                TransitionBack();
            }
        });

        // GetLevel returns null when the track came from the archive, so the downloading popup
        // appears only while a download is pending.
        if (pollableRace != null)
        {
            sharedSendToServerPopup.Show();
            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_DOWNLOADINGTRACK"));
        }
    }

    /// <summary>
    /// Deletes the whole track archive so every track is downloaded again, then opens the menu and
    /// shows the exception once the menu is built.
    /// </summary>
    public void FailedToStartRace(string levelId, Exception e)
    {
        Paths.DeleteSafely(trackZipFilePath);

        OpenChallengeMenu(() =>
        {
            Alert.ShowError(Language.GetTranslatedText("ALERT_FAILEDTOSTARTRACE"), e.ToString(), Alert.Type.Ok);
        });
    }

    /// <summary>
    /// Sends analytics events only. A creator whose random challenge has no opponent yet is
    /// skipped. A null won counts as a draw, a creator always sends the new event, and a race that
    /// was not finished adds a sender or receiver event.
    /// </summary>
    public void TrackFinishResult(bool? won, bool didFinishRace)
    {
        var analytics = MonoSingleton<Analytics>.instance;

        bool createdChallenge = currentChallenge.isCreator;

        if (createdChallenge && currentChallenge.opponent == null)
        {
            // Random match was created, but nobody competed yet
            return;
        }
        string wonString = won.HasValue ? ((won.Value) ? "won" : "lost") : "draw";

        if (createdChallenge)
        {
            analytics.TrackOnlySwrve("gameplay.challenge.send.new");
            analytics.TrackOnlyFlurry("gameplay.challenge.send.new");
        }
        else
        {
            analytics.TrackOnlySwrve("gameplay.challenge.send." + wonString);
            analytics.TrackOnlyFlurry("gameplay.challenge.send." + wonString);
        }

        if (!didFinishRace)
        {
            if (createdChallenge)
            {
                analytics.TrackOnlySwrve("gameplay.challenge.send.dnf.sender");
                analytics.TrackOnlyFlurry("gameplay.challenge.send.dnf.sender");
            }
            else
            {
                analytics.TrackOnlySwrve("gameplay.challenge.send.dnf.receiver");
                analytics.TrackOnlyFlurry("gameplay.challenge.send.dnf.receiver");
            }
        }
    }

    /// <summary>
    /// An empty taunt skips sharing and runs doAfterShare at once. Without an opponent, the random
    /// match gets fixed labels and no id.
    /// </summary>
    public void ShareTaunt(string taunt, Profile opponent, string trackName, bool? won, string myTime, string timeDiff, Action doAfterShare)
    {
        if (string.IsNullOrEmpty(taunt))
        {
            doAfterShare();
        }
        else
        {
            string twitterName = null;
            string facebookName = null;
            string facebookId = null;
            if (opponent == null)
            {
                // Random match
                twitterName = "Random";
                facebookName = "Random";
            }
            else
            {
                twitterName = opponent.GetNameForTwitter();
                facebookName = opponent.GetNameForFacebook();
                facebookId = opponent.facebookId;
            }

            var popupSystem = MonoSingleton<PopupSystem>.instance;
            var popup = popupSystem.CreatePopup<PVPShareTauntPopup>("PVPShareTauntPopup");
            popup.Init(taunt, twitterName, facebookName, facebookId, trackName, won, myTime, timeDiff, doAfterShare);

            popupSystem.Push(popup);
        }
    }

    /// <summary>
    /// Runs in two phases. While a score is queued or waiting for a retry, it only shows a popup
    /// whose third callback switches to failure when the upload failed, or calls FinishChallenge
    /// again once nothing is pending. With no score pending, it sends the finish request, and
    /// success leads to TransitionToNextState.
    /// </summary>
    public void FinishChallenge(string tauntMessage)
    {
        currentState = State.FinishChallenge;
        MonoSingleton<TurboNet>.instance.useLowResources = false;

        if (hasScoreToUpload)
        {
            Debug.Log("Wait for challenge score to upload...");

            finishChallengeScoreUploadFailed = false;

            sharedSendToServerPopup.Show(() =>
            {
                finishChallengeScoreUploadFailed = false;
                // Resets the retry clock to the earliest time, so the next LateUpdate retry check
                // no longer holds back the failed score.
                lastReuploadTime = DateTime.MinValue;
            }, () =>
            {
                TransitionBack();
            }, () =>
            {
                if (!sharedSendToServerPopup.isFailure)
                {
                    if (finishChallengeScoreUploadFailed)
                    {
                        sharedSendToServerPopup.SetFailure();
                    }
                    else if (!hasScoreToUpload)
                    {
                        Debug.Log("Challenge score uploaded");
                        FinishChallenge(tauntMessage);
                    }
                }
            });

            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_SENDINGSCORE"));

            return;
        }
        else
        {
            Debug.Log("Finishing challenge...");

            sharedSendToServerPopup.Show(() =>
            {
                FinishChallenge(tauntMessage);
            }, () =>
            {
                TransitionBack();
            });
            sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_SENDINGSCORE"));
            // Blocks LateUpdate from starting score or time uploads while the finish request is
            // pending.
            isUploading = true;

            PublicProfile myProfile = PublicProfile.GetMe();
            int bikeClass = myProfile.bikeClass;
            int divisionLevel = MonoSingleton<AchievementSystem>.instance.GetVariable("jam_reach_division", 11);


            challengeManager.FinishChallenge(currentChallenge.challengeId, tauntMessage, bikeClass, divisionLevel, (result) =>
            {
                var achievementSystem = MonoSingleton<AchievementSystem>.instance;
                MarkLevelAsSeen(ChallengeTrack.Deserialize(currentChallenge.level).levelId);

                // Checked before the status is set to Completed below, so only a challenge the
                // player accepted from an invite is counted.
                if (currentChallenge.status == Challenge.Status.Invited)
                {
                    myProfile.pvpStats.challengesAccepted++;
                    myProfile.UpdateModificationDateAndSave();
                }

                isUploading = false;
                Debug.Log("Finishing challenge successful");
                this.currentChallenge.rewardId = result.rewardId;

                currentChallenge.status = Challenge.Status.Completed;
                currentChallenge.Poke();

                if (!result.deleted)
                {
                    //only track match when the match is still valid and line not deleted.
                    int count = achievementSystem.GetVariable<int>("pvp_matches_played", 0);
                    achievementSystem.SetVariable("pvp_matches_played", count + 1);
                    achievementSystem.SaveIfDirty();
                }


                TransitionToNextState();
            }, (status, errorMessage, isDeleted) =>
            {
                isUploading = false;
                // A challenge the server has deleted cannot be finished, so the error is shown and
                // the menu opens instead of offering a retry.
                if (isDeleted)
                {
                    sharedSendToServerPopup.Hide();

                    Alert.ShowError(errorMessage, null, Alert.Type.Ok, (popup, result) =>
                    {
                        OpenChallengeMenu();
                    });
                }
                else
                {
                    sharedSendToServerPopup.SetFailure();
                }
            });
        }
    }

    /// <summary>
    /// The deleted id is removed from all five lists, since its status is not known here. The
    /// cancel callback is empty.
    /// </summary>
    public void DeleteChallenge(string challengeId, Action onSuccess)
    {
        sharedSendToServerPopup.Show(() =>
        {
            DeleteChallenge(challengeId, onSuccess);
        }, () => { });
        sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_DELETING"));

        challengeManager.DeleteChallenge(challengeId, () =>
        {
            sharedSendToServerPopup.Hide();

            deletedChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
            completedChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
            inviteChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
            activeChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);
            waitingChallenges.challenges.RemoveAll(c => c.challengeId == challengeId);

            onSuccess();
        }, (status, msg) =>
        {
            Debug.LogError(msg);
            sharedSendToServerPopup.SetFailure();
        });
    }

    public void PokeChallenge(Challenge challenge)
    {
        // The local poke is applied whatever the server answers, and a failed request is only
        // logged.
        challenge.Poke();

        challengeManager.PokeChallenge(challenge.challengeId, () =>
        {
            Debug.Log("Poke successful");
        }, (status, message) =>
        {
            Debug.LogError("Failed to poke: " + message);
        });

        MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.versus.poke");
    }

    public void AwardXPBoost(float multiplier, Action<ChallengeManager.PurchaseReward> onSuccess, Action onCancel = null)
    {
        // The same request closure serves the first attempt and the popup's retry.
        Action serverRequest = () =>
        {
            challengeManager.AwardXPBoost(multiplier, (reward) =>
            {
                sharedSendToServerPopup.Hide();
                onSuccess(reward);
            }, (status, message) =>
            {
                Debug.LogError("Failed to upload xp boost: " + message);
                sharedSendToServerPopup.SetFailure();
            });
        };

        sharedSendToServerPopup.Show(() =>
        {
            serverRequest();
        }, () =>
        {
            if (onCancel != null)
            {
                onCancel();
            }
        });
        sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_SENDINGINFORMATION"));

        serverRequest();
    }
    /// <summary>
    /// Follows the same retry pattern as AwardXPBoost, with the purchase request passed to the
    /// server.
    /// </summary>
    public void PurchaseXPBoost(PurchaseRequest request, bool isFree, float multiplier, Action<ChallengeManager.PurchaseReward> onSuccess, Action onCancel = null)
    {
        Action serverRequest = () =>
        {
            challengeManager.PurchaseXPBoost(request, multiplier, (reward) =>
            {
                sharedSendToServerPopup.Hide();
                onSuccess(reward);
            }, (status, message) =>
            {
                Debug.LogError("Failed to upload xp boost: " + message);
                sharedSendToServerPopup.SetFailure();
            });
        };

        sharedSendToServerPopup.Show(() =>
        {
            serverRequest();
        }, () =>
        {
            if (onCancel != null)
            {
                onCancel();
            }
        });
        sharedSendToServerPopup.SetText(Language.GetTranslatedText("CHALLENGECONTROLLER_SENDING"));

        serverRequest();
    }

    /// <summary>
    /// Stored times are saved only while a challenge is in progress, since they change only then.
    /// </summary>
    public void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            if (currentChallenge != null)
            {
                SaveStoredTimes();
            }
        }
    }

    /// <summary>
    /// 2 * 60 gives 120 seconds, sent as the time allowance when a challenge is created, continued
    /// or matched.
    /// </summary>
    public const float initialChallengeTime = 2 * 60;
    /// <summary>
    /// timeUsed at the last score or time upload. The next time upload is measured from it.
    /// </summary>
    private float uploadedTimeUsed = 0;
    /// <summary>
    /// Starts at default(DateTime), which is DateTime.MinValue.
    /// </summary>
    private DateTime lastReuploadTime;

    /// <summary>
    /// Needs currentChallenge. The score reference is captured, so a callback only clears
    /// scoreToUpload or marks the score failed if no newer score replaced it in the meantime. The
    /// times sent come from the current challenge, not from the Score object.
    /// </summary>
    void LateUpdate_UpdateChallenge()
    {
        isUploading = true;

        var score = scoreToUpload;

        uploadedTimeUsed = currentChallenge.timeUsed;

        challengeManager.UpdateChallenge(score.challengeId, score.primaryScore, score.raceDistanceScore, score.blobFile, this.currentChallenge.timeUsed, this.currentChallenge.timeAdded,
            () =>
            {
                isUploading = false;

                if (score == scoreToUpload)
                {
                    scoreToUpload = null;
                    finishChallengeScoreUploadFailed = false;
                }
            },
            (status, errorMessage) =>
            {
                isUploading = false;

                if (score == scoreToUpload)
                {
                    scoreToUpload = null;
                    this.scoreFailedToUpload = score;
                    finishChallengeScoreUploadFailed = true;
                }
            });
    }

    /// <summary>
    /// Errors are ignored. uploadedTimeUsed is updated before the request, so a failed update is
    /// not retried until another 30 seconds pass or the cap is reached.
    /// </summary>
    void LateUpdate_UpdateChallengeTime()
    {
        var timeUsed = currentChallenge.timeUsed;
        var timeAdded = currentChallenge.timeAdded;

        uploadedTimeUsed = timeUsed;

        isUploading = true;
        challengeManager.UpdateChallengeTime(currentChallenge.challengeId, timeUsed, timeAdded,
            () =>
            {
                isUploading = false;
            },
            (status, errorMessage) =>
            {
                isUploading = false;
            });
    }

    /// <summary>
    /// LateUpdate does nothing while the install-assets or bailout scene is loaded. After the first
    /// frame in another scene the check is never made again.
    /// </summary>
    bool started = false;

    void LateUpdate()
    {
        if (!started)
        {
            if (Application.loadedLevelName == Scenes.installAssets || Application.loadedLevelName == Scenes.bailoutScene)
            {
                return;
            }

            started = true;
        }

        // Every pending network object is polled here once per frame.
        challengeManager.Poll();
        replayDownloader.Poll();

        if (pollableRace != null)
        {
            pollableRace.Poll();
        }

        if (levelsDownload != null)
        {
            levelsDownload.Poll();
        }

        if (!didDownloadMyUser && myUserClient != null)
        {
            myUserClient.Poll();
        }

        // Badge updates and avatar polling are skipped while low-resource mode is on.
        // FinishChallenge turns that mode off.
        if (!MonoSingleton<TurboNet>.instance.useLowResources)
        {
            badges.UpdateIfNeeded(challengeManager);

            if (myAvatarDownloadManager != null)
            {
                // Avatar manager could be set to null during download incase of failures
                if (myAvatarDownloadManager.isRetrying)
                    myAvatarDownloadManager = null;
                else
                    myAvatarDownloadManager.Poll();
            }
        }

        if (!isUploading)
        {
            // A failed score goes back into the queue once the retry interval has passed: 2
            // seconds while FinishChallenge waits with its popup showing, otherwise 10.
            if (!MonoSingleton<TurboNet>.instance.useLowResources && scoreFailedToUpload != null)
            {
                float retryFailedUpload = retryUploadAfterSeconds;

                if (currentState == State.FinishChallenge && sharedSendToServerPopup.isShowing)
                {
                    retryFailedUpload = retryUploadFastAfterSeconds;
                }

                if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastReuploadTime, retryFailedUpload))
                {
                    lastReuploadTime = DateTime.UtcNow;

                    scoreToUpload = scoreFailedToUpload;
                    scoreFailedToUpload = null;
                }
            }

            // A score just moved back into the queue is uploaded in the same frame.
            if (scoreToUpload != null)
            {
                LateUpdate_UpdateChallenge();
            }

            if (MonoSingleton<GameSystem>.hasInstance)
            {
                var gameSystem = MonoSingleton<GameSystem>.instance;
                if (gameSystem.gameMode == GameSystem.GameMode.Challenge)
                {
                    var logicSystem = MonoSingleton<LogicSystem>.instance;

                    var timeUsed = currentChallenge.timeUsed;
                    var timeAdded = currentChallenge.timeAdded;

                    // && binds tighter than ||. The first case sends an update every 30 seconds of
                    // use, for example uploaded 40 and used 70.5. The second sends exactly once
                    // when the time is used up, for example used 120 of 120 with 95 uploaded,
                    // after which both values are equal.
                    if (timeUsed - uploadedTimeUsed > uploadTimeInterval || timeUsed == timeAdded && timeUsed != uploadedTimeUsed)
                    {
                        // Time updates are sent only while the level is unfinished, the race clock
                        // is stopped and no replay is being watched.
                        if (!logicSystem.isLevelFinished && !logicSystem.isRaceClockRunning && !gameSystem.settings.isWatchingReplay)
                        {
                            LateUpdate_UpdateChallengeTime();
                        }
                    }
                }
            }
        }
    }
}
