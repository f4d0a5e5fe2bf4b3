/*
 * Covers the weekly jam in two ways. Out of process, it signs a new player in through OnlineTests
 * and runs step scripts on a fresh data folder. In process, it builds JamRound objects with chosen
 * open and close times and scores. Jam prefixes every script with the steps that open the jam and
 * close its tutorial, and Race gives the steps for one race and the return to JamMain. Tests that
 * sign in here disconnect in finally so later tests start signed out.
 */
using System;
using System.Linq;
using Drasania.Net;
using UnityEngine;
using Xunit;

/// <summary>The weekly jam: its screens from the main menu, races on the round's tracks, premium rounds, and the round's rules.</summary>
public class JamTests
{
	/// <summary>Signs a new player in, opens the jam from the main menu and closes the first visit's tutorial.</summary>
	static string Jam(string name, params string[] steps)
	{
		// A new sign-in id and data folder per call make every run a first visit, which is why
		// OnClickNext closes the tutorial.
		return OnlineTests.Start(OnlineTests.NewId("fb-"), Device.NewDataFolder(), OnlineTests.SignIn(name,
			"click OnClickBack frames 20 click OnClickJam frames 60 click OnClickNext frames 30".Split(' ').Concat(steps).ToArray()));
	}

	/// <summary>Races track index on the throttle held for frames (up to just past the finish), then back to JamMain.</summary>
	static string[] Race(int index, int frames)
	{
		// Dumps before the race, after the finish and after the results, then goes back so the
		// next Race can follow.
		return ("click OnClickTrack " + index + " frames 60 click OnClickPlay frames 200 dump hold Accelerate " + frames
			+ " frames 400 dump click OnClickNext frames 300 dump click OnClickBack frames 60").Split(' ');
	}

	static string Last(string output)
	{
		// Keeps the text from the last "scene:" marker on; with no dump in the output LastIndexOf
		// gives -1 and Substring throws.
		return output.Substring(output.LastIndexOf("scene:"));
	}

	[Fact]
	public void ARaceAgainstTheBoardPutsTheTimeOnTheBoardAndAllTracksGiveTheCombinedScore()
	{
		string first = OnlineTests.NewId("r"), second = OnlineTests.NewId("r");
		// Frame counts differ per track so that each throttle hold lasts until just past that
		// track's finish.
		string output = Jam(first, Race(0, 1000).Concat(Race(1, 1180)).Concat(Race(2, 2620)).Concat(new[] { "dump" }).ToArray());
		Assert.DoesNotContain("Exception", output);
		Assert.Contains("label lblBestScore: 0:16.102\nlabel lblButtonText: Pine Ridge\nlabel lblBestScore: 0:19.186\nlabel lblButtonText: Sand Bowl\n"
			+ "label lblBestScore: 0:43.282\nlabel lblButtonText: Arena Run\n", Last(output));
		// The board line lists the player with the combined time of all three tracks.
		Assert.Contains(". " + first + " 1:18.572", Last(output));

		// The next player races the first one's replay, taken from the board.
		output = Jam(second, Race(0, 1000).Append("dump").ToArray());
		Assert.Contains("label playerLabel: " + second + "\nlabel opponentLabel: " + first + "\n", output);
		Assert.Contains("label lblTheirName: " + first + "\nlabel lblTheirTime: 0:16.102\n", output);
		string track = output.Substring(output.IndexOf("Restore menus"));
		Assert.Contains("MenuSystem: MainMenu > JamMain > JamTrack\n", track);
		Assert.Contains("Your time: [F9D042]0:16.102[-]", track);
		Assert.Contains(". " + second + " 0:16.102\n", track);
		Assert.Contains("label lblBestScore: 0:16.102\nlabel lblButtonText: Pine Ridge\n", Last(output));
	}

	[Fact]
	public void PreviousWeekShowsTheEndedRoundAndNextWeekComesBack()
	{
		// The script dumps JamMain, the previous week, and the previous week again after going
		// forward and back.
		string output = Jam(OnlineTests.NewId("r"), "dump click OnClickPreviousWeek frames 60 dump click OnClickNextWeek frames 60 click OnClickPreviousWeek frames 60 dump".Split(' '));
		Assert.DoesNotContain("Exception", output);
		string[] screens = output.Split("scene:").Skip(1).ToArray();
		// Reads the current week number from the first screen so the asserts need no fixed week.
		int week = int.Parse(screens[0].Split("label title: Week ")[1].Split('\n')[0]);
		Assert.Contains("label title: Week " + (week - 1) + "\nlabel lblNextJam: The round has ended\nlabel nextWeekLabel: " + week + "\n", screens[1]);
		Assert.Contains("MenuSystem: MainMenu > JamMain\n", screens[2]);
		Assert.Contains("label title: Week " + (week - 1) + "\n", screens[2]);
	}

	[Fact]
	public void WithoutPremiumMoreOpponentsAndThePreviewShowTheNag()
	{
		// Cycling the opponent count without premium shows the intro popup and, after OK, the
		// premium popup; Escape closes it and the preview then shows the nag.
		string output = Jam(OnlineTests.NewId("r"), "click OnClickTrack 0 frames 60 click OnClickOpponentCountCycle frames 30 dump click OnClickOK frames 30 dump key Escape frames 30 click OnClickPreview frames 30 dump".Split(' '));
		string[] screens = output.Split("scene:").Skip(1).ToArray();
		Assert.Contains("PopupSystem: MultiOpponentIntroPopup\n", screens[0]);
		Assert.Contains("PopupSystem: PremiumJamPopup\n", screens[1]);
		Assert.Contains("label titleLabel: Premium jam\n", screens[1]);
		Assert.Contains("MenuSystem: MainMenu > JamMain > JamTrack\nPopupSystem: PremiumTrackPreviewNag\n", screens[2]);
		Assert.Contains("sprite spriteCycleOpponentCount: opponents-1\n", screens[2]);
	}

	[Fact]
	public void WithoutARoundAndOfflineTheJamTellsItCouldNotLoad()
	{
		string data = Device.NewDataFolder(), server = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		// The first run signs in online so a profile exists; the deleted Jam cache leaves nothing
		// to show offline.
		OnlineTests.Start(OnlineTests.NewId("fb-"), data, OnlineTests.SignIn(OnlineTests.NewId("r")));
		System.IO.Directory.Delete(System.IO.Path.Combine(data, "cache", "Jam"), true);
		// Nothing answers on port 9, so the jam cannot load from the server; finally restores the
		// old value.
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:9/");
		try
		{
			string output = Device.Start(data, "click", "OnClickJam", "frames", "60", "dump");
			Assert.Contains("MenuSystem: MainMenu\nPopupSystem: MessagePopup\n", output);
			Assert.Contains("label messageLabel: Could not load the jam\n", output);
		}
		finally
		{
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", server);
		}
	}

	[Fact]
	public void APremiumRoundGoesOnTheFirstRaceOfARoundAndAGiftCodeCountsOncePerPlayer()
	{
		string code = OnlineTests.NewId("gift-");
		foreach (bool first in new[] { true, false })
		{
			OnlineTests.SignInHere();
			try
			{
				JamManager jam = TurboNet.instance.jamManager;
				OnlineTests.Until(() => jam.jamRound != null, jam);
				// The first pass saves the same code twice and the second pass once more; rounds
				// left stays 2, so a repeat of the code adds no rounds.
				for (int i = first ? 0 : 1; i < 2; i++)
				{
					jam.premiumJam.SavePurchase(2, null, code);
					OnlineTests.Until(() => !jam.premiumJam.hasPendingPurchases, jam);
				}
				Assert.Equal(2, Current(jam).premiumRoundsLeft);
				if (!first)
					continue;
				// One attempt on the first track is marked dirty so it uploads, and the wait ends
				// when none is left to upload.
				MonoSingleton<PrivateProfile>.instance.attempts.IncreaseAttempts(jam.jamRound.levels[0].CreateTrackDescriptor());
				jam.SetAttemptsDirty();
				OnlineTests.Until(() => MonoSingleton<PrivateProfile>.instance.attempts.GetNotUploadedAttempts(jam.jamRound.levels[0].CreateTrackDescriptor()) == 0, jam);
				// This round keeps its premium; one round is left for the others.
				Assert.Equal(2, Current(jam).premiumRoundsLeft);
				// The previous round is read into a new cache object and fetched now so its server
				// count can be checked.
				var previous = new CachedJamRound(jam.userCacheDirectory, jam.jamRound.previousRoundId, false);
				previous.RefreshNow(null);
				OnlineTests.Until(() => previous.HasItem(), previous);
				Assert.Equal(1, previous.Get().premiumRoundsLeft);
			}
			finally
			{
				TurboNet.instance.DisconnectUser();
			}
		}
	}

	static JamRound Current(JamManager jam)
	{
		// Forces a fetch from the server so the count asserted is the server's, not a cached one.
		jam.cachedJamRound.MarkOutOfDate();
		OnlineTests.Until(() => jam.cachedJamRound.isUpToDate, jam);
		return jam.jamRound;
	}

	/// <summary>
	/// Times are relative to server time when it is available; a negative openedMinutesAgo makes
	/// the round open in the future.
	/// </summary>
	static JamRound Round(double openedMinutesAgo, double closesInMinutes, params long[] scores)
	{
		DateTime now = TimeUtil.serverTimeIfAvailable;
		var round = new JamRound { openTime = now.AddMinutes(-openedMinutesAgo), closeTime = now.AddMinutes(closesInMinutes) };
		round.levels = scores.Select(score => new JamRound.Level { boardId = new BoardId(OnlineTests.NewId("jam-test-")), jamRound = round }).ToArray();
		for (int i = 0; i < scores.Length; i++)
			typeof(JamRound.Level).GetField("score", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(round.levels[i], scores[i]);
		return round;
	}

	[Fact]
	public void ThePhaseFollowsTheOpenAndCloseTimes()
	{
		Device.Boot();
		Assert.Equal(JamRound.Phase.WAITING_TO_OPEN, Round(-10, 60).GetPhaseFromCurrentTime());
		Assert.Equal(JamRound.Phase.OPEN, Round(10, 60).GetPhaseFromCurrentTime());
		Assert.Equal(JamRound.Phase.CLOSED, Round(60, -1).GetPhaseFromCurrentTime());
		Assert.True(Round(60, -1).isClosed);
		Assert.False(Round(10, 60).isClosed);
	}

	[Fact]
	public void TheCombinedScoreNeedsEveryTrackAndTakesTheBetterOfTheServerAndLocalTimes()
	{
		OnlineTests.SignInHere();
		try
		{
			JamRound round = Round(10, 60, 520000, 0);
			// Level 1 has score 0, so the combined score is 0 and its text is "N/A".
			Assert.Equal(0, round.GetCombinedScore());
			Assert.Equal("N/A", round.levels[1].GetScoreText());
			foreach (var (level, score) in new[] { (0, 490000L), (1, 300000L) })
				TurboNet.instance.GetLocalScores().AddScore(new[] { round.levels[level].boardId.id }, new[] { "test" }, null, score, null, null, null);
			Assert.Equal(790000, round.GetCombinedScore());
			Assert.Equal("0:04.900", round.levels[0].GetScoreText());
			Assert.Equal(0, Round(10, 60).GetCombinedScore());
		}
		finally
		{
			TurboNet.instance.DisconnectUser();
		}
	}

	[Fact]
	public void TheTimeTextCountsDownToTheNextRound()
	{
		Device.Boot();
		// Half-minute offsets keep each case off a boundary: 1504.5 minutes shows "1d 1h" and 64.5
		// shows "1h 5m", so partial minutes round up.
		Assert.Equal("Next round: 1d 1h", Round(10, 1505 - 0.5).GetJamTimeText(true));
		Assert.Equal("Next round: 1h 5m", Round(10, 65 - 0.5).GetJamTimeText(true));
		// A round that opens in 59.5 minutes counts down to its open time.
		Assert.Equal("Next round: 1h", Round(-59.5, 120).GetJamTimeText(true));
		Assert.Equal("Next round: 1m", Round(10, 0.5).GetJamTimeText(true));
		Assert.Equal("Waiting for the next round", Round(60, -1).GetJamTimeText(true));
		Assert.Equal("The round has ended", Round(10, 60).GetJamTimeText(false));
	}
}
