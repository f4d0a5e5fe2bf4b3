using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using UnityEngine;

public class HumanOpponentDownloader
{
    public const bool enabled = false;

    private const float retryTime = 10f; // seconds
    private const double rankConversionNumber = 100000.0;

    private float myNormalizedRank = 1f;
    private int myNumRankUpdates = 0;
    private string myRankBoardId = null;
    private long myRankScore = 0;
    private float myRankDownloadTime = 0f;
    private bool myRankDownloadFailed = false;
    private int winLossRecord = 0;

    private Client rankDownloadClient;
    private Client replayDownloadClient;

    public HumanOpponentDownloader(Client client)
    {
        replayDownloadClient = client;
        if (!DebugSettings.instance.useRawUserFiles)
        {
            if (PopupDialog.instance == null)
                MonoSingleton<AssetLoader>.CreateSingleton();
        }
    }

    static readonly float[] myRankSmooth = new float[] { 1f, 0.75f, 0.75f, 0.5f };

    string replayDirectory { get { return Path.Combine(Paths.DocumentsPath, "HumanOpponents"); } }

    void SaveState()
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();

        dict["myNormalizedRank"] = (long)(myNormalizedRank * rankConversionNumber);
        dict["myNumRankUpdates"] = myNumRankUpdates;
        dict["myRankBoardId"] = myRankBoardId;
        dict["myRankScore"] = myRankScore;
        dict["winLossRecord"] = winLossRecord;

        string path = GetStatePath();

        try
        {
            Directory.CreateDirectory(replayDirectory);

            if (DebugSettings.instance.useRawUserFiles)
                JSON.SaveToFile(path, dict);
            else
                ZipUtil.SaveJSONEncrypted(dict, path);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    void LoadState()
    {
        string path = GetStatePath();

        if (!File.Exists(path))
            return;

        try
        {
            Dictionary<string, object> dict = null;

            if (DebugSettings.instance.useRawUserFiles)
                dict = JSON.LoadFromFile(path, false);
            else
                dict = ZipUtil.LoadJSONEncrypted(path, false);

            myNormalizedRank = (float)(dict.GetRequiredValue<long>("myNormalizedRank") / rankConversionNumber);
            myNumRankUpdates = (int)dict.GetRequiredValue<long>("myNumRankUpdates");
            myRankBoardId = dict.GetValue<string>("myRankBoardId");
            myRankScore = dict.GetRequiredValue<long>("myRankScore");
            winLossRecord = (int)dict.GetRequiredValue<long>("winLossRecord");
            myNormalizedRank = Mathf.Clamp01(myNormalizedRank);
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void UpdateMyRank(TrackDescriptor track, float time)
    {
        if (!enabled)
            return;

#if !UNITY_EDITOR
        if (track == null)
            return;

        DivisionDescriptor trackDivision = track.division;

        if (trackDivision == null)
            return;

        int optimalTrackNumber = Mathf.Min(track.trackNumber, trackDivision.tracks.Count - 1);
        DivisionDescriptor optimalDivision = trackDivision;

        // See if track's rank should be used

        if (optimalDivision == null
            || optimalDivision.tracks.Count <= optimalTrackNumber
            || track != optimalDivision.tracks[optimalTrackNumber])
        {
            return;
        }

        long scoreNoDecimals = (long)(time * 100000.0);

        if (myRankBoardId == null)
            DownloadMyRank(track.boardId.id, scoreNoDecimals);
        else
        {
            if (myRankDownloadFailed)
            {
                if (Time.realtimeSinceStartup - myRankDownloadTime > retryTime)
                    DownloadMyRank(myRankBoardId, myRankScore);
            }
            else
            {
                // If the new rank score is better than the rank score we have, try comparing the new score
                // if the new score is equal or better get a new rank.

                long diff = scoreNoDecimals - myRankScore;
                long diffMs = diff / 1000;
                long approxPosDiff = (diffMs * diffMs) / 30; // approx difference in position, based on downloaded rank data
                long approxRankDiff = approxPosDiff / 1000000;

                if (approxPosDiff < 30000 && scoreNoDecimals < myRankScore)
                {
                    Debug.LogWarning("New recorded time (diff=" + diff + ",posDiff=" + approxPosDiff + ") was probably not recorded, getting new rank.");

                    DownloadMyRank(myRankBoardId, scoreNoDecimals);
                }
            }
        }
#endif
    }

    void DownloadMyRank(string boardId, long score)
    {
        myRankBoardId = boardId;
        myRankScore = score;
        myRankDownloadTime = Time.realtimeSinceStartup;
        myRankDownloadFailed = false;

        string[] boardIds = new string[] { boardId };
        long[] scores = new long[] { score };

        rankDownloadClient = MonoSingleton<TurboNet>.instance.InstantiateClient();

        rankDownloadClient.GetRankFromScore(boardIds, scores, 0, true, delegate (BoardRankList boardRanks)
        {
            myRankBoardId = null;
            myRankScore = 0;

            if (boardRanks.ranks.Count == 0)
            {
                SaveState();
                return;
            }

            BoardRank rank = boardRanks.ranks[0];
            float? normalizedRank = rank.CalcNormalizedRank();

            Debug.LogWarning("Downloaded normalizedRank=" + normalizedRank + " rank=" + rank.rank + " numberOfScores=" + rank.numberOfScores);

            if (normalizedRank != null)
            {
                int k = Mathf.Min(myNumRankUpdates, myRankSmooth.Length - 1); // clamp to teh end so it doesn't change anymore

                myNormalizedRank = Mathf.Lerp(myNormalizedRank, (float)normalizedRank, myRankSmooth[k]);
                myNumRankUpdates = Mathf.Min(myNumRankUpdates + 1, myRankSmooth.Length - 1);
            }

            DebugSettings settings = DebugSettings.instance;

            if (settings.myNormalizedRank >= 0f)
                myNormalizedRank = settings.myNormalizedRank;

            SaveState();
        },
        delegate (ResponseStatus status, string error)
        {
            myRankDownloadFailed = true;
        });
    }

    public void DownloadNextReplays()
    {
        if (!enabled)
            return;

        DebugSettings settings = DebugSettings.instance;

        if (!settings.normalHumanOpponent && !settings.aceHumanOpponent)
            return;

        Divisions divisions = Divisions.instance;

        bool firstLoss = false; // this program keeps no history of lost races
        bool ace = MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.isRacingAce;

        for (int i = 0, end = divisions.divisions.Count; i < end; i++)
        {
            DivisionDescriptor division = divisions.divisions[i];

            for (int k = 0, end2 = division.tracks.Count; k < end2; k++)
            {
                TrackDescriptor track = division.tracks[k];

                if ((settings.normalHumanOpponent && !HasReplayWithGoodDifficulty(track, false))
                    || (settings.aceHumanOpponent && !HasReplayWithGoodDifficulty(track, true)))
                {
                    DownloadReplayOnTrack(track, ace);
                    return;
                }
            }
        }

        if (firstLoss)
        {
            for (int i = 0, end = divisions.divisions.Count; i < end; i++)
            {
                DivisionDescriptor division = divisions.divisions[i];

                for (int k = 0, end2 = division.tracks.Count; k < end2; k++)
                {
                    TrackDescriptor track = division.tracks[k];

                    if ((settings.normalHumanOpponent && !HasReplay(track, false))
                        || (settings.aceHumanOpponent && !HasReplay(track, true)))
                    {
                        DownloadReplayOnTrack(track, ace);
                        return;
                    }
                }
            }
        }
    }

    public void DownloadReplayOnTrack(int trackNumber, bool ace)
    {
        TrackDescriptor track = Divisions.instance.GetTrack(trackNumber);

        if (track != null)
            DownloadReplayOnTrack(track, ace);
    }

    public void DownloadReplayOnTrack(TrackDescriptor track, bool ace)
    {
        DebugSettings settings = DebugSettings.instance;

        if ((ace && !settings.aceHumanOpponent) || (!ace && !settings.normalHumanOpponent))
            return;

        if (HasReplay(track, ace))
            return;

        ForceDownloadReplayOnTrack(track, ace);
    }

    void ForceDownloadReplayOnTrack(TrackDescriptor track, bool ace)
    {
        float difficulty = GameABTests.humanOpponent.GetDifficulty(winLossRecord, ace);

        float rank = Mathf.Clamp01(myNormalizedRank + difficulty);

        replayDownloadClient.GetHighscoreAtRank(track.boardId.id, rank, true, delegate (HighscoreAtRank highscoreAtRank)
        {
            if (highscoreAtRank == null)
                return;

            highscoreAtRank.requestedRank = rank;

            replayDownloadClient.GetReplayBlob(highscoreAtRank.blobKey, delegate (byte[] blob)
            {
                string replayFilename = GetReplayFilename(track, ace);
                string replayPath = Paths.Combine(replayDirectory, replayFilename);

                try
                {
                    Directory.CreateDirectory(replayDirectory);

                    File.WriteAllBytes(replayPath, blob);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                SaveReplayProfile(highscoreAtRank, GetReplayProfilePath(replayPath));
            },
            delegate (string error)
            {
            });
        },
        delegate (ResponseStatus status, string error)
        {
        });
    }

    void SaveReplayProfile(HighscoreAtRank highscoreAtRank, string path)
    {
        Dictionary<string, object> dict = highscoreAtRank.ToDictionary();

        try
        {
            if (DebugSettings.instance.useRawUserFiles)
                JSON.SaveToFile(path, dict);
            else
                ZipUtil.SaveJSONEncrypted(dict, path);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public Profile LoadReplayProfile(TrackDescriptor track, bool ace)
    {
        return null;
    }

    HighscoreAtRank LoadReplayHighscore(TrackDescriptor track, bool ace)
    {
        string path = GetReplayProfilePath(track, ace);

        if (!File.Exists(path))
            return null;

        try
        {
            Dictionary<string, object> dict = null;

            if (DebugSettings.instance.useRawUserFiles)
                dict = JSON.LoadFromFile(path, false);
            else
                dict = ZipUtil.LoadJSONEncrypted(path, false);

            HighscoreAtRank hir = ObjectMapper.Map<HighscoreAtRank>(dict);
            return hir;
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }

        return null;
    }

    public bool HasReplay(TrackDescriptor track, bool ace)
    {
        return false;
    }

    public bool HasReplayWithGoodDifficulty(TrackDescriptor track, bool ace)
    {
        return false;
    }

    public ReplayBike LoadReplay(TrackDescriptor track, bool ace)
    {
        return null;
    }

    public float? LoadFinishTime(TrackDescriptor trackDesc, bool ace)
    {
        return null;
    }

    public void Poll()
    {
    }

    string GetReplayFilename(TrackDescriptor track, bool ace)
    {
        string difficultyText = ace ? "normal" : "ace";

        string replayFilename = Paths.RemoveInvalidCharacters(track.boardId.id) + "_" + difficultyText;

        return replayFilename;
    }

    string GetReplayPath(TrackDescriptor track, bool ace)
    {
        string replayFilename = GetReplayFilename(track, ace);
        string replayPath = Paths.Combine(replayDirectory, replayFilename);

        return replayPath;
    }

    string GetReplayProfilePath(TrackDescriptor track, bool ace)
    {
        string replayPath = GetReplayPath(track, ace);

        return GetReplayProfilePath(replayPath);
    }

    string GetReplayProfilePath(string replayPath)
    {
        if (DebugSettings.instance.useRawUserFiles)
            return replayPath + "_profile.json";

        return replayPath + "_profile.msm2";
    }

    string GetStatePath()
    {
        if (DebugSettings.instance.useRawUserFiles)
            return Paths.Combine(replayDirectory, "downloader_state.json");

        return Paths.Combine(replayDirectory, "downloader_state.msm2");
    }
}
