/*
 * Handles the player's choice after a race. ExitToMenu loads the menu scene and then restores the
 * stashed menu stack, adjusting it first in Career and Jam. RestartTrack either starts the level
 * again from scratch or restarts it in place, depending on the mode, the result and the bike.
 * ContinueToNextTrack starts the next unlocked track in the division, or goes back to track
 * selection when there is none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasania;
using Drasania.Net;

public static class RaceResults
{
    public static void ExitToMenu()
    {
        Debug.Log("Exit to menu");

        // The mode and the replay flag are copied into locals so the delegate can use them after
        // the scene has loaded.
        GameSystem.GameMode gameMode = MonoSingleton<GameSystem>.instance.gameMode;
        bool isWatchingReplay = MonoSingleton<GameSystem>.instance.isWatchingReplay;

        if (gameMode == GameSystem.GameMode.Career)
        {
            GameAnalytics.TrackLeaveCareerRace();
        }

        SceneLoader.OnDoneLoadingDelegate onDoneLoadingDelegate = delegate()
        {
            MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
            if (gameMode == GameSystem.GameMode.Challenge)
            {
                menuSystem.StashPop();

                if (isWatchingReplay)
                {
                    MonoSingleton<ChallengeController>.instance.ChallengeResults(MonoSingleton<ChallengeController>.instance.currentChallenge);
                }
            }
            else if (gameMode == GameSystem.GameMode.Career)
            {
                Divisions divisions = Divisions.instance;
                List<StashedMenu> stash = MonoSingleton<MenuSystem>.instance.GetStashedMenus();

                int numCompletedTracks;
                int numTotalTracks;
                divisions.CountCompletedTracks(out numCompletedTracks, out numTotalTracks);

                if (numCompletedTracks > 0)
                {
                    // A GameMode menu is only inserted once a track has been completed and the
                    // stash does not already hold one.
                    bool containsGameMode = stash.Exists(stashedMenu => { return stashedMenu.menuName == "GameMode"; });
                    if (!containsGameMode)
                    {
                        // Create the GameMode menu and inject it into the menu stash before returning to the menu.
                        GameMode gameMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<GameMode>();
                        StashedMenu gameModeMenu = new StashedMenu(gameMenu);
                        // Example: a stash of 4 entries gives index 2, so GameMode lands just
                        // before the last two entries.
                        int index = stash.Count - 2;    // insert GameMode menu just above 'DivisionSelect' and 'TrackSelect' menu (last two menus on the stash)
                        stash.Insert(index, gameModeMenu);
                        // The live menu object is destroyed right after being wrapped, leaving
                        // only the stash entry.
                        UnityEngine.Object.Destroy(gameMenu.gameObject);
                    }
                }

                menuSystem.StashPop();
            }
            else if (gameMode == GameSystem.GameMode.Jam)
            {
                JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
                string currentEventId = null;
                JamEvent currentEvent = jamEventManager.cachedCurrentEvent.Get();
                if (currentEvent != null && currentEvent.exists)
                {
                    currentEventId = currentEvent.id;
                }
                bool introAlreadySeen = PlayerPrefs.GetString("lastSeenJamEventIntro", string.Empty) == currentEventId;
                bool hasCoverNoAtlas = jamEventManager.GetCurrentAtlas() == null;
                // The intro is needed only when an event atlas exists, JamEventIntro.IsMenuNeeded
                // agrees, and the stored id of the last intro seen differs from the current event
                // id.
                bool needsEventIntro = !hasCoverNoAtlas && JamEventIntro.IsMenuNeeded(currentEvent) && !introAlreadySeen;
                if (!needsEventIntro)
                {
                    menuSystem.StashPop();
                }
                else
                {
                    // Add an instance of JamEventIntro to the stash
                    // and pop back to it. Next time, the player will go
                    // from there to the current track's TrackIntro menu.
                    List<StashedMenu> stash = menuSystem.GetStashedMenus();
                    // The last stash entry, the track menu, is replaced by the intro. onContinue
                    // later pushes the saved track menu and removes the intro once that push
                    // finishes.
                    int trackMenuIndex = stash.Count - 1;
                    StashedMenu stashedTrackMenu = stash[trackMenuIndex];
                    JamEventIntro jamEventIntro = menuSystem.CreateMenu<JamEventIntro>();
                    jamEventIntro.addBackButton = false;
                    jamEventIntro.onContinue = delegate()
                    {
                        Menu trackMenu = stashedTrackMenu.ToMenu();
                        menuSystem.Push(delegate(Menu menu)
                        {
                            menuSystem.Remove<JamEventIntro>();
                        }, trackMenu);
                    };
                    StashedMenu eventIntroMenu = new StashedMenu(jamEventIntro);
                    stash[trackMenuIndex] = eventIntroMenu;
                    UnityEngine.Object.Destroy(jamEventIntro.gameObject);

                    menuSystem.StashPop();
                }
            }
            else
            {
                menuSystem.StashPop();
            }

            MonoSingleton<Analytics>.instance.TrackOnlySwrve(
                "feature.race.exit_to_menu." + GameAnalytics.GetGameModeName());
        };
        SceneLoader.Load(Scenes.menuScene, onDoneLoadingDelegate);
    }

    /// <summary>
    /// Career and ReplayAttack start a fresh level with the same track, settings and opponents if
    /// the player beat a non-ace, or if the race bike's class differs from the profile's bike.
    /// Every other case clears the menus and restarts in place. A winning ReplayAttack race against
    /// oneself first adopts the new recording as the replay.
    /// </summary>
    public static void RestartTrack()
    {
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        bool isDifferentBike = false;
        if ((gameSystem.gameMode == GameSystem.GameMode.Career || gameSystem.gameMode == GameSystem.GameMode.ReplayAttack))
        {
            if (gameSystem.didPlayerWin && !gameSystem.isRacingAce)
            {
                isDifferentBike = true;
            }
            else if (gameSystem.playerBike.bikeClass != PublicProfile.GetMe().playerSkin.bikeId)
            {
                isDifferentBike = true;
            }
        }

        if (isDifferentBike)
        {
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;

            GameSystem.StartLevel(gameSystem.gameMode, gameSystem.currentTrackDescriptor, gameSystem.settings, gameSystem.opponents);
        }
        else
        {
            if (!menuSystem.IsEmpty())
            {
                menuSystem.Collapse();
                menuSystem.Pop();
            }


            if (gameSystem.isPlayingAgainstMyself && gameSystem.didPlayerWin && gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
            {
                gameSystem.UseRecordedAsReplay();
            }

            MonoSingleton<Analytics>.instance.SendSwrveEvents();

            gameSystem.RestartLevel();
        }
    }

    /// <summary>
    /// Looks for the next unlocked track in the current division. When there is none, it loads the
    /// menu scene with MainMenu, DivisionSelect and TrackSelect pushed. Otherwise it starts that
    /// track in Career mode with default settings. Both paths mute the race sounds.
    /// </summary>
    public static void ContinueToNextTrack()
    {
        Debug.Log("Continue to next track");

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        TrackDescriptor currentTrack = gameSystem.currentTrackDescriptor;
        TrackDescriptor nextTrack = currentTrack.GetNextUnlockedTrackInDivision();

        if (nextTrack == null)
        {
            SceneLoader.Load(Scenes.menuScene, delegate()
            {
                MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
                MonoSingleton<MenuSystem>.instance.Push("MainMenu", "DivisionSelect", "TrackSelect");
            });
        }
        else
        {
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
            GameSystem.StartLevel(GameSystem.GameMode.Career, nextTrack, new GameSystemSettings());
        }
    }
}
