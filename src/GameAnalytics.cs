/*
 * Builds the player's analytics user properties from career progress, jam ranks, social counts,
 * bikes, purchases and PvP stats, and sends them to Swrve through the Analytics singleton. Init
 * subscribes to purchase saves and sends the first set; callers can use the IsTimeTo checks to
 * rate-limit later updates by comparing the current UTC time with the last update time. Other
 * methods track single events: win and lose streaks stored in GamePrefs, premium rounds spent,
 * login providers and rockets used, with rocket purchases tagged by the track recorded in
 * SetLastPlayedTrack. Challenge counts are cached in static fields, so unchanged values are not
 * sent again.
 */
using System;
using System.Collections.Generic;
using Facebook.MiniJSON;
using Drasania.Net;
using UnityEngine;
using SwrveUnity;

/// <summary>
/// Analytics utility for the game. Completely event driven. When any analytics event occurs in the game, this is the
/// class that gets called.
/// </summary>
public static class GameAnalytics
{
    /// <summary>
    /// Minimum gap in seconds between session property updates.
    /// </summary>
    private const double UserPropertiesUpdateSeconds = 20;
    /// <summary>
    /// 600 seconds, that is ten minutes.
    /// </summary>
    private const double GumblerUserPropertiesUpdateSeconds = 10 * 60;

    private static string lastPlayedTrack = "unknown";  // Used by purchases that happen after playing a track.
    /// <summary>
    /// Starts at DateTime.MinValue so the first IsTimeToUpdateSessionUserProperties check returns
    /// true.
    /// </summary>
    private static DateTime lastUserPropertiesUpdate = DateTime.MinValue;
    private static DateTime lastGumblerUserPropertiesUpdate = DateTime.MinValue;

    // init this to an impossible value so that the values are always logged the first time
    private static int numChallengeInvites = -1;
    private static int numActiveChallenges = -1;
    private static int numWaitingChallenges = -1;

    /// <summary>
    /// Init this instance of analytics.
    /// </summary>
    public static void Init()
    {
        // TrackPurchasesSaved then runs whenever Purchases raises purchaseSaveListener.
        MonoSingleton<Purchases>.instance.purchaseSaveListener += TrackPurchasesSaved;

        // Sends a full property set at startup; it returns early if Swrve is disabled.
        UpdateSessionUserProperties();
    }

    /// <summary>
    /// Returns true when to update user properties based on the interval settings.
    /// </summary>
    public static bool IsTimeToUpdateSessionUserProperties()
    {
        // AnalyticsSystem is not ready yet.
        if (!MonoSingleton<Analytics>.hasInstance)
        {
            return false;
        }

        DateTime now = DateTime.UtcNow;
        DateTime nextUpdateTime = lastUserPropertiesUpdate.AddSeconds(UserPropertiesUpdateSeconds);
        // True once more than 20 seconds have passed (last update at t: t + 15 s gives false, t +
        // 21 s gives true), or when the clock is earlier than the last update so a backward clock
        // change does not block updates.
        return now > nextUpdateTime || now < lastUserPropertiesUpdate;
    }

    /// <summary>
    /// Gets the latest user properties. Assumes netcode is enabled.
    /// </summary>
    public static Dictionary<string, string> GetUserProperties()
    {
        // Career
        int completedTracks;
        int acedTracks;
        // Same career counters as the achievement code, reported as plain numbers.
        Divisions.instance.CountCompletedTracks(out completedTracks, out acedTracks);

        // Ranks
        long? globalRank = null;
        long? divisionRank = null;
        long? nationalRank = null;
        long? regionalRank = null;
        // Percentages default to 100 and are replaced only when jam rank data is available.
        float globalPercent = 100.0f;
        float divisionPercent = 100.0f;
        float nationalPercent = 100.0f;
        float regionalPercent = 100.0f;

        // Track progress.
        JamRound jamRound = null;
        JamDivision jamDivision = null;
        if (MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            JamManager jamManager = MonoSingleton<TurboNet>.instance.jamManager;
            // Ranks come only from the cached jam round; without an authenticated user or a cached
            // round every rank stays null and its property is left out below.
            jamRound = jamManager.cachedJamRound.Get();
            if (jamRound != null)
            {
                jamDivision = jamManager.jamDivision;

                globalRank = jamDivision.lastGlobalRank;
                divisionRank = jamDivision.lastDivisionRank;
                nationalRank = jamDivision.lastNationalRank;
                regionalRank = jamDivision.lastRegionalRank;
                globalPercent = CalcRankPercent(globalRank, jamDivision.lastGlobalNumScores);
                divisionPercent = CalcRankPercent(divisionRank, jamDivision.lastDivisionNumScores);
                nationalPercent = CalcRankPercent(nationalRank, jamDivision.lastNationalNumScores);
                regionalPercent = CalcRankPercent(regionalRank, jamDivision.lastRegionalNumScores);
            }
        }

        int? facebookFriends = GamePrefs.numFacebookFriends;
        int? twitterFriends = GamePrefs.numTwitterFollowers;
        // Counts as connected when either count is known; an unknown count adds 0 to the total,
        // e.g. 120 and null give 120.
        bool isConnectedToSocial = facebookFriends != null || twitterFriends != null;
        int numSocialFriends = (facebookFriends.HasValue ? facebookFriends.Value : 0) + (twitterFriends.HasValue ? twitterFriends.Value : 0);

        // Bikes.
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        Achievements.Achievement bikeAchievement = null;
        int bikeIndex = 0;
        // The loop does not break, so the highest unlocked bike from 1 to 9 wins even with gaps:
        // bike1, bike2 and bike4 unlocked give 4, none unlocked gives 0.
        for (int i = 1; i < 10; i++)
        {
            bikeAchievement = achievementSystem.GetAchievement("bike" + i);
            if (bikeAchievement != null && bikeAchievement.unlocked)
            {
                bikeIndex = i;
            }
        }

        PublicProfile publicProfile = PublicProfile.GetMe();
        PrivateProfile privateProfile = MonoSingleton<PrivateProfile>.instance;
        Purchases purchases = MonoSingleton<Purchases>.instance;

        long numPlayedJamRounds = privateProfile.numPlayedJamRounds;
        long? lastPlayedJamRoundNumber = privateProfile.lastPlayedJamRound;
        long jamAttempts = privateProfile.totalJamAttempts;

        var properties = new Dictionary<string, string>();
        properties["bought_anything"] = purchases.HasBoughtAnything().ToString();
        properties["career.tracks.completed"] = completedTracks.ToString();
        properties["career.tracks.aced"] = acedTracks.ToString();
        properties["bike.unlocked"] = bikeIndex.ToString();
        properties["rockets.available"] = purchases.GetNumberOfAvailableRockets().ToString();
        properties["rockets.bought"] = purchases.GetNumberOfBoughtRockets().ToString();
        properties["rockets.free"] = purchases.GetNumberOfFreeRockets().ToString();
        properties["timeextenders.available"] = purchases.GetNumberOfAvailableTimeExtenders().ToString();
        properties["timeextenders.bought"] = purchases.GetNumberOfBoughtTimeExtenders().ToString();
        properties["timeextendrs.free"] = purchases.GetNumberOfFreeTimeExtenders().ToString();
        properties["controls.throttle"] = Config.instance.useAutoThrottle ? "auto" : "regular";
        properties["controls.has_joystick"] = Config.instance.wasJoystickConnected.ToString();
        properties["android.version_code"] = Game.androidVersionCode.ToString();

        // Premium round counts are only reported while a cached jam round exists.
        if (jamRound != null)
        {
            properties["premium.available"] = jamRound.premiumRoundsLeft.ToString();
            properties["premium.bought"] = privateProfile.premiumRoundsBought.ToString();
            properties["premium.free"] = privateProfile.premiumRoundsFree.ToString();
        }

        if (isConnectedToSocial)
        {
            properties["social.num_friends"] = numSocialFriends.ToString();
        }

        if (MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            properties["jam.num_played_rounds"] = numPlayedJamRounds.ToString();
            properties["jam.total_attempts"] = jamAttempts.ToString();

            if (lastPlayedJamRoundNumber.HasValue)
            {
                properties["jam.last_played_round"] = lastPlayedJamRoundNumber.ToString();
            }
        }

        if (jamDivision != null)
        {
            properties["jam.division"] = jamDivision.division.ToString();
        }

        if (globalRank.HasValue)
        {
            // ToString on a long? that has a value gives its number, e.g. "42".
            properties["jam.rank.global"] = globalRank.ToString();
            properties["jam.rank.percent.global"] = globalPercent.ToString();
        }

        if (divisionRank.HasValue)
        {
            properties["jam.rank.division"] = divisionRank.ToString();
            properties["jam.rank.percent.division"] = divisionPercent.ToString();
        }

        if (nationalRank.HasValue)
        {
            properties["jam.rank.nation"] = nationalRank.ToString();
            properties["jam.rank.percent.nation"] = nationalPercent.ToString();
        }

        if (regionalRank.HasValue)
        {
            properties["jam.rank.region"] = regionalRank.ToString();
            properties["jam.rank.percent.region"] = regionalPercent.ToString();
        }

        if (publicProfile.nation != null)
        {
            properties["profile.nation"] = publicProfile.nation.id;
        }

        if (publicProfile.region != null)
        {
            properties["profile.region"] = publicProfile.region.id;
        }

        properties["profile.level"] = publicProfile.level.ToString();

        // Index within the level-sorted reward list of the last unlocked reward, or -1 when none
        // is unlocked.
        int unlockedBikeIndex = -1;
        var rewardAchievements = GameAchievements.GetPvpRewardAchievements();
        for (var i = 0; i < rewardAchievements.Count; i++)
        {
            if (rewardAchievements[i].unlocked)
            {
                unlockedBikeIndex = i;
            }
        }
        PublicProfile.PvPStats stats = publicProfile.pvpStats;
        properties["versus.unlocked_reward"] = unlockedBikeIndex.ToString();
        properties["versus.challenges_created"] = stats.challengesCreated.ToString();
        properties["versus.challenges_accepted"] = stats.challengesAccepted.ToString();
        properties["versus.challenges_completed"] = stats.challengesCompleted.ToString();
        properties["versus.challenges_lost"] = stats.challengesLost.ToString();
        properties["versus.challenges_won"] = stats.challengesWon.ToString();
        properties["versus.losing_streak"] = stats.losingStreak.ToString();
        properties["versus.win_streak"] = stats.winningStreak.ToString();
        properties["versus.random_matches_created"] = stats.randomMatchesCreated.ToString();
        properties["versus.random_matches_accepted"] = stats.randomMatchesAccepted.ToString();
        // Fix for old calls saying android.unknown. Add the real platform by hand.
        properties["platform"] = "google";
 
        return properties;
    }

    /// <summary>
    /// Updates the user properties. Assumes netcode is enabled.
    /// </summary>
    public static void UpdateSessionUserProperties()
    {
        if (!MonoSingleton<Analytics>.instance.isSwrveEnabled)
        {
            return;
        }

        // The time is stored before the properties are built; when Swrve is disabled the method
        // returns first and the time is not updated.
        lastUserPropertiesUpdate = DateTime.UtcNow;
        var properties = GetUserProperties();
        MonoSingleton<Analytics>.instance.SetSwrveUserProperties(properties);
    }

    /// <summary>
    /// Returns true when to gumbler user properties based on the interval settings.
    /// </summary>
    public static bool IsTimeToUpdateGumblerUserProperties()
    {
        if (!MonoSingleton<Analytics>.hasInstance)
        {
            return false;
        }
        DateTime now = DateTime.UtcNow;
        DateTime nextUpdateTime = lastGumblerUserPropertiesUpdate.AddSeconds(GumblerUserPropertiesUpdateSeconds);
        // Same rule as the session check, with a 600 second interval and its own timestamp.
        return now > nextUpdateTime || now < lastGumblerUserPropertiesUpdate;
    }

    /// <summary>
    /// Update the user properties for gumbler session..
    /// </summary>
    public static void UpdateGumblerUserProperties()
    {

    }
    /// <summary>
    /// Calculate the rank percent.
    /// </summary>
    /// <param name="rank">Rank position.</param>
    /// <param name="numScores">Total number of ranks.</param>
    /// <returns>Position in percent of total ranks.</returns>
    private static float CalcRankPercent(long? rank, long? numScores)
    {
        // Needs both values and a positive total: rank 25 of 200 gives 12.5, rank 1 of 1 gives
        // 100, and a null or zero total gives 100.
        if (rank.HasValue &&
            numScores.HasValue &&
            numScores.Value > 0)
        {
            return 100.0f * ((float)rank.Value / (float)numScores.Value);
        }

        return 100.0f;
    }

    /// <summary>
    /// Sets the last played track. Useful for analytics for determining what track user bought stuff from.
    /// </summary>
    /// <param name="gameMode">Game mode.</param>
    /// <param name="track">Track.</param>
    public static void SetLastPlayedTrack(GameSystem.GameMode gameMode, TrackDescriptor track)
    {
        // The track part of every label; Career and ReplayAttack also add the division filename,
        // e.g. "career.<division filename>.<track name>".
        string filename = track.ToTrackNumberName();
        if (gameMode == GameSystem.GameMode.Career)
        {
            lastPlayedTrack = "career." + track.division.filename + "." + filename;
        }
        else if (gameMode == GameSystem.GameMode.ReplayAttack)
        {
            lastPlayedTrack = "attack." + track.division.filename + "." + filename;
        }
        else if (gameMode == GameSystem.GameMode.Challenge)
        {
            lastPlayedTrack = "challenge." + filename;
        }
        else if (gameMode == GameSystem.GameMode.Jam)
        {
			lastPlayedTrack = "jam." + filename;
        }
		else if (gameMode == GameSystem.GameMode.Gumbler)
		{
			lastPlayedTrack = "gumbler." + filename;
		}
		else if (gameMode == GameSystem.GameMode.GumblerJam)
		{
			lastPlayedTrack = "gumbler.jam." + filename;
		}
        else if (gameMode == GameSystem.GameMode.Editor) {}
    }

    /// <summary>
    /// Update win/lose streak. Must be called BEFORE Race.RaceUpdateResult as it updates the result with the current
    /// streaks.
    /// </summary>
    /// <param name="didWin">If set to <c>true</c> did win.</param>
    public static void UpdateWinLoseStreak(bool didWin)
    {
        int winStreak = GamePrefs.winStreak;
        int loseStreak = GamePrefs.loseStreak;

        // A win clears the losing streak and a loss clears the winning streak: winning after 3
        // losses gives win 1, lose 0.
        if (didWin)
        {
            winStreak = winStreak + 1;
            loseStreak = 0;
        }
        else
        {
            winStreak = 0;
            loseStreak = loseStreak + 1;
        }

        var properties = new Dictionary<string, string>();
        properties["winning_streak"] = winStreak.ToString();
        properties["losing_streak"] = loseStreak.ToString();
        // Sent to Swrve before the new values are saved to GamePrefs.
        MonoSingleton<Analytics>.instance.SetSwrveUserProperties(properties);

        GamePrefs.winStreak = winStreak;
        GamePrefs.loseStreak = loseStreak;
        GamePrefs.Save();
    }

    /// <summary>
    /// Updates the login status analytics. Should be called after login authentication has succeeded.
    /// </summary>
    /// <param name="user">User.</param>
    public static void UpdateLoginStatus(User user)
    {
        if (!MonoSingleton<Analytics>.instance.isSwrveEnabled)
        {
            return;
        }

        var properties = new Dictionary<string, string>();
        // Only providers the user is logged in with get a "true" entry; the others are left out,
        // not sent as "false".
        if (user.IsLoggedIn<FacebookCredentials>())
        {
            properties["login.facebook"] = "true";
        }
        if (user.IsLoggedIn<TwitterCredentials>())
        {
            properties["login.twitter"] = "true";
        }
        if (user.IsLoggedIn<GameCenterCredentials>())
        {
            properties["login.game_center"] = "true";
        }
        if (user.IsLoggedIn<GooglePlayCredentials>())
        {
            properties["login.google_play"] = "true";
        }
        MonoSingleton<Analytics>.instance.SetSwrveUserProperties(properties);
    }

    /// <summary>
    /// Track number of spent premium rounds. Useful for analytics for determining if users are spending a lot of
    /// premium rounds lately.
    /// </summary>
    /// <param name="round">Round.</param>
    public static void SpendPremiumRounds(JamRound round)
    {
        if (!MonoSingleton<Analytics>.instance.isSwrveEnabled)
        {
            return;
        }

        int numPremiumRoundsLeft = GamePrefs.analyticsPremiumRoundsLeft;
        // Runs only when the stored count differs from the round's; the new count is stored in
        // both directions.
        if (numPremiumRoundsLeft != round.premiumRoundsLeft)
        {
            int roundsSpent = (int)(numPremiumRoundsLeft - round.premiumRoundsLeft);
            // Only decreases are reported: 5 down to 3 reports 2 rounds spent, while 3 up to 8
            // gives -5, sends nothing and stores 8.
            if (roundsSpent > 0)
            {
                SwrveComponent.Instance.SDK.Purchase("jam_rounds", "premium", roundsSpent, roundsSpent);
            }
            GamePrefs.analyticsPremiumRoundsLeft = (int)round.premiumRoundsLeft;
            GamePrefs.Save();
        }
    }

    /// <summary>
    /// Return string corresponding to the current game mode. Useful for analytics.
    /// </summary>
    /// <returns>The game mode name.</returns>
    public static string GetGameModeName()
    {
        GameSystem.GameMode gameMode;
        // Without a GameSystem instance the mode comes from GameMode.chosenMode.
        if (MonoSingleton<GameSystem>.hasInstance)
        {
            gameMode = MonoSingleton<GameSystem>.instance.gameMode;
        }
        else
        {
            gameMode = GameMode.chosenMode;
        }

        switch (gameMode)
        {
        case GameSystem.GameMode.Career:
            return "career";
        case GameSystem.GameMode.ReplayAttack:
            return "attack";
        case GameSystem.GameMode.Jam:
            return "jam";
        case GameSystem.GameMode.Challenge:
            return "challenge";
		case GameSystem.GameMode.Gumbler:
			return "gumbler";
		case GameSystem.GameMode.GumblerJam:
			return "gumbler.jam";
        // Modes without a name here, such as Editor, give "unknown".
        default:
            return "unknown";
        }
    }

    #region SwrveMetrics

    /// <summary>
    /// Gets the swrve in game rewards for a purchase.
    /// </summary>
    /// <returns>The swrve rewards.</returns>
    /// <param name="item">Item.</param>
    internal static IapRewards GetSwrveRewards(PurchasableItem item)
    {
        int numRocketsBought = 0;
        int numPremiumBought = 0;
        int numTimeExtendersBought = 0;

        // Checks rockets, then premium rounds, then time extenders, and uses the first one that
        // knows the item id; if none does, an empty IapRewards is returned.
        if (MonoSingleton<Purchases>.instance.TryGetRocketPurchaseCount(item.Id, out numRocketsBought))
        {
            return new IapRewards("rockets", numRocketsBought);
        }
        else if (MonoSingleton<Purchases>.instance.TryGetPremiumPurchaseCount(item.Id, out numPremiumBought))
        {
            return new IapRewards("premium", numPremiumBought);
        }
        else if (MonoSingleton<Purchases>.instance.TryGetTimeExtenderPurchaseCount(item.Id, out numTimeExtendersBought))
        {
            return new IapRewards("timeExtenders", numTimeExtendersBought);
        }
        return new IapRewards();
    }

    /// <summary>
    /// Track purchased saved to the client.
    /// </summary>
    private static void TrackPurchasesSaved()
    {
        if (!MonoSingleton<Analytics>.instance.isSwrveEnabled)
        {
            return;
        }

        long numUsedRockets = MonoSingleton<Purchases>.instance.GetNumberOfUsedRockets();
        long prevNumUsedRockets = MonoSingleton<Purchases>.instance.GetPreviousNumberOfUsedRockets();
        // The rocket count is the rise in used rockets since the previous save, e.g. 12 after 9
        // gives 3.
        int numRocketsBought = (int)(numUsedRockets - prevNumUsedRockets);

        if (numRocketsBought > 0)
        {
            // Tagged with the last track set by SetLastPlayedTrack, or "unknown" if none was set.
            SwrveComponent.Instance.SDK.Purchase(lastPlayedTrack, "rockets", numRocketsBought, numRocketsBought);
        }
    }

    /// <summary>
    /// Track leave finish career race, for expand the rewarded video ad pitch.
    /// </summary>
    public static void TrackLeaveCareerRace()
    {
        var rockets = MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets();
        // Sent only when the player has no rockets, the current track is not yet completed or
        // aced, and a rewarded video is available.
        if (rockets <= 0 && !isCurrentTrackCompleted && MonoSingleton<AdManager>.instance.hasRewardedVideo)
        {
            MonoSingleton<Analytics>.instance.TrackOnlySwrve("gameplay.career.no_rockets.leave_uncompleted_track");
        }
    }

    /// <summary>
    /// Track when the player finish the race, for expand the rewarded video ad pitch.
    /// </summary>
    public static void TrackFinishCareerRace(bool won)
    {
        var rockets = MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets();
        // Same conditions as TrackLeaveCareerRace, plus the race must have been lost.
        if (rockets <= 0 && !won && !isCurrentTrackCompleted && MonoSingleton<AdManager>.instance.hasRewardedVideo)
        {
            MonoSingleton<Analytics>.instance.TrackOnlySwrve("gameplay.career.no_rockets.finished_race");
        }
    }

    /// <summary>
    /// Whether or not the last played track is completed.
    /// </summary>
    private static bool isCurrentTrackCompleted
    {
        get
        {
            if (MonoSingleton<GameSystem>.hasInstance)
            {
                var gs = MonoSingleton<GameSystem>.instance;
                var track = gs.currentTrackDescriptor;
                // In an ace race the check is whether the track is aced; otherwise whether it is
                // completed. Without a GameSystem the result is false.
                if (gs.isRacingAce)
                {
                    return track.aced;
                }
                else
                {
                    return track.completed;
                }
            }
            return false;
        }
    }

    #endregion

    #region Misc custom metrics

    public static void UpdateNumChallenges(int numInvites, int numActive, int numWaiting)
    {
        // Nothing is sent when all three counts match the last ones sent.
        if (numInvites == numChallengeInvites && numActive == numActiveChallenges && numWaiting == numWaitingChallenges)
            return;

        // For example 2 invites, 3 active and 1 waiting give versus.num_challenges 6.
        int numChallenges = numInvites + numActive + numWaiting;

        var properties = new Dictionary<string, string>();
        properties["versus.num_challenges"] = numChallenges.ToString();
        properties["versus.num_invites"] = numInvites.ToString();
        properties["versus.num_active_challenges"] = numActive.ToString();
        properties["versus.num_waiting_challenges"] = numWaiting.ToString();
        MonoSingleton<Analytics>.instance.SetSwrveUserProperties(properties);

        // Updated only after sending, so the skip check above compares against the values last
        // sent.
        numChallengeInvites = numInvites;
        numActiveChallenges = numActive;
        numWaitingChallenges = numWaiting;
    }

    #endregion
}
