/*
 * Wraps one friend leaderboard, fetched through the LeaderboardManager, and decides when to fetch
 * it again. RefreshLeaderboardIfNeeded starts a fetch when the refresh interval has run out, and
 * refreshIntervalSeconds set to 0 marks a request in flight. The success and failure callbacks
 * record the time and set the next interval: RefreshSeconds after a success, or the caller's retry
 * delay after a failure. Poll has to be called regularly to move the cached request forward.
 */
using System;
using UnityEngine;
using Drasania.Net;

/// <summary>
/// Provides functions for dealing with a race leaderboard.
/// </summary>
/// <seealso cref="LeaderboardManager" />
/// <seealso cref="Leaderboard" />
/// <seealso cref="LeaderboardScore" />
public class RaceLeaderboard: Pollable
{
    public const float RefreshSeconds = 600f;
    public Cached<Leaderboard>.CachedItemUpdatedDelegate onUpdate;
    public Cached<Leaderboard>.UpdateFailedDelegate onFail;

    private LeaderboardManager.CachedLeaderboard cachedLeaderboard;
    private DateTime lastRefreshTime;
    private float refreshIntervalSeconds;
    private string boardId;

    public RaceLeaderboard(string boardId)
    {
        SetBoardId(boardId);
    }

    public bool didLastRefreshFail { get; private set; }

    /// <summary>
    /// Changing the board drops the cached board and clears the last refresh time, so the next
    /// RefreshLeaderboardIfNeeded fetches at once.
    /// </summary>
    public void SetBoardId(string boardId)
    {
        if (this.boardId == boardId) return;
        this.boardId = boardId;
        lastRefreshTime = DateTime.MinValue;
        refreshIntervalSeconds = RefreshSeconds;
        cachedLeaderboard = null;
    }

    public void RefreshLeaderboardIfNeeded(float failureRetrySeconds)
    {
        if (!TurboNet.instance.IsAuthenticated()) return;
        // A zero interval means a request is still pending. If a caller passes 0 as
        // failureRetrySeconds, the interval also stays 0 after a failure, and this check then
        // stops further refreshes.
        if (refreshIntervalSeconds == 0f) return;

        DateTime now = DateTime.UtcNow;
        if (TimeUtil.IsUpToDate(now, lastRefreshTime, refreshIntervalSeconds)) return;

        RefreshLeaderboardIfNeeded_Internal(failureRetrySeconds);
    }

    private void RefreshLeaderboardIfNeeded_Internal(float failureRetrySeconds)
    {
        Debug.Log("Fetching leaderboard boardId=" + boardId);

        LeaderboardManager leaderboardManager = TurboNet.instance.leaderboardManager;
        cachedLeaderboard = leaderboardManager.FetchFriendLeaderboard(boardId);        

        cachedLeaderboard.onUpdate = delegate(Leaderboard item)
            {
                Debug.Log("Updated leaderboard boardId=" + boardId);
                lastRefreshTime = DateTime.UtcNow;
                refreshIntervalSeconds = RefreshSeconds;
                if (onUpdate != null) onUpdate(item);
            };

        cachedLeaderboard.onFail = delegate(ResponseStatus status)
            {
                Debug.Log("Failed to update leaderboard boardId=" + boardId);
                lastRefreshTime = DateTime.UtcNow;
                refreshIntervalSeconds = failureRetrySeconds;
                didLastRefreshFail = true;
                if (onFail != null) onFail(status);
            };

        // Set after the callbacks are attached, and only a callback sets it back, which keeps
        // duplicate fetches from starting while this one runs.
        refreshIntervalSeconds = 0f;
        didLastRefreshFail = false;
    }

    public Leaderboard GetLeaderboard()
    {
        return cachedLeaderboard != null ? cachedLeaderboard.Get() : null;
    }

    public void Poll()
    {
        if (cachedLeaderboard != null) cachedLeaderboard.Poll();
    }
}
