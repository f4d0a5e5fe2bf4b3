/*
 * Holds one jam round and its levels, and derives the round's phase, countdown text, combined
 * score and field-by-field equality from them. Phase, countdown and closed state all compare
 * `TimeUtil.serverTimeIfAvailable` against `openTime` and `closeTime`. `GetJamTimeText` keeps its
 * last result in two private fields and rebuilds the text only when the rounded minute count
 * changes. Each level chooses between its own `score` and the local score stored for its board id,
 * and the combined round score is the sum of those choices.
 */
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using Drasania.Net;

namespace Drasania.Net
{
    public class JamRound : CachedItem<JamRound>
    {
        public string id;
        public string name;
        public long roundNumber;
        public string previousRoundId;
        public DateTime openTime;
        public DateTime closeTime;
        public Level[] levels;
        public BoardId boardId;
        public long attempts;
        public long userAttempts;
        public long players;
        public long premiumRoundsLeft;
        public long starStreak;        
        public string eventId;
        public bool hasPremium { get { return premiumRoundsLeft > 0; } }
        /// <summary>
        /// True once server time reaches `closeTime`, which is the same boundary where
        /// `GetPhaseFromCurrentTime` switches to CLOSED.
        /// </summary>
        public bool isClosed { get { return TimeUtil.serverTimeIfAvailable >= closeTime; } }

        public Level GetLevelByBoardId(string boardId)
        {
            // Returns null when no level has a matching board id.
            return levels.FirstOrDefault(level => level.boardId.id == boardId);
        }

        public long GetCombinedScore()
        {
            // Returns 0 if any level has no positive score, so a total exists only when every
            // level is scored. For example, scores 30, 45 and 0 give 0, while 30, 45 and 50 give
            // 125. An empty `levels` array also gives 0.
            var combinedScore = 0L;
            for (var i = 0; i < levels.Length; i++)
            {
                var score = levels[i].GetScore();
                if (score <= 0)
                {
                    return 0;
                }
                combinedScore += score;
            }            
            return combinedScore;
        }

        public enum Phase
        {
            WAITING_TO_OPEN,
            OPEN,
            CLOSED,
            NotAvailable
        }
        public Phase GetPhaseFromCurrentTime()
        {
            // At exactly `openTime` the round is OPEN, and at exactly `closeTime` it is CLOSED.
            // This method never returns `NotAvailable`.
            var now = TimeUtil.serverTimeIfAvailable;
            if (now < openTime)
            {
                return Phase.WAITING_TO_OPEN;
            }
            else if (now < closeTime)
            {
                return Phase.OPEN;
            }
            return Phase.CLOSED;
        }

        /// <summary>
        /// Holds the minute count that `jamTimeText` was built for. The starting value of -1 forces
        /// a build on the first call, because the ceiling computed below is at least 1 whenever
        /// time remains.
        /// </summary>
        private int minutesLeftInRound = -1;
        private string jamTimeText = string.Empty;

        public string GetJamTimeText(bool isCurrentRound)
        {
            if (!isCurrentRound)
            {
                return Language.GetTranslatedText("JAMTIME_ROUNDHASENDED");
            }
            string prefix = string.Empty;
            // Before opening, the countdown targets `openTime`; while the round is open, it
            // targets `closeTime`.
            DateTime whenIsEnd;
            DateTime now = TimeUtil.serverTimeIfAvailable;
            if (now < openTime)
            {
                prefix = Language.GetTranslatedText("JAMTIME_NEXTROUND");
                whenIsEnd = openTime;
            }
            else if (now < closeTime)
            {
                prefix = Language.GetTranslatedText("JAMTIME_NEXTROUND");
                whenIsEnd = closeTime;
            }
            else
            {
                return  prefix = Language.GetTranslatedText("JAMTIME_WAITING");
            }
            // Rounds up, so 90.2 minutes left becomes 91, and the countdown never shows 0 while
            // time still remains.
            int totalMinutesLeftInRound = Mathf.CeilToInt((float)((whenIsEnd - now).TotalMinutes));
            if (totalMinutesLeftInRound != minutesLeftInRound)
            {
                // The total is split into days, hours and minutes, and the variable is reduced in
                // place as it goes. For example, 1500 becomes 1 day, then 60 left becomes 1 hour,
                // leaving 0 minutes, so the text shows days and hours only.
                var daysLeft = totalMinutesLeftInRound / 1440; totalMinutesLeftInRound -= daysLeft * 1440;
                var hoursLeft = totalMinutesLeftInRound / 60; totalMinutesLeftInRound -= hoursLeft * 60;
                var minutesLeft = totalMinutesLeftInRound % 60;
                var daysText = Language.GetTranslatedText("JAMTIME_DAYS", daysLeft);
                var hoursText = Language.GetTranslatedText("JAMTIME_HOURS", hoursLeft);
                var minutesText = Language.GetTranslatedText("JAMTIME_MINUTES", minutesLeft);
                if (daysLeft > 0)
                {
                    if(hoursLeft > 0)
                    {
                        jamTimeText = string.Format("{0}: {1} {2}", prefix, daysText, hoursText);
                    }
                    else
                    {
                        jamTimeText = string.Format("{0}: {1}", prefix, daysText);
                    }
                }
                else if (hoursLeft > 0)
                {
                    if (minutesLeft > 0)
                    {
                        jamTimeText = string.Format("{0}: {1} {2}", prefix, hoursText, minutesText);
                    }
                    else
                    {
                        jamTimeText = string.Format("{0}: {1}", prefix, hoursText);
                    }
                }
                else
                {
                    jamTimeText = string.Format("{0}: {1}", prefix, minutesText);
                }
                // Rebuilds the original total from its parts, because `totalMinutesLeftInRound`
                // now holds only the remainder. In the example, 1×1440 + 1×60 + 0 gives 1500
                // again.
                minutesLeftInRound = daysLeft * 1440 + hoursLeft * 60 + totalMinutesLeftInRound;
            }

            return jamTimeText;
        }

        public override bool Equals(JamRound other)
        {
            // Compares the scalar fields and compares `boardId` by its `id`. The comparison of
            // `levels` is then combined into the result.
            var roundEquals = id == other.id && name == other.name && roundNumber == other.roundNumber && previousRoundId == other.previousRoundId &&
                               openTime == other.openTime && boardId.id == other.boardId.id && attempts == other.attempts &&
                               userAttempts == other.userAttempts && players == other.players && premiumRoundsLeft == other.premiumRoundsLeft && starStreak == other.starStreak;
            roundEquals &= levels.IsContentEqual(other.levels);
            return roundEquals;
        }

        public class Level : IEquatable<Level>
        {
            public string id;
            public string name;
            public string designer;
            public BoardId boardId;
            public string gameMode;            
            public int laps;
            public long attempts;
            public string environment;
            public long userAttempts;
            internal long score;            
            internal long? secondaryScore;
            public JamRound jamRound;
            public int index;

            /// <summary>
            /// The file name is the board id with invalid path characters removed, placed under
            /// `JamManager.TrackDirectory`.
            /// </summary>
            public string trackPath { get { return Path.Combine(JamManager.TrackDirectory, Paths.RemoveInvalidCharacters(boardId.id)); } }
            public bool hasTrackFile { get { return File.Exists(trackPath); } }

            public TrackDescriptor CreateTrackDescriptor()
            {
                // An empty or null environment falls back to "mountain", and rockets are turned
                // off for jam tracks.
                var track = new TrackDescriptor(this, trackPath, laps, name, boardId, string.IsNullOrEmpty(environment) ? "mountain" : environment);
                track.allowRockets = false;
                return track;
            }

            public long GetScore()
            {
                var localScore = MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(boardId.id);
                // The local score is used when this level has no positive score or when the local
                // score is lower. For example, 0 and 5200 give 5200; 5000 and 4800 give 4800; 5000
                // and 5100 give 5000. With no local entry, the level's own score is used.
                return localScore != null && (score <= 0 || localScore.score < score) ? localScore.score : score;                  
            }            

            public string GetScoreText()
            {
                // "N/A" is passed to the formatter as the fallback text.
                return RaceTimeUtil.FormatScore(GetScore(), "N/A");
            }

            public bool Equals(Level other)
            {
                // Compares the stored `score` and `secondaryScore`, not the local-adjusted value
                // from `GetScore`. The `environment` field and the `jamRound` back reference are
                // left out of the comparison.
                return id == other.id && name == other.name && designer == other.designer && boardId.id == other.boardId.id && gameMode == other.gameMode &&
                             laps == other.laps && attempts == other.attempts && userAttempts == other.userAttempts &&
                             score == other.score && secondaryScore == other.secondaryScore && index == other.index;
            }
        }
    }
}
