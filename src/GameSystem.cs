/*
 * Runs a single motorbike race in the game scene, from loading the track and bikes through the
 * per-frame input, physics and replay playback to the finish, score upload and result menus.
 * StartLevel is called from elsewhere and loads the game scene. The scene-load callback then calls
 * LoadLevel, which builds the track, the player bike, the replay opponents, the camera and the
 * preloaded result menus, and sets isLevelLoaded so that Update and FixedUpdate start working.
 * FixedUpdate drives the physics, replay recording and replay playback. Update turns control state
 * into bike input and handles pausing, idle detection and rockets. CrossedFinishLine, FinishRace
 * and ShowEndRaceMenus run in that order at the end of a race, while RestartLevel and ResetLevel
 * put the same loaded level back to its start.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Drasania.Net;
using Drasania.Serialization;
using Debug = UnityEngine.Debug;

/// <summary>
/// Scene singleton. It stays disabled from Init until a level has been loaded, so the Unity update
/// callbacks do nothing before then.
/// </summary>
public class GameSystem : MonoSingleton<GameSystem>
{
	[SerializeField]
	private PlayerBike	bikePrefab = null;
	public	ReplayBike	replayBikePrefab;
	[SerializeField]
	private ParallaxLayer	parallaxPrefab = null;
	[SerializeField]
	private TrackLayer		trackLayerPrefab = null;
	public	BikeCamera		bikeCamera;
	public	HUD				hud;

	public	float					bikeStartX;
	public	float					volume;
	/// <summary>
	/// Backing field for isPaused. Assign through the property so the menus, sounds and sleep
	/// timeout follow the pause state.
	/// </summary>
	private bool					m_isPaused;
	private TrackMesh				m_track = null;
	public	List<Bike>				allBikes = new List<Bike>();
	public	List<ReplayBike>		replayBikes = new List<ReplayBike>();
	private ParallaxLayer			parallax = null;
	
	private ReplayBike				replayPlayerBike;
	/// <summary>
	/// Finish time of the first replay bike, or null when there is none. FindTimeToBeat sets it and
	/// LoadLevel passes it to the logic system as the win time.
	/// </summary>
	private float?					timeToBeat;
    /// <summary>
    /// Environment name from the track descriptor before LoadLevel overwrote it with the fallback
    /// or debug environment. OnDestroy writes it back so the descriptor is left as it was found.
    /// </summary>
    private string					originalEnvironment;

    /// <summary>
    /// Value of the go control on the previous physics step. FixedUpdate compares it with the
    /// current value to see the moment the control is released.
    /// </summary>
    private bool isAutoThrottlePressed;
    /// <summary>
    /// Seconds the player has spent slow and off the throttle. Update pauses the race once it
    /// passes 10, and pausing or resetting sets it back to 0.
    /// </summary>
    private float timeSinceLastButtonPress = 0.0f;
    /// <summary>
    /// Best challenge finish time this session. ShowChallengeEndRace uses it to tell a first result
    /// from a later one.
    /// </summary>
    private float? bestPlayerTime;

	/// <summary>
	/// Menus that PreloadRaceResults creates hidden ahead of time. Whoever pushes one sets the
	/// field to null. ShowEndRaceMenus destroys any that are still held, so each instance is either
	/// shown or destroyed.
	/// </summary>
	private TrackLeaderboard		preloadedTrackLeaderboard;
	private RaceResultVS			preloadedRaceResultVS;
	private AcedCongrats			preloadedAcedCongrats;
	private UnlockedDivision		preloadedUnlockedDivision;
	private PVPEndRace				preloadedPVPEndRace;

#region Public properties
	
	public PlayerBike playerBike { get; private set; }
	public TrackDescriptor currentTrackDescriptor { get; private set; }
	public int restartsThisRace { get; private set; }
	public bool isTutorialTrack { get; private set; }
	public bool isShowingTutorialMove { get; private set; }
	public bool isWatchingReplay { get { return settings != null && settings.isWatchingReplay; } }
	public bool hasRestarted { get; private set; }
	public bool isLevelLoaded { get; private set; }
	public GameSystemSettings settings { get; private set; }
	public OpponentDetails[] opponents { get; private set; }
	/// <summary>
	/// Furthest distance the race has reached, in thousandths, cut to a whole number. For example,
	/// 123.4567 becomes 123456. Challenge score checks use it as a tiebreak when there is no finish
	/// time.
	/// </summary>
	private long raceDistanceScore { get { return ((long)(MonoSingleton<LogicSystem>.instance.furthestRaceDistance * 1000)); } }
	
	public bool isAutoThrottleEnabled { get; private set; }

	/// <summary>
	/// Null when there are no opponents. Otherwise it is the first entry, which LoadReplays keeps
	/// in step with the first replay bike.
	/// </summary>
	public OpponentDetails opponent {
		get {
			return opponents.Length == 0 ? null : opponents [0];
		}
	}
	
	public bool didPlayerWin { get; private set; }
	public bool isPaused {
		get {
			return m_isPaused;
		}
		set {
			MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			
			// Setting false while the race is already running does nothing. This matters in Init
			// and ResetLevel, where the assignment then has no side effects.
			if(!value && !m_isPaused) {
				return;
			}
			// A second pause while paused is ignored while a menu or popup is open. This keeps the
			// pause menu from being pushed twice.
			if(m_isPaused && value) {
				if(menuSystem.IsActive() || popupSystem.IsActive()) {
					return;
				}
			}
			
			// Resets the idle timer on every real change, so the race does not pause again right
			// after it resumes.
			timeSinceLastButtonPress = 0;

			m_isPaused = value;
			MonoSingleton<GameSoundManager>.instance.muteRaceSounds = value;
			// While paused the device may sleep as normal. While racing, the screen is kept awake.
			Screen.sleepTimeout = value ? SleepTimeout.SystemSetting : SleepTimeout.NeverSleep;
			
			// Gumbler modes only change the pause state and sound here. They get no pause menu and
			// no HUD change.
			if(gameMode == GameMode.Gumbler || gameMode == GameMode.GumblerJam) {
				return;
			}

			// Which menu opens depends on the mode. The editor returns to the track editor,
			// watching a replay exits to the menu, a challenge opens its own pause menu only if
			// nothing else is on screen, and all other modes push the generic pause menu.
			if(value) {
				DisableAutoThrottle();

				Debug.Log("Pause.");
				if(gameMode == GameMode.Editor)
				{
					TrackEditor.EditTrack();
				}
				else if(isWatchingReplay)
				{
					RaceResults.ExitToMenu();
				}
				else if(gameMode == GameMode.Challenge)
				{
					if (menuSystem.IsEmpty() && popupSystem.IsEmpty())
					{
						PVPPauseMenu pauseMenu = menuSystem.CreateMenu<PVPPauseMenu>();
						// The challenge pause menu is given the first replay's finish time, or
						// null when no opponent replay is loaded.
						pauseMenu.Setup(replayBikes.Any() ? replayBikes.First().replay.opponentFinishTime : (float?)null);
						menuSystem.Push(pauseMenu);
					}
				}
				else
				{
					menuSystem.Push("Pause");
				}

				// The HUD comes back through PauseMenuDisappeared when the menu stack next becomes
				// empty. That handler removes itself.
				menuSystem.onBecomeEmptyDelegate += PauseMenuDisappeared;
				controls.Reset();
				ShowHUD(false);
			} else {
				Debug.Log("Unpause.");
			}
		}
	}
	
	public void DisableAutoThrottle() {
		isAutoThrottleEnabled = false;
		isAutoThrottlePressed = false;
	}

	private void PauseMenuDisappeared() {
		ShowHUD(true);
		MonoSingleton<MenuSystem>.instance.onBecomeEmptyDelegate -= PauseMenuDisappeared;
	}

	public	void	ShowHUD(bool show)	{ hud.ShowHUD(show); }

	/// <summary>
	/// Unity calls this when the app is suspended. The race is auto-paused only while the clock is
	/// running, before the finish line, with no menu or popup open, and not during a scene load or
	/// replay.
	/// </summary>
	private void OnApplicationPause(bool pause) {
		if(pause) {
			if(MonoSingleton<MenuSystem>.instance.IsEmpty()
				&& MonoSingleton<PopupSystem>.instance.IsEmpty()
				&& !isWatchingReplay
				&& !SceneLoader.isLoading
				&& MonoSingleton<LogicSystem>.instance.isRaceClockRunning
				&& !MonoSingleton<LogicSystem>.instance.hasCrossedFinishLine)
			{
				isPaused = true;
			}
			// Saves career attempt counts that are waiting to be written, because the app may not
			// come back from being suspended.
			if (gameMode == GameMode.Career && currentTrackDescriptor != null && currentTrackDescriptor.division.areAttemptsDirty)
			{
				currentTrackDescriptor.division.Save();
			}
		}
	}
	
	/// <summary>
	/// Losing focus is treated like being suspended, and regaining it like resuming. Resuming does
	/// nothing here because OnApplicationPause only acts on true.
	/// </summary>
	private void OnApplicationFocus(bool focus) {
		OnApplicationPause(!focus);
	}
	
	public MutableDictionary environmentInfo { get; private set; }
	public IList<string> playedUserIds { get; private set; }
	public bool isEasyMode { get; private set; }

	/// <summary>
	/// Reads settings, so it is only usable once LoadLevel or StartLevel has supplied them.
	/// </summary>
	public bool isPlayingAgainstMyself { get { return settings.isPlayingAgainstMyself; } }

	/// <summary>
	/// Values start at 1, so Career is 1 and Editor is 7. The zero value of this enum is not a
	/// named mode.
	/// </summary>
	public enum GameMode
	{
		Career = 1,
		ReplayAttack,
		Jam,
		Challenge,
		Gumbler,
		GumblerJam,
        Editor,
	}

	public GameMode gameMode { get; set; }

	public bool isRacingAce { get; private set; }
	public RaceLeaderboard raceLeaderboard { get; private set; }

	/// <summary>
	/// Assigning a non-null mesh also registers it with the physics. Null only clears the field.
	/// </summary>
	public TrackMesh track {
		get {
			return m_track;
		}
		set {
			m_track = value;
			if(value != null) {
				MadSkillsPhysics.AddTrack(value);
			}
		}
	}
	
	public	TrackLayer	trackLayer {
		get;
		private set;
	}

	public Controls controls { get; private set; }

	public	int	replayBikeCount { get { return replayBikes.Count; } }

	#endregion
	
	FpsStats m_fpsRecorder;
	/// <summary>
	/// Created on first use, so OnDestroy can still call it even if no level was loaded.
	/// </summary>
	FpsStats fpsRecorder {
		get { return m_fpsRecorder ?? (m_fpsRecorder = new FpsStats()); }
	}

	protected override void Init ()
	{
		// Keeps Update and FixedUpdate from running until a level load enables the component
		// again.
		enabled = false;

		gameMode = GameMode.Career;
		restartsThisRace = 0;
		isTutorialTrack = false;
		isShowingTutorialMove = false;
		isLevelLoaded = false;
		playedUserIds = null;
		isEasyMode = false;
		// Has no side effects here: m_isPaused is already false, so the setter returns straight
		// away.
		isPaused = false;
		// The controls read from the HUD, so the hud reference must be assigned before Init runs.
		controls = new Controls(hud);
		timeSinceLastButtonPress = 0;
        volume = Config.instance.enableSound ? 1 : 0;

		// Hides the menu system while the game scene starts. It is shown again by whatever pushes
		// the first menu.
		MonoSingleton<MenuSystem>.instance.gameObject.SetActive(false);
	}

	public Bike GetBike(int index) {
		return allBikes[index];
	}

	public ReplayBike GetReplayBike(int index) {
		return replayBikes[index];
	}

	/// <summary>
	/// Only clears the auto-throttle state. The physics reset itself is done elsewhere.
	/// </summary>
	public void ResetBike(Bike bike) {
		DisableAutoThrottle();
	}

	/// <summary>
	/// Fixed-rate step. Control sampling, auto-throttle detection, pause and restart buttons,
	/// physics, replay recording and replay playback all run here, so they move at the physics
	/// rate.
	/// </summary>
	void FixedUpdate() {
		if(!isLevelLoaded) {
			return;
		}
		
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;

		// Samples input before any check, so auto-throttle detection and the pause and restart
		// buttons also work while the game is paused.
		controls.Update();
		DisableHUDButtonsForExternalControls();

		// && binds tighter than ||, so auto-throttle turns on when go was held on the last step
		// and is now released, or when powerup is pressed. For example, go true then false gives
		// true && true, which enables it. Once on, it stays on until DisableAutoThrottle is
		// called.
		isAutoThrottleEnabled |= isAutoThrottlePressed && !controls.state.go || controls.state.powerup;
		isAutoThrottlePressed = controls.state.go;

		// The pause and restart buttons only count when no menu or popup is open, so presses meant
		// for a menu do not leak into the race.
		if(MonoSingleton<PopupSystem>.instance.IsEmpty() && MonoSingleton<MenuSystem>.instance.IsEmpty()) {
			if(controls.state.pause) {
				isPaused = true;
				// Gumbler modes pause without saving the profile.
				if(gameMode == GameMode.Gumbler || gameMode == GameMode.GumblerJam) {
				} else {
					MonoSingleton<PrivateProfile>.instance.Save();
				}
				return;
			} else if(controls.state.restart && logic.IsAllowedToRestart()) {
				RestartLevel();
				return;
			}
		}

		// While paused, physics and replays stop. The camera still updates if dynamic perspective
		// is supported, so that effect keeps moving.
		if(isPaused) {
			if(MonoSingleton<DynamicPerspective>.instance.isSupported) {
				bikeCamera.UpdateCamera();
			}
			return;
		}

		List<ReplayBike> bikes = replayBikes;
		float replayTime = logic.replayTime;

		if(playerBike && !logic.isLevelFinished) {
			if(Config.instance.useAutoThrottle) {
				// Auto-throttle keeps the throttle on until brake or idle is held. After a crash
				// it forces the throttle off so a crashed bike is not driven.
				if(isAutoThrottleEnabled && !logic.hasCrossedFinishLine) {
					if(playerBike.hasCrashed) {
						controls.state.throttle = false;
					} else {
						controls.state.throttle = !controls.state.brake && !controls.state.idle;
					}
				}
			}
			
			Vector2 lean = controls.state.digitalLean;
			
			// Physics takes the digital lean from the controls and the bike's throttle and brake
			// flags, which Update set from the controls on the last frame.
			MadSkillsPhysics.UpdatePhysics(lean, playerBike.isThrottling, playerBike.braking);
			
			// Records a frame only while the recorder's file is open. FinishRace and
			// SendChallengeDNF close it, so recording stops after the race.
			if(  playerBike.replayRecorder != null
			  && playerBike.replayRecorder.isWriteFileOpen
			) {
				playerBike.replayRecorder.SaveFrame(replayTime, Time.fixedDeltaTime);
			}
			playerBike.soundController.Update(playerBike.isThrottling);
		}

		// All replays advance to the shared replay time first and are then posed in a second pass,
		// so every bike is updated before any is drawn at the new time.
		for(int i=0; i < bikes.Count; ++i) {
			ReplayBike bike = bikes[i];
			bike.UpdateReplay(replayTime);
		}

		for(int i=0; i < bikes.Count; ++i) {
			ReplayBike bike = bikes[i];
			bike.LoadFrame(replayTime, false);
		}

		bikeCamera.UpdateCamera();
	}
	
    /// <summary>
    /// Puts shared state back when the game scene is torn down. It restores the track's environment
    /// name and normal time scale, removes the temporary recording, saves pending purchases and
    /// career attempts, and turns off the low-resource modes ResetLevel switched on.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy ();

        if(currentTrackDescriptor != null) {
            currentTrackDescriptor.environment = originalEnvironment;
        }
		Time.timeScale = 1;
		if(playerBike != null && playerBike.replayRecorder != null && playerBike.replayRecorder.filepath != null) {
			playerBike.replayRecorder.DeleteFile();
		}
		if(MonoSingleton<Purchases>.hasInstance) {
			MonoSingleton<Purchases>.instance.SaveIfDirty();
		}
		if(gameMode == GameMode.Career && currentTrackDescriptor != null && currentTrackDescriptor.division.areAttemptsDirty) {
			currentTrackDescriptor.division.Save();
		}
		// Stops the frame-rate sampling that started in LoadLevel or RestartLevel for this track.
		fpsRecorder.StopRecording(currentTrackDescriptor);
		if (MonoSingleton<TurboNet>.hasInstance) {
			MonoSingleton<TurboNet>.instance.useLowResources = false;
		}
		if (MonoSingleton<Analytics>.hasInstance) {
			MonoSingleton<Analytics>.instance.useLowResources = false;
		}
	}
	
	private void PrintGameInfo() { }

	/// <summary>
	/// Per-frame step. It handles the Escape key, leaving pause, copying controls to the player
	/// bike, idle detection, rocket use and graphics.
	/// </summary>
	private void Update() {
		if(!isLevelLoaded) {
			return;
		}

		LogicSystem logic = MonoSingleton<LogicSystem>.instance;

		PrintGameInfo();
		
		// Escape pauses the race only when no scene load is running and no menu or popup is open.
		if (Input.GetKeyUp(KeyCode.Escape) && !SceneLoader.isLoading && !MonoSingleton<MenuSystem>.instance.IsActive() && !MonoSingleton<PopupSystem>.instance.IsActive()) {
			isPaused = true;
			return;
		}
		
		// While paused, only input that would leave the pause is checked. Nothing else in the
		// frame runs.
		if(isPaused) {
			controls.Update();
			DisableHUDButtonsForExternalControls();
			
			bool anyButtonPressed;
			// With auto-throttle, releasing go while paused sets isAutoThrottleEnabled in
			// FixedUpdate, so that release counts as a press here and resumes the race.
			if(Config.instance.useAutoThrottle) {
				anyButtonPressed = isAutoThrottleEnabled || controls.state.pause || controls.state.restart;
			} else {
				anyButtonPressed = controls.state.IsAnyButtonPressed();
			}
			
			// Watching a replay resumes at once, because pausing a replay has already exited to
			// the menu through the setter.
			if(anyButtonPressed || isWatchingReplay) {
				if(!MonoSingleton<MenuSystem>.instance.IsActive() && !MonoSingleton<PopupSystem>.instance.IsActive()) {
					// Unpauses first, then pauses again if the button was pause. The setter needs
					// a real change to re-run its menu logic and save the profile.
					isPaused = false;
					if(controls.state.pause) {
						isPaused = true;
						MonoSingleton<PrivateProfile>.instance.Save();
					} else if(controls.state.restart && logic.IsAllowedToRestart()) {
						RestartLevel();
					}
				}
			}
			return;
		}
		
		// Only frames that are not paused are counted in the frame-rate statistics.
		fpsRecorder.Update(Time.deltaTime, Time.timeScale);
		
		if(playerBike) {
			// Controls are applied only after the countdown and while the bike is upright.
			// Otherwise the else branch clears throttle, brake and lean so the bike coasts.
			if(logic.finishedCountdown && !playerBike.hasCrashed) {
				playerBike.throttling	= controls.state.throttle;
				playerBike.braking		= controls.state.brake;
				playerBike.lean			= controls.state.lean;
				
				if(!logic.isLevelFinished) {
					if(!controls.state.throttle && !playerBike.bikeNode.rocketEnabled) {
						// sqrMagnitude below 25 means a speed below 5 units per second. For
						// example, a velocity of (3, 3) gives 18 and counts as idle. Slow,
						// unthrottled, rocketless time adds up, and anything faster sets it back
						// to 0.
						if(playerBike.riderVelocity.sqrMagnitude < 25)
						{
							timeSinceLastButtonPress += Time.deltaTime;
						}
						else
						{
							timeSinceLastButtonPress = 0;
						}
					} else {
						timeSinceLastButtonPress = 0;
					}
					// After more than 10 idle seconds the race pauses itself, as long as it has
					// not finished.
					if(timeSinceLastButtonPress > 10) {
						isPaused = true;
					}
				}
				
				// UseRocket on purchases is called last in the condition, so a rocket is only used
				// up when the logic allows rocket use. The logic records the use, and the count
				// feeds the rocket leaderboard and the minimum valid time in SendHighScore.
				if(controls.state.powerup && logic.canUseRocket && MonoSingleton<Purchases>.instance.UseRocket()) {
					playerBike.UseRocket();
					logic.usedRocket = true;
					logic.rocketsUsed++;
					playerBike.bikeNode.rocketEnabled = true;
					hud.UpdateRocketCount();
				}
			} else {
				playerBike.throttling	= false;
				playerBike.braking		= false;
				playerBike.lean.Set(0.0f, 0.0f);
			}
		}

		// Resizes the track layer to the camera every frame, so changes to the camera view are
		// picked up.
		trackLayer.SetCameraViewSize(bikeCamera.GetComponent<Camera>());
		if(playerBike) {
			playerBike.UpdateGraphics();
		}

		for(int i = 0; i < replayBikes.Count; i++) {
			var rb = replayBikes[i];
			rb.UpdateGraphics();
		}
	}

	/// <summary>
	/// A throttle that did not come from the on-screen touch control means an external controller
	/// is in use. The on-screen race buttons are hidden and auto-throttle is turned off so the two
	/// do not fight.
	/// </summary>
	private void DisableHUDButtonsForExternalControls() {
		if(controls.state.throttle && !hud.touchController.throttle) {
	
			if(hud.isShowingRaceButtons) {
				hud.ShowRaceButtons(false);
			}

			if(isAutoThrottleEnabled) {
				DisableAutoThrottle();
			}
		}
	}

	[Conditional("UNITY_EDITOR")]
	void UpdateEditorSaveBikeState()
	{
	}
	
	#region Level loading
	
	/// <summary>
	/// Career races get one default opponent. Every other mode starts with none and is flagged as
	/// playing against yourself, which LoadLevel uses to rename any opponent that is added later.
	/// </summary>
	public static void StartLevel(GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings) {
		OpponentDetails [] opponents;
		if(gameMode == GameMode.Career) {
			opponents = new OpponentDetails[1] { new OpponentDetails(CreateDefaultOpponent()) };
		} else {
			opponents = new OpponentDetails[0];
			settings.isPlayingAgainstMyself = true;
		}

		StartLevel(gameMode, trackDesc, settings, opponents);
	}

	/// <summary>
	/// Starts loading the game scene. The loaded scene's GameSystem receives the mode, track,
	/// settings and opponents in the load callback and calls LoadLevel.
	/// </summary>
	public static void StartLevel(GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings, params OpponentDetails[] opponents) {
		// The current instance is disabled so its update callbacks stop while the scene changes.
		if(MonoSingleton<GameSystem>.hasInstance) {
			MonoSingleton<GameSystem>.instance.enabled = false;
		}
		
		// The menu stack is stashed only when leaving a menu scene. LoadLevel's error path pops it
		// back if loading fails.
		if(Scenes.IsCurrentSceneAny(Scenes.menuScene, Scenes.testMenuScene)) {
			MonoSingleton<MenuSystem>.instance.Stash();
		}
		
		MonoSingleton<Analytics>.instance.SendSwrveEvents();
			
		// Rewinds each opponent so its replay is read again from the start.
		for(int i = 0; i < opponents.Length; i++) {
			opponents[i].Rewind();
		}
		
		string gameMessage;
        // Career and replay-attack track names are translation keys. Other modes show the name as
        // stored.
        if( gameMode == GameMode.Career ||
            gameMode == GameMode.ReplayAttack) {
			gameMessage = Language.GetTranslatedText(trackDesc.name);
		} else {
			gameMessage = trackDesc.name;
		}		
		
		string loadingText = string.Format("{0}\n{1}", gameMessage, Language.GetTranslatedText("LOADINGSCREEN_LAPS", trackDesc.laps));
		TrackStartLevel (gameMode, trackDesc, settings);
		
		var cachedEvent = settings.evnt;
		// Jam modes clear cached events but keep the one about to be played, if it exists.
		if(gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam) {
			string[] safeEvent = null;
			if(cachedEvent != null && cachedEvent.exists) {
				safeEvent = new string[] { cachedEvent.id };
			}
			MonoSingleton<TurboNet>.instance.jamEventManager.ClearOldCachedEvents(safeEvent);
		}
		var args = new SceneLoader.Arguments {
			loadingText = loadingText,
			gameMode = gameMode,
			evnt = cachedEvent
		};
		// Loading is wrapped so it can run after an ad. Career, replay attack, jam and challenge
		// show an ad first. Other modes load at once.
		Action loadGame = () => {
			SceneLoader.Load(Scenes.gameScene, () => {
							var gameSystem = FindObjectOfType(typeof(GameSystem)) as GameSystem;
							gameSystem.gameMode = gameMode;
							gameSystem.LoadLevel(trackDesc, settings, opponents);
						}, () => { }, args);
		};

		switch (gameMode)
		{
		case GameMode.Career:
		case GameMode.ReplayAttack:
            MonoSingleton<AdManager>.instance.ShowAd("Start Race Career", loadGame);
            break;
		case GameMode.Jam:
			MonoSingleton<AdManager>.instance.ShowAd("Start Race Jam", loadGame);
			break;
        case GameMode.Challenge:
            MonoSingleton<AdManager>.instance.ShowAd("Start Race Versus", loadGame);
            break;
		default:
			loadGame();
			break;
		}
	}

	/// <summary>
	/// Sends analytics events for the start of a race. Watching a replay and playing send separate
	/// event families, and names are built from the mode, the division file name, the track number
	/// name and the leaderboard name.
	/// </summary>
	static void TrackStartLevel (GameMode gameMode, TrackDescriptor trackDesc, GameSystemSettings settings)
	{
		string trackNumberName = trackDesc.ToTrackNumberName ();
		
		GameAnalytics.SetLastPlayedTrack(gameMode, trackDesc);

		Analytics analytics = MonoSingleton<Analytics>.instance;

		if(settings.isWatchingReplay) {
			if(gameMode == GameMode.ReplayAttack) {
				analytics.TrackOnlySwrve("gameplay.attack.watch");
                analytics.TrackOnlySwrve("gameplay.attack." + settings.leaderboardName + ".watch");
                analytics.TrackOnlySwrve("gameplay.attack." + trackDesc.division.filename + "." + trackNumberName + ".watch");
                analytics.TrackOnlySwrve("gameplay.attack." + trackDesc.division.filename + "." + trackNumberName + "." + settings.leaderboardName + ".watch");
			} else if(gameMode == GameMode.Jam) {
				analytics.TrackOnlySwrve("gameplay.jam." + trackNumberName + ".watch");
                analytics.TrackOnlySwrve("gameplay.jam." + settings.leaderboardName + ".watch");
			} else if(gameMode == GameMode.Challenge) {
				analytics.TrackOnlySwrve("gameplay.challenge.watch");
			} 
		} else {
			analytics.TrackOnlySwrve("gameplay.track.begin");
			if(gameMode == GameMode.Career) {
				analytics.TrackOnlySwrve("gameplay.career." + trackDesc.division.filename + "." + trackNumberName + ".begin");
				// Career progress events tell a first completion attempt from an ace attempt.
				// Tracks that are already aced send neither.
				if(!trackDesc.completed) {
					analytics.TrackOnlySwrve("gameplay.progress." + trackDesc.division.filename + "." + trackNumberName + ".normal.begin");
				} else if(!trackDesc.aced) {
					analytics.TrackOnlySwrve("gameplay.progress." + trackDesc.division.filename + "." + trackNumberName + ".ace.begin");
				}
			} else if(gameMode == GameMode.ReplayAttack) {
				analytics.TrackOnlySwrve("gameplay.attack.begin");
                analytics.TrackOnlySwrve("gameplay.attack." + settings.leaderboardName + ".begin");
                analytics.TrackOnlySwrve("gameplay.attack." + trackDesc.division.filename + "." + trackNumberName + ".begin");
                analytics.TrackOnlySwrve("gameplay.attack." + trackDesc.division.filename + "." + trackNumberName + "." + settings.leaderboardName + ".begin");
			} else if(gameMode == GameMode.Jam) {
				analytics.TrackOnlySwrve("gameplay.jam." + trackNumberName + ".begin");
				if (settings.isPlayingOnLeaderboard) 
				{
					analytics.TrackOnlySwrve("gameplay.jam.leaderboard.begin");
                    analytics.TrackOnlySwrve("gameplay.jam." + settings.leaderboardName + ".begin");
				}
			} else if(gameMode == GameMode.Challenge) {
				analytics.TrackOnlySwrve("gameplay.challenge.begin." + (MonoSingleton<ChallengeController>.instance.currentChallenge.isCreator ? "sender" : "receiver"));
			} else if(gameMode == GameMode.Gumbler) {
				analytics.TrackOnlySwrve("gumbler.race.begin");
			} else if(gameMode == GameMode.GumblerJam) {
				analytics.TrackOnlySwrve("gumbler.jam.begin");
			}
		}
	}

	/// <summary>
	/// Reads a zipped replay file and returns its "blob" entry unpacked into memory. It returns
	/// null for a null path, a missing file or a failed unpack. It also returns null when the entry
	/// size is zero or less, because the stream is then never created.
	/// </summary>
	public static MemoryStream ReadReplayBlobFile(string replayFile) {
		if(replayFile == null || !File.Exists(replayFile)) {
			return null;
		}

		MemoryStream memStream = null;
		using(FileStream sourceStream = File.OpenRead(replayFile)) {
			// The size lookup moves the file position, so the stream is rewound to the start
			// before the unpack.
			int numBytes = (int)ZipUtil.GetFileSize("blob", sourceStream, true);
			if(numBytes > 0) {
				memStream = new MemoryStream(numBytes);
				sourceStream.Seek(0, SeekOrigin.Begin);
				bool unpackSuccess = ZipUtil.UnpackFile("blob", sourceStream, memStream, false);
				if(!unpackSuccess) {
					memStream.Close();
					return null;
				}
			}
		}
		return memStream;
	}
	
	/// <summary>
	/// The default career opponent is a profile with only a translated name.
	/// </summary>
	public static Profile CreateDefaultOpponent() {
		return new Profile {
			name = Language.GetTranslatedText("OPPONENT_BRUISER")
		};
	}

    /// <summary>
    /// Sets up an editor test run: an empty descriptor, no opponents, and a player bike on the
    /// editor's track and environment. It follows the same bike, camera and reset order as
    /// LoadLevel, without replays, analytics or result menus.
    /// </summary>
    public void LoadLevelEditor(TrackEditor editor) {
		var gameSoundManager = MonoSingleton<GameSoundManager>.instance;
		var logic = MonoSingleton<LogicSystem>.instance;

        gameMode = GameMode.Editor;
        opponents = new OpponentDetails[0];
        currentTrackDescriptor = new TrackDescriptor();
		MadSkillsPhysics.AddTrack(editor.trackMesh);

		trackLayer		= editor.trackLayer;
		track			= editor.trackMesh;
		environmentInfo = editor.trackLayer.environmentInfo;

		var me = PublicProfile.GetMe ();

		playerBike = Instantiate(bikePrefab) as PlayerBike;
		playerBike.name = bikePrefab.name;

		int bikeClassIndex = me.bikeClass;
		playerBike.Setup (m_track, environmentInfo, bikeClassIndex);
		playerBike.voice = me.voice;

		MadSkillsPhysics.AddBike(playerBike);
		allBikes.Add(playerBike);

		Material shadowMat = playerBike.bikeShadow.GetComponent<Renderer> ().sharedMaterial;
		playerBike.riderShadow.GetComponent<Renderer>().sharedMaterial = shadowMat;
		
		// The player bike sits at the far Z limit. With no opponents that is -22.
		playerBike.bikeTransform.localPosition	= new Vector3(0.0f, 0.0f, GetMaxBikeZBounds());

		bikeCamera.Setup(m_track, environmentInfo);

		// ResetLevel puts the bike on the start line and the camera on it. hasRestarted is then
		// cleared, because the reset is not a restart.
		ResetLevel();
		hasRestarted = false;

		gameSoundManager.bikeSound.SetVoice(bikeCamera.bikeToFollow.voice);
	
		isLevelLoaded = true;
		enabled = true;
		hud.LevelLoaded();

		logic.startGate.Setup(m_track, allBikes);
        ShowHUD(true);
        gameSoundManager.muteRaceSounds = false;
		GameResources.FreeMemoryForGameplay ();
	}

	/// <summary>
	/// Builds the level for the loaded game scene. Any exception is reported and sends the player
	/// back to the menu scene. The order matters: replays come before the time to beat, the camera
	/// before the parallax, the recorder before ResetLevel, and isLevelLoaded is set last so the
	/// update callbacks only see a complete level.
	/// </summary>
	public void LoadLevel(TrackDescriptor trackDesc, GameSystemSettings settings, params OpponentDetails[] opponents) {
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		
		this.settings = settings;
		this.opponents = opponents;
		
		// level loading
		try {
			DebugSettings debugSettings = DebugSettings.instance;
	
			Divisions divisions = Divisions.instance;
			LogicSystem logic = MonoSingleton<LogicSystem>.instance;
			
			GameSoundManager gameSoundManager = MonoSingleton<GameSoundManager>.instance;
	
			MonoSingleton<AdManager>.instance.numStartedRaces++;
	
			// When racing against yourself, the first opponent is shown under a translated name.
			if(isPlayingAgainstMyself && opponents.Any()) {
				opponents.First().name = Language.GetTranslatedText("GAMESYSTEM_PLAYAGAINSTSELF_NAME");
			}
			
			originalEnvironment = trackDesc.environment;
			
			string environment = trackDesc.environment;
			// Desert falls back to mountain when the desert resources are not loaded. A debug
			// setting other than "default" then overrides both.
			if (environment == "desert" && !GameResources.isDesertLoaded)
				environment = "mountain";
			
			if(!string.IsNullOrEmpty(debugSettings.environment) && debugSettings.environment != "default") {
				environment = debugSettings.environment;
			}
			
			// The descriptor is changed in place so later readers see the environment actually
			// used. OnDestroy restores it from originalEnvironment.
			trackDesc.environment = environment;
			
			try {
				// Any failure to read the environment file is turned into one message that names
				// the environment.
				environmentInfo = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + environment + ".json");
			} catch {
				throw new Exception("Can't find environment \"" + environment + "\"");
			}
			
			SponsorSelector.Context context = SponsorSelector.Context.Default;
			if(environment == "mountain" || environment == "desert")
				context = SponsorSelector.Context.Billboards;
			SponsorSelector.SelectSponsor (context);
			
			currentTrackDescriptor = trackDesc;
			divisions.currentDivision = trackDesc.division;
	
			// level creation
			trackLayer = Instantiate(trackLayerPrefab) as TrackLayer;
			trackLayer.name = "Track Layer";
	
			// The track layer's random seed comes from the track name's hash.
			int randomSeed = trackDesc.name.GetHashCode();
			m_track = trackLayer.LoadTrack(environmentInfo, trackDesc, gameMode, randomSeed, settings.evnt);
			
			parallax = Instantiate(parallaxPrefab) as ParallaxLayer;
							
			Material shadowMat = null;
			// When recording a movie or watching a replay no player bike is made. shadowMat then
			// stays null and replay bikes keep their own shadow materials.
			if (debugSettings.recordMovie) {
				
			}
			else if (!isWatchingReplay) {
				var me = PublicProfile.GetMe ();
				
				playerBike = Instantiate(bikePrefab) as PlayerBike;
				playerBike.name = bikePrefab.name;
				
				int bikeClassIndex = me.bikeClass;
                if (debugSettings.bikeClass >= 0)
				    bikeClassIndex = debugSettings.bikeClass;

				playerBike.Setup (m_track, environmentInfo, bikeClassIndex);
				playerBike.voice = me.voice;
				
				MadSkillsPhysics.AddBike(playerBike);
				allBikes.Add(playerBike);
				
				// The rider shadow uses the bike shadow's material, and replay bikes are later
				// given the same one.
				shadowMat = playerBike.bikeShadow.GetComponent<Renderer> ().sharedMaterial;
				playerBike.riderShadow.GetComponent<Renderer>().sharedMaterial = shadowMat;
				
				playerBike.bikeTransform.localPosition	= new Vector3(0.0f, 0.0f, GetMaxBikeZBounds());
				
				var bikeSkin = playerBike.playerSkin.bikeSkin;
				// Editor runs record with a copy of the skin whose number plate is the next replay
				// index. For example, index 2 shows plate "3". The profile's own skin is not
				// changed.
				if (gameMode == GameMode.Editor)
				{
					bikeSkin = new BikeSkin (bikeSkin);
					bikeSkin.numberPlateText = (TrackEditorMenu.fullReplayIndex + 1).ToString();
				}
				playerBike.replayRecorder = new ReplayRecorder (playerBike, bikeSkin);
			}
			
			LoadReplays (trackDesc, environmentInfo, shadowMat);
			
			FindTimeToBeat();
	
			bikeCamera.Setup(m_track, environmentInfo);
			
			trackLayer.SetCameraViewSize(bikeCamera.GetComponent<Camera>());
			
			parallax.Setup(environmentInfo, bikeCamera, m_track);
			
			logic.winTime = timeToBeat;
	
			raceLeaderboard = new RaceLeaderboard (currentTrackDescriptor.boardId.id);
	
			// Sound setup gets the recorder, or null when there is no player bike. Only an
			// existing recorder opens its file for writing.
			var recorder = playerBike == null ? null : playerBike.replayRecorder;
			gameSoundManager.SetupRaceSounds(environmentInfo, recorder);
	
			if (recorder != null) {
				recorder.OpenFileForWriting(currentTrackDescriptor.filename, currentTrackDescriptor.version);
			}
			
			ResetLevel();
			hasRestarted = false;
	
			gameSoundManager.bikeSound.SetVoice(bikeCamera.bikeToFollow.voice);
			
			// One arrow is made for each loaded replay bike, counted after LoadReplays has dropped
			// any opponent that failed to load.
			hud.CreateOpponentArrow(playerBike, replayBikes.Count);

			PreloadRaceResults(trackDesc);

			// Challenges with a bonus multiplier above 1 open a showdown menu over the race,
			// unless a replay is being watched.
			if (gameMode == GameMode.Challenge && MonoSingleton<ChallengeController>.instance.currentChallenge.bonusMultiplier > 1.0f && !isWatchingReplay) {
				var showdown = menuSystem.CreateMenu<PVPMegaShowdown> ();
				showdown.Setup(true);
				menuSystem.Push(showdown);
			}
			
			isLevelLoaded = true;
			enabled = true;
			hud.LevelLoaded();

			// Editor runs skip achievements, attempt counts, analytics and frame-rate recording.
			if(gameMode != GameMode.Editor) {
				GameAchievements.NewLevel();
				IncreaseAttempts();
				TrackStart(false);
				fpsRecorder.StartRecording();
			}
			
			GameObject userInfoPrefab = (GameObject)GameResources.LoadPrefab("TrackUserInfo");
			userInfoPrefab.SetActive(false);
	
			// Bikes are sorted by Z so start numbers follow the lanes. For example, bikes at -25,
			// -16.5 and -8 get numbers 2, 1 and 0.
			allBikes.Sort((x, y) => x.transform.position.z.CompareTo(y.transform.position.z));
			for(int i = 0; i < allBikes.Count; i++) {
				allBikes[i].SetPlayerStartNumber(allBikes.Count - i - 1);
			}
	
			logic.startGate.Setup(m_track, allBikes);

			// The HUD is shown only if no menu, such as the showdown, is on screen. Otherwise it
			// returns when the menu closes.
			if (MonoSingleton<MenuSystem>.hasInstance && MonoSingleton<MenuSystem>.instance.IsEmpty())
			{
				ShowHUD (true);
			}

			// Career races fetch opponent replays for the next track ahead of time, and for the
			// one after it when this is a bonus track and not an ace run.
			if(gameMode == GameMode.Career) {
				var hod = MonoSingleton<TurboNet>.instance.humanOpponentDownloader;
				hod.DownloadReplayOnTrack(currentTrackDescriptor.trackNumber+1, isRacingAce);
				if (currentTrackDescriptor.bonusTrack && !isRacingAce)
					hod.DownloadReplayOnTrack(currentTrackDescriptor.trackNumber+2, false);
			}
            gameSoundManager.muteRaceSounds = false;
			GameResources.FreeMemoryForGameplay ();
		}
		catch (Exception exception) {
			Debug.LogException(exception);
			
			// The report names the loaded track if the mesh exists. Otherwise it uses the
			// descriptor name.
			string description = "Something went wrong when loading " + gameMode + " level " + (track != null ? track.name : trackDesc.name) + ".";
			BugReportUtil.SendReport("LoadLevel", description, exception);
			
			if(gameMode == GameMode.Gumbler || gameMode == GameMode.GumblerJam) {
				SceneLoader.Load(Scenes.menuScene, delegate {
					Alert.Show(Language.GetTranslatedText("ALERT_ERROR"), exception.Message, Alert.Type.Ok, (popup, action) => {});
				});
			} else {
				SceneLoader.Load(Scenes.menuScene, () => {
					// Challenges report the failure to the challenge controller. Other modes
					// restore the stashed menu stack and show an error.
					if(gameMode == GameMode.Challenge) {
						MonoSingleton<ChallengeController>.instance.FailedToStartRace(trackDesc.levelId, exception);
					} else {
						MonoSingleton<MenuSystem>.instance.StashPop();
						Alert.ShowAndReportError(Language.GetTranslatedText("GAMESYSTEM_UNABLETOLOADTRACK"), exception);
					}
				});
			}
		}
	}

	/// <summary>
	/// In a challenge with time left, shows how long remains. Total minutes fold in hours. For
	/// example, 125 s gives the minutes-and form with 2 and then 5 seconds, and 3700 s gives 61
	/// minutes and 40 seconds. Seconds text is always appended, even when it is 0.
	/// </summary>
	private void ShowGameModeHelpTextIfNeeded()
	{
		if (gameMode == GameMode.Challenge && MonoSingleton<ChallengeController>.instance.currentChallenge.timeLeft > 0.0f)
		{
			var timespan = TimeSpan.FromSeconds((double)MonoSingleton<ChallengeController>.instance.currentChallenge.timeLeft);
			int minutes = (int)timespan.TotalMinutes;
			int seconds = timespan.Seconds;

			StringBuilder sb = new StringBuilder();
			if (minutes > 0)
			{
				if (seconds > 0)
				{
					sb.Append(Language.GetTranslatedText("GAMESYSTEM_TIME_MINUTESAND", minutes));
				}
				else
				{
					sb.Append(Language.GetTranslatedText("GAMESYSTEM_TIME_ONLYMINUTES", minutes));
				}
			}
			sb.Append(Language.GetTranslatedText("GAMESYSTEM_TIME_SECONDS", seconds));

			var timeString = sb.ToString();
			string helpString = string.Empty;

			// With no opponent, or when racing against yourself, the player is the first to play.
			// Otherwise they are answering an existing run.
			if (opponents.Length <= 0 || isPlayingAgainstMyself)
			{
				helpString = Language.GetTranslatedText("GAMESYSTEM_PVPDESCRIPTION_PLAYFIRST", timeString);
			}
			else
			{
				helpString = Language.GetTranslatedText("GAMESYSTEM_PVPDESCRIPTION_PLAYSECOND", timeString);
			}

			Alert.Show(Language.GetTranslatedText("GAMESYSTEM_PVPDESCRIPTION_YOUHAVE", timeString), helpString, Alert.Type.Ok);
		}
	}

	/// <summary>
	/// Creates one replay bike for each opponent. An opponent whose replay cannot be loaded is
	/// removed, so opponents and replayBikes stay matched by index for the result screens. Loaded
	/// bikes are then spread across depth lanes.
	/// </summary>
	void LoadReplays (TrackDescriptor trackDesc, MutableDictionary environmentInfo, Material shadowMaterial)
	{
		BikeSkin skin = null;
		if(!string.IsNullOrEmpty(DebugSettings.instance.opponentSkin)) {
		}

		for(int i = 0; i < opponents.Length; i++) {
			OpponentDetails opponent = opponents[i];

			ReplayBike replayBike = null;
			if(DebugSettings.instance.recordMovie) {
				replayBike = LoadMovieOpponentReplay(skin);
			} else if(gameMode == GameMode.Career) {
				// A completed career track is raced against its ace.
				isRacingAce = trackDesc.completed;
				string path = trackDesc.dataPath;
				string trackName = trackDesc.filename;
				
				HumanOpponentDownloader downloader = MonoSingleton<TurboNet>.instance.humanOpponentDownloader;
				LogicSystem logic = MonoSingleton<LogicSystem>.instance;
				
				Profile profile = null;
				
				// Ace replays are tried in order: a downloaded one first, then the one packed with
				// the track as the track file name plus "_ace". If neither loads, the race falls
				// back to a normal opponent.
				if(isRacingAce) {
					replayBike = downloader.LoadReplay(trackDesc, true);
					if(replayBike == null) {
						replayBike = ReplayBike.LoadFromZipFile(path, trackName + "_ace", replayBikePrefab, skin);
					} else {
						profile = downloader.LoadReplayProfile(trackDesc, true);
					}
					if(replayBike == null) {
						isRacingAce = false; // let's pretend we're not racing against ace cause we couldn't load the replay
					} else {
						logic.aceTime = replayBike.replay.opponentFinishTime;
					}
					
				} else {
					// we cannot download aces for non-ace tracks
					// so try loading Ace time from local file
					logic.aceTime = downloader.LoadFinishTime(trackDesc, true);

					if(!logic.aceTime.HasValue) {
						MonoSingleton<LogicSystem>.instance.aceTime = ReplayBike.LoadFinishTimeFromZipFile(path, trackName + "_ace");
					}
				}
				
				// A normal opponent is downloaded first and falls back to the packed replay. A
				// downloaded replay brings a profile that replaces the opponent's details.
				if(replayBike == null) {
					replayBike = downloader.LoadReplay(trackDesc, false);
				} 
				
				if(replayBike == null) {
					replayBike = ReplayBike.LoadFromZipFile(path, trackName, replayBikePrefab, skin);
				} else {
					profile = downloader.LoadReplayProfile(trackDesc, false);
				}
				
				if(profile != null) {
					opponents[i] = opponent = new OpponentDetails(profile);
				} else if(isRacingAce) {
					opponent.name = Language.GetTranslatedText("OPPONENT_ACE");
				}
				
			} else if(gameMode == GameMode.ReplayAttack 
	          || gameMode == GameMode.Jam
	          || gameMode == GameMode.GumblerJam
	          || gameMode == GameMode.Gumbler
	          || gameMode == GameMode.Challenge
	          || gameMode == GameMode.Editor
	          ) {
				
				if(opponent.stream != null) {
					replayBike = ReplayBike.LoadFromStream(opponent.stream, replayBikePrefab, skin);
				} else {
					Debug.Log("No replay.");
				}
			} else {
				Debug.LogError("REPLAY LOADING IS NOT IMPLEMENTED FOR THIS GAME MODE.");
			}
			
			// A failed opponent is removed and i is moved back, so the next opponent, now at i, is
			// not skipped.
			if(replayBike == null) {
				var oppList = new List<OpponentDetails> (opponents);
				oppList.RemoveAt (i);
				opponents = oppList.ToArray ();
				i--;
			} else {
				replayBike.Setup(m_track, environmentInfo, 0);
				
				replayBikes.Add(replayBike);
				allBikes.Add(replayBike);
				
				if(shadowMaterial != null) {
					replayBike.bikeShadow.GetComponent<Renderer>().sharedMaterial = shadowMaterial;
					replayBike.riderShadow.GetComponent<Renderer>().sharedMaterial = shadowMaterial;
				}
			}
		}
		
		// set up replay bike positions
		float minZ = GetMinBikeZBounds();
		float maxZ = GetMaxBikeZBounds();
		
		for(int i = 0; i < replayBikes.Count; i++) {
			ReplayBike bike = replayBikes[i];
			Vector3 pos = bike.transform.localPosition;
			// While racing, lanes are spread from minZ and never reach maxZ, which belongs to the
			// player. For example, with 2 bikes and bounds -8 and -25, they sit at -8 and -16.5.
			// When watching, lanes fill the full range, and a single replay sits in the middle:
			// -10 + (-12) / 2 = -16.
			if(!isWatchingReplay) {
				bike.transform.localPosition = new Vector3(pos.x, pos.y, minZ + (float)i / replayBikes.Count * (maxZ - minZ));
			} else if(replayBikes.Count > 1){
				bike.transform.localPosition = new Vector3(pos.x, pos.y, minZ + (float)i / (replayBikes.Count - 1) * (maxZ - minZ));
			} else {
				bike.transform.localPosition = new Vector3(pos.x, pos.y, minZ + (maxZ - minZ) / 2.0f);
			}
		}
	}

	/// <summary>
	/// The Z range narrows at the near end and widens at the far end when there is more than one
	/// opponent, to make room for extra lanes.
	/// </summary>
	public float GetMinBikeZBounds() {
		return opponents.Length > 1 ? -8: -10;
	}
	
	public float GetMaxBikeZBounds() {
		return opponents.Length > 1 ? -25 : -22;
	}

	private ReplayBike LoadMovieOpponentReplay(BikeSkin overrideSkin) {
		return null;
	}
	
	[Conditional("UNITY_EDITOR")]
	void LoadMoviePlayerReplay()
	{
	}
	
	/// <summary>
	/// The first replay bike's finish time becomes the time to beat. Null means there is no
	/// opponent.
	/// </summary>
	void FindTimeToBeat() {
		ReplayBike fastestReplay = replayBikes.Count > 0 ? replayBikes[0] : null;
		if(gameMode == GameMode.Career) {
			if(fastestReplay) {
				timeToBeat = fastestReplay.replay.opponentFinishTime;
			} else {
				timeToBeat = null;
			}
		} else {
			if(fastestReplay) {
				timeToBeat = fastestReplay.replay.opponentFinishTime;
			} else {
				timeToBeat = null;
			}
		}
	}
	
	/// <summary>
	/// Puts the loaded level back to its starting state. It is used by both load paths and by
	/// RestartLevel. It picks the camera target, rewinds the replays and recorder, moves the player
	/// to the start, and resets logic, sound, dust and pause. It also switches networking and
	/// analytics to low-resource mode for the race.
	/// </summary>
	void ResetLevel() {
		didPlayerWin = false;

		DisableAutoThrottle();
		
		if(playerBike) {
			bikeCamera.FollowBike(playerBike);
		} else {
			// With no player bike the camera follows the replay with the fastest valid finish
			// time. It starts from the first replay, and invalid times are skipped.
			ReplayBike fastestReplay = replayBikes[0];
			float fastestTime = float.MaxValue;
			for(int i = 0; i < replayBikes.Count; i++) {
				float finishTime = replayBikes[i].replay.opponentFinishTime;
				if(RaceTimeUtil.IsValid(finishTime)) {
					if(finishTime < fastestTime) {
						fastestTime = finishTime;
						fastestReplay = replayBikes[i];
					}
				}
			}
			
			bikeCamera.FollowBike(fastestReplay);
		}
		
		for(int i = 0; i < replayBikes.Count; i++) {
			replayBikes[i].RestartFromBeginning();
		}
		
		// The challenge ghost is made half see-through again, in case ReplayRace hid it.
		if(gameMode == GameMode.Challenge && ghostBike != null) {
			ghostBike.SetColor(new Color(1, 1, 1, 0.5f));
		}

		if(playerBike && playerBike.replayRecorder != null) {
			playerBike.replayRecorder.Restart();
		}

		if(playerBike != null) {
			Vector3 bikeStartPos = GetBikeStartPos();
			MadSkillsPhysics.ResetBike(playerBike, bikeStartPos.x, bikeStartPos.y, true);
			controls.state.Clear();
		}

		MonoSingleton<LogicSystem>.instance.ResetSystem();
		timeSinceLastButtonPress = 0.0f;

		MonoSingleton<GameSoundManager>.instance.ResetSounds();
		
		for(int i = 0; i < allBikes.Count; i++) {
			allBikes[i].dust.Clear();
		}
		
		// Ends any pause. If the game was paused, the setter runs its unpause branch.
		isPaused = false;
		
		if(raceLeaderboard != null) {
			// Refreshes the race leaderboard only if it needs it, based on the age limit given
			// here.
			raceLeaderboard.RefreshLeaderboardIfNeeded(600);
		}
		
		MonoSingleton<TurboNet>.instance.useLowResources = true;
		MonoSingleton<Analytics>.instance.useLowResources = true;
	}

	/// <summary>
	/// Start point on the track surface at bikeStartX. The height comes from the track mesh, so the
	/// track must be set.
	/// </summary>
	private Vector3 GetBikeStartPos() {
		return new Vector3(bikeStartX, track.GetInterpolatedHeightAt(bikeStartX), 0);
	}
	
#endregion
	
	/// <summary>
	/// Replaces an opponent with the player's own recorded run. Expects at least one replay bike
	/// other than the player's replay, since FindIndex gives -1 otherwise. The player replay takes
	/// that bike's lane and the bike is removed.
	/// </summary>
	public void UseRecordedAsReplay() {
		int index = replayBikes.FindIndex(bike => bike != replayPlayerBike);
		ReplayBike replayBike = replayBikes[index];

		Vector3 playerPos = replayPlayerBike.transform.localPosition;
		playerPos.z = replayBike.transform.localPosition.z;
		replayPlayerBike.transform.localPosition = playerPos;

		RemoveReplayBike(replayBike);
		replayPlayerBike = null; // to show end race menu after watching replay
	}

	/// <summary>
	/// A first load sends "Loaded Race" and then also "Restarted Race" through the recursive call.
	/// A restart sends only the second.
	/// </summary>
	private void TrackStart(bool isRestart) {
		string eventName = isRestart ? "Restarted Race" : "Loaded Race";
		Track(eventName);
		if(!isRestart) {
			TrackStart(true);
		}
	}
	
    /// <summary>
    /// Sends a flat analytics event. Challenge and Gumbler send the level id. Other modes send the
    /// board id, and replay viewing is reported as REPLAY_WATCH, with a JAM_ prefix in jam modes.
    /// "won" is added only when given.
    /// </summary>
    private void Track(string eventName, bool? won = null) {
		Dictionary<string, object> parameters;
		
		if(gameMode == GameMode.Challenge) {
			parameters = new Dictionary<string, object> {
				{ "level", currentTrackDescriptor.name },
				{ "mode", gameMode.ToString() },
				{ "track", currentTrackDescriptor.levelId },
				{ "sponsor", SponsorSelector.currentSponsor.ToString() },
			};
		} else if(gameMode == GameMode.Gumbler) {
			parameters = new Dictionary<string, object> {
				{ "level", currentTrackDescriptor.name },
				{ "mode", gameMode.ToString() },
				{ "board", currentTrackDescriptor.levelId },
				{ "sponsor", SponsorSelector.currentSponsor.ToString() },
			};
		} else {
			parameters = new Dictionary<string, object> {
				{ "level", currentTrackDescriptor.name },
				{ "mode", isWatchingReplay ? (gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam ? "JAM_" : string.Empty) + "REPLAY_WATCH" : gameMode.ToString() },
				{ "board", currentTrackDescriptor.boardId.id },
				{ "sponsor", SponsorSelector.currentSponsor.ToString() },
			};
		}
		if(won != null) {
			parameters.Add("won", won);
		}
		MonoSingleton<Analytics>.instance.TrackOnlyFlurry(eventName, parameters);
    }
	
	/// <summary>
	/// Counts an attempt on the track. Career counts normal attempts until the track is completed
	/// and ace attempts until it is aced, then stops. Jam modes add to the jam total. Each change
	/// marks its store as needing a save.
	/// </summary>
	private void IncreaseAttempts() {
		MonoSingleton<PrivateProfile>.instance.attempts.IncreaseAttempts(currentTrackDescriptor);

		if(gameMode == GameMode.Career) {
			if(!currentTrackDescriptor.completed) {
				currentTrackDescriptor.careerAttempts++;
				currentTrackDescriptor.division.SetAttemptsDirty();
			} else if(!currentTrackDescriptor.aced) {
				currentTrackDescriptor.careerAttemptsAce++;
				currentTrackDescriptor.division.SetAttemptsDirty();
			}
		} else if(gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam) {
			MonoSingleton<PrivateProfile>.instance.totalJamAttempts++;
			MonoSingleton<TurboNet>.instance.jamManager.SetAttemptsDirty();
		}
	}

	/// <summary>
	/// Handles a challenge run that did not finish. If the distance reached beats the best, the
	/// recording is closed, the ghost is loaded from it if asked, and a null-time score is sent so
	/// the distance counts.
	/// </summary>
	public void SendChallengeDNF(bool shouldLoadGhost = true) {
		if(gameMode != GameMode.Challenge) {
			return;
		}

		if(MonoSingleton<ChallengeController>.instance.IsScoreBetter(null, raceDistanceScore)) {
			var recorder = playerBike.replayRecorder;
			if(recorder != null && recorder.isWriteFileOpen) {
				recorder.CloseAllFiles ();
			}
	
			if(shouldLoadGhost) {
				LoadGhost(recorder.filepath);
			}
			SendHighScore(null);
		}
	}
	/// <summary>
	/// The challenge creator's own earlier run, shown half see-through. There is at most one,
	/// because LoadGhost removes the previous one first.
	/// </summary>
	private ReplayBike ghostBike;
	/// <summary>
	/// Only the challenge creator gets a ghost. It loads from the recording file, takes the nearest
	/// lane, and is renumbered with the other bikes in list order without sorting.
	/// </summary>
	void LoadGhost(string ghostFile) {
		if(!MonoSingleton<ChallengeController>.instance.currentChallenge.isCreator) {
			return;
		}
		if(ghostBike != null) {
			RemoveReplayBike(ghostBike);
		}
		if(ghostFile != null && File.Exists(ghostFile)) {
			ghostBike = ReplayBike.LoadFromFile(ghostFile, replayBikePrefab, null, playerBike.playerBikeNode);
		}
		if(ghostBike != null) {
			var pos = ghostBike.transform.localPosition;
			ghostBike.transform.localPosition = new Vector3(pos.x, pos.y, GetMinBikeZBounds());
			ghostBike.Setup(m_track, environmentInfo, 0, new Color(1,1,1,0.5f));
			replayBikes.Add(ghostBike);
			allBikes.Add(ghostBike);
			for(int i = 0; i < allBikes.Count; i++) {
				allBikes[i].SetPlayerStartNumber(allBikes.Count - i - 1);
			}
		} else {
			Debug.LogWarning("Failed to load ghostBike!");
		}
	}
	
    /// <summary>
    /// Restarts the loaded level in place. A timed-out challenge instead shows the showdown menu or
    /// a popup offering to use a clock, and pauses. Otherwise it saves purchases, closes out the
    /// challenge run, resets the level and camera, shows the player bike again and removes any
    /// replay of the player's own run.
    /// </summary>
    public void RestartLevel() {
		float restartTime = 0;
		
		if(gameMode == GameMode.Challenge) {
			var challenge = MonoSingleton<ChallengeController>.instance.currentChallenge;
            if (challenge.timeLeft <= 0.0f && !isWatchingReplay)
			{
				if (challenge.bonusMultiplier > 1.0f)
				{
					var showdown = MonoSingleton<MenuSystem>.instance.CreateMenu<PVPMegaShowdown> ();
					showdown.Setup(false);
					MonoSingleton<MenuSystem>.instance.Push(showdown);
				}
				else
				{
					var clockPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<PVPUseOneClockPopup> ("PVPUseOneClockPopup");
					clockPopup.onPop = () => {
						hud.ShowHUD(true);
					};
					MonoSingleton<PopupSystem>.instance.Push(clockPopup);
				}

				isPaused = true;

				return;
            }
		}
		
		
		if(playerBike) {
			// The rider's X position at restart tells how far the abandoned run got.
			restartTime = playerBike.riderPos.x;
		}
		
		MonoSingleton<Purchases>.instance.SaveIfDirty();

		// A challenge run that is restarted counts as unfinished, so a better distance is still
		// submitted.
		if(gameMode == GameMode.Challenge && !isWatchingReplay) {
			SendChallengeDNF();
		}
		
		hud.RestartLevel();
		hud.ShowHUD(true);
		
		ResetLevel();
		bikeCamera.RestartFromBeginning();

		if(playerBike) {
			bikeCamera.FollowBike(playerBike);
		
			bool playerBikeEnabled = !DebugSettings.instance.hideBikes;

			// The player bike may have been hidden by ReplayRace. Its shadows follow the debug
			// hide flag, and the bike shadow also follows the easter-egg bike flag.
			playerBike.gameObject.SetActive(playerBikeEnabled);
			playerBike.bikeShadow.gameObject.SetActive(playerBikeEnabled && !EasterEggManager.useAracuanBike);
			playerBike.riderShadow.gameObject.SetActive(playerBikeEnabled);
		}
		if(replayPlayerBike) {
			RemoveReplayBike(replayPlayerBike);
			replayPlayerBike = null;
		}

		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		
		controls.status = Controls.Status.Enabled;
		hasRestarted = true;
		
		GameAchievements.Restarted(restartTime);
		
		// Only restarts after passing X = 60 count as a new attempt and a new analytics start.
		// Restarts before that are ignored.
		if(restartTime > 60 && gameMode != GameMode.Editor) {
			IncreaseAttempts();
			TrackStart(true);
		}
		
		fpsRecorder.StartRecording();
        System.GC.Collect();
        MonoSingleton<GameSoundManager>.instance.muteRaceSounds = false;
		MonoSingleton<AdManager>.instance.ShowAd("Restart Race");
    }
    
    [Conditional("TURBO_DEBUG")]
    void PrintLoadedTextures() {
        if(DebugSettings.instance.printLoadedTextures) {
        	UnityEngine.Object[] textures = Resources.FindObjectsOfTypeAll(typeof(Texture));
            
            Debug.LogWarning(textures.Length + " textures loaded:\n");
            
            int texturesWithName = 0;
            for(int i=0; i<textures.Length; ++i) {
                Texture texture = textures[i] as Texture;
                if(!String.IsNullOrEmpty(texture.name)) {
                    Debug.LogWarning(texture.name + "\n");
                    texturesWithName++;
                }
            }
            Debug.LogWarning(texturesWithName + " textures with names\n");
        }
    }
	
	
	/// <summary>
	/// Shadows are destroyed along with the bike object so they do not remain in the scene.
	/// </summary>
	private void RemoveReplayBike(ReplayBike replayBike) {
		replayBikes.Remove(replayBike);
		allBikes.Remove(replayBike);
		Destroy(replayBike.bikeShadow.gameObject);
		Destroy(replayBike.riderShadow.gameObject);
		Destroy(replayBike.gameObject);
	}
	
	/// <summary>
	/// Runs at the finish line. Controls drop to restart-only, the profile is saved, and a finish
	/// event and the frame-rate stats are sent. A career win updates the player's rank and, if this
	/// was not an ace run, fetches the ace replay for this track.
	/// </summary>
	public void CrossedFinishLine(bool won) {
		Screen.sleepTimeout = SleepTimeout.SystemSetting;
		
		controls.status = Controls.Status.OnlyRestart;
		
		MonoSingleton<PrivateProfile>.instance.Save();
		
		if(gameMode != GameMode.Editor) {
			Track("Finished Race", won);
			fpsRecorder.StopRecording(currentTrackDescriptor);
		}
		
		MadSkillsPhysics.CrossedFinishLine(playerBike);

		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;

		if(gameMode == GameMode.Career && won) {
			turboNet.humanOpponentDownloader.UpdateMyRank(currentTrackDescriptor, logic.playerTime.Value);
			
			if(!isRacingAce) {
				turboNet.humanOpponentDownloader.DownloadReplayOnTrack(currentTrackDescriptor, true);
			}
		}
	}
	
	/// <summary>
	/// Zeroes lean and throttle and holds the brake, so the bike slows to a stop under physics.
	/// </summary>
	public void CutEngineAndBreak() {
		controls.state.lean = Vector2.zero;
		controls.state.throttle = false;
		controls.state.brake = true;
	}
	
	/// <summary>
	/// Ends a finished race. The editor just pauses, which returns it to the track editor.
	/// Otherwise the recording is closed before the ghost and score upload read it, low-resource
	/// modes are turned off, and career and replay-attack open the preloaded leaderboard.
	/// </summary>
	public void FinishRace() {
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;
		TurboNet turboNet = MonoSingleton<TurboNet>.instance;
		Analytics analytics = MonoSingleton<Analytics>.instance;

		if(gameMode == GameMode.Editor) {
			isPaused = true;
			return;
		}

		if(playerBike != null) {
			var recorder = playerBike.replayRecorder;
			if(recorder != null && recorder.isWriteFileOpen) {
				recorder.CloseAllFiles ();
			}

			// A challenge result that beats the best is loaded as the ghost for the creator's next
			// try.
			if(gameMode == GameMode.Challenge && MonoSingleton<ChallengeController>.instance.IsScoreBetter(RaceTimeUtil.TimeToScore(logic.playerTime), raceDistanceScore)) {
				LoadGhost(recorder.filepath);
			}
			SendHighScore(logic.playerTime);

			if (DebugSettings.instance.saveAllReplays)
			{
				if (!Directory.Exists(Paths.UserReplaysPath))
				{
					Directory.CreateDirectory(Paths.UserReplaysPath);
				}

				// The file name carries the finish time in milliseconds, padded to six digits. For
				// example, 63.5 s gives "063500".
				int finishTime = (int)(recorder.finishTime * 1000.0f);
				string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
				string replayPath = string.Format ("{0}_{1}_{2:000000}.replay", currentTrackDescriptor.filename, timestamp, finishTime);
				string finalPath = Path.Combine(Paths.UserReplaysPath, replayPath);
				File.Copy(recorder.filepath, finalPath);
			}
		}


		turboNet.useLowResources = false;
		analytics.useLowResources = false;
		
		if(gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack) {
            bool? used = null;
            // used stays null unless a rocket was used. It is then passed to the leaderboard as
            // true.
            if (logic.usedRocket)
                used = true;
            // Signed-in players see the previous leaderboard. Others are shown the login prompt
            // and a leaderboard opened with its own argument.
            if (MonoSingleton<TurboNet>.instance.IsAuthenticationIntact())
                preloadedTrackLeaderboard.OpenPreviousLeaderboard(used);
            else
            {
                preloadedTrackLeaderboard.ShowLogin(true, false);
                preloadedTrackLeaderboard.OpenLeaderboard(4, used);
            }
			preloadedTrackLeaderboard = null;
		}
		TrackFinishRace();

		// Challenge results do not touch the win and lose streak.
		if(gameMode != GameMode.Challenge) {
			GameAnalytics.UpdateWinLoseStreak(didPlayerWin);
		}
	}
	
	/// <summary>
	/// Sends analytics events for a finished race. Each mode adds its own event names with a won or
	/// lost suffix, and challenges report the sender separately and note when time ran out.
	/// </summary>
	void TrackFinishRace ()
	{
		Analytics analytics = MonoSingleton<Analytics>.instance;
		
        string winLose = didPlayerWin ? "won" : "lost";
        string trackNumberName = currentTrackDescriptor.ToTrackNumberName ();
		
        analytics.TrackOnlySwrve("gameplay.track." + winLose);

		if(gameMode == GameMode.Career) {
            analytics.TrackOnlySwrve("gameplay.career." + currentTrackDescriptor.division.filename + "." + trackNumberName + "." + winLose);
			GameAnalytics.TrackFinishCareerRace(didPlayerWin);
		} else if(gameMode == GameMode.ReplayAttack) {
			analytics.TrackOnlySwrve("gameplay.attack." + winLose);
            analytics.TrackOnlySwrve("gameplay.attack." + settings.leaderboardName + "." + winLose);
            analytics.TrackOnlySwrve("gameplay.attack." + currentTrackDescriptor.division.filename + "." + trackNumberName + "." + winLose);
            analytics.TrackOnlySwrve("gameplay.attack." + currentTrackDescriptor.division.filename + "." + trackNumberName + "." + settings.leaderboardName + "." + winLose);
		} else if(gameMode == GameMode.Jam) {
            analytics.TrackOnlySwrve("gameplay.jam." + trackNumberName + "." + winLose);
			if (settings.isPlayingOnLeaderboard)
			{
				analytics.TrackOnlySwrve("gameplay.jam.leaderboard." + winLose);
                analytics.TrackOnlySwrve("gameplay.jam." + settings.leaderboardName + "." + winLose);
			}
		} else if(gameMode == GameMode.GumblerJam) {
			analytics.TrackOnlySwrve("gumbler.jam." + trackNumberName + "." + winLose);
		} else if(gameMode == GameMode.Challenge) {
			var challenge = MonoSingleton<ChallengeController>.instance.currentChallenge;
			bool isSender = challenge.isCreator;
            if (isSender)
            {
                analytics.TrackOnlySwrve("gameplay.challenge.finish.sender");
            } else
            {
                analytics.TrackOnlySwrve("gameplay.challenge.finish." + winLose);
            }

			if(challenge.timeLeft <= 0) {
                if (isSender)
                {
                    analytics.TrackOnlySwrve("gameplay.challenge.time_up.sender");
                }else
                {
                    analytics.TrackOnlySwrve("gameplay.challenge.time_up." + winLose);
                }
			}
		}

        analytics.TrackOnlySwrve("feature.race.results." + winLose + "." + GameAnalytics.GetGameModeName());
    }

	/// <summary>
	/// Packs the player's recording and submits it as a score. A null playerTime is allowed only in
	/// a challenge, where it stands for an unfinished run judged by distance.
	/// </summary>
	private void SendHighScore(float? playerTime) {
		TrackDescriptor trackDesc = currentTrackDescriptor;
		// Times under 8 s, or 4 s with a rocket, are not sent, unless a debug win or lose timer is
		// set.
		float minimumTime = 8.0f;
		if(MonoSingleton<LogicSystem>.instance.usedRocket) {
			minimumTime /= 2;
		}

		if(string.IsNullOrEmpty(trackDesc.boardId.id)) {
			Debug.LogWarning("boardId is null, not uploading score");
			return;
		}

		if(playerTime != null
		&& playerTime.Value < minimumTime 
		&& DebugSettings.instance.winAfterTime <= 0
		&& DebugSettings.instance.loseAfterTime <= 0
		) {
			return;
		}
		
		// Times over 1800 s, which is 30 minutes, are not sent, except in Gumbler.
		if(playerTime != null && playerTime.Value > 1800 && gameMode != GameMode.Gumbler) {
			return;
		}
		
        long? score = RaceTimeUtil.TimeToScore(playerTime);

		if(score == null && gameMode != GameMode.Challenge) {
			Debug.LogError("Score not valid, aborting upload.");
			return;
		}
		
		if(gameMode == GameMode.Challenge && !MonoSingleton<ChallengeController>.instance.IsScoreBetter(score, raceDistanceScore)) {
			return;
		}

		// The list of players raced against is kept only for replay attack. Other modes clear it.
		if(gameMode != GameMode.ReplayAttack) {
			playedUserIds = null;
		}
		
		BoardId boardId = trackDesc.boardId;

		// Rocket-assisted runs go to the rocket board for the track.
		if(MonoSingleton<LogicSystem>.instance.usedRocket) {
			boardId = trackDesc.boardId.rocketId;
		}
		
		try {
			TurboNet turboNet = MonoSingleton<TurboNet>.instance;
			
			string recordedFilePath = playerBike.replayRecorder.filepath;
			string tempZippedFilePath = Paths.CreateTempFile();
			
			// The recording is packed as a "blob" entry, the same entry name ReadReplayBlobFile
			// unpacks.
			using(FileStream outputStream = File.OpenWrite(tempZippedFilePath)) {
				using(FileStream sourceStream = File.Open(recordedFilePath, FileMode.Open)) {
                    ZipUtil.PackFile("blob", sourceStream, outputStream);
				}
			}
			
			if(!BetaUtil.uploadScores || (BetaUtil.maxScoreBike.HasValue && BetaUtil.maxScoreBike < PublicProfile.GetMe().bikeClass)) {
				// no upload unless enabled, nor with bikes better than the beta allows
			} else if(gameMode == GameMode.Jam || gameMode == GameMode.GumblerJam) {
				turboNet.jamManager.SendHighscore(trackDesc, tempZippedFilePath, score.Value);
				MonoSingleton<PrivateProfile>.instance.UpdateLastPlayedJamRound(turboNet.jamManager.jamRound);

			} else if(gameMode == GameMode.Challenge) {
				MonoSingleton<ChallengeController>.instance.SendHighscore(tempZippedFilePath, score, raceDistanceScore);

			} else if (gameMode == GameMode.Gumbler) {
				// Gumbler packs the file but sends nothing.
				return;
			} else {

				Nation nation = null;
				Region region = null;
				var properties = new Dictionary<string, string> ();
				
				// Nation and region boards are added only for signed-in players. Otherwise only
				// the base boards are used.
				if (turboNet.IsAuthenticated ()) {
					var profile = PublicProfile.GetMe ();
					nation = profile.nation;
					region = profile.region;
					TurboNet.SetNationProperties(properties, nation, region);
				}
				
				var boardIdList = boardId.GetBoardIdList(nation, region);
				var boardKeys = boardId.GetBoardNameList (trackDesc.name, nation, region);
				
				turboNet.AddScore(boardIdList, boardKeys, tempZippedFilePath, score.Value, null, playedUserIds, properties, true);
			}
		} catch (Exception exception) {
			Debug.LogException(exception);
		}
	}

    /// <summary>
    /// Shows the result menus for the mode. Preloaded menus that were not used are then destroyed.
    /// The handler is removed before it is added so it is never registered twice.
    /// </summary>
    public void ShowEndRaceMenus()
    {
        LogicSystem logic = MonoSingleton<LogicSystem>.instance;
    	// The recorder's finish time is set only for a finish line crossed while playing, not
    	// while watching.
    	if(!isWatchingReplay && playerBike.replayRecorder != null && logic.hasCrossedFinishLine) {
            playerBike.replayRecorder.finishTime = logic.playerTime.Value;
    	}
    	
    	ShowHUD(false);
    	
    	switch (gameMode)
    	{
    	case GameMode.Career:
    	case GameMode.ReplayAttack:
		case GameMode.Jam:
    		ShowRaceResults (); break;
		case GameMode.Challenge:
			ShowChallengeEndRace (); break;
		case GameMode.Gumbler:
		case GameMode.GumblerJam:
        case GameMode.Editor:
    		break;
    	default:
    		throw new System.NotSupportedException ("Unsupported game mode: " + gameMode);
    	}

		ReleasePreloadedMenu (ref preloadedAcedCongrats);
		ReleasePreloadedMenu (ref preloadedUnlockedDivision);
		ReleasePreloadedMenu (ref preloadedRaceResultVS);
		ReleasePreloadedMenu (ref preloadedPVPEndRace);
		
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
        menuSystem.onBecomeEmptyDelegate -= EndRaceMenusDisappeared;
        menuSystem.onBecomeEmptyDelegate += EndRaceMenusDisappeared;
    }

	/// <summary>
	/// Once the result menus are gone, new hidden menus are preloaded for the next race and the HUD
	/// returns.
	/// </summary>
	private void EndRaceMenusDisappeared() {
		MonoSingleton<MenuSystem>.instance.onBecomeEmptyDelegate -= EndRaceMenusDisappeared;
		PreloadRaceResults(currentTrackDescriptor);
		ShowHUD (true);
	}
	
	/// <summary>
	/// Builds the challenge result screen from the preloaded menu. An opponent time that is missing
	/// or invalid counts as a win.
	/// </summary>
	public void ShowChallengeEndRace() {
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		Drasania.Net.Challenge challenge = MonoSingleton<ChallengeController>.instance.currentChallenge;
		
		float? playerTime = logic.playerTime;
		
		float? opponentTime = replayBikes.Count > 0 ? replayBikes[0].replay.header.finishTime : (float?)null;
		if(RaceTimeUtil.IsValid(opponentTime)) {
			didPlayerWin = (playerTime != null && opponentTime != null && playerTime.Value < opponentTime.Value);
		} else {
			opponentTime = null;
			didPlayerWin = true;
		}
		
		Profile playerProfile = PublicProfile.GetMe().ToProfile();
		Profile opponentProfile = null;
		if(challenge.opponent != null) {
			opponentProfile = challenge.opponent.ToProfile();
		}
		
		// The first result is shown with no best time. Later results show the best so far, this
		// run included. For example, runs of 50, 45 and 48 show no best, then 45, then 45.
		bool challengeComplete = bestPlayerTime == null;
			
		if(challengeComplete || (!challengeComplete && playerTime != null && playerTime.Value < bestPlayerTime.Value)) {
			bestPlayerTime = playerTime;
		}
		
		preloadedPVPEndRace.Init(currentTrackDescriptor.name, playerProfile, playerTime, challengeComplete ? null : bestPlayerTime, didPlayerWin, challenge.isCreator, opponentProfile, opponentTime);
		menuSystem.Push(preloadedPVPEndRace);
		preloadedPVPEndRace = null;
	}
    
    /// <summary>
    /// Creates the result menus this mode will need and hides them, so showing them at the finish
    /// does not stall. Career gets the unlock and ace menus, all but challenge get the versus
    /// screen, career and replay attack get the leaderboard, and challenge gets its own end screen.
    /// </summary>
    void PreloadRaceResults(TrackDescriptor track) {
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		if (gameMode == GameMode.Career)
		{
			preloadedUnlockedDivision = menuSystem.CreateMenu<UnlockedDivision> ();
			preloadedUnlockedDivision.gameObject.SetActive (false);
			preloadedAcedCongrats = menuSystem.CreateMenu<AcedCongrats> ();
			preloadedAcedCongrats.gameObject.SetActive (false);
		}
		if (gameMode != GameMode.Challenge)
		{
			preloadedRaceResultVS = menuSystem.CreateMenu<RaceResultVS> ();
			preloadedRaceResultVS.gameObject.SetActive (false);
		}
		if (gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack) {
            preloadedTrackLeaderboard = menuSystem.CreateMenu<TrackLeaderboard> ("TrackLeaderboard", false);
            preloadedTrackLeaderboard.Init(track, true, true);
            preloadedTrackLeaderboard.gameObject.SetActive (false);
        }
		if (gameMode == GameMode.Challenge)
		{
			preloadedPVPEndRace = menuSystem.CreateMenu<PVPEndRace> ();
			preloadedPVPEndRace.gameObject.SetActive (false);
        }
	}

	/// <summary>
	/// Collects the result menus in order and pushes them together. The order is leaderboard,
	/// versus screen, then the career extras and any bike unlock.
	/// </summary>
	public void ShowRaceResults()
	{
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

		controls.status = Controls.Status.Disabled;
		float? playerTime = logic.playerTime;
		
		// When the camera follows a replay, the shown time is that replay's finish time.
		if(bikeCamera.bikeToFollow.isReplay) {
			ReplayBike replayBike = (ReplayBike)bikeCamera.bikeToFollow;
			playerTime = replayBike.replay.opponentFinishTime;
		}
		// The player wins by beating any one replay. With no replays, or no time, it is a loss.
		didPlayerWin = replayBikes.Any(b => playerTime.HasValue && playerTime.Value < b.replay.opponentFinishTime);

		if(didPlayerWin)
		{
			FreeRocketManager.TryGetDailyWinRocket();
		}

		List<Menu> menus = new List<Menu>();
		if (gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack) {
			menus.Add (preloadedTrackLeaderboard);
		}

		MonoSingleton<Purchases>.instance.SaveIfDirty();

		// With several opponents, scores are sorted fastest first with missing times last. The
		// player's row is found by name, and the last match wins.
		if(opponents.Length > 1) {
			List<RaceResultVS.Score> scores = new List<RaceResultVS.Score>(opponents.Length+1);
			scores.Add(new RaceResultVS.Score() { name = PublicProfile.GetMe().name, time = playerTime, profile = PublicProfile.GetMe() });
			for(int i = 0; i < opponents.Length; ++i) {
				OpponentDetails opp = opponents[i];
				var replayBike = replayBikes[i];
				float time = replayBike.replay.opponentFinishTime;
				scores.Add(new RaceResultVS.Score() { name = opp.name, time = time, profile = opp.profile });
			}
			scores.Sort((a,b) => (a.time ?? float.MaxValue).CompareTo(b.time ?? float.MaxValue));
			
			int playerIndex = 0;
			for(int i = 0; i < scores.Count; ++i) {
				if(scores[i].name == PublicProfile.GetMe().name){
					playerIndex = i;
				}
			}
			
			preloadedRaceResultVS.Init(scores.ToArray(), playerIndex);
		} else {
			string opponentName = opponents.Any() ? opponents.First().name : null;
			float? opponentTime = replayBikes.Any() ? replayBikes.First().replay.opponentFinishTime : (float?)null;
			preloadedRaceResultVS.Init(Language.GetTranslatedText("RACERESULTVS_YOU"), RaceTimeUtil.FormatTime(playerTime, "N/A"), opponentName, RaceTimeUtil.FormatTime(opponentTime, "N/A"), isPlayingAgainstMyself, didPlayerWin);
		}
		menus.Add(preloadedRaceResultVS);
		preloadedRaceResultVS = null;

		if(gameMode == GameMode.Career && !isWatchingReplay) {
			Divisions divisions = Divisions.instance;
			PrivateProfile privProfile = MonoSingleton<PrivateProfile>.instance;
			
			// The ace is reached only with a time strictly below the ace time.
			bool aceReached = logic.aceTime.HasValue && playerTime.HasValue && logic.aceTime.Value > playerTime.Value;
			

			var unlock = divisions.CheckDivisionUnlocked(currentTrackDescriptor, didPlayerWin, aceReached, true, isRacingAce);
			
			GameAchievements.CareerTrackFinished(didPlayerWin);
			
			// The game-over menu is added once, on the win that completes every division.
			if(didPlayerWin && !privProfile.gameCompleted && divisions.IsGameWon()) {
				GameOver gameOver = menuSystem.CreateMenu<GameOver>();
				menus.Add(gameOver);
				
				privProfile.gameCompleted = true;
			}
			
			GoldenFrameUnlock.CheckAchievement(aceReached);
			
			if(unlock.unlockedDivision) {
				menus.Add(preloadedUnlockedDivision);
				preloadedUnlockedDivision = null;
			}
			
			if(unlock.unlockedAce) {
				AcedCongrats acedCongrats = preloadedAcedCongrats;
				acedCongrats.trackName = currentTrackDescriptor.name;
				menus.Add(acedCongrats);
				preloadedAcedCongrats = null;
			}
			
		}
		
		int achievementBikeIndex = GameAchievements.CheckShowBikeUnlocked();
		
		if(achievementBikeIndex >= 0) {
			UnlockedBike unlockedBike = menuSystem.CreateMenu<UnlockedBike>();
            unlockedBike.Initialize(achievementBikeIndex);
            menus.Add(unlockedBike);
		}
		
		menuSystem.Push(menus);

        if(didPlayerWin) {
            MonoSingleton<GameSoundManager>.instance.PlayRaceWon();
        } else {
            MonoSingleton<GameSoundManager>.instance.PlayRaceLost();
        }
		
        // After career or replay attack, BuyMoreRocketsPopup may offer rockets.
        if(Config.instance.enableRockets) {
            if(  (gameMode == GameMode.Career || gameMode == GameMode.ReplayAttack)
      && GameABTests.rocketPopupRefillEnabled
              ) {
              	BuyMoreRocketsPopup();
            }
        }
	}

	/// <summary>
	/// Offers rockets unless an ad is on screen or this is the first track of the first division.
	/// There is a 1 in 5 chance after using up the rockets, or a 1 in 20 chance after a loss
	/// without rockets.
	/// </summary>
	void BuyMoreRocketsPopup()
	{
		LogicSystem logic = MonoSingleton<LogicSystem>.instance;

        if (MonoSingleton<AdManager>.instance.isShowingAd)
            return;
		bool introTrack = (currentTrackDescriptor == Divisions.instance.divisions[0].firstTrack);
		if(logic.usedRocket && logic.availableRockets <= 0 && UnityEngine.Random.Range(0, 5) == 0 && !introTrack) {
			var buyRockets = MonoSingleton<PopupSystem>.instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
			buyRockets.Init(true, "refill");
			MonoSingleton<PopupSystem>.instance.Push(buyRockets);
		} else if(!logic.usedRocket && !didPlayerWin && UnityEngine.Random.Range(0, 20) == 0 && !introTrack) {
			MonoSingleton<Analytics>.instance.TrackOnlySwrve("monetization.store.rockets.having_a_hard_time.question");
			Alert.Show(Language.GetTranslatedText("GAMESYSTEM_HAVINGAHARDTIME"), Language.GetTranslatedText("GAMESYSTEM_FEELFREETOUSEROCKETS"), Alert.Type.YesNo, BuyRocketsPopup.DoYouWannaBuyRocketsPopupDelegate);
		}
	}

	/// <summary>
	/// Destroys a preloaded menu that was never shown and clears the caller's field.
	/// </summary>
	void ReleasePreloadedMenu<T> (ref T menuToRelease) where T : Menu
	{
		if (menuToRelease != null) {
			Destroy (menuToRelease.gameObject);
		}
		menuToRelease = null;
	}
	
	/// <summary>
	/// Plays back the player's own run. The ghost is hidden and the live bike and its shadows are
	/// turned off. The recording is loaded once as a replay bike in the far lane and the file is
	/// then deleted, so later calls reuse that bike. Every replay and the camera then start again
	/// from the beginning.
	/// </summary>
	public void ReplayRace() {
		if(gameMode == GameMode.Challenge && MonoSingleton<ChallengeController>.instance.currentChallenge.isCreator && ghostBike != null) {
			ghostBike.SetColor(new Color(1, 1, 1, 0));
		}
		if(playerBike != null && playerBike.replayRecorder != null) {

            playerBike.gameObject.SetActive(false);
			playerBike.bikeShadow.gameObject.SetActive(false);
			playerBike.riderShadow.gameObject.SetActive(false);
			
			if(replayPlayerBike == null) {
                if(playerBike.replayRecorder.filepath != null && File.Exists(playerBike.replayRecorder.filepath)) {
					replayPlayerBike = ReplayBike.LoadFromFile(playerBike.replayRecorder.filepath, replayBikePrefab, null, playerBike.playerBikeNode);
				}
				if(replayPlayerBike == null) {
					return;
				}
				replayPlayerBike.transform.localPosition = new Vector3(0, 0, GetMaxBikeZBounds());
				replayPlayerBike.Setup(m_track, environmentInfo, 1);
				
				replayBikes.Add(replayPlayerBike);
				allBikes.Add(replayPlayerBike);

				replayPlayerBike.SetPlayerStartNumber(playerBike.playerStartNumber);

                playerBike.replayRecorder.DeleteFile();
			}
			
			MonoSingleton<LogicSystem>.instance.ReplayRaceReset();
			
			for(int i = 0; i < replayBikes.Count; i++) {
				replayBikes[i].RestartFromBeginning();
			}
			
			bikeCamera.FollowBike(replayPlayerBike);
			bikeCamera.RestartFromBeginning();
		}
	}

	/// <summary>
	/// True from the time ReplayRace adds the player's replay until a restart or
	/// UseRecordedAsReplay clears it.
	/// </summary>
	public bool isReplayingRace { get { return replayPlayerBike != null; } }

	public void OnFinishCountdown (bool isReplay)
	{
		hud.RaceStarted();
	}

	/// <summary>
	/// While watching, only a reset of the first replay bike moves the camera.
	/// </summary>
	public void BikeResetInReplay (ReplayBike replayBike)
	{
		if(isWatchingReplay && replayBike == replayBikes[0]) {
			bikeCamera.BikeReset (0.75f);
		}
	}
}
