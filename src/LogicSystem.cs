using UnityEngine;

/// <summary>This class is core of the game. It takes care of the things that don't really fit into any of the other classes.</summary>
public class LogicSystem : MonoSingleton <LogicSystem>
{
	#region CONSTANTS
	/// <summary>
	/// Four checkpoints split a full turn into quarters; Init fills them with PI/2, PI, 3PI/2 and
	/// 2PI.
	/// </summary>
	private const int flipCheckpointsSize = 4;

	// Interval values (in seconds) for pending nocrash timers
	private static readonly float nocrashTimerStart = 0; // Used for when timer still in "progress", meaning it needs to wait for confirmation it still counts as a successful nocrash
	private static readonly float nocrashTimerSuccess = 2.0f; // Amount of time needed to pass to consider a trick non-crashed and awardable in an achievement

	private static readonly float timeBeforeResults = 1.0f;
	private static readonly float timeBeforeReplay = 4.5f;
	#endregion

	#region MEMBERS
	public StartGate startGate = null;

	private float waitBeforeDisplayingResultsTimer = 0;

	private int lastLapState; // to trigger the ShowLap action when a new lap is reached.
	private int lastLap;
	private float frontWheelXPreviousFrame;
	private float rearWheelXPreviousFrame;
	private float interpolatedTimeToRemove;

	// Individual Input Tricks (for achievements)
	private float wheelyTimer = 0;
	private float stoppieTimer = 0;

	// Tricks are added as pending first in case bike crashed. Don't care if crashed for wheely/stoppie, will only be counted if they are beaten (longer than a previous run)
	private float? nocrashWheelyTimer = null;
	private float? nocrashStoppieTimer = null;
	private float? nocrashBackflipTimer = null;
	private float? nocrashFrontflipTimer = null;

	// Combination Tricks

	// Backflip and frontflip in the game are detected in such a way that doing tricks in the opposite direction can be "paused" and resumed.
	// This means doing a frontflip then a backflip then a frontflip (or backflip-frontflip-backflip) would count as one trick (a 360-degree flip). This can be done over several air checkpoints.
	// Achievements need to be less forgiving, and only count full 360 flips... e.g. if the rider has done a 180 frontflip and lands on his back he should be punished.
	// To do this we check each bike flip-checkpoint and build up a count for consecutive flips. If the rider crashes or lands before completing a full 360 flip, the flip will be considered incomplete and the achievement timer will reset.
	private float lastGroundPos = 0;
	private int consecutiveBackflips = 0;

	private int consecutiveFrontflips = 0;
	private int timePerFlip = 0;

	// Angles (in radians) at which each flip checkpoint ends
	private float[] flipCheckpoints = new float[flipCheckpointsSize];

	// The player always starts on the ground, needing to go through the flip to reset everything, e.g. 360 frontflip would be: [START, Checkpoint 1, Checkpoint 2, Checkpoint 3, Ground]
	private int backflipCheckpoint = 0;
	private int frontflipCheckpoint = 0;

	// By using variables made above we can see if rider did a 360 and only increment the stunts if they landed safely (i.e. nocrash timer is set)
	private int pendingBackflips = 0;
	private int pendingConsecutiveBackflips = 0;
	private int pendingFrontflips = 0;
	private int pendingConsecutiveFrontflips = 0;
	private float pendingWheelyDuration = 0;
	private float pendingStoppieDuration = 0;

	private float m_maxWheely = 0;
	private float m_maxStoppie = 0;

	private int totalBackflips = 0;
	private int maxConsecutiveBackflips = 0;
	private int totalFrontflips = 0;
	private int maxConsecutiveFrontflips = 0;

	public bool usedRocket = false;
	public int rocketsUsed;

	private bool hasShownRaceResults;
	private bool isReplayingRace;
	private float countdownTime;
	#endregion

	#region PROPERTIES
	public bool isLevelFinished { get; private set; }

	public bool hasCrossedFinishLine { get; private set; }

	public float? winTime { get; set; }

	public float? aceTime { get; set; }

	public float raceClock { get; private set; }

	// "In progress" would be false when the race is currently waiting for pre-race (3, 2, 1, GO!) to complete or maybe at the end when it's time to replay to the best moment of the race.
	public bool isRaceClockRunning { get; private set; }

	// The time spent after player reached the finish line
	public float endClock { get; private set; }
	
	public float? playerTime { get; private set; }

	public float replayTime
	{
		get
		{
			// While the race clock runs this is the race time; after the race it adds the time
			// spent past the finish line.
			if (isRaceClockRunning)
			{
				return raceClock;
			}
			else if (raceClock > 0)
			{
				return raceClock + endClock;
			}
			else
			{
				return 0;
			}
		}
	}

	public float furthestRaceDistance { get; private set; }
	
	public bool wasCrashed {get; private set;}

	public Vector2 crashPosition {get; private set;}

	public float maxWheely
	{
		get { return m_maxWheely; }
	}

	public float maxStoppie
	{
		get { return m_maxStoppie; }
	}

	public int maxFrontflip
	{
		get { return maxConsecutiveFrontflips; }
	}

	public long availableRockets
	{
		get { return Purchases.instance.GetNumberOfAvailableRockets(); }
	}

	public bool canUseRocket
	{
		get
		{
			GameSystem gameSystem = GameSystem.instance;
			bool notChallenge = gameSystem.gameMode != GameSystem.GameMode.Challenge;
			bool notGumbler = gameSystem.gameMode != GameSystem.GameMode.Gumbler;

			PlayerBike playerBike = gameSystem.playerBike;
			if (playerBike != null && playerBike.bikeNode != null && notChallenge && notGumbler)
			{
				return gameSystem.currentTrackDescriptor.allowRockets && availableRockets > 0 && !playerBike.bikeNode.rocketEnabled;
			}
			else
			{
				return false;
			}
		}
	}

	public bool finishedCountdown { get; private set; }
	#endregion

	#region METHODS
	protected override void Init()
	{
		ResetSystem();
		// calculate flip checkpoints
		for (int i=0; i<flipCheckpointsSize; i++)
		{
			// Checkpoint i ends at (i+1)*2PI/4, so with size 4 the values are about 1.571, 3.142,
			// 4.712 and 6.283 radians.
			flipCheckpoints[i] = ((float)(i+1)*2.0f*Mathf.PI)/((float)flipCheckpointsSize);
		}
	}

	#region RESTARTING / REPLAYING
	public bool IsAllowedToRestart()
	{
		GameSystem.GameMode gameMode = GameSystem.instance.gameMode;
		// A restart is blocked during the first half second of a race that has not finished.
		bool result = (raceClock > 0.5f || hasCrossedFinishLine);
		if (gameMode == GameSystem.GameMode.Challenge)
		{
			// In Challenge mode a restart is also blocked between crossing the finish line and the
			// level being finished.
			result &= (!hasCrossedFinishLine || isLevelFinished);
		}
		return result;
	}

	public void ReplayRaceReset()
	{
		raceClock = 0;
		isRaceClockRunning = false;
		endClock = 0;

		ResetCountdown();
		finishedCountdown = false;

		startGate.Reset();
	}
	#endregion

	public void ResetSystem()
	{
		isLevelFinished = false;
		hasCrossedFinishLine = false;
		hasShownRaceResults = false;
		isReplayingRace = false;

		usedRocket = false;
		rocketsUsed = 0;

		waitBeforeDisplayingResultsTimer = 0;

		raceClock = 0;
		isRaceClockRunning = false;
		endClock = 0;
		playerTime = null;
		lastLapState = 1;

		furthestRaceDistance = 0;

		ResetStuntVariables();

		ResetCountdown();
		finishedCountdown = false;
		
		startGate.Reset();
	}

	private void ResetCountdown()
	{
		const float countdownTimeAfterPause = 1.2f;
		const float countdownTimeAfterReplay = 0.6f;
		// Despite its name, isReplay is true when a GameSystem exists and no replay is being
		// watched; in that case the shorter countdown is used unless a movie is being recorded.
		bool isReplay = MonoSingleton<GameSystem>.hasInstance && !MonoSingleton<GameSystem>.instance.isWatchingReplay;

		countdownTime = (DebugSettings.instance.recordMovie || !isReplay) ? countdownTimeAfterPause : countdownTimeAfterReplay;
	}

	private void ResetStuntVariables()
	{
		ResetPendingStuntVariables();

		m_maxWheely = 0;
		m_maxStoppie = 0;

		totalBackflips = 0;
		totalFrontflips = 0;
		maxConsecutiveBackflips = 0;
		maxConsecutiveFrontflips = 0;
	}

	private void ResetPendingStuntVariables()
	{
		// Backflips start one below checkpoint 0 and frontflips one above the last checkpoint, so
		// the first step in either direction is a difference of exactly one.
		backflipCheckpoint = -1;
		frontflipCheckpoint = flipCheckpointsSize;
		wheelyTimer = 0;
		stoppieTimer = 0;

		nocrashWheelyTimer = null;
		nocrashStoppieTimer = null;
		nocrashBackflipTimer = null;
		nocrashFrontflipTimer = null;

		pendingBackflips = 0;
		pendingFrontflips = 0;
		pendingConsecutiveBackflips = 0;
		pendingConsecutiveFrontflips = 0;
		pendingWheelyDuration = 0;
		pendingStoppieDuration = 0;

		consecutiveBackflips = 0;
		consecutiveFrontflips = 0;
	}

	private void FixedUpdate()
	{
		GameSystem gameSystemInstance = GameSystem.instance;

		if (gameSystemInstance.isPaused)
		{
			return;
		}

		if (gameSystemInstance.isLevelLoaded)
		{
			float dt = Time.deltaTime;
			if (gameSystemInstance.playerBike == null)
			{
				TickWithReplay(dt);
			}
			else
			{
				TickWithPlayer(dt);
			}
		}
	}

	private void TickCountdown(float dt)
	{
		if (!finishedCountdown)
		{
			countdownTime -= dt;
			// When the player is racing, the countdown holds at zero until throttle or powerup is
			// pressed.
			if (countdownTime <= 0)
			{ 
				countdownTime = 0;

				GameSystem gameSystem = GameSystem.instance;

				// Replays start by themselves, the player starts the race with throttle or powerup
				if (gameSystem.isWatchingReplay || gameSystem.isReplayingRace || DebugSettings.instance.recordMovie)
				{
					FinishCountdown(true);
				}
				else if (gameSystem.controls.state.throttle || gameSystem.controls.state.powerup)
				{
					FinishCountdown(false);
				}
			}
		}
	}

	public void FinishCountdown(bool isReplay)
	{
		GameSystem gameSystem = GameSystem.instance;

		finishedCountdown = true;

		MonoSingleton<GameSystem>.instance.OnFinishCountdown(isReplay);

		isRaceClockRunning = true;

		BikeCamera camera = gameSystem.bikeCamera;
		if (camera.zoomTo != 0)
		{
			camera.ZoomOutOver(2.0f);
		}
	}

	private void CheckStoppie(PlayerBike bike, float dt)
	{
		if (!isRaceClockRunning)
		{
			return;
		}

		// Both wheels use a 0.2 s tolerance, so short bounces neither start nor break a stoppie.
		if ((bike.frontWheel.inAirForTime < 0.2f) && (bike.rearWheel.inAirForTime > 0.2f))
		{
			stoppieTimer += dt;
			if (1 < stoppieTimer)
			{
				GameSystem.instance.hud.ShowStoppie(stoppieTimer);
			}
		}
		else if (bike.isRearWheelInContact)
		{
			stoppieTimer = 0;
		}
		
		OnMaxStoppieChanged(stoppieTimer);
	}

	private void CheckWheely(PlayerBike bike, float dt)
	{
		if (!isRaceClockRunning)
		{
			return;
		}

		if ((bike.rearWheel.inAirForTime < 0.2f) && (bike.frontWheel.inAirForTime > 0.2f))
		{
			wheelyTimer += dt;
		}
		else if (bike.isFrontWheelInContact)
		{
			wheelyTimer = 0;
		}

		OnMaxWheelyChanged(wheelyTimer);
	}

	// find out which checkpoint you're at
	private int FindFlipCheckpoint(float angle)
	{
		// The last checkpoint is never compared, so any angle at or past 3PI/2 falls through to
		// index 3, including a value that rounds to exactly 2PI.
		for (int i=0; i<flipCheckpointsSize-1; i++)
		{
			if (angle < flipCheckpoints[i])
			{
				return i;
			}
		}

		return flipCheckpointsSize-1;
	}

	private void CheckBackFlip(float dt, float angle)
	{
		int currentCheckpoint = FindFlipCheckpoint(angle);
		// Only a move to a neighbouring quarter counts; skipping a quarter in one frame or staying
		// in the same quarter leaves the progress unchanged.
		if (Mathf.Abs(currentCheckpoint - backflipCheckpoint) == 1)
		{
			if (currentCheckpoint == flipCheckpointsSize - 1)
			{
				// Reaching the last quarter completes a backflip, and the state goes back to -1 so
				// the next one has to pass through every quarter again.
				backflipCheckpoint = -1;
				pendingBackflips++;

				// Reset consecutive backflips if new pending backflips was created and needs to keep track of the total rotation
				if (nocrashBackflipTimer > 0)
				{
					consecutiveBackflips = 0;
				}
				
				consecutiveBackflips++;

				// Save the highest amount of consecutive flips in the pending count. This will only overwrite *maxConsecutiveBackflips if/when the achievement is successful.
				if (consecutiveBackflips > pendingConsecutiveBackflips)
				{
					pendingConsecutiveBackflips = consecutiveBackflips;
				}
				
				// Zero means pending: the timer waits until the bike stops being airborne before
				// it starts counting toward nocrashTimerSuccess.
				nocrashBackflipTimer = 0;
			}
			else
			{
				backflipCheckpoint = currentCheckpoint;
			}
		}
		else if (currentCheckpoint == flipCheckpointsSize - 1 && backflipCheckpoint == 0)
		{
			backflipCheckpoint = -1;
		}
	}

	private void CheckFrontFlip(float dt, float angle)
	{
		int currentCheckpoint = FindFlipCheckpoint(angle);
		if (Mathf.Abs(currentCheckpoint - frontflipCheckpoint) == 1)
		{
			// Frontflips count downward, so reaching quarter 0 completes a flip, and the state
			// goes back to flipCheckpointsSize.
			if (currentCheckpoint == 0)
			{
				frontflipCheckpoint = flipCheckpointsSize;
				pendingFrontflips++;
				
				// Reset consecutive frontflips if new pending frontflips was created and needs to keep track of the total rotation
				if (nocrashFrontflipTimer > 0)
				{
					consecutiveFrontflips = 0;
				}
				
				consecutiveFrontflips++;

				// Save the highest amount of consecutive flips in the pending count. This will only overwrite the actual achievement if the pending achievement is successful.
				if (consecutiveFrontflips > pendingConsecutiveFrontflips)
				{
					pendingConsecutiveFrontflips = consecutiveFrontflips;
				}

				nocrashFrontflipTimer = 0;
			}
			else
			{
				frontflipCheckpoint = currentCheckpoint;
			}
		}
		else if (currentCheckpoint == 0 && frontflipCheckpoint == flipCheckpointsSize - 1)
		{
			frontflipCheckpoint = flipCheckpointsSize;
		}
		
	}

	private void OnMaxWheelyChanged(float value)
	{
		// A trick becomes pending only when it beats both the current pending value and the
		// confirmed best, so shorter runs never restart the timer.
		if (value > pendingWheelyDuration && value > maxWheely)
		{
			pendingWheelyDuration = value;
			nocrashWheelyTimer = 0;
		}
	}

	private void OnMaxStoppieChanged(float value)
	{
		if (value > pendingStoppieDuration && value > maxStoppie)
		{
			pendingStoppieDuration = value;
			nocrashStoppieTimer = 0;
		}
	}

	private void TickWithPlayer(float dt)
	{
		DebugSettings     debugSettings = DebugSettings.instance;
		TurboNet          turboNet      = TurboNet.instance;
		GameSystem        gameSystem    = GameSystem.instance;
		PlayerBike        playerBike    = gameSystem.playerBike;
		TrackMesh         track         = gameSystem.track;

		if (isRaceClockRunning)
		{
			raceClock += dt;
		}

		if (raceClock > 0)
		{
			startGate.Open();
		}

		int lap = track.GetLapNumberFromPosition(playerBike.riderPos.x);
		if (lap != lastLap)
		{
			lastLap = lap;
			if (lap != 1)
			{
				gameSystem.hud.ShowLap(lap, gameSystem.currentTrackDescriptor.laps);
			}
		}

		TickCountdown(dt);

		// Logic to skip to the end of the race after a given time
		if (debugSettings.winAfterTime > 0 && raceClock >= debugSettings.winAfterTime && turboNet.game != "madskillsmotocross2-release")
		{
			lap = track.numLaps;
			hasCrossedFinishLine = true;
		}
		else if (debugSettings.loseAfterTime > 0 && raceClock >= debugSettings.loseAfterTime && turboNet.game != "madskillsmotocross2-release")
		{
			lap = track.numLaps;
			hasCrossedFinishLine = true;
			raceClock = 99999.0f;
		}

		if (isRaceClockRunning && lastLapState < lap)
		{
			lastLapState = lap;
		}

		// When the leading wheel passes the finish line, work out how much of this frame was spent after the line
		// so that time can be removed from the race clock.
		if (Mathf.Max(playerBike.frontWheel.pos.x, playerBike.rearWheel.pos.x) > track.finishLinePosition && !hasCrossedFinishLine && !playerBike.hasCrashed)
		{
			hasCrossedFinishLine = true;

			float currentWheelResult;
			float previousWheelResult;

			if (playerBike.frontWheel.pos.x > playerBike.rearWheel.pos.x)
			{
				currentWheelResult = playerBike.frontWheel.pos.x;
				previousWheelResult = frontWheelXPreviousFrame;
			}
			else 
			{
				currentWheelResult = playerBike.rearWheel.pos.x;
				previousWheelResult = rearWheelXPreviousFrame;
			}

			// The previous-frame X values must still hold last frame's positions here, which is
			// why they are updated only after this block.
			float deltaForWheel = currentWheelResult - previousWheelResult;
			float wheelOffsetToFrame = track.finishLinePosition - previousWheelResult;

			// For example, if last frame was at 98, this frame is at 102 and the line is at 100,
			// then half of dt was spent past the line and is taken off the time.
			float percentageOfDeltaBehind = wheelOffsetToFrame / deltaForWheel;
			float percentageAfterFinishLine = 1.0f - percentageOfDeltaBehind;
			interpolatedTimeToRemove = dt * percentageAfterFinishLine;
		}


		frontWheelXPreviousFrame = playerBike.frontWheel.pos.x;
		rearWheelXPreviousFrame = playerBike.rearWheel.pos.x;

		if (!playerBike.hasCrashed)
		{
			// The clamp keeps the distance from going backwards or going past the finish line.
			furthestRaceDistance = Mathf.Clamp(playerBike.bikePos.x, furthestRaceDistance, track.finishLinePosition);
		}
		
		// if hasCrossedFinishLine, then we just clean up and finish the level
		if (hasCrossedFinishLine)
		{
			// The timer is still exactly zero on the first finishing frame, so the finish is
			// handled once before the timer is increased below.
			if (waitBeforeDisplayingResultsTimer == 0)
			{
				// Pending tricks are forced to success at the finish, because the landing can no
				// longer be confirmed after this point.
				gameSystem.CutEngineAndBreak();
				AwardPendingAchievementOnFinish();

				// Remove the part of the last frame that was spent after the finish line
				playerTime = raceClock - interpolatedTimeToRemove;
				// With no winTime set, any finish counts as a win.
				bool playerWonLastChallenge = (winTime == null || playerTime <= winTime);
				gameSystem.CrossedFinishLine(playerWonLastChallenge);

				GameAchievements.CrossedFinishLine(playerWonLastChallenge, playerTime.Value);
			}
			waitBeforeDisplayingResultsTimer += dt;

			bool timerFinished;
			if (isReplayingRace)
			{
				// Once the replay is looping, it restarts each time the race clock passes the
				// player's time by timeBeforeReplay.
				timerFinished = (raceClock > playerTime + timeBeforeReplay) ;
				if (timerFinished)
				{
					gameSystem.ReplayRace();
				}
			}
			else if (timeBeforeResults <= waitBeforeDisplayingResultsTimer && !hasShownRaceResults)
			{
				hasShownRaceResults = true;
				gameSystem.ShowEndRaceMenus();
			}
			else if (timeBeforeReplay <= waitBeforeDisplayingResultsTimer) 
			{
				isReplayingRace = true;
				isLevelFinished = true;
				gameSystem.FinishRace();

				// Player should not automatically replay their own ghost in editor (when testing track)
				if (gameSystem.gameMode != GameSystem.GameMode.Editor)
				{
					gameSystem.ReplayRace();
				}
			}
		
			endClock += dt;
		}
		else if (isRaceClockRunning && MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.gameMode == GameSystem.GameMode.Challenge)
		{
			ChallengeController.instance.UpdateTimeUsed(dt);
		}

		// a crash drops all pending tricks, otherwise we check for tricks & achievements until the level is finished
		if (playerBike.hasCrashed)
		{
			ResetPendingStuntVariables();

			if (!wasCrashed)
			{
				crashPosition = playerBike.bikePos;
			}
		}
		else if (!isLevelFinished)
		{
			CheckStoppie(playerBike, dt);
			CheckWheely(playerBike, dt);
			
			// checks for bike flips
			// normalize bike rotation from 0-360 to make it easier to compare angles with the flip checkpoints
			float angle = playerBike.bikeRotation;
			angle = normalizeAngle(angle);
			
			// check for backflips
			CheckBackFlip(dt, angle);
			
			// check for frontflips
			CheckFrontFlip(dt, angle);
			
			PendingChangeTimers(dt, playerBike.isAirborne);

		}

		// update the vars on whether we're finished or crashed
		wasCrashed = playerBike.hasCrashed;

	}

	private float normalizeAngle(float a)
	{
		a /= (2.0f*Mathf.PI);
		if (a < 0)
		{
			a = -a;
			a -= Mathf.Floor(a);
			a = 1 - a;
		}
		else 
		{
			a -= Mathf.Floor(a);
		}
		a *= 2.0f*Mathf.PI;
		return a;
	}

	/// Awards the pending tricks once their nocrash timer has run long enough.
	private void PendingChangeTimers(float dt, bool bikeIsAirborne)
	{
		IncrementTimerIfNeeded(dt, ref nocrashWheelyTimer, bikeIsAirborne);
		IncrementTimerIfNeeded(dt, ref nocrashStoppieTimer, bikeIsAirborne);
		IncrementTimerIfNeeded(dt, ref nocrashBackflipTimer, bikeIsAirborne);
		IncrementTimerIfNeeded(dt, ref nocrashFrontflipTimer, bikeIsAirborne);

		bool awardedStunt = false;

		// Note: Nocrash timer cannot be positive if the bike has crashed (set to null when crashing)
		if (nocrashWheelyTimer >= nocrashTimerSuccess)
		{
			m_maxWheely = pendingWheelyDuration;
			pendingWheelyDuration = 0;
			nocrashWheelyTimer = null;
			awardedStunt = true;
		}

		if (nocrashStoppieTimer >= nocrashTimerSuccess)
		{
			m_maxStoppie = pendingStoppieDuration;
			pendingStoppieDuration = 0;
			nocrashStoppieTimer = null;
			awardedStunt = true;
		}

		if (nocrashBackflipTimer >= nocrashTimerSuccess)
		{
			totalBackflips += pendingBackflips;
			if (pendingConsecutiveBackflips > maxConsecutiveBackflips)
			{
				maxConsecutiveBackflips = pendingConsecutiveBackflips;
			}

			pendingBackflips = 0;
			consecutiveBackflips = 0;
			pendingConsecutiveBackflips = 0;
			nocrashBackflipTimer = null;
			awardedStunt = true;
		}

		if (nocrashFrontflipTimer >= nocrashTimerSuccess)
		{
			totalFrontflips += pendingFrontflips;
			if (pendingConsecutiveFrontflips > maxConsecutiveFrontflips)
			{
				maxConsecutiveFrontflips = pendingConsecutiveFrontflips;
			}

			pendingFrontflips = 0;
			consecutiveFrontflips = 0;
			pendingConsecutiveFrontflips = 0;
			nocrashFrontflipTimer = null;
			awardedStunt = true;
		}

		if (awardedStunt)
		{
			GameAchievements.DidStunts(totalBackflips, maxConsecutiveBackflips, totalFrontflips, maxConsecutiveFrontflips, maxStoppie, maxWheely);
		}
	}

	private void IncrementTimerIfNeeded(float dt, ref float? timer, bool bikeIsAirborne)
	{
		if (timer != null)
		{
			// A timer at exactly zero is held while airborne; after the first grounded tick it
			// keeps running even if the bike leaves the ground again.
			if (timer == nocrashTimerStart && !bikeIsAirborne) // Start the timer once rider is no longer considered in the air
			{
				timer += dt;
			}
			else if (timer > nocrashTimerStart) // Keep the timer running
			{
				timer += dt;
			}
		}
	}

	private void AwardPendingAchievementOnFinish()
	{
		// A null timer compares as false here, so only tricks that are actually pending get
		// awarded.
		if (nocrashBackflipTimer >= 0)
		{
			nocrashBackflipTimer = nocrashTimerSuccess;
		}

		if (nocrashFrontflipTimer >= 0)
		{
			nocrashFrontflipTimer = nocrashTimerSuccess;
		}

		if (nocrashStoppieTimer >= 0)
		{
			nocrashStoppieTimer = nocrashTimerSuccess;
		}

		if (nocrashWheelyTimer >= 0)
		{
			nocrashWheelyTimer = nocrashTimerSuccess;
		}

		// Passing zero time and grounded applies the forced timers without moving any other timer
		// forward.
		PendingChangeTimers(0, false);
	}

	private void TickWithReplay(float dt)
	{
		GameSystem        gameSystem    = GameSystem.instance;
		TrackMesh         track         = gameSystem.track;
        ReplayBike        replayBike    = (ReplayBike)gameSystem.bikeCamera.bikeToFollow;
		Replay            replay        = replayBike.replay;
		float             position      = replay.riderPos.x;

		TickCountdown(dt);

		if (raceClock > 0)
		{
			startGate.Open();
		}

		// Leave the replay a short while after the opponent has finished
		float spookTimerLimit = 3.0f;
		// When a replay is only being watched, the level ends 3 s after the opponent's recorded
		// finish, and the clock stops advancing from then on.
		if (!isLevelFinished && raceClock > replay.opponentFinishTime + spookTimerLimit)
		{
			isLevelFinished = true;

			if(!SceneLoader.isLoading)
			{
				RaceResults.ExitToMenu();
			}

			return;
		}
		
		if (isRaceClockRunning)
		{
			raceClock += dt;
		}

		int lap = track.GetLapNumberFromPosition(position);
		
		if (isRaceClockRunning && lastLapState < lap)
		{
			gameSystem.hud.ShowLap(lap, gameSystem.currentTrackDescriptor.laps);
			lastLapState = lap;
		}
	}
	#endregion
}
