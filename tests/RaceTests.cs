using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// Races the first career track in-process twice: once on the throttle alone, watching its finish, its
/// recording and the replay after it, then restarted with a rocket. The tests read what the races left.
/// </summary>
public class RaceFixture : IDisposable
{
	public float dt, clockAtFinish, finishLine, frontBefore, frontAtFinish, playerTime, rocketTime, replayTimeBeforeLoop, replayTimeAfterLoop;
	public bool restartAtStart, restartInRace, restartInChallengeBeforeEnd, replayFollowed;
	public float? blobFinishTime;
	public long rocketsBefore, rocketsAfter;
	public List<bool> scoresKept = new List<bool>();

	public RaceFixture()
	{
		Device.Boot();
		while (SceneLoader.isLoading)
			Host.RunFrame();
		GameSystem.StartLevel(GameSystem.GameMode.Career, Divisions.instance.divisions[0].firstTrack, new GameSystemSettings());
		Host.RunFrames(200);
		var game = MonoSingleton<GameSystem>.instance;
		var logic = MonoSingleton<LogicSystem>.instance;
		dt = Time.fixedDeltaTime;
		restartAtStart = logic.IsAllowedToRestart();
		Input.SetButton("Accelerate", true);
		while (!logic.hasCrossedFinishLine)
		{
			frontBefore = game.playerBike.frontWheel.pos.x;
			Host.RunFrame();
			if (logic.raceClock > 1f && logic.raceClock < 1.02f)
				restartInRace = logic.IsAllowedToRestart();
		}
		Input.SetButton("Accelerate", false);
		clockAtFinish = logic.raceClock;
		frontAtFinish = game.playerBike.frontWheel.pos.x;
		finishLine = game.track.finishLinePosition;
		playerTime = logic.playerTime.Value;
		game.gameMode = GameSystem.GameMode.Challenge;
		restartInChallengeBeforeEnd = logic.IsAllowedToRestart();
		game.gameMode = GameSystem.GameMode.Career;

		// The run is zipped as "blob" with the local score; after the results the camera follows its replay, which loops.
		Host.RunFrames(300);
		var board = game.currentTrackDescriptor.boardId;
		using (var blob = GameSystem.ReadReplayBlobFile(MonoSingleton<TurboNet>.instance.GetLocalScores().FindScore(board.id).blobFilePath))
		{
			var replay = new Replay();
			blobFinishTime = replay.LoadFromStream(blob) ? replay.header.finishTime : (float?)null;
		}
		replayFollowed = game.isReplayingRace && game.bikeCamera.bikeToFollow.isReplay;
		while (logic.replayTime >= replayTimeBeforeLoop)
		{
			replayTimeBeforeLoop = logic.replayTime;
			Host.RunFrame();
		}
		replayTimeAfterLoop = logic.replayTime;

		// Score limits: too short, too short even with a rocket, too long; none of them is kept.
		var send = typeof(GameSystem).GetMethod("SendHighScore", BindingFlags.Instance | BindingFlags.NonPublic);
		var scores = MonoSingleton<TurboNet>.instance.GetLocalScores();
		foreach (var (time, rocket) in new[] { (7.9f, false), (3.9f, true), (1800.5f, false) })
		{
			logic.usedRocket = rocket;
			send.Invoke(game, new object[] { time });
			var kept = scores.FindScore(rocket ? board.rocketId.id : board.id);
			scoresKept.Add(kept != null && kept.score == RaceTimeUtil.TimeToScore(time));
		}

		// Restarted, the race is run again with a rocket used a second in. A win over the rival (as on a
		// faster bike) restarts by loading the scene anew, with a new LogicSystem.
		MonoSingleton<Purchases>.instance.AddFreeRockets(1, "test");
		rocketsBefore = MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets();
		RaceResults.RestartTrack();
		while (SceneLoader.isLoading)
			Host.RunFrame();
		logic = MonoSingleton<LogicSystem>.instance;
		Host.RunFrames(30);
		Input.SetButton("Accelerate", true);
		while (!logic.hasCrossedFinishLine)
		{
			Input.SetButton("UseRocket", logic.raceClock > 1f && logic.raceClock < 1.1f);
			Host.RunFrame();
		}
		Input.SetButton("Accelerate", false);
		rocketTime = logic.playerTime.Value;
		rocketsAfter = MonoSingleton<Purchases>.instance.GetNumberOfAvailableRockets();
		Host.RunFrames(300);
		var rocketScore = scores.FindScore(board.rocketId.id);
		scoresKept.Add(rocketScore != null && rocketScore.score == RaceTimeUtil.TimeToScore(rocketTime));
		RaceResults.ExitToMenu();
		Host.RunFrames(60);
	}

	public void Dispose()
	{
	}
}

public class RaceTests : IClassFixture<RaceFixture>
{
	readonly RaceFixture race;

	public RaceTests(RaceFixture race)
	{
		this.race = race;
	}

	static readonly string[] toFirstTrack = { "click", "OnClickCareer", "frames", "30", "click", "OnClickCareer", "frames", "30",
		"click", "OnClickDivision", "0", "frames", "30", "click", "OnClickTrack", "0", "frames", "200" };

	[Fact]
	public void CareerRaceReachesTheResultsAndRestarts()
	{
		var steps = new List<string>(toFirstTrack) { "hold", "Accelerate", "1000", "frames", "120", "dump",
			"click", "OnClickRestart", "frames", "60", "hold", "Accelerate", "1000", "frames", "120", "dump" };
		string output = Device.Start(Device.NewDataFolder(), steps.ToArray());
		var results = output.Split("scene: GameScene\nMenuSystem: TrackLeaderboard > RaceResultVS\n");
		Assert.Equal(3, results.Length);
		string time = results[1].Split("label lblYourTime: ")[1].Split('\n')[0];
		Assert.Matches(@"^0:1\d\.\d{3}$", time);
		Assert.Contains("label lblYourTime: " + time + "\n", results[2]);
	}

	[Fact]
	public void RunIsRecordedZippedAndReplayed()
	{
		Assert.Equal(race.playerTime, race.blobFinishTime.Value, 3);
		Assert.True(race.replayFollowed);
		Assert.True(race.replayTimeBeforeLoop > race.playerTime + 4f && race.replayTimeAfterLoop < 0.1f);
	}

	[Fact]
	public void RocketIsTakenFromPurchasesAndPushesTheBike()
	{
		Assert.Equal(race.rocketsBefore - 1, race.rocketsAfter);
		Assert.True(race.rocketTime < race.playerTime - 0.2f, race.rocketTime + " with a rocket, " + race.playerTime + " without");
	}

	[Fact]
	public void FinishTimeIsInterpolatedInsideTheLastStep()
	{
		float expected = race.clockAtFinish - race.dt + race.dt * (race.finishLine - race.frontBefore) / (race.frontAtFinish - race.frontBefore);
		Assert.Equal(expected, race.playerTime, 4);
		Assert.True(race.playerTime < race.clockAtFinish && race.playerTime > race.clockAtFinish - race.dt);
	}

	[Fact]
	public void RestartWaitsHalfASecondAndAChallengeFinish()
	{
		Assert.False(race.restartAtStart);
		Assert.True(race.restartInRace);
		Assert.False(race.restartInChallengeBeforeEnd);
	}

	[Fact]
	public void ScoresOutsideTheLimitsAreNotKeptAndRocketRunsHaveTheirOwnBoard()
	{
		Assert.Equal(new[] { false, false, false, true }, race.scoresKept);
	}

	/// <summary>
	/// Novice 3 (two laps) on the throttle alone: the first lap's banner stays up for its clip's two
	/// seconds; the bike crashes, and the restart button stays highlighted until the player is ahead
	/// of the replay bike again.
	/// </summary>
	[Fact]
	public void TheLapBannerStaysForItsClipAndACrashHighlightsRestartUntilTheReplayIsPassed()
	{
		Device.Boot();
		GameSystem.StartLevel(GameSystem.GameMode.Career, Divisions.instance.divisions[0].tracks[2], new GameSystemSettings());
		var banner = new List<float>();
		while (banner.Count == 0 || Lap().enabled)
		{
			Host.RunFrame();
			if (Lap() != null && Lap().enabled)
				banner.Add(Time.time);
		}
		Assert.Equal("1 / 2", Lap().text);
		Assert.Equal(2f, banner.Last() - banner.First() + Time.deltaTime, 3);

		var game = MonoSingleton<GameSystem>.instance;
		var restart = (Animator)typeof(HUD).GetField("restartAnimator", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.hud);
		Input.SetButton("Accelerate", true);
		try
		{
			while (!game.playerBike.hasCrashed)
				Host.RunFrame();
			Assert.True(restart.GetBool("crashed"));
			Host.RunFrames(300);
			Assert.True(restart.GetBool("crashed"));
			Input.SetButton("Accelerate", false);
			// Put back on the track well ahead of the replay: the highlight waits four seconds from the crash, then clears.
			float ahead = game.replayBikes[0].bikePos.x + 300f;
			MadSkillsPhysics.ResetBike(game.playerBike, ahead, game.track.GetInterpolatedHeightAt(ahead), false);
			Host.RunFrames(60);
			Assert.True(restart.GetBool("crashed"));
			Host.RunFrames(240);
			Assert.False(restart.GetBool("crashed"));
		}
		finally
		{
			Input.SetButton("Accelerate", false);
			RaceResults.ExitToMenu();
			Host.RunFrames(60);
		}
	}

	static UILabel Lap()
	{
		return Host.AllObjects.LastOrDefault(g => g.name == "Lap2")?.GetComponent<UILabel>();
	}

	[Fact]
	public void LapNumbersFollowTheLapLines()
	{
		Device.Boot();
		var track = new GameObject("Track").AddComponent<MeshRenderer>().gameObject.AddComponent<TrackMesh>();
		track.LoadFile(new MutableDictionary(Path.Combine(Paths.AppContentDataPath, "Environments", "mountain.json")), new TrkTrackData { heights = new int[100] }, 3, false, false);
		float lap = track.lapLength + track.lapPadding;
		Assert.Equal(new[] { 1, 1, 2, 3, 3 }, new[] { 0f, track.startLapPosition + lap * 0.4f, track.startLapPosition + lap * 1.1f,
			track.startLapPosition + lap * 2.6f, track.actualLength }.Select(track.GetLapNumberFromPosition));
		UnityEngine.Object.Destroy(track.gameObject);
	}
}
