/*
 * Shows one weekly jam round: its week title, neighbouring week numbers, one button per level, a
 * leaderboard summary and a countdown text. Each frame Update refreshes the cached round through a
 * listener, rebuilding when the round, its phase or the division changes, and drives the loading
 * indicator. Week navigation loads another round into a new JamMain and swaps it in under this
 * menu. roundIdHistory is a stack of ids of the later weeks left behind, passed from menu to menu
 * so that next week can walk back. While another round is loading, Update polls only that load.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Drasania.Net;

public class JamMain : JamMenu
{
    const string inJamTutorial = "InJamTutorial";

    [SerializeField]
    private UILabel title = null;

    [SerializeField]
    private UILabel lblNextJam = null;

    [SerializeField]
    private GameObject templateLevelButton = null;

    [SerializeField]
    private GameObject leftBlock = null;

    [SerializeField]
    private GameObject trackActivityIndicator = null;

    [SerializeField]
    private NoConnection noConnection = null;

    [SerializeField]
    private LeaderboardSummary leaderboardSummary = null;

    [SerializeField]
    private HelpArrow helpArrow = null;

    [SerializeField]
    private MenuButton previousWeekButton = null;

    [SerializeField]
    private MenuButton nextWeekButton = null;

    [SerializeField]
    private UILabel nextWeekLabel = null;

    [SerializeField]
    private UILabel previousWeekLabel = null;

    /// <summary>
    /// The round on display; stashed, while its listener is rebuilt in Start.
    /// </summary>
    [RestoreFromStash]
    CachedJamRound cachedJamRound = null;
    FileCacheListener cachedJamRoundListener = null; // Not stashed
    /// <summary>
    /// Non-null only while another week is loading. Update then polls it instead of refreshing the
    /// shown round.
    /// </summary>
    CachedJamRound cachedJamRoundToOpen = null; // Not stashed...
    FileCacheListener cachedJamRoundToOpenListener = null;

    /// <summary>
    /// Ids of later rounds to return to: going back a week pushes the current id, and going forward
    /// pops one.
    /// </summary>
    [RestoreFromStash]
    private Stack<string> roundIdHistory;

    /// <summary>
    /// Board id and round number of the last StartNewRound, compared by the listener to tell a new
    /// round from an update of the same one.
    /// </summary>
    string jamRoundBoardId = null;
    /// <summary>
    /// Last phase seen, so Update rebuilds the buttons only when the phase changes.
    /// </summary>
    JamRound.Phase jamRoundPhase = JamRound.Phase.NotAvailable;
    long jamRoundNumber = 0;
    int divisionNumber = 0;
    long premiumRoundsLeft = 0;
    /// <summary>
    /// Set on stash restore and on exit so that OnEnter rebuilds the display on return.
    /// </summary>
    bool roundNeedsUpdate = false;

    [RestoreFromStash]
    private bool isCurrentRound = true;

    private void Awake()
    {
        templateLevelButton.SetActive(false);
        trackActivityIndicator.SetActive(false);
        noConnection.Hide();
    }

    /// <summary>
    /// Shows the manager's current round with a fresh, empty history, so next week stays hidden.
    /// </summary>
    public void InitWithCurrentRound()
    {
        cachedJamRound = MonoSingleton<TurboNet>.instance.jamManager.cachedJamRound;
        isCurrentRound = true;
        roundIdHistory = new Stack<string>();
        StartNewRound();
    }

    /// <summary>
    /// The history stack is shared with the caller, not copied.
    /// </summary>
    public void InitWithPreviousRound(CachedJamRound cachedRound, Stack<string> roundIdHistory)
    {
        cachedJamRound = cachedRound;
        this.roundIdHistory = roundIdHistory;
        isCurrentRound = false;
        StartNewRound();
    }

    public override void StashRestore()
    {
        roundNeedsUpdate = true;
    }

    public override void OnEnter()
    {
        base.OnEnter();

        if(roundNeedsUpdate)
        {
            StartNewRound();
            roundNeedsUpdate = false;
        }

        // The first visit shows the tutorial and records it as seen. Later visits instead log the
        // enter event and may show an ad.
        if (!MonoSingleton<PrivateProfile>.instance.HasSeen(inJamTutorial))
        {
            MonoSingleton<PrivateProfile>.instance.DidSee(inJamTutorial, true);
            MultiMessagePopup.Show(inJamTutorial);
        }
        else
        {
            MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.jam.enter");
            MonoSingleton<AdManager>.instance.ShowAd("Enter Jam Main");
        }
    }

    public override void OnExit()
    {
        base.OnExit();
        roundNeedsUpdate = true;
    }

    /// <summary>
    /// Creates the listener that Update passes to Refresh. Start runs before the first Update, so
    /// it exists by then.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        cachedJamRoundListener = new FileCacheListener(
            delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
            {
                switch (status)
                {
                    case FileCacheStatus.Success:
                        // Only an updated file changes the display. Any success hides the
                        // no-connection panel, and other statuses are ignored.
                        if (fileStatus == FileCacheFileStatus.Updated)
                        {
                            JamRound jamRound = cachedJamRound.Get();
                            // A different board or round number means the round rolled over, so
                            // the display is rebuilt and, for the current round, the event is
                            // marked out of date.
                            if (jamRoundBoardId != jamRound.boardId.id || jamRoundNumber != jamRound.roundNumber)
                            {
                                // If we are open while the current event ends, update the event display
                                if (isCurrentRound)
                                    MonoSingleton<TurboNet>.instance.jamEventManager.cachedCurrentEvent.MarkOutOfDate();
                                
                                // We have updated to a later week, so reset everything
                                StartNewRound();
                            }
                            else 
                            {
                                // Just update
                                UpdateRound();
                            }
                        }
                        noConnection.Hide();
                        break;

                    case FileCacheStatus.ConnectionFailed:
                        noConnection.Show();
                        break;
                }
            });

        var evnt = GetEvent(cachedJamRound.Get(), isCurrentRound);
        SetupEvent(evnt, createEventMenuBar: false);
    }

    /// <summary>
    /// Captures the round's identity, division and phase, then sets the labels. Example: round 5
    /// shows next "6" and previous "4". It rebuilds the level buttons and shows next week only when
    /// history is non-empty.
    /// </summary>
    public void StartNewRound()
    {
        JamRound jamRound = cachedJamRound.Get();
        JamDivision jamDivision = MonoSingleton<TurboNet>.instance.jamManager.jamDivision;

        jamRoundBoardId = jamRound.boardId.id;
        jamRoundNumber = jamRound.roundNumber;
        divisionNumber = jamDivision.division;
        jamRoundPhase = jamRound.GetPhaseFromCurrentTime();

        title.text = Language.GetTranslatedText("JAMMAIN_WEEK", jamRound.roundNumber);
        nextWeekLabel.text = "" + (jamRound.roundNumber + 1);
        previousWeekLabel.text = "" + (jamRound.roundNumber - 1);
        leaderboardSummary.Refresh(jamRound.boardId);

        UpdateRound();

        nextWeekButton.gameObject.SetActive(roundIdHistory.Count > 0);
    }

    /// <summary>
    /// Destroys the existing level buttons under leftBlock and makes one copy of the template per
    /// level.
    /// </summary>
    private void UpdateRound()
    {
        JamRound jamRound = cachedJamRound.Get();

        foreach (JamMainLevelButton b in leftBlock.GetComponentsInChildren<JamMainLevelButton>())
            Destroy(b.gameObject);

        for (int i = 0; i < jamRound.levels.Length; ++i)
        {
            JamRound.Level level = jamRound.levels[i];

            GameObject levelButtonGO = Instantiate(templateLevelButton) as GameObject;
            JamMainLevelButton levelButton = levelButtonGO.GetComponent<JamMainLevelButton>();

            levelButtonGO.SetActive(true);
            // The level's index as text; OnClickTrack parses it back to open that level.
            levelButton.menuButton.arguments[0] = "" + i;
            levelButton.lblButtonText.text = level.name;

            if (levelButton.lblBestScore != null)
            {
                // Only race levels show a best score; other modes leave the label empty.
                if (level.gameMode == "RACE")
                    levelButton.lblBestScore.text = string.Format("{0}", level.GetScoreText());
                else
                    levelButton.lblBestScore.text = string.Empty;
            }

            if (levelButton.sprFlag != null && levelButton.sprDisabledFlag != null)
            {
                // The normal flag shows only for a positive score, and a zero or negative score
                // shows the disabled flag.
                if (level.GetScore() <= 0)
                {
                    levelButton.sprFlag.enabled = false;
                    levelButton.sprDisabledFlag.enabled = true;
                }
                else
                {
                    levelButton.sprFlag.enabled = true;
                    levelButton.sprDisabledFlag.enabled = false;
                }
            }

            // The help arrow is reparented onto the first level's button and targets it.
            if (i == 0 && helpArrow != null)
            {
                GameObjectTools.AddChild(levelButton.menuButton.transform, helpArrow.transform);
                helpArrow.SetTargetButton(levelButton.menuButton);
            }

            // Stacks buttons downward. Example: with heightAndMargins 80, the third button (i = 2)
            // sits at y = -160.
            levelButtonGO.transform.localPosition = new Vector3(0, -i * levelButton.heightAndMargins, 0);
            GameObjectTools.AddChild(leftBlock.transform, levelButtonGO.transform);
        }
    }

    void OnClickLeaderboard()
    {
        JamRound jamRound = cachedJamRound.Get();
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        if(isCurrentRound)
            MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.jam.open_leaderboard.combined");

        // More than one level opens the combined weekly leaderboard and exactly one opens that
        // track's board. With no levels nothing happens.
        if(jamRound.levels.Length > 1)
        {
            // Combined level leaderboard
            TrackLeaderboard menu = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackLeaderboard>();
            menu.InitCombined(jamRound.boardId, Language.GetTranslatedText("JAMMAIN_WEEK", jamRound.roundNumber), true);

            menuSystem.Push(menu);
        }
        else if (jamRound.levels.Length > 0)
        {
            // Single level leaderboard
            TrackDescriptor level = jamRound.levels[0].CreateTrackDescriptor();

            CachedJamEvent evnt = GetEvent(jamRound, isCurrentRound);
            bool showSocial = false;
            // The what's-new section is offered only for the current round while it is still open.
            bool showWhatsNew = isCurrentRound && !jamRound.isClosed;
            TrackLeaderboard menu = MonoSingleton < MenuSystem>.instance.CreateMenu<TrackLeaderboard>();
            menu.Init(level, showSocial, showWhatsNew, evnt);

            menuSystem.Push(menu);
        }
    }

    void OnClickInfo()
    {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<TutorialPopup>("JamTutorialPopup");
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    void OnClickPits()
    {
        MonoSingleton<MenuSystem>.instance.Push("Pits");
    }

    /// <summary>
    /// Opens the profile popup for the click's first argument, and does nothing without one.
    /// </summary>
    void OnClickProfile(MenuButton.ClickEvent e)
    {
        if(e.arguments.Count > 0)
            PlayerProfilePopup.Show(e.arguments[0]);
    }

    void OnClickPremium()
    {
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        var popup = popupSystem.CreatePopup<PremiumJamPopup>("PremiumJamPopup");
        popup.Init("jam_main");
        popupSystem.Push(popup);
    }
    
    void OnClickTrack(MenuButton.ClickEvent e)
    {
        // Reads the level index stored on the button in UpdateRound.
        int levelIndex = int.Parse(e.arguments[0]);
        OpenLevel(levelIndex);
    }
    
    protected override void OnClickBack()
    {
        DoBack();   
    }
    
    /// <summary>
    /// Runs the garbage collection and asset unload only after the pop completes.
    /// </summary>
    protected override void DoBack()
    {
        MonoSingleton<MenuSystem>.instance.RestoreBackground();

        JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
        jamEventManager.ClearOldCachedEvents();

        MonoSingleton<MenuSystem>.instance.Pop((menu) =>
        {
            System.GC.Collect();
            Resources.UnloadUnusedAssets();
        });
    }

    public void OpenLevel(int index, System.Action<Menu> onLevelOpened = null)
    {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        JamRound jamRound = cachedJamRound.Get();

        JamRound.Level level = jamRound.levels[index];

        if (isCurrentRound)
        {
            // Analytics names are one-based: level index 0 is logged as track1.
            string levelIdName = "track" + (level.index + 1);
            MonoSingleton<Analytics>.instance.TrackOnlySwrve("feature.jam.open_track." + levelIdName);
        }

        JamTrack jamTrack = menuSystem.CreateMenu<JamTrack>();
        jamTrack.Init(jamRound, index, isCurrentRound);

        // onLevelOpened is handed to Push together with the new track menu.
        menuSystem.Push(onLevelOpened, jamTrack);
    }

    protected override void Update()
    {
        base.Update();

        // The previous-week button is updated even during menu transitions. The rest of Update
        // waits for the transition to end.
        previousWeekButton.gameObject.SetActive(hasPreviousWeek);

        if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
            return;
        
        if (cachedJamRoundToOpen != null)
        {
            cachedJamRoundToOpen.Poll();
            cachedJamRoundToOpenListener.Poll();
        }
        else
        {
            // The current round is refreshed through the listener only when no other week is
            // loading.
            cachedJamRound.Refresh(cachedJamRoundListener);
            cachedJamRoundListener.Poll();

            JamRound jamRound = cachedJamRound.Get();

            JamRound.Phase phase = jamRound.GetPhaseFromCurrentTime();
            // A phase change rebuilds the buttons without resetting the round's identity.
            if (jamRoundPhase != phase)
            {
                jamRoundPhase = phase;
                UpdateRound();
            }

            UpdateTimeToNextJam();

            if (isCurrentRound)
            {
                // If the round is closed but we have not exhausted the cached round, update it now
                var currentTime = TimeUtil.serverTimeAccurate;
                // A closed current round is marked out of date when its last save is not up to
                // date by TimeUtil's check with the 5f value, so a newer round can be fetched.
                if (jamRound.isClosed && currentTime.HasValue && !TimeUtil.IsUpToDate(currentTime.Value, cachedJamRound.lastSaveTime, 5f))
                    cachedJamRound.MarkOutOfDate();

                JamDivision division = MonoSingleton<TurboNet>.instance.jamManager.jamDivision;

                // A changed division number refreshes the leaderboard summary for the same board.
                if (divisionNumber != division.division)
                {
                    divisionNumber = division.division;
                    leaderboardSummary.Refresh(jamRound.boardId);
                }

                // The new-division flag is cleared and saved first, so the popup shows once, and
                // only if the number actually changed.
                if (division.isNewDivision)
                {
                    division.isNewDivision = false;
                    division.Save();

                    if (division.division != division.previousDivision)
                    {
                        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<JamDivisionUpdate>("JamDivisionUpdate");
                        popup.Init(division.previousDivision, division.division);
                        MonoSingleton<PopupSystem>.instance.Push(popup);
                    }
                }

                GameAchievements.CheckReachDivision(division);

                JamRoundNotification.CheckSendNotification(jamRound);
                GameAnalytics.SpendPremiumRounds(jamRound);

                int intJamRoundNumber = (int)jamRound.roundNumber;
                // The saved last-entered round is written only when it differs, avoiding a save
                // every frame.
                if (intJamRoundNumber != GamePrefs.lastEnteredJamRound)
                {
                    GamePrefs.lastEnteredJamRound = intJamRoundNumber;
                    GamePrefs.Save();
                }
            }

            if (leaderboardSummary.DidPlayerUploadNewScore())
                leaderboardSummary.MarkOutOfDate();

            var evnt = GetEvent(jamRound, isCurrentRound);
            // The spinner shows while the round cache, the leaderboard or, for an existing event,
            // its data is still loading, unless the no-connection panel is visible.
            bool isUpToDate = true;
            isUpToDate &= cachedJamRound.isUpToDate;
            isUpToDate &= leaderboardSummary.IsUpToDate();

            if (evnt != null && evnt.HasItem() && evnt.Get().exists)
            {
                isUpToDate &= MonoSingleton<TurboNet>.instance.jamEventManager.IsAllEventDataLoaded(evnt.Get());
            }

            trackActivityIndicator.SetActive(!isUpToDate && !noConnection.isVisible);
        }
    } 

    void UpdateTimeToNextJam()
    {
        JamRound jamRound = cachedJamRound.Get();
        lblNextJam.text = jamRound.GetJamTimeText(isCurrentRound);
    }

    private void OnClickPreviousWeek(MenuButton.ClickEvent e)
    {
        // Force garbage collection to free remaining references to menus, textures, meshes, etc.
        System.GC.Collect();

        // Does nothing when no previous week exists, although garbage collection has already run.
        if (!hasPreviousWeek)
            return;

        JamRound jamRound = cachedJamRound.Get();

        string roundId = jamRound.previousRoundId;
        OpenJamRound(roundId, true);
        MonoSingleton<AdManager>.instance.ShowAd("Previous Jam Week");
    }

    private void OnClickNextWeek(MenuButton.ClickEvent e)
    {
        // Force garbage collection to free remaining references to menus, textures, meshes, etc.
        System.GC.Collect();

        if (roundIdHistory.Count == 0)
            return;

        // Peeks rather than pops; the pop happens only after the round has loaded, so a failed
        // load keeps the history.
        string roundId = roundIdHistory.Peek();
        OpenJamRound(roundId, false);
    }

    /// <summary>
    /// The live current round always reopens with a fresh history. A round already in the user
    /// cache opens at once; otherwise an activity popup waits for the download.
    /// </summary>
    private void OpenJamRound(string roundId, bool isPreviousRound)
    {
        if (roundId == MonoSingleton<TurboNet>.instance.jamManager.cachedJamRound.Get().id)
        {
            var menu = MonoSingleton<MenuSystem>.instance.CreateMenu<JamMain>();
            menu.InitWithCurrentRound();
            SwitchToMenu(menu);
        }
        else
        {
            cachedJamRoundToOpen = new CachedJamRound(MonoSingleton<TurboNet>.instance.jamManager.userCacheDirectory, roundId, !DebugSettings.instance.useRawUserFiles);

            if (cachedJamRoundToOpen.HasItem())
            {
                OpenJamRound(cachedJamRoundToOpen, isPreviousRound);
            }
            else
            {
                string message = isPreviousRound ? Language.GetTranslatedText("JAMMAIN_LOADINGPREVIOUSWEEK") : Language.GetTranslatedText("JAMMAIN_LOADINGNEXTWEEK");
                ActivityPopup.Show(message, delegate(ActivityPopup popup) 
                {
                    // Cancelling the loading popup clears the pending round, so Update goes back
                    // to refreshing the shown round.
                    cachedJamRoundToOpen = null;
                    cachedJamRoundToOpenListener = null;
                });

                cachedJamRoundToOpenListener = new FileCacheListener(
                    delegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
                    {
                        // Removes the loading popup before reporting the outcome.
                        MonoSingleton<PopupSystem>.instance.Pop();

                        switch (status)
                        {
                            case FileCacheStatus.Success:
                                OpenJamRound(cachedJamRoundToOpen, isPreviousRound);
                                break;

                            default:
                                // A failed next-week load clears the history and leaves the menu,
                                // while a failed previous-week load only shows the error.
                                if (isPreviousRound)
                                    Alert.ShowError(Language.GetTranslatedText("JAMMAIN_COULDNOTLOADPREVIOUSWEEK"), errorMessage);
                                else
                                    Alert.ShowError(Language.GetTranslatedText("JAMMAIN_COULDNOTLOADPREVIOUSWEEK"), errorMessage, Alert.Type.Ok, delegate(MessagePopup popup, string action) 
                                        {
                                            roundIdHistory.Clear();
                                            OnClickBack();
                                        });
                                break;
                        }

                        // Runs after either outcome, ending the pending load.
                        cachedJamRoundToOpen = null;
                        cachedJamRoundToOpenListener = null;
                    });
                cachedJamRoundToOpen.RefreshNow(cachedJamRoundToOpenListener);
            }
        }
    }

    /// <summary>
    /// Records the history step before creating the replacement: going back pushes this round's id,
    /// and going forward pops the id that was just opened.
    /// </summary>
    void OpenJamRound(CachedJamRound previousCachedJamRound, bool isPreviousRound)
    {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        menuSystem.RestoreBackground();

        if (isPreviousRound)
            roundIdHistory.Push(cachedJamRound.Get().id);
        else
            roundIdHistory.Pop();

        var menu = menuSystem.CreateMenu<JamMain>();
        menu.InitWithPreviousRound(previousCachedJamRound, roundIdHistory);
        SwitchToMenu(menu);
    }

    /// <summary>
    /// Inserts the new menu just under this one and pops this one to reveal it. Example: with three
    /// menus it is inserted at index 2.
    /// </summary>
    void SwitchToMenu(JamMain jamMain)
    {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        menuSystem.Insert(jamMain, menuSystem.Count - 1);
        menuSystem.Pop();
    }

    /// <summary>
    /// Requires a previous round id and a round number above 1. Example: round 1 never offers a
    /// previous week.
    /// </summary>
    bool hasPreviousWeek
    {
        get
        {
            JamRound jamRound = cachedJamRound.Get();
            return !string.IsNullOrEmpty(jamRound.previousRoundId) && jamRound.roundNumber > 1;
        }
    }
}
