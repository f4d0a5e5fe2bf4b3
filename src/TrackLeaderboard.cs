/*
 * Shows the leaderboards for one track, or for a combined jam board, in five panels (world,
 * division, national, regional, friend) and lets the player watch or race against any listed
 * entry. Init clones the panels from a template and lays out the tab toggles. OpenLeaderboard and
 * ShowLeaderboard then pick the visible panel and start a Cached<Leaderboard> fetch whose
 * callbacks fill it, while LateUpdate polls that fetch, the login flow and the downloaders.
 * updatedLeaderboards records which panels already hold fetched data, and two static fields carry
 * the last tab and rocket filter over to the next instance. Clicking an entry turns the button
 * arguments into a Profile, downloads a missing jam track file if needed, and hands off to
 * LeaderboardPanel.WatchOrPlay.
 */
using static GameSystem;
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class TrackLeaderboard : Menu
{
    /// <summary>
    /// Each constant is a slot in leaderboards, updatedLeaderboards and leftToggleButtons, and is
    /// the value kept in lastUsedLeaderboardIndexFilter, so all four must use the same order.
    /// </summary>
    public static class LeaderboardIndex
    {
        public const int World = 0;
        public const int Division = 1;
        public const int National = 2;
        public const int Regional = 3;
        public const int Friend = 4;
    }

    [SerializeField]
    UILabel trackLabel;

    [SerializeField]
    UILabel filterLabel;

    [SerializeField]
    LeaderboardPanel leaderboardPanelTemplate;

    [SerializeField]
    GameObject connectPanel;

    [SerializeField]
    BackgroundActivityIndicator activityIndicator;

    [SerializeField]
    GameObject tabs;

    [SerializeField]
    UIToggle worldToggle;

    [SerializeField]
    UIToggle divisionToggle;

    [SerializeField]
    UIToggle nationalToggle;

    [SerializeField]
    UIToggle regionalToggle;

    [SerializeField]
    UIToggle friendsToggle;

    [SerializeField]
    UIToggle rocketToggle;

    [SerializeField]
    MenuButton exitToMenuButton;

    [SerializeField]
    MenuButton restartButton;

    [SerializeField]
    MenuButton refreshButton;

    [SerializeField]
    MenuButton continueButton;

    [SerializeField]
    UILabel lblDivisionNumber;

    /// <summary>
    /// Static, so it outlives this screen. StartTrack writes it, and OpenLeaderboard reads it when
    /// no rocket value is passed in.
    /// </summary>
    static bool lastUsedRocketFilter = false;

    /// <summary>
    /// Mirrors whether connectPanel is shown, so ShowConnectPanel can return early when nothing
    /// changes. It is seeded from the scene in Init.
    /// </summary>
    bool isShowingConnectPanel;
    bool isShowingTabs;
    /// <summary>
    /// -1 means no panel is selected yet. That value also stops ShowLeaderboard's early return,
    /// which RefreshLeaderboard relies on.
    /// </summary>
    int currentLeaderboardIndex = -1;

    LeaderboardPanel[] leaderboards;
    /// <summary>
    /// One flag per panel. A flag is set by a success callback and cleared to force a refetch the
    /// next time that panel is shown.
    /// </summary>
    bool[] updatedLeaderboards;
    LeaderboardPanel friendLeaderboardPanel;
    ReplayDownloader replayDownloader = new ReplayDownloader();

    [RestoreFromStash]
    TrackDescriptor track;
    [RestoreFromStash]
    BoardId boardId;
    [RestoreFromStash]
    string boardName;
    TrackDownloader trackDownloader;
    /// <summary>
    /// Holds the pending fetch, and is null when none is in flight. LateUpdate polls it, and the
    /// load-more handler ignores requests while it is set.
    /// </summary>
    Drasania.Net.Pollable leaderboardUpdater;
    TurboNetLoginFlow login;
    /// <summary>
    /// Seconds to hold off polling leaderboardUpdater. It only counts down while an updater exists.
    /// </summary>
    float delayLeaderboardUpdate;
    /// <summary>
    /// Static. -1 means the player has not chosen a tab yet, and GetLastUsedLeaderboard then picks
    /// a default.
    /// </summary>
    static int lastUsedLeaderboardIndexFilter = -1;
    /// <summary>
    /// Set in Start. The toggle handlers ignore events until then, for example those raised while
    /// Init and OpenLeaderboard set toggle values.
    /// </summary>
    bool started;

    [RestoreFromStash]
    bool useRockets;
    [RestoreFromStash]
    bool isJam;
    [RestoreFromStash]
    bool enablePlay;
    [RestoreFromStash]
    CachedJamEvent cachedEvent;

    bool isRaceResults;
    int divisionNumber;
    string divisionName;
    /// <summary>
    /// The designed font size, captured once, so that shrinking for two-digit divisions is relative
    /// to it and never builds up across calls.
    /// </summary>
    int lblDivisionNumberFontSize;
    UIToggle[] leftToggleButtons;
    /// <summary>
    /// Opponents picked so far. StartTrack swaps in a fresh list before handing the collected one
    /// on.
    /// </summary>
    List<Profile> selectedOpponentProfiles = new List<Profile>();
    AuthenticatedClient deleteClient;
    /// <summary>
    /// False until both the Restart and Accelerate buttons are seen released. This stops a key
    /// still held from the race from acting at once on this screen.
    /// </summary>
    bool resultsInputArmed;

    void Awake()
    {
        // Awake runs before any Init, so this reads the size set in the scene.
        this.lblDivisionNumberFontSize = this.lblDivisionNumber.fontSize;
    }

    /// <summary>
    /// A null track means the screen was built through InitCombined, so it is restored the same
    /// way. A track board is restored with race-results mode off, which leaves the results buttons
    /// hidden.
    /// </summary>
    public override void StashRestore()
    {
        if (this.track == null)
        {
            InitCombined(boardId, boardName);
        }
        else
        {
            bool isRaceResults = false;
            Init(track, isRaceResults, enablePlay, cachedEvent);
        }
    }

    /// <summary>
    /// Clears track so that Init treats the board as combined, which gives JamCombined panels when
    /// isJam is true.
    /// </summary>
    public void InitCombined(BoardId boardId, string boardName, bool isJam = true)
    {
        this.track = null;
        this.boardId = boardId;
        this.boardName = boardName;
        Init(isJam, false);
    }

    public void Init(TrackDescriptor track, bool isRaceResults, bool enablePlay = true, CachedJamEvent cachedEvent = null)
    {
        this.track = track;
        this.boardId = track.boardId;
        // In Career and ReplayAttack modes the track name is a translation key. In other modes it
        // is shown as it stands.
        if (GameMode.chosenMode == GameSystem.GameMode.Career || GameMode.chosenMode == GameSystem.GameMode.ReplayAttack)
        {
            this.boardName = Language.GetTranslatedText(track.name);
        }
        else
        {
            this.boardName = track.name;
        }
        Init(track.isJamTrack, isRaceResults, enablePlay, cachedEvent);
    }

    private void Init(bool isJam, bool isRaceResults, bool enablePlay = true, CachedJamEvent cachedEvent = null)
    {
        this.isJam = isJam;
        this.enablePlay = enablePlay;
        this.cachedEvent = cachedEvent;
        this.isRaceResults = isRaceResults;

        trackLabel.text = boardName;
        exitToMenuButton.gameObject.SetActive(isRaceResults);
        restartButton.gameObject.SetActive(isRaceResults);
        continueButton.gameObject.SetActive(isRaceResults);

        // The tab is chosen before the panels exist, so that the build loop can activate only that
        // panel.
        int board = GetLastUsedLeaderboard();
        // Reset so that the later OpenLeaderboard call does not skip ShowLeaderboard because the
        // index matches.
        currentLeaderboardIndex = -1;

        activityIndicator.gameObject.SetActive(false);
        // Five clones of the template, one per LeaderboardIndex slot, named to match.
        leaderboards = new LeaderboardPanel[5];
        leaderboards[0] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
        leaderboards[1] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
        leaderboards[2] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
        leaderboards[3] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
        leaderboards[4] = GameObjectTools.Instantiate<LeaderboardPanel>(leaderboardPanelTemplate.gameObject);
        leaderboards[0].name = "World";
        leaderboards[1].name = "Division";
        leaderboards[2].name = "National";
        leaderboards[3].name = "Regional";
        leaderboards[4].name = "Friend";

        for (int i = 0; i < leaderboards.Length; i++)
            leaderboards[i].Init();

        // friendLeaderboardPanel is just an alias for the Friend slot. The friend callbacks and
        // the login flow use it directly.
        friendLeaderboardPanel = leaderboards[LeaderboardIndex.Friend];

        // All flags start false, so every panel fetches the first time it is shown.
        updatedLeaderboards = new bool[leaderboards.Length];
        LeaderboardPanel.Type type;
        if (isJam)
        {
            type = (track == null ? LeaderboardPanel.Type.JamCombined : LeaderboardPanel.Type.Jam);
        }
        else
        {
            type = LeaderboardPanel.Type.Career;
        }

        for (int i = 0; i < leaderboards.Length; i++)
        {
            leaderboards[i].type = type;
            leaderboards[i].enablePlay = enablePlay;
            // Each clone is parented under the template's parent so it takes the template's place
            // in the layout. The template is then destroyed, so this path can build the panels
            // only once per instance.
            GameObjectTools.AddChild(leaderboardPanelTemplate.transform.parent, leaderboards[i].transform);
            leaderboards[i].SetLeaderboardActive(i == board, true);
        }

        GameObject.DestroyImmediate(leaderboardPanelTemplate.gameObject);
        leaderboardPanelTemplate = null; 

        // Left toggle buttons positioning
        leftToggleButtons = new UIToggle[5];
        leftToggleButtons[LeaderboardIndex.World] = worldToggle;
        leftToggleButtons[LeaderboardIndex.Division] = divisionToggle;
        leftToggleButtons[LeaderboardIndex.National] = nationalToggle;
        leftToggleButtons[LeaderboardIndex.Regional] = regionalToggle;
        leftToggleButtons[LeaderboardIndex.Friend] = friendsToggle;

        // Needs leftToggleButtons filled first, because it walks that array in index order.
        PositionLeftToggleButtons();

        // Division data exists only for a signed-in jam player. Otherwise divisionNumber and
        // divisionName keep their old values.
        if (isJam && TurboNet.instance.user != null)
        {
            JamDivision division = TurboNet.instance.jamManager.jamDivision;
            this.divisionNumber = division.division;
            this.divisionName = division.name;
            this.lblDivisionNumber.text = string.Format("{0}", division.division);
            // Division 9 keeps the base size. Division 12 gets the base size minus 10 so that two
            // digits fit.
            this.lblDivisionNumber.fontSize = division.division < 10 ? lblDivisionNumberFontSize : lblDivisionNumberFontSize - 10;
        }

        // Seeded from what the scene actually shows, so the first ShowLogin call compares against
        // the real state.
        isShowingConnectPanel = connectPanel.activeSelf;
        isShowingTabs = tabs.activeSelf;
        // Jam boards hide the rocket toggle and never show the connect panel. Career boards show
        // it only when authentication is not intact. Neither case animates during Init.
        if (isJam)
        {
            this.rocketToggle.gameObject.SetActive(false);
            this.ShowLogin(false, false);
        }
        else
        {
            this.ShowLogin(!TurboNet.instance.IsAuthenticationIntact(), false);
        }

        // In race-results mode no panel is opened here, and currentLeaderboardIndex stays -1 until
        // OpenLeaderboard or OpenPreviousLeaderboard is called.
        if(!isRaceResults)
            OpenLeaderboard(board, this.useRockets);
    }

    /// <summary>
    /// Hides Division outside jams and hides National or Regional when the profile lacks a nation
    /// or region. It then stacks the visible toggles 105 units apart. Example: a career player with
    /// a nation but no region gets World at 0, National at -105 and Friend at -210.
    /// </summary>
    void PositionLeftToggleButtons()
    {
        var me = PublicProfile.GetMe();
        Nation nation = me.nation;
        Region region = me.region;

        divisionToggle.gameObject.SetActive(isJam);
        nationalToggle.gameObject.SetActive(nation != null);
        regionalToggle.gameObject.SetActive(region != null);

        int buttonCount = 0;
        for (int i = 0; i < leftToggleButtons.Length; i++)
        {
            if (!leftToggleButtons[i].gameObject.activeSelf)
                continue;
            leftToggleButtons[i].transform.localPosition = new Vector3(0, -105 * buttonCount, 0);
            buttonCount++;
        }
    }

    public void OpenPreviousLeaderboard(bool? useRockets = null)
    {
        int board = GetLastUsedLeaderboard();
        OpenLeaderboard(board, useRockets);
    }

    /// <summary>
    /// When useRockets is null the last rocket filter is used. A change in rocket setting
    /// invalidates every panel and refetches the one at index, while an unchanged setting just
    /// switches tabs. The toggles are then set to match.
    /// </summary>
    public void OpenLeaderboard(int index, bool? useRockets = null)
    {
        bool newUseRocket = useRockets.HasValue ? useRockets.Value : lastUsedRocketFilter;

        if (this.useRockets != newUseRocket)
        {      
            this.useRockets = newUseRocket;
            // Must be set before RefreshLeaderboard, which reads the index from this field.
            this.currentLeaderboardIndex = index;
            RequireRefreshOnAllLeaderboards();
            RefreshLeaderboard();
        }
        else
        {
            ShowLeaderboard(index);
        }

        leftToggleButtons[index].value = true;
        rocketToggle.value = newUseRocket;
    }

    public void ShowLogin(bool showLogin, bool animate = true)
    {
        ShowTabs(!showLogin, animate);
        ShowConnectPanel(showLogin, animate);
    }

    /// <summary>
    /// Signed-out players always get Friend. A signed-in player with no choice yet gets World for
    /// jams and Friend otherwise. A remembered tab is replaced when it can't be shown: Division
    /// outside a jam becomes Friend, and National or Regional without a nation or region becomes
    /// World. Example: last tab Regional, profile has no region, result World.
    /// </summary>
    public int GetLastUsedLeaderboard()
    {
        int lastIndex = lastUsedLeaderboardIndexFilter;

        if (TurboNet.instance.IsAuthenticated())
        {
            if (lastIndex < 0)
                return isJam ? 0 : LeaderboardIndex.Friend;
            else
            {
                var me = PublicProfile.GetMe();
                Nation nation = me.nation;
                Region region = me.region;

                if (lastIndex == LeaderboardIndex.Division && !isJam)
                    return LeaderboardIndex.Friend;
                else if (lastIndex == LeaderboardIndex.National && nation == null)
                    return LeaderboardIndex.World;
                else if (lastIndex == LeaderboardIndex.Regional && region == null)
                    return LeaderboardIndex.World;
                else
                    return lastIndex;
            }
        }
        return LeaderboardIndex.Friend;
    }

    protected override void Start()
    {
        base.Start();
        started = true;
    }

    public override void OnEnter()
    {
        // Marks every panel stale so each one refetches the next time it is shown. No fetch starts
        // here.
        RequireRefreshOnAllLeaderboards();
        if (isRaceResults)
        {
            var analytics = Analytics.instance;
            // Race-results entries also send a mode-specific analytics event and refresh campaigns
            // when analytics reports it is time.
            analytics.TrackOnlySwrve("feature.race.results_leaderboard." + GameAnalytics.GetGameModeName());

            if (analytics.IsTimeToRefreshSwrveResourcesAndCampaigns())
            {
                analytics.RefreshSwrveResourcesAndCampaigns();
            }
        }
        // Show background related to current jam
        if (cachedEvent != null)
        {
            var eventManager = TurboNet.instance.jamEventManager;
            MenuSystem.instance.ChangeBackground(eventManager.GetTexture(cachedEvent.Get(), "jam_background"));
        }
    }

    private void RequireRefreshOnAllLeaderboards()
    {
        for (int i = 0; i < updatedLeaderboards.Length; i++)
            updatedLeaderboards[i] = false;
    }

    void OnClickRefresh()
    {
        RefreshLeaderboard();
    }

    /// <summary>
    /// Hides the connect panel and the friend panel while the login flow runs. LateUpdate polls the
    /// flow until one of its callbacks clears login.
    /// </summary>
    void OnClickConnect()
    {
        ShowConnectPanel(false);
        friendLeaderboardPanel.SetLeaderboardActive(false);
        var viewSource = isRaceResults ? "race_results" : isJam ? "jam_leaderboard" : "time_attack";
        login = new TurboNetLoginFlow(gameObject, viewSource, OnConnectSuccess, OnConnectFailure, OnConnectFailure);
        login.Start();
    }

    /// <summary>
    /// After signing in the profile may now have a nation or region, so the toggles are laid out
    /// again before the current tab is refreshed.
    /// </summary>
    void OnConnectSuccess()
    {
        login = null;
        PositionLeftToggleButtons();
        ShowTabs(true, true);
        RefreshLeaderboard();
    }

    void OnConnectFailure()
    {
        login = null;
        ShowConnectPanel(true, true);
        friendLeaderboardPanel.SetLeaderboardActive(true);
    }

    void ShowActivityIndicator(bool show)
    {
        // The refresh button is hidden while the indicator spins, so the player can't start a
        // second request.
        refreshButton.gameObject.SetActive(!show);
        activityIndicator.Show(show);
    }

    /// <summary>
    /// Does nothing when the panel is already in the requested state. An animated hide deactivates
    /// the panel only when the pop-out animation finishes.
    /// </summary>
    void ShowConnectPanel(bool show, bool animate = true)
    {
        if (show == isShowingConnectPanel)
            return;

        isShowingConnectPanel = show;
        if (show)
        {
            connectPanel.SetActive(true);
            if (animate)
                MenuAnimation.PlayAnimations(connectPanel, MenuAnimation.Direction.PushIn);
        }
        else
        {
            if (animate)
            {
                MenuAnimation.PlayAnimations(connectPanel, MenuAnimation.Direction.PopOut, 0, new EventDelegate(() =>
                {
                    connectPanel.SetActive(false);
                }));
            }
            else
            {
                connectPanel.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Same pattern as ShowConnectPanel, applied to the tab strip.
    /// </summary>
    void ShowTabs(bool show, bool animate = true)
    {
        if (show == isShowingTabs)
            return;

        isShowingTabs = show;
        if (show)
        {
            tabs.SetActive(true);
            if (animate)
                MenuAnimation.PlayAnimations(tabs, MenuAnimation.Direction.PushIn);
        }
        else
        {
            if (animate)
            {
                MenuAnimation.PlayAnimations(tabs, MenuAnimation.Direction.PopOut, 0, new EventDelegate(() =>
                {
                    tabs.SetActive(false);
                }));
            }
            else
            {
                tabs.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Success callback for the friend fetch. The local best score lets the panel add the player's
    /// own row when the remote board lacks it.
    /// </summary>
    void FetchFriendLeaderboardSuccess(Leaderboard board)
    {
        ShowActivityIndicator(false);
        leaderboardUpdater = null;
        // When there are no local scores, localScore is null.
        Drasania.Net.LocalScores.Score localScore = (TurboNet.instance.GetLocalScores() != null ? TurboNet.instance.GetLocalScores().FindScore(board.boardId) : null);

        updatedLeaderboards[LeaderboardIndex.Friend] = true;
        friendLeaderboardPanel.Clear()
            .InsertRemoteBoard(board)
            .InsertMissingSelf(localScore)
            .InsertMissingFacebookFriends()
            .InsertTestData(20, 20)
            .ShowFriendFinder(true)
            .ApplyChanges(true);
        friendLeaderboardPanel.RestrictWithinBounds(false);
    }

    /// <summary>
    /// Only LoginAgain and Retry are acted on. Any other failure action just stops the indicator.
    /// </summary>
    void FetchFriendLeaderboardFailed(ResponseStatus status)
    {
        ShowActivityIndicator(false);
        leaderboardUpdater = null;

        switch (TurboNet.instance.HandleFailure(status))
        {
            case FailureAction.LoginAgain:
                {
                    // Refreshes the current tab first, then shows the login panel over the tabs.
                    RefreshLeaderboard();
                    ShowLogin(true, true);
                }
                break;
            case FailureAction.Retry:
                {
                    friendLeaderboardPanel.ShowRetry(true);
                }
                break;
        }
    }

    /// <summary>
    /// Writes into whichever panel is current when the callback runs. ShowLeaderboard clears
    /// leaderboardUpdater on every tab switch, so an older fetch stops being polled.
    /// </summary>
    void GetFirstWorldLeaderboardPageSuccess(Leaderboard board)
    {
        leaderboardUpdater = null;
        ShowActivityIndicator(false);

        LeaderboardPanel lbPanel = leaderboards[currentLeaderboardIndex];
        updatedLeaderboards[currentLeaderboardIndex] = true;
        lbPanel.Clear()
            .InsertRemoteBoard(board)
            .ShowMessageIfEmpty(true)
            .ApplyChanges(true);
        lbPanel.RestrictWithinBounds(false);
    }

    /// <summary>
    /// Appends the next page to rows already shown, without clearing, and passes false to
    /// ApplyChanges, unlike the first page.
    /// </summary>
    void GetNextWorldLeaderboardPageSuccess(Leaderboard board)
    {
        leaderboardUpdater = null;
        ShowActivityIndicator(false);

        LeaderboardPanel lbPanel = leaderboards[currentLeaderboardIndex];
        lbPanel.InsertRemoteBoard(board)
            .ApplyChanges(false);
        lbPanel.RestrictWithinBounds(false);
    }

    /// <summary>
    /// LoginAgain moves the player to the Friend tab and shows login. Retry puts a retry prompt in
    /// the current panel, which OnClickRetryConnection answers.
    /// </summary>
    void GetWorldLeaderboardPageFailed(ResponseStatus status)
    {
        leaderboardUpdater = null;
        ShowActivityIndicator(false);

        LeaderboardPanel lbPanel = leaderboards[currentLeaderboardIndex];
        switch (TurboNet.instance.HandleFailure(status))
        {
            case FailureAction.LoginAgain:
                {
                    ShowLeaderboard(LeaderboardIndex.Friend);
                    ShowLogin(true, true);
                }
                break;
            case FailureAction.Retry:
                {
                    lbPanel.ShowRetry(true);
                }
                break;
        }
    }

    /// <summary>
    /// Jam races need a premium round, or the debug override. Otherwise the premium teaser popup is
    /// pushed and nothing starts.
    /// </summary>
    void TryJam(MenuButton.ClickEvent e, GameSystemSettings settings)
    {
        JamRound round = TurboNet.instance.jamManager.jamRound;
        if((round != null && round.hasPremium) || DebugSettings.instance.forcePremium)
        {
            StartTrack(e, settings);
        }
        else
        {
            PopupSystem ps = MonoSingleton<PopupSystem>.instance;
            ps.Push("PremiumJamNagTeaser");
        }
    }

    void OnClickPlay(MenuButton.ClickEvent e)
    {
        // The cached jam event, if any, is resolved here so the race runs under it.
        GameSystemSettings settings = new GameSystemSettings() { isWatchingReplay = false, evnt = cachedEvent == null ? null : cachedEvent.Get() };
        if (isJam)
        {
            TryJam(e, settings);
        }
        else
        {
            StartTrack(e, settings);
        }
    }

    void OnClickWatch(MenuButton.ClickEvent e)
	{
        GameSystemSettings settings = new GameSystemSettings() { isWatchingReplay = true, evnt = cachedEvent == null ? null : cachedEvent.Get() };
        if (isJam)
        {
            TryJam(e, settings);
        }
        else
        {
            StartTrack(e, settings);
        }
    }

    void OnClickDeleteHighscore(MenuButton.ClickEvent e)
    {
    }


    /// <summary>
    /// The button arguments are positional: 0 user id, 2 name, 3 an ItemType name, 4 whether a
    /// score exists, 5 the score, 6 Facebook id, 7 Twitter id, 8 Twitter handle, 9 friend flag.
    /// Index 1 is not read. Enum.Parse, bool.Parse and long.Parse throw on text they can't parse.
    /// </summary>
    void StartTrack(MenuButton.ClickEvent e, GameSystemSettings settings)
    {
        string userId = e.arguments[0];
        string name = e.arguments[2];
        LeaderboardItem.ItemType type = (LeaderboardItem.ItemType)Enum.Parse(typeof(LeaderboardItem.ItemType), e.arguments[3]);
        bool hasScore = bool.Parse(e.arguments[4]);
        long? score = hasScore ? new long?(long.Parse(e.arguments[5])) : new long?();
        string facebookId = e.arguments[6];
        string twitterId = e.arguments[7];
        string twitterHandle = e.arguments[8];
        bool isFriend = bool.Parse(e.arguments[9]);

        // An empty name becomes the translated "yourself" text for the player's own row, or the
        // missing-nickname text for anyone else.
        if (string.IsNullOrEmpty(name))
        {
            if (type == LeaderboardItem.ItemType.MYSELF)
                name = Language.GetTranslatedText("TRACKLEADERBOARD_YOURSELF");
            else
                name = Language.GetTranslatedText("TRACKLEADERBOARD_MISSINGNICKNAME");
        }
        Profile profile = new Profile()
        {
            userId = userId,
            name = name,
            facebookId = facebookId,
            twitterId = twitterId,
            twitterHandle = twitterHandle,
            isFriend = isFriend,
            level = -1
        };

        // Saved so that the next leaderboard opened uses the same rocket filter.
        lastUsedRocketFilter = this.useRockets;

        settings.isPlayingOnLeaderboard = true;
        // The tab in view decides these fields, so they reflect the panel the entry was clicked
        // in.
        settings.isPlayingNationOrRegion = currentLeaderboardIndex == LeaderboardIndex.National || currentLeaderboardIndex == LeaderboardIndex.Regional;
        settings.leaderboardName = GetLeaderboardName(currentLeaderboardIndex);


        selectedOpponentProfiles.Add(profile);

        bool multipleMode = false;
        // With multipleMode false this condition always holds, so each click hands off at once. If
        // multipleMode were true, holding Shift would keep collecting opponents until four were
        // picked.
        if (!multipleMode || (!Input.GetKey(KeyCode.RightShift) && !Input.GetKey(KeyCode.LeftShift) || selectedOpponentProfiles.Count >= 4))
        {
            List<Profile> profiles = selectedOpponentProfiles;
            // The list is swapped out before the hand-off, so later picks start a new list.
            selectedOpponentProfiles = new List<Profile>();
            DownloadTrackAndWatchOrPlay(track, profiles, type, score, settings);
        }
    }

    /// <summary>
    /// The board id is taken now, from the current tab and rocket setting, before any download. A
    /// jam track without a local file is downloaded first behind an activity popup. Closing the
    /// popup drops the downloader, success continues to WatchOrPlay, and an error shows an alert.
    /// </summary>
    void DownloadTrackAndWatchOrPlay(TrackDescriptor track, List<Profile> profiles, LeaderboardItem.ItemType type, long? score, GameSystemSettings settings)
    {
        string boardId = GetSelectedBoardId();
        if (track.isJamTrack && !track.jamLevel.hasTrackFile)
        {
            ActivityPopup.Show(Language.GetTranslatedText("TRACKLEADERBOARD_DOWNLOADINGTRACK"), popup =>
            {
                this.trackDownloader = null;
            });
            trackDownloader = new TrackDownloader();
            trackDownloader.DownloadTrack(track, () =>
            {
                MonoSingleton<PopupSystem>.instance.Pop();
                this.trackDownloader = null;
                WatchOrPlay(track, boardId, profiles, type, score, settings);
            },
            errorMessage =>
            {
                MonoSingleton<PopupSystem>.instance.Pop();
                this.trackDownloader = null;
                Alert.ShowError(Language.GetTranslatedText("TRACKLEADERBOARD_COULDNOTDOWNLOADTRACK"), errorMessage);
            });
        }
        else
        {
            WatchOrPlay(track, boardId, profiles, type, score, settings);
        }
    }

    void WatchOrPlay(TrackDescriptor track, string boardId, List<Profile> profiles, LeaderboardItem.ItemType type, long? score, GameSystemSettings settings)
    {
        LeaderboardPanel.WatchOrPlay(replayDownloader, track, boardId, profiles, type, score, settings);
    }

    /// <summary>
    /// Acts only when a toggle turns on. The matching off event from the previously selected toggle
    /// is ignored.
    /// </summary>
    public void OnToggleLeaderboard()
    {
        if (started && UIToggle.current.value)
        {
            if (UIToggle.current == worldToggle)
                ShowLeaderboard(LeaderboardIndex.World);
            else if (UIToggle.current == divisionToggle)
                ShowLeaderboard(LeaderboardIndex.Division);
            else if (UIToggle.current == nationalToggle)
                ShowLeaderboard(LeaderboardIndex.National);
            else if (UIToggle.current == regionalToggle)
                ShowLeaderboard(LeaderboardIndex.Regional);
            else if (UIToggle.current == friendsToggle)
                ShowLeaderboard(LeaderboardIndex.Friend);
            else
                Debug.LogError("Toggled to unknown leaderboard.");
        }
    }

    /// <summary>
    /// Sets the index to -1 and marks the panel stale, so ShowLeaderboard refetches even for the
    /// same tab. The second scroll is needed because the panel has been refilled in between.
    /// </summary>
    void RefreshLeaderboard()
    {
        int index = currentLeaderboardIndex;
        currentLeaderboardIndex = -1;
        updatedLeaderboards[index] = false;
        leaderboards[index].ScrollToTopInstant();
        ShowLeaderboard(index);
        leaderboards[index].ScrollToTopInstant(); // Needed to scroll correctly to top
    }

    /// <summary>
    /// Returns early when the tab is already current. Otherwise it records the tab in both the
    /// field and the static filter, drops any pending fetch, and fills the panel either from its
    /// fetched data or by starting a new fetch.
    /// </summary>
    void ShowLeaderboard(int index)
    {
        if (index == currentLeaderboardIndex)
            return;

        currentLeaderboardIndex = index;
        lastUsedLeaderboardIndexFilter = currentLeaderboardIndex;
        string boardId = GetSelectedBoardId();
        LeaderboardPanel lbPanel = leaderboards[index];
        leaderboardUpdater = null;

        switch (index)
        {
            case LeaderboardIndex.World:
            case LeaderboardIndex.Division:
            case LeaderboardIndex.National:
            case LeaderboardIndex.Regional:
                {
                    // The panel already holds fetched data, so only the indicator is cleared.
                    if (updatedLeaderboards[index])
                    {
                        ShowActivityIndicator(false);
                    }
                    else
                    {
                        LeaderboardManager manager = TurboNet.instance.leaderboardManager;
                        Cached<Leaderboard> cachedLeaderboard = manager.FetchWorldLeaderboard(boardId);
                        cachedLeaderboard.onUpdate = GetFirstWorldLeaderboardPageSuccess;
                        cachedLeaderboard.onFail = GetWorldLeaderboardPageFailed;
                        leaderboardUpdater = cachedLeaderboard;
                        // Whatever Get returns right now fills the panel. The "empty" message is
                        // shown only when board.isFetched is true.
                        Leaderboard board = cachedLeaderboard.Get();
                        lbPanel.Clear()
                            .InsertRemoteBoard(board)
                            .ShowMessageIfEmpty(board.isFetched)
                            .ApplyChanges(true);
                        // Load-more handler. It is ignored while a retry prompt is shown or a
                        // fetch is pending. A fetched panel asks for the next page using its
                        // cursor, where a null cursor means there are no more pages unless the
                        // debug infinite setting is on. A stale panel is refreshed from the top
                        // instead.
                        lbPanel.onLoadMoreRequest = lb =>
                        {
                            if (lbPanel.isShowingRetry || leaderboardUpdater != null)
                            {
                            }
                            else
                            {
                                if (updatedLeaderboards[index])
                                {
                                    // Infinite leaderboard refresh
                                    if (DebugSettings.instance.infiniteLeaderboards)
                                        lb.cursor = null;

                                    if (lb.cursor != null || DebugSettings.instance.infiniteLeaderboards)
                                    {
                                        lbPanel.ShowRetry(false);
                                        cachedLeaderboard = manager.FetchNextLeaderboard(lb);
                                        cachedLeaderboard.onUpdate = GetNextWorldLeaderboardPageSuccess;
                                        cachedLeaderboard.onFail = GetWorldLeaderboardPageFailed;
                                        leaderboardUpdater = cachedLeaderboard;
                                        ShowActivityIndicator(true);
                                    }
                                }
                                else
                                {
                                    // The panel was invalidated since its last fetch, for example
                                    // by a rocket toggle, so more pages would be from old data.
                                    RefreshLeaderboard();
                                }
                            }
                        };
                        ShowActivityIndicator(true);
                    }
                    break;
                }
            case LeaderboardIndex.Friend:
                {
                    TurboNet net = TurboNet.instance;
                    Drasania.Net.LocalScores.Score localScore = (net.GetLocalScores() != null ? net.GetLocalScores().FindScore(boardId) : null);

                    // While the connect panel is up the player is not signed in. The friend panel
                    // then shows only the local score, with no fetch.
                    if (!isShowingConnectPanel)
                    {
                        if (updatedLeaderboards[index])
                        {
                            ShowActivityIndicator(false);
                        }
                        else
                        {
                            Cached<Leaderboard> cachedLeaderboard = net.leaderboardManager.FetchFriendLeaderboard(boardId);
                            cachedLeaderboard.onUpdate = FetchFriendLeaderboardSuccess;
                            cachedLeaderboard.onFail = FetchFriendLeaderboardFailed;
                            leaderboardUpdater = cachedLeaderboard;
                            Leaderboard board = cachedLeaderboard.Get();
                            friendLeaderboardPanel.Clear()
                                .InsertRemoteBoard(board)
                                .InsertMissingSelf(localScore)
                                .InsertMissingFacebookFriends()
                                .InsertTestData(20, 20)
                                .ShowNotPlayedYet(board.isFetched)
                                .ShowFriendFinder(true)
                                .ApplyChanges(true);
                            ShowActivityIndicator(true);
                        }
                    }
                    else
                    {
                        friendLeaderboardPanel.Clear()
                            .InsertMissingSelf(localScore)
                            .ApplyChanges(true);
                    }
                    break;
                }
            default:
                break;
        }

        // Only the chosen panel is active afterwards, and the switch is not animated.
        for (int i = 0; i < leaderboards.Length; i++)
            leaderboards[i].SetLeaderboardActive(i == index, false);

        UpdateFilterLabel();
    }

    /// <summary>
    /// When signed in, remote tabs retry by asking for more on the last remote board, and the
    /// Friend tab refreshes and waits 1 second before polling. When signed out, the Friend tab is
    /// shown and refreshed and login is offered.
    /// </summary>
    void OnClickRetryConnection()
    {
        if (TurboNet.instance.IsAuthenticated())
        {
            switch (currentLeaderboardIndex)
            {
                case LeaderboardIndex.World:
                case LeaderboardIndex.Division:
                case LeaderboardIndex.National:
                case LeaderboardIndex.Regional:
                    {
                        LeaderboardPanel lbPanel = leaderboards[currentLeaderboardIndex];
                        lbPanel.ShowRetry(false);
                        lbPanel.onLoadMoreRequest(lbPanel.lastRemoteLeaderboard);
                    }
                    break;
                default:
                    {
                        RefreshLeaderboard();
                        // Trigger a delayed leaderboard update since the leaderboard
                        // request is fetched too early by the server.
                        delayLeaderboardUpdate = 1.0f;
                    }
                    break;
            }
        }
        else
        {
            ShowLeaderboard(LeaderboardIndex.Friend);
            RefreshLeaderboard();
            ShowLogin(true, true);
        }
    }

    void OnClickFindFriends()
    {
        PopupSystem ps = MonoSingleton<PopupSystem>.instance;
        FindFriend popup = ps.CreatePopup<FindFriend>("FindFriend");
        popup.onClickClose = OnCloseFindFriendPopup;
        ps.Push(popup);
    }

    /// <summary>
    /// Refreshes only when the popup reports a change to the friend list.
    /// </summary>
    void OnCloseFindFriendPopup(bool hasChanged)
    {
        if (hasChanged)
        {
            RefreshLeaderboard();
        }
    }

    protected override void DoBack()
    {
        OnClickBack();
    }

	/// <summary>
	/// Does nothing in race-results mode, which leaves through its own buttons. Otherwise the menu
	/// is popped and the exit ad for jam or career is shown.
	/// </summary>
	protected override void OnClickBack()
	{
        if (!isRaceResults)
        {
            ShowActivityIndicator(false);
            MonoSingleton<MenuSystem>.instance.Pop();
            AdManager am = MonoSingleton<AdManager>.instance;
            am.ShowAd((isJam ? "Exit Leaderboard Jam" : "Exit Leaderboard Career"));
        }
	}    

    /// <summary>
    /// Each pending client is polled once per frame. Leaderboard polling waits out
    /// delayLeaderboardUpdate, so a delay of 1.0 at 60 fps skips about 60 frames.
    /// </summary>
    void LateUpdate()
    {
        if (login != null)
            login.Poll();
        if (deleteClient != null)
            deleteClient.Poll();
        if (leaderboardUpdater != null)
        {
            delayLeaderboardUpdate = Mathf.Max(delayLeaderboardUpdate - Time.deltaTime, 0.0f);
            if (delayLeaderboardUpdate <= 0.0f)
                leaderboardUpdater.Poll();
        }
        if (trackDownloader != null)
            trackDownloader.Poll();
        replayDownloader.Poll();
    }

    /// <summary>
    /// Rocket changes before Start only update the field. After Start they invalidate every panel
    /// and refetch the current one.
    /// </summary>
    public void OnToggleRockets()
    {
        if (useRockets != UIToggle.current.value)
        {
            useRockets = UIToggle.current.value;
            if (started)
            {
                RequireRefreshOnAllLeaderboards();
                RefreshLeaderboard();
            }
        }
    }

    /// <summary>
    /// The rocket filter uses boardId.rocketId. Division, National and Regional tabs then derive
    /// their own ids from that board, while World and Friend use its plain id.
    /// </summary>
    string GetSelectedBoardId()
    {
        BoardId board = useRockets ? boardId.rocketId : boardId;
        var me = PublicProfile.GetMe();
        Nation nation = me.nation;
        Region region = me.region;

        switch (currentLeaderboardIndex)
        {
            case LeaderboardIndex.Division:
                return board.GetDivisionId(divisionNumber);
            case LeaderboardIndex.National:
                return board.GetNationalId(nation);
            case LeaderboardIndex.Regional:
                return board.GetRegionalId(nation, region);
            default:
                return board.id;
        }
    }

    /// <summary>
    /// National and Regional use the native name when the current language maps to the player's
    /// nation, and the plain name otherwise.
    /// </summary>
    void UpdateFilterLabel()
    {
        var me = PublicProfile.GetMe();
        Nation nation = me.nation;
        Region region = me.region;

        switch (currentLeaderboardIndex)
        {
            case LeaderboardIndex.World:
                filterLabel.text = Language.GetTranslatedText("TRACKLEADERBOARD_FILTER_WORLDRECORDS");
                break;
            case LeaderboardIndex.Division:
                filterLabel.text = this.divisionName;
                break;
            case LeaderboardIndex.National:
                filterLabel.text = ((Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(me.nation.id)) ? nation.TryGetNativeName() : nation.name);
                break;
            case LeaderboardIndex.Regional:
                filterLabel.text = ((Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id)) ? region.TryGetNativeName() : region.name);
                break;
            case LeaderboardIndex.Friend:
                filterLabel.text = TurboNet.instance.user == null ? Language.GetTranslatedText("TRACKLEADERBOARD_FILTER_YOURBESTTIME") : Language.GetTranslatedText("TRACKLEADERBOARD_FILTER_FRIENDSRECORDS");
                break;
        }
    }

    /// <summary>
    /// Gives the tab name stored in settings.leaderboardName. It switches on
    /// currentLeaderboardIndex, not on index.
    /// </summary>
    string GetLeaderboardName(int index)
    {
        switch (currentLeaderboardIndex)
        {
            case LeaderboardIndex.World:
                return "world";
            case LeaderboardIndex.Division:
                return "division";
            case LeaderboardIndex.National:
                return "national";
            case LeaderboardIndex.Regional:
                return "regional";
            case LeaderboardIndex.Friend:
                return "friend";
            default:
                return "unknown";
        }
    }

    void OnClickTrackSelect()
    {
        RaceResults.ExitToMenu();
    }

    void OnClickProfile(MenuButton.ClickEvent e)
    {
        if (e.arguments.Count > 0)
        {
            string userId = e.arguments[0];
            if (!string.IsNullOrEmpty(userId))
            {
                PlayerProfilePopup.Show(userId);
            }
        }
    }

    void OnClickRestart()
    {
        RaceResults.RestartTrack();
    }

    void OnClickContinue()
    {
        // The screen is hidden before the ad, and ContinueToNextTrack runs as the ad's callback.
        this.gameObject.SetActive(false);
        MonoSingleton<AdManager>.instance.ShowAd("Continue To Next Career Track", RaceResults.ContinueToNextTrack);
    }

    /// <summary>
    /// Keyboard shortcuts work only in race-results mode and not during menu transitions. Example:
    /// Accelerate still held from the race leaves the screen unarmed. Once both buttons are
    /// released it arms, and a later Restart press restarts while Accelerate continues. Restart
    /// wins if both go down together.
    /// </summary>
    protected override void Update()
    {
        if (isRaceResults && !MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            bool restartHeld = Drasania.Input.GetButton("Restart");
            bool accelerateHeld = Drasania.Input.GetButton("Accelerate");
            if (!resultsInputArmed)
            {
                // Both keys must be released before a new press acts.
                resultsInputArmed = !restartHeld && !accelerateHeld;
            }
            else if (restartHeld)
            {
                resultsInputArmed = false;
                OnClickRestart();
            }
            else if (accelerateHeld)
            {
                resultsInputArmed = false;
                OnClickContinue();
            }
        }
        base.Update();
    }
}
