/*
 * Checks challenges in two ways. Scripted sessions of two riders, each on their own data folder,
 * run one after another against the server, each picking up what the last left. Their output is
 * searched for labels and state-change lines such as "From Collect to SelectTrack". In-process
 * tests use reflection to set ChallengeController's current challenge, cached levels or state,
 * then check the ghost, the clock and the next-round pick. Each in-process test ends by clearing
 * the controller's challenge state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Drasania.Net;
using UnityEngine;
using Xunit;

/// <summary>Challenges between two riders through the start command and the server stand-in, and the rules ChallengeController keeps.</summary>
public class PvPTests
{
	static string[] Steps(string steps, params string[] more)
	{
		// Only the fixed part is split at spaces. Extra steps come separately because they may
		// hold spaces, as the taunt "Beat that" does.
		return steps.Split(' ').Concat(more).ToArray();
	}

	/// <summary>The output from the first place it holds text.</summary>
	static string After(string output, string text)
	{
		// If the text is absent, IndexOf gives -1 and Substring throws, which fails the test.
		return output.Substring(output.IndexOf(text));
	}

	/// <summary>
	/// Leaves the account screen with Back, then opens Challenges.
	/// </summary>
	const string toChallenges = "click OnClickBack frames 10 click OnClickChallenges frames 60";
	// The first pick of a fresh start lists the tracks in this order; the third (Pine Ridge) is raced on the throttle alone.
	const string newTracks = "label titleLabel: New challenge\nlabel trackTemplate(Clone): Sand Bowl New\nlabel trackTemplate(Clone): Arena Run New\nlabel trackTemplate(Clone): Pine Ridge New\n";

	[Fact]
	public void AFollowedRiderIsChallengedRacesBackAndBothCollect()
	{
		string a = OnlineTests.NewId("a"), b = OnlineTests.NewId("b"), fbA = OnlineTests.NewId("fb-"), fbB = OnlineTests.NewId("fb-"), dataA = Device.NewDataFolder(), dataB = Device.NewDataFolder();
		// B signs up first so that A can find and follow B.
		OnlineTests.Start(fbB, dataB, OnlineTests.SignIn(b));
		OnlineTests.Start(fbA, dataA, OnlineTests.SignIn(a, "click", "OnClickFindFriend", "frames", "10", "type", b + "\n", "frames", "30", "click", "OnClickFollow", "frames", "20"));
		// Challenges opponent 0 (B) on track 2 (Pine Ridge). Accelerating, briefly braking, then
		// accelerating again is slower than throttle alone, giving 0:17.246. The trailing "type"
		// takes "Beat that" as its next step, then Send and Skip follow.
		string create = OnlineTests.Start(fbA, dataA, Steps("frames 10 click OnClickChallenges frames 60 dump click OnClickCreate frames 30 click OnClickOpponent 0 frames 30 dump"
			+ " click OnClickTrack 2 frames 200 hold Accelerate 100 hold Brake 30 hold Accelerate 1500 frames 400 dump type", "Beat that", "click", "OnClickSend", "frames", "30", "dump",
			"click", "OnClickSkip", "frames", "60", "dump"));
		Assert.Contains("label createButton: New challenge\nlabel emptyLabel: No challenges yet\n", create);
		Assert.Contains("PopupSystem: PVPTrackSelect\nlabel opponentTemplate(Clone): " + b + "\n" + newTracks, create);
		// B hasn't raced yet, so B's time reads "-".
		Assert.Contains("label trackLabel: Pine Ridge\nlabel playerNameLabel: " + a + "\nlabel playerTimeLabel: 0:17.246\nlabel opponentNameLabel: " + b + "\nlabel opponentTimeLabel: -\n", create);
		Assert.Contains("label messageLabel: Beat that\n", After(create, "PopupSystem: PVPShareTauntPopup\n"));
		// After Skip, the challenge menu lists B with a Poke button.
		Assert.Contains("label userName: " + b + "\nlabel fullName: " + fbB + "\nlabel pokeButton: Poke\n", After(create, "From FinishChallenge to ChallengeMenu"));

		// The invited rider races the creator's replay, wins and collects, then picks the next round's track and races first.
		string answer = OnlineTests.Start(fbB, dataB, Steps("frames 10 click OnClickChallenges frames 60 dump click OnClickInvites frames 10 dump click OnClickPlay 0 frames 300 dump"
			+ " hold Accelerate 1500 frames 400 dump click OnClickSend frames 60 dump click OnClickContinue frames 30 dump"));
		// B sees A's challenge as one invite.
		Assert.Contains("label createButton: New challenge\nlabel inviteLabel: 1 invites\nlabel buttonLabel: Invites\n", answer);
		Assert.Contains("label playButton: Play\nlabel deleteButton: Delete\nlabel profileButton: Profile\nlabel userName: " + a + "\nsprite tauntBubble: taunt\n", answer);
		Assert.Contains("label playerLabel: " + b + "\nlabel opponentLabel: " + a + "\nlabel tauntLabel: Beat that\n", answer);
		// B's throttle-only 0:16.102 beats A's 0:17.246.
		Assert.Contains("label playerTimeLabel: 0:16.102\nlabel opponentNameLabel: " + a + "\nlabel opponentTimeLabel: 0:17.246\nlabel resultLabel: You won!\n", answer);
		Assert.Contains("From FinishChallenge to Collect\n", answer);
		// 300 XP reads as 30% of the next level and the loser's 100 XP reads as 10%, so a level
		// here takes 1000 XP.
		Assert.Contains("label titleLabel: You won!\nlabel experienceLabel: 300 XP\nlabel levelLabel: Level 1, 30% to the next\n", answer);
		Assert.Contains("From Collect to SelectTrack\n", answer);
		Assert.Contains("label titleLabel: Next round\n", answer);
		// B opens the challenge again, picks track 1 of the next round and races it first.
		string next = OnlineTests.Start(fbB, dataB, Steps("frames 10 click OnClickChallenges frames 60 dump click OnClickPlay 0 frames 30 dump click OnClickTrack 1 frames 300"
			+ " hold Accelerate 3000 frames 400 click OnClickSend frames 100 dump"));
		Assert.Contains("label record: Record: 1 W - 0 L\nlabel userName: " + a + "\n", next);
		// The track of the last round is offered only when there are too few others (three tracks here, so one repeats).
		Assert.Contains("label titleLabel: Next round\nlabel trackTemplate(Clone): Sand Bowl New\nlabel trackTemplate(Clone): Arena Run New\nlabel trackTemplate(Clone): Arena Run New\n", next);
		Assert.Contains("label record: Record: 1 W - 0 L\nlabel userName: " + a + "\nlabel fullName: " + fbA + "\nlabel pokeButton: Poke\n", After(next, "Continue challenge"));

		// The creator sees the last round's results, then collects.
		string results = OnlineTests.Start(fbA, dataA, Steps("frames 10 click OnClickChallenges frames 60 click OnClickInvites frames 10 click OnClickPlay 0 frames 60 dump click OnClickContinue frames 60 dump"));
		// A sees the loss: 0:17.246 against 0:16.102, giving a record of 0 W and 1 L.
		Assert.Contains("label titleLabel: You lost\nlabel myNameLabel: " + a + "\nlabel myTimeLabel: 0:17.246\nlabel opponentNameLabel: " + b + "\nlabel opponentTimeLabel: 0:16.102\nlabel recordLabel: Record: 0 W - 1 L\n", results);
		Assert.Contains("From ChallengeResults to Collect\n", results);
		Assert.Contains("label titleLabel: Reward\nlabel experienceLabel: 100 XP\nlabel levelLabel: Level 1, 10% to the next\n", results);
	}

	[Fact]
	public void ARandomMatchWaitsForTheNextRiderWhoLooksForOne()
	{
		string c = OnlineTests.NewId("c"), d = OnlineTests.NewId("d");
		// C creates a random match on Pine Ridge and, with nobody matched yet, is left waiting for
		// an opponent named Random.
		string create = OnlineTests.Start(OnlineTests.NewId("fb-"), Device.NewDataFolder(), OnlineTests.SignIn(c, Steps(toChallenges
			+ " click OnClickCreate frames 30 click OnClickRandom frames 60 dump click OnClickTrack 2 frames 300 hold Accelerate 1500 frames 400 click OnClickSend frames 100 dump")));
		Assert.Contains(newTracks, create);
		Assert.Contains("From SelectTrackRandom to CreateRandomMatch\n", create);
		Assert.Contains("label waitingLabel: Waiting for the opponent\nlabel profileButton: Profile\nlabel deleteButton: Delete\nlabel record: Record: 0 W - 0 L\nlabel userName: Random\n", create);

		// D's Random finds C's match and races the same track on throttle alone. Both get
		// 0:16.102, which is a Draw.
		string join = OnlineTests.Start(OnlineTests.NewId("fb-"), Device.NewDataFolder(), OnlineTests.SignIn(d, Steps(toChallenges
			+ " click OnClickCreate frames 30 click OnClickRandom frames 30 dump frames 300 hold Accelerate 1500 frames 400 dump")));
		Assert.Contains("PopupSystem: FindingOpponent\n", join);
		Assert.Contains("label nameLabel: " + c + "\n", join);
		Assert.Contains("label trackLabel: Pine Ridge\nlabel playerNameLabel: " + d + "\nlabel playerTimeLabel: 0:16.102\nlabel opponentNameLabel: " + c + "\nlabel opponentTimeLabel: 0:16.102\nlabel resultLabel: Draw\n", join);
	}

	static readonly BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	static void Set(object target, string member, object value)
	{
		// Tries a field first and then a property, so the same call sets either kind of member.
		var field = target.GetType().GetField(member, any);
		if (field != null)
			field.SetValue(target, value);
		else
			target.GetType().GetProperty(member, any).SetValue(target, value);
	}

	/// <summary>Calls a private method of ChallengeController.</summary>
	static object Call(string method)
	{
		// Invokes the method on the controller instance with no arguments.
		return typeof(ChallengeController).GetMethod(method, any).Invoke(ChallengeController.instance, null);
	}

	static Challenge Round(bool isCreator, string levelId = "l1")
	{
		// A local challenge with 120 seconds of clock on a one-lap track, made the controller's
		// current challenge.
		var challenge = new Challenge { challengeId = "local", isCreator = isCreator, timeAdded = 120, level = new ChallengeTrack(levelId, "Track " + levelId, "mountain", 1).Serialize() };
		Set(ChallengeController.instance, "currentChallenge", challenge);
		return challenge;
	}

	[Fact]
	public void ACreatorsBestRunRacesAlongAsGhostUntilTheClockRunsOut()
	{
		Device.Boot();
		// Waits up to 600 frames for the boot's scene load to finish before starting a level.
		for (int i = 0; i < 600 && SceneLoader.isLoading; i++)
			Host.RunFrame();
		var controller = ChallengeController.instance;
		var challenge = Round(true);
		System.IO.Stream level = null;
		// Polls the level download until its stream arrives, for at most 300 frames.
		Pollable download = ChallengeController.GetLevel("level1", Level.GetPathFromID("level1"), s => level = s, Assert.Fail);
		for (int i = 0; i < 300 && level == null; i++)
		{
			download?.Poll();
			Host.RunFrame();
		}
		// The board id's "challenge-local" uses the challengeId set by Round.
		GameSystem.StartLevel(GameSystem.GameMode.Challenge, new TrackDescriptor("level1", level, "Pine Ridge", "mountain", 1, new BoardId("challenge-local")), new GameSystemSettings());
		Host.RunFrames(200);
		var game = GameSystem.instance;
		var logic = LogicSystem.instance;
		Input.SetButton("Accelerate", true);
		// Races on the throttle for up to 3000 frames. The failure message names the loaded scene.
		for (int i = 0; i < 3000 && !logic.hasCrossedFinishLine; i++)
			Host.RunFrame();
		Assert.True(logic.hasCrossedFinishLine, Application.loadedLevelName);
		Input.SetButton("Accelerate", false);
		Host.RunFrames(300);
		float time = logic.playerTime.Value;
		// The clock used must land within 0.1 s above the player's time.
		Assert.InRange(challenge.timeUsed, time, time + 0.1f);
		// The private ghostBike field must be one of the replay bikes.
		var ghost = (ReplayBike)typeof(GameSystem).GetField("ghostBike", any).GetValue(game);
		Assert.Contains(ghost, game.replayBikes);
		// A faster run is better; a slower one or one not finished is not.
		Assert.True(controller.IsScoreBetter(RaceTimeUtil.TimeToScore(time - 1), 0));
		Assert.False(controller.IsScoreBetter(RaceTimeUtil.TimeToScore(time + 1), 0));
		Assert.False(controller.IsScoreBetter(null, long.MaxValue));

		RaceResults.RestartTrack();
		Host.RunFrames(30);
		float ghostAt = ghost.bikePos.x;
		// 119.5 leaves half a second of the 120 added. The 120 frames of racing use it up, and
		// timeUsed must stop at exactly 120 rather than run past it.
		challenge.timeUsed = 119.5f;
		Input.SetButton("Accelerate", true);
		Host.RunFrames(120);
		Input.SetButton("Accelerate", false);
		// The ghost kept moving, more than 10 units, during the restarted race.
		Assert.True(ghost.bikePos.x > ghostAt + 10);
		Assert.Equal(120f, challenge.timeUsed);
		// With no time left a restart offers a time extender instead of a race.
		game.RestartLevel();
		Assert.IsType<PVPUseOneClockPopup>(PopupSystem.instance.Peek());
		Assert.True(game.isPaused);

		PopupSystem.instance.Pop();
		RaceResults.ExitToMenu();
		Host.RunFrames(60);
		Call("ClearChallengeState");
	}

	[Fact]
	public void WhoeverRacedSecondPicksTheNextRoundFromThreeOtherTracks()
	{
		Device.Boot();
		var controller = ChallengeController.instance;
		// Four cached levels, l1 to l4, all in the desert.
		Set(controller, "cachedLevels", Enumerable.Range(1, 4).Select(i => new Level { id = "l" + i, name = "Track " + i, environment = "desert", laps = 1 }).ToList());
		// The last round was on l2, and the local rider was not the creator, so the local rider
		// raced second.
		var challenge = Round(false, "l2");
		challenge.status = Challenge.Status.Completed;
		// State is a private nested enum, parsed by name so the controller can be put in Collect.
		Set(controller, "currentState", System.Enum.Parse(typeof(ChallengeController).GetNestedType("State", any), "Collect"));
		// Leaving Collect on a completed round opens track select for the next round.
		controller.TransitionToNextState();
		var select = (PVPTrackSelect)PopupSystem.instance.Peek();
		var offered = ((Level[])typeof(PVPTrackSelect).GetField("levels", any).GetValue(select)).Select(l => l.id).ToList();
		// Three distinct tracks are offered, none of them the last round's l2.
		Assert.Equal(3, offered.Distinct().Count());
		Assert.DoesNotContain("l2", offered);
		ChallengeTrack picked = null;
		select.onSelectedTrack = track => picked = track;
		// Clicking entry "1" passes the offered level at index 1 to onSelectedTrack.
		typeof(PVPTrackSelect).GetMethod("OnClickTrack", any).Invoke(select, new object[] { new MenuButton.ClickEvent(new List<string> { "1" }) });
		// The level id survives a serialize and deserialize round trip, and the environment comes
		// from the level.
		Assert.Equal(offered[1], ChallengeTrack.Deserialize(picked.Serialize()).levelId);
		Assert.Equal("desert", picked.environment);

		PopupSystem.instance.Pop();
		Host.RunFrames(10);
		Call("ClearChallengeState");
		// Empties the cached levels and puts the controller back in ChallengeMenu for later tests.
		Set(controller, "cachedLevels", new List<Level>());
		Set(controller, "currentState", System.Enum.Parse(typeof(ChallengeController).GetNestedType("State", any), "ChallengeMenu"));
	}
}
