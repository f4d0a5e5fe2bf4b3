/*
 * Turns race, career, jam and menu events into named variables on the AchievementSystem singleton,
 * which holds the state all these methods share, and picks which unlocked bike and PvP reward
 * achievements still need to be shown. A race starts through NewLevel or Restarted, both of which
 * first reset the per-race variables in BeginNewRace; DidStunts and CrossedFinishLine then fill
 * them, and career and unlock events update progress counters. Most entry points end with
 * SaveIfDirty, but DidStunts and SetRewardShown do not, so their values wait for a later save
 * call. Bike achievements are found by scanning the ids bike1, bike2 and onward until one is
 * missing, and PvP rewards come from a list sorted once by required player level and then cached.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;

/// <summary>
/// Contains game specific achievements, to avoid polluting the core AchievementSystem.
/// </summary>
public static class GameAchievements
{
    /// <summary>
    /// First number used when building bike achievement ids, so scans begin at "bike1";
    /// GetNextBikeIndex, CheckShowBikeUnlocked and VerifyLoadedAchievements all start here.
    /// </summary>
    private const int bikeStartIndex = 1;

    #region main_entrances

	/// <summary>
	/// Call this whenever a new level is entered, in any mode.
	/// </summary>
	public static void NewLevel()
	{
		// Every playing_* flag below is forced to false while a replay is watched, so watching a
		// replay cannot meet those requirements.
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		bool isWatchingReplay = gameSystem.isWatchingReplay;
		// Resets per-race values before the track and mode variables are written, so nothing from
		// the previous race carries over.
		BeginNewRace();
		achievementSystem.SetVariable<string>("track_name", MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name);
		achievementSystem.SetVariable<string>("track_filename", MonoSingleton<GameSystem>.instance.currentTrackDescriptor.filename);
		achievementSystem.SetVariable<string>("game_mode", MonoSingleton<GameSystem>.instance.gameMode.ToString().ToUpper());
		achievementSystem.SetVariable<bool>("playing_country", !isWatchingReplay && gameSystem.settings.isPlayingNationOrRegion);
		// Only the first opponent is checked; with no opponents Any() is false and the First()
		// call is never reached.
		achievementSystem.SetVariable<bool>("playing_social", !isWatchingReplay && gameSystem.opponents.Any() && gameSystem.opponents.First().profile.isFriend);
		achievementSystem.SetVariable<bool>("playing_jam", !isWatchingReplay && (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam));

        if (!isWatchingReplay)
        {
            // A replay never counts as an attempt; AddAttempt also calls SaveIfDirty, so during a
            // replay this method does not call it.
            AddAttempt();
        }
	}

	/// <summary>
	/// Sets the per-race variables to their starting values; finish_time holds float.MaxValue until
	/// CrossedFinishLine stores the real time.
	/// </summary>
	private static void BeginNewRace()
	{
		AchievementSystem a = MonoSingleton<AchievementSystem>.instance;
		a.SetVariable<bool>("won", false);
        a.SetVariable<int>("backflips", 0);
        a.SetVariable<int>("backflips_consecutive", 0);
        a.SetVariable<int>("frontflips", 0);
        a.SetVariable<int>("frontflips_consecutive", 0);
        a.SetVariable<float>("stoppie_duration", 0);
        a.SetVariable<float>("wheelie_duration", 0);
		a.SetVariable<int>("rocketsUsed", 0);
		a.SetVariable<float>("finish_time", float.MaxValue);
	}

    #endregion

    #region main exits

    public static void CareerTrackFinished(bool won)
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        int completedTracks;
        int acedTracks;
        // Fills both counters through out parameters; they feed the career-wide requirements
        // before each division is checked separately.
        Divisions.instance.CountCompletedTracks(out completedTracks, out acedTracks);
		achievementSystem.SetVariable<int>("career_tracks_completed", completedTracks);
		achievementSystem.SetVariable<int>("career_aces_completed", acedTracks);
		CheckAcedDivisions();
        var currentDivision = Divisions.instance.currentDivision;
        // In that division only the first four tracks (indexes 0 to 3) are read, so it needs at
        // least four tracks.
        if (currentDivision.divisionNumber == Divisions.starmanDivisionNumber)
        {
            bool acedFirst4 = true;
            for (int i = 0; i < 4; i++)
            {
                if (!currentDivision.tracks[i].aced)
                {
                    acedFirst4 = false;
                    break;
                }
            }
            // The flag is overwritten each time a track in this division finishes, so it falls
            // back to false if any of the first four is no longer aced.
            achievementSystem.SetVariable<bool>("ace_first_4_tracks_starman", acedFirst4);
        }
        achievementSystem.SaveIfDirty();
    }

    public static void UnlockedBonusTrack(TrackDescriptor trackDesc)
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        // One variable per track file, for example "unlocked_track_" followed by the track's
        // filename, set to true.
        achievementSystem.SetVariable<bool>(string.Format("unlocked_track_{0}", trackDesc.filename), true);
		achievementSystem.SaveIfDirty();
    }

	public static void CrossedFinishLine(bool won, float playerTime)
	{
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		// Copies the rocket count from LogicSystem at the finish line, replacing the 0 set by
		// BeginNewRace.
		achievementSystem.SetVariable<int>("rocketsUsed", MonoSingleton<LogicSystem>.instance.rocketsUsed);
		achievementSystem.SetVariable<float>("finish_time", playerTime);
		achievementSystem.SetVariable<bool>("won", won);

		if (won) {
			// Leaderboard wins are counted only in Jam, GumblerJam and ReplayAttack modes.
			if (gameSystem.gameMode == GameSystem.GameMode.Jam ||
			    gameSystem.gameMode == GameSystem.GameMode.GumblerJam ||
			    gameSystem.gameMode == GameSystem.GameMode.ReplayAttack) {
				int winLeaderboard = achievementSystem.GetVariable<int> ("win_leaderboard", 0);
				achievementSystem.SetVariable<int> ("win_leaderboard", winLeaderboard + 1);
			}
		}

        if (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam)
        {
            // Day of the year from server time (if available) in local time, giving 1 to 365 or
            // 366; the wrap checks below treat day 365 or later followed by day 1 as the new year.
            int today = TimeUtil.serverTimeIfAvailable.ToLocalTime().DayOfYear;

			if (won) {
                int lastJamWinDay = achievementSystem.GetVariable<int>("last_jam_win_day", 0);
				int jamRaceWinsToday = achievementSystem.GetVariable<int>("jam_race_wins_today", 0);
				// When the stored win day differs from today: if it is today + 1 (or day 1 while
				// today is 365 or later) the count is kept and the stored day is not changed;
				// otherwise the count drops to 0 and today is stored. Example: stored day 50,
				// today 52 gives count 0, stored day 52, and jam_race_wins_today becomes 1.
				if (lastJamWinDay != today) {
					if (lastJamWinDay == today + 1 || (today >= 365 && lastJamWinDay == 1)) {
						// continue streak true
					} else {
						jamRaceWinsToday = 0;
						achievementSystem.SetVariable<int> ("last_jam_win_day", today);
					}
				}
				// A win on the same stored day just adds one, e.g. 2 becomes 3.
				achievementSystem.SetVariable<int> ("jam_race_wins_today", jamRaceWinsToday + 1);
			}

            int lastJamRaceDay = achievementSystem.GetVariable<int>("last_jam_race_day", 0);
            int numJamRaceConsecutiveDays = achievementSystem.GetVariable<int>("jam_races_consecutive_days", 0);

            // Runs at most once per calendar day, so a second race on the same day leaves the
            // streak alone. Example: stored day 120 and today 121 turn a streak of 3 into 4;
            // stored day 365 and today 1 also continue; a gap from 118 to 121 resets to 1.
            if (lastJamRaceDay != today)
            {
                bool future = false;
                if (lastJamRaceDay == today - 1 || (lastJamRaceDay >= 365 && today == 1))
                {
                    numJamRaceConsecutiveDays++;
                }
                else if (lastJamRaceDay == today + 1 || (today >= 365 && lastJamRaceDay == 1))
                {
                    // discard days in the future
                    future = true;
                }
                else
                {
                    numJamRaceConsecutiveDays = 1;  // 1 because we do this race today
                }

                // When the stored day is one after today, neither variable is written, so the
                // stored day and streak stay as they were.
                if (!future)
                {
                    achievementSystem.SetVariable<int>("last_jam_race_day", today);
                    achievementSystem.SetVariable<int>("jam_races_consecutive_days", numJamRaceConsecutiveDays);
                }
            }

			if (won) {
				// Round numbers come from the current jam round on the TurboNet singleton.
				int jamRoundNumber = (int)MonoSingleton<TurboNet>.instance.jamManager.jamRound.roundNumber;
                // Defaults to int.MinValue, so the first win seen starts the streak at 1 through
                // the else branch.
                int lastJamRoundNumber = achievementSystem.GetVariable<int>("last_jam_round_number", int.MinValue);
                int numWonConsecutiveRounds = achievementSystem.GetVariable<int>("jam_races_won_consecutive_jam_rounds", 0);

				// Several wins in the same round change nothing here. Example: last round 7 and
				// now 8 raises the streak by one; last 7 and now 10 resets it to 1.
				if (jamRoundNumber != lastJamRoundNumber)
                {
					if (jamRoundNumber == lastJamRoundNumber + 1) {
						numWonConsecutiveRounds = numWonConsecutiveRounds + 1;
					} else {
						numWonConsecutiveRounds = 1;
					}
					achievementSystem.SetVariable<int>("jam_races_won_consecutive_jam_rounds", numWonConsecutiveRounds);
					achievementSystem.SetVariable<int>("last_jam_round_number", jamRoundNumber);
				}

				int jamWonRace = achievementSystem.GetVariable<int> ("jam_won_race", 0);

				// The prefix increment stores the already incremented total, e.g. 4 becomes 5.
				achievementSystem.SetVariable<int> ("jam_won_race", ++jamWonRace);
			}
        }

		achievementSystem.SaveIfDirty();
	}

    public static void UpdateTrackAchievements()
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;

        // The required number of aces is at least 48: with 40 tracks it stays 48, with 60 tracks
        // it becomes 60.
        int divisionTrackLength = Mathf.Max(Divisions.instance.totalNumberOfTracks, 48);

        Achievements.Achievement achievement = achievementSystem.GetAchievement("all_tracks_aced");
        if (achievement != null)
        {
            List<Achievements.Requirement> requirementsA = achievement.requirements;
            for (int i = 0; i < requirementsA.Count; i++)
            {
                // Requirements of other types or on other variables are not changed, only logged
                // as a warning.
                Achievements.VariableRequirement<int> requirement = requirementsA[i] as Achievements.VariableRequirement<int>;
                if (requirement != null && requirement.type == "int" && requirement.variable == "career_aces_completed")
                {
                    requirement.UpdateRequiredValue(divisionTrackLength);
                }
                else
                {
                    Debug.LogWarning("requirement of wrong type...");
                }
            }
        }

		// Re-checks every division so the per-division ace variables match the current track data.
		CheckAcedDivisions();
    }

    private static void CheckAcedDivisions()
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;

        List<DivisionDescriptor> divisions = Divisions.instance.divisions;

        foreach (DivisionDescriptor division in divisions)
        {
            int acedTracks = 0;
            List<TrackDescriptor> tracks = division.tracks;
            foreach (TrackDescriptor track in tracks)
            {
                if (track.aced)
                {
                    acedTracks++;
                }
            }

            // A division counts as fully aced only when every track is aced; an empty division
            // also passes, with 0 >= 0, and stores 0.
            if (acedTracks >= division.tracks.Count)
            {
                // fully aced
                string achId = "career_" + division.identifier + "_aces_completed";
                int currentCount = achievementSystem.GetVariable<int>(achId, 0);
                // Keeps the larger of the stored and current counts, so the value can only grow;
                // the Max merge marks it to be combined the same way when persisted.
                achievementSystem.SetVariable<int>(achId, Mathf.Max(currentCount, acedTracks));
                achievementSystem.MarkVariableAsPersisting(achId, Achievements.MergeOperator.Max);
            }
        }

		achievementSystem.SaveIfDirty();
    }

	public static void Restarted(float distanceFromStart)
	{
		// Per-race values are reset on every restart, even when no attempt is counted.
		BeginNewRace();
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		// Only restarts more than 60 units from the start count as a new attempt: 45 adds nothing,
		// 75 adds one, and replays never add one.
		if (distanceFromStart > 60f && !gameSystem.isWatchingReplay)
        {
			AddAttempt();
		}
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		achievementSystem.SaveIfDirty();
	}

	/// <summary>
	/// A Jam or GumblerJam race bumps both social_attempts and jam_attempts; a Challenge or
	/// leaderboard race bumps only social_attempts.
	/// </summary>
	private static void AddAttempt()
	{
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
		if (gameSystem.settings.isPlayingOnLeaderboard ||
			gameSystem.gameMode == GameSystem.GameMode.Jam ||
            gameSystem.gameMode == GameSystem.GameMode.GumblerJam ||
            gameSystem.gameMode == GameSystem.GameMode.Challenge) {
			int attempts = achievementSystem.GetVariable<int>("social_attempts", 0);
			achievementSystem.SetVariable<int>("social_attempts", attempts + 1);
		}
		if (gameSystem.gameMode == GameSystem.GameMode.Jam || gameSystem.gameMode == GameSystem.GameMode.GumblerJam) {
			int jamAttempts = achievementSystem.GetVariable<int> ("jam_attempts", 0);
			achievementSystem.SetVariable<int>("jam_attempts", jamAttempts + 1);
		}
		achievementSystem.SaveIfDirty ();
    }

    #endregion

    #region other_events

    public static void CustomizeChangedBikeColor()
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        achievementSystem.SetVariable<bool>("customize_bike_1_completed", true);
		achievementSystem.SaveIfDirty();
    }

	public static void LoginTurboNet()
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        achievementSystem.SetVariable<bool>("login_turbonet_completed", true);
		achievementSystem.SaveIfDirty();
    }

    #endregion

    /// <summary>
    /// Writes the race's stunt totals over the values BeginNewRace reset; there is no save here, so
    /// they are stored by a later SaveIfDirty call.
    /// </summary>
    public static void DidStunts(int backflips, int backflipsconsecutive, int frontflips, int frontflipsconsecutive, float stoppie, float wheelie)
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        achievementSystem.SetVariable<int>("backflips", backflips);
        achievementSystem.SetVariable<int>("backflips_consecutive", backflipsconsecutive);
        achievementSystem.SetVariable<int>("frontflips", frontflips);
        achievementSystem.SetVariable<int>("frontflips_consecutive", frontflipsconsecutive);
        achievementSystem.SetVariable<float>("stoppie_duration", stoppie);
        achievementSystem.SetVariable<float>("wheelie_duration", wheelie);
    }

    public static void CheckReachDivision(JamDivision jamDivision)
    {
        AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
        // With nothing stored the value is 11, so any division below 11 is recorded; after that
        // only a lower number replaces it, e.g. stored 6 and new 4 stores 4, new 8 changes
        // nothing.
        int currentDiviNumber = achievementSystem.GetVariable<int>("jam_reach_division", 11);
        if (jamDivision.division < currentDiviNumber)
        {
            achievementSystem.SetVariable<int>("jam_reach_division", jamDivision.division);
			achievementSystem.SaveIfDirty();
        }
    }
    
	public static void ShowAchievement(Achievements.Achievement achievement)
	{
		// Passes the achievement straight to the NotificationDisplay singleton; no variable is
		// changed here.
		MonoSingleton<NotificationDisplay>.instance.ShowAchievement(achievement);
	}

    #region Bikes

    /// <summary>
    /// Returns index of the next bike, or -1 if there are no remaining bikes
    /// </summary>
    public static int GetNextBikeIndex()
    {
        // Scans bike1, bike2 and onward while the id exists and returns the first that is not
        // unlocked. Example: bike1 and bike2 unlocked, bike3 locked returns 3; the first missing
        // id ends the scan, even if higher ids exist.
        var achievementSystem = MonoSingleton<AchievementSystem>.instance;
        var bikeIndex = bikeStartIndex;
        var bikeAchievementId = "bike" + bikeIndex;
        while (achievementSystem.HasAchievement(bikeAchievementId))
        {
            var bikeAchievement = achievementSystem.GetAchievement(bikeAchievementId);
            if (bikeAchievement != null && !bikeAchievement.unlocked)
            {
                return bikeIndex;
            }
            bikeIndex++;
            bikeAchievementId = "bike" + bikeIndex;
        }
        return -1;
    }

    #endregion

    #region PvPRewards

    /// <summary>
    /// Returns the first locked reward in level order, or null when the list is empty or every
    /// reward is unlocked; callers may pass a list they already hold to skip the cache lookup.
    /// </summary>
    public static Achievements.Achievement GetNextPvpRewardAchievement(List<Achievements.Achievement> achievements=null)
    {
        if (achievements == null)
        {
            achievements = GetPvpRewardAchievements();
        }

        var lastAchievementIndex = achievements.Count;
        for (var i = 0; i < lastAchievementIndex; i++)
        {
            if (!achievements[i].unlocked)
            {
                return achievements[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Built by GetPvpRewardAchievements on its first call; this file never clears it, so later
    /// calls get the same sorted list object.
    /// </summary>
    private static List<Achievements.Achievement> cachedRewardAchievements;

    public static List<Achievements.Achievement> GetPvpRewardAchievements()
    {
        if(GameAchievements.cachedRewardAchievements == null)
        {
            cachedRewardAchievements = SortPvpRewardAchievements();
        }
        return cachedRewardAchievements;
    }

    /// <summary>
    /// Keeps only reward ids that exist in the AchievementSystem, then orders them by the player
    /// level their prerequisite demands.
    /// </summary>
    private static List<Achievements.Achievement> SortPvpRewardAchievements()
    {
        var achievementSystem = MonoSingleton<AchievementSystem>.instance;
        var achievements = new List<Achievements.Achievement>();
        foreach (var reward in PvPRewards.rewards)
        {
            var achievementId = reward.id;
            if (achievementSystem.HasAchievement(achievementId))
            {
                var achievement = achievementSystem.GetAchievement(achievementId);
                achievements.Add(achievement);
            }
        }
        // List.Sort is not stable, so rewards with equal levels can end up in any order.
        achievements.Sort((a, b) =>
		{
			int aPlayerLevel=0;
			foreach (var req in a.requirements)
			{
				// A reward's level is read from the first prerequisite achievement whose own first
				// requirement is an int requirement on "player_level"; with none found the level
				// stays 0.
				if (req is Achievements.UnlockedAchievementRequirement)
				{
					var aReqAch = ((Achievements.UnlockedAchievementRequirement)req).achievementId;
					var aReqAchievement = achievementSystem.GetAchievement(aReqAch);
					if (aReqAchievement.requirements.Count > 0)
					{
						var aReqRequirement = aReqAchievement.requirements[0];
						if (aReqRequirement is Achievements.VariableRequirement<int> && ((Achievements.VariableRequirement<int>)aReqRequirement).variable == "player_level")
						{
							aPlayerLevel = ((Achievements.VariableRequirement<int>)aReqRequirement).requiredValue;
							break;
						}
					}
				}
			}
			int bPlayerLevel=0;
			foreach (var req in b.requirements)
			{
				if (req is Achievements.UnlockedAchievementRequirement)
				{
					var bReqAch = ((Achievements.UnlockedAchievementRequirement)req).achievementId;
					var bReqAchievement = achievementSystem.GetAchievement(bReqAch);
					if (bReqAchievement.requirements.Count > 0)
					{
						var bReqRequirement = bReqAchievement.requirements[0];
						if (bReqRequirement is Achievements.VariableRequirement<int> && ((Achievements.VariableRequirement<int>)bReqRequirement).variable == "player_level")
						{
							bPlayerLevel = ((Achievements.VariableRequirement<int>)bReqRequirement).requiredValue;
							break;
						}
					}
				}
			}
			// Ascending order: a reward needing level 5 against one needing level 10 gives -5, so
			// the level 5 reward comes first.
			return aPlayerLevel - bPlayerLevel;
		});
        return achievements;
    }
	#endregion

	/* Main Menu stuff which doesn't really have a good place */

    public static int CheckShowBikeUnlocked()
    {
        // Scans the bike ids the same way as GetNextBikeIndex, but stops at the first unlocked
        // bike not yet shown; CheckShowReward marks it shown, so the next call returns a later
        // bike or -1.
        var achievementSystem = MonoSingleton<AchievementSystem>.instance;

        // returns bikeIndex
        int bikeIndexShow = -1;
        int bikeIndex = bikeStartIndex;
        var bikeAchievementId = "bike" + bikeIndex;
        while (achievementSystem.HasAchievement(bikeAchievementId))
        {
            var bikeAchievement = achievementSystem.GetAchievement(bikeAchievementId);
            bool show = CheckShowReward(bikeAchievement);
            if (show)
            {
                bikeIndexShow = bikeIndex;
                break;
            }
            bikeIndex++;
            bikeAchievementId = "bike" + bikeIndex;
        }
        if (bikeIndexShow >= 0)
        {
            // Saves only when a bike was marked shown, since that is the only change this method
            // makes.
            achievementSystem.SaveIfDirty();
        }
        return bikeIndexShow;
    }

	/// <summary>
	/// Returns the first unlocked reward not yet shown, in level order, and saves the shown flag
	/// that CheckShowReward just set; returns null if there is none.
	/// </summary>
	public static Achievements.Achievement CheckShowPVPRewardUnlocked(List<Achievements.Achievement> achievements=null)
	{
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		if (achievements == null)
		{
			achievements = GetPvpRewardAchievements();
		}
		foreach (var achievement in achievements)
		{
			bool show = CheckShowReward(achievement);
			if (show)
			{
				achievementSystem.SaveIfDirty();
				return achievement;
			}
		}
		return null;
	}

	public static void SetRewardShown(Achievements.Achievement achievement)
	{
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		// For example an achievement with id "bike2" uses the variable "did_show_bike2".
		var variableId = "did_show_" + achievement.id;
		achievementSystem.SetVariable<bool>(variableId, true);
		// The Max merge keeps true once it has been set; nothing is saved here, so callers call
		// SaveIfDirty afterwards.
		achievementSystem.MarkVariableAsPersisting(variableId, Achievements.MergeOperator.Max);
	}

	/// <summary>
	/// Returns true at most once for each unlocked achievement, because a true result also records
	/// it as shown; null or locked achievements give false.
	/// </summary>
	public static bool CheckShowReward(Achievements.Achievement achievement)
	{
		AchievementSystem achievementSystem = MonoSingleton<AchievementSystem>.instance;
		if (achievement != null && achievement.unlocked)
		{
			var variableId = "did_show_" + achievement.id;
			var show = achievementSystem.GetVariable<bool>(variableId, false);
			if (!show)
			{
				SetRewardShown(achievement);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Very simple check that the achievements are there. If not there has been a mistake localy and notification about the mistake should be shown.
	/// </summary>
	public static void VerifyLoadedAchievements(Dictionary<string, Achievements.Achievement> achievements)
	{
		// Ten required ids in total: the one reward skin plus bike1 through bike9, since the loop
		// runs from 1 while i < 10.
		List<string> important = new List<string>(20);

		important.Add("pvpreward_turbozilla_bike_skin");
		for (int i=bikeStartIndex; i<10; i++)
		{
			important.Add("bike" + i); 
		}
		for (int i=0; i<important.Count; i++)
		{
			var a = important[i];
			Achievements.Achievement own;
			// A missing key leaves own as null, so an absent id and an id stored with a null value
			// both throw.
			achievements.TryGetValue(a, out own);
			if (own == null)
			{
				// Throws at the first missing id, so only that one is named in the message.
				throw new System.Exception("Missing achievement \"" + a + "\"");
			}
		}
	}

}
