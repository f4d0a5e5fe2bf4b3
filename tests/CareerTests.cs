/*
 * Checks career divisions and track statuses in two ways. In process, it resets the Divisions
 * singleton and calls the same unlock check that race results use. Out of process, Device.Start
 * runs the game on a data folder with a step script and the test searches its printed dumps.
 * Scripts are word lists of click, frames, hold, key and dump commands. In-process tests that
 * change shared statics such as the bike or an A/B flag put them back before returning.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>Career progress: divisions, track statuses, unlocks, saved progress and track downloads.</summary>
public class CareerTests
{
	/// <summary>
	/// Both scripts open career twice, pick a division and dump. openNovice also dumps the division
	/// screen, and openAmateur waits 700 frames after picking Amateur before its one dump.
	/// </summary>
	static readonly string[] openNovice = { "click", "OnClickCareer", "frames", "30", "click", "OnClickCareer", "frames", "60", "dump", "click", "OnClickDivision", "0", "frames", "30", "dump" };
	static readonly string[] openAmateur = { "click", "OnClickCareer", "frames", "30", "click", "OnClickCareer", "frames", "60", "click", "OnClickDivision", "1", "frames", "700", "dump" };

	static int Count(string text, string line)
	{
		// Anchors each match to a whole line and escapes the text, so "sprite spriteLock: lock" is
		// counted only where it is an entire line.
		return Regex.Matches(text, "^" + Regex.Escape(line) + "$", RegexOptions.Multiline).Count;
	}

	/// <summary>The divisions as the game loads them on its first access, with no saved progress.</summary>
	static Divisions Reload()
	{
		Device.Boot();
		// Deletes saved progress, then clears the private cached instance so the next access to
		// Divisions.instance builds divisions with no saved data.
		Paths.DeleteSafely(DivisionDescriptor.GetSaveDirectoryPath());
		typeof(Divisions).GetField("m_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
		return Divisions.instance;
	}

	/// <summary>What the race results do with a career race's outcome.</summary>
	static Divisions.Unlocks Race(Divisions divisions, int track, bool won, bool aced = false)
	{
		// The track index refers to the current division's tracks.
		var unlocks = divisions.CheckDivisionUnlocked(divisions.currentDivision.tracks[track], won, aced, true, false);
		GameAchievements.CareerTrackFinished(won);
		return unlocks;
	}

	static TrackDescriptor.Status[] Statuses(Divisions divisions, int division = 0)
	{
		return divisions.divisions[division].tracks.Select(t => t.status).ToArray();
	}

	[Fact]
	public void DivisionSelectShowsProgressAndTrackSelectTheStatuses()
	{
		// After Novice opens, the script clicks track 4 and then track 3, dumping after each.
		string output = Device.Start(Device.NewDataFolder(), openNovice.Concat(new[] { "click", "OnClickTrack", "4", "frames", "20", "click", "OnClickTrack", "3", "frames", "20", "dump" }).ToArray());
		Assert.Contains("label progressLabel: 0% complete\nlabel nameLabel: Novice\nlabel completedLabel: 0/12\nlabel acedLabel: 0/12\nlabel nameLabel: Amateur\nlabel nameLabel: Pro\nlabel nameLabel: Expert\n", output);
		Assert.Contains("TrackSelect\nPopupSystem: -\nlabel nameLabel: Novice 1\nlabel nameLabel: Novice 2\nlabel nameLabel: Novice 3\nsprite spriteLock: lock\n", output);
		// Counts lock sprites across every dump in the output, not just the last.
		Assert.Equal(18, Count(output, "sprite spriteLock: lock"));
		Assert.Contains("TrackSelect\nPopupSystem: BonusTrackLockedPopup\n", output);
	}

	[Fact]
	public void WinningTheFirstRowOpensTheNextAndIsKeptAfterARestart()
	{
		var divisions = Reload();
		for (int t = 0; t < 3; t++)
			Race(divisions, t, true);
		// Runs a separate process on the in-process game's data folder to check that the three
		// wins were saved.
		string output = Device.Start(Host.DataFolder, openNovice);
		// Indexes 3, 7 and 11 are the row-ending bonus tracks: Novice 4 and Novice 8 stay locked
		// while the next row opens.
		Assert.Contains("label nameLabel: Novice 1\nsprite spriteFinished: finished\nlabel nameLabel: Novice 2\nsprite spriteFinished: finished\nlabel nameLabel: Novice 3\nsprite spriteFinished: finished\nsprite spriteLock: lock\nlabel nameLabel: Novice 5\nlabel nameLabel: Novice 6\nlabel nameLabel: Novice 7\nsprite spriteLock: lock\n", output);
		Assert.Contains("label progressLabel: 3% complete\nlabel nameLabel: Novice\nlabel completedLabel: 3/12\n", output);
	}

	[Fact]
	public void AWonRaceMarksTheTrackFinishedAndTheNextStartKeepsIt()
	{
		string data = Device.NewDataFolder();
		string toTracks = "click OnClickCareer frames 30 click OnClickCareer frames 30 click OnClickDivision 0 frames 30";
		// Races Novice 1 by holding inputs for fixed frame counts, then exits to the menu; only
		// the last scene dump is searched for the finished track.
		string raced = Device.Start(data, (toTracks + " click OnClickTrack 0 frames 200 hold Accelerate 600 hold Accelerate+LeanRight 40"
			+ " hold Accelerate 350 frames 120 dump frames 300 click OnClickExitToMenu frames 120 dump").Split(' '));
		Assert.Contains("label lblResultText: You won!\n", raced);
		Assert.Contains("label nameLabel: Novice 1\nsprite spriteFinished: finished\nlabel nameLabel: Novice 2\n", raced.Substring(raced.LastIndexOf("scene: ")));
		string restarted = Device.Start(data, (toTracks + " dump").Split(' '));
		Assert.Contains("label nameLabel: Novice 1\nsprite spriteFinished: finished\n", restarted);
	}

	[Fact]
	public void AThrottleHeldPastTheFinishLeavesTheResultsUpUntilItIsPressedAgain()
	{
		string raced = Device.Start(Device.NewDataFolder(), ("click OnClickCareer frames 30 click OnClickCareer frames 30 click OnClickDivision 0 frames 30"
			+ " click OnClickTrack 0 frames 200 hold Accelerate 600 hold Accelerate+LeanRight 40 hold Accelerate 1000 dump hold Accelerate 2 frames 200 dump").Split(' '));
		// The second-to-last dump is taken while the throttle is still held past the finish, and
		// the last one after a fresh 2-frame press.
		string[] dumps = raced.Split("scene: ");
		Assert.Contains("MenuSystem: TrackLeaderboard\n", dumps[dumps.Length - 2]);
		Assert.Contains("MenuSystem: -\n", dumps[dumps.Length - 1]);
	}

	[Fact]
	public void WinningTheDivisionShowsTheUnlockedDivisionAndBike()
	{
		var divisions = Reload();
		// Wins every non-bonus track but the last; none of these eight wins unlocks the next
		// division, and the win on track 10 does.
		var won = new[] { 0, 1, 2, 4, 5, 6, 8, 9 }.Select(t => Race(divisions, t, true)).ToList();
		Assert.DoesNotContain(won, u => u.unlockedDivision);
		Assert.True(Race(divisions, 10, true).unlockedDivision);
		Assert.Equal(new[] { TrackDescriptor.Status.Unlocked, TrackDescriptor.Status.Unlocked, TrackDescriptor.Status.Unlocked, TrackDescriptor.Status.Locked }, Statuses(divisions, 1).Take(4));
		Assert.True(File.Exists(divisions.divisions[1].GetProgressSavePath()));
		// Bike class 1 shows as "#2", so the label counts from one.
		int bike = GameAchievements.CheckShowBikeUnlocked();
		Assert.Equal(1, bike);
		var menus = MonoSingleton<MenuSystem>.instance;
		var unlockedBike = menus.CreateMenu<UnlockedBike>();
		unlockedBike.Initialize(bike);
		menus.Push(new System.Collections.Generic.List<Menu> { menus.CreateMenu<UnlockedDivision>(), unlockedBike });
		Host.RunFrames(60);
		Assert.Contains("UnlockedDivision > UnlockedBike\n", GameHost.Dump());
		Assert.Contains("label bikeClassLabel: #2\n", GameHost.Dump());
		// Two throttle presses close both unlock screens and select the new bike, so the bike
		// class becomes 1.
		GameHost.Run(new[] { "hold", "Accelerate", "2", "frames", "60", "hold", "Accelerate", "2", "frames", "60" });
		Assert.Equal(1, PublicProfile.GetMe().bikeClass);
		Assert.DoesNotContain("Unlocked", GameHost.Dump());
		// The other tests of this process race on the first bike.
		PublicProfile.GetMe().playerSkin.bikeId = PublicProfile.GetMe().bikeClass = 0;
	}

	[Fact]
	public void RowsOpenWhenWonAndBonusTracksWhenAced()
	{
		var divisions = Reload();
		var L = TrackDescriptor.Status.Locked; var U = TrackDescriptor.Status.Unlocked; var C = TrackDescriptor.Status.Completed; var A = TrackDescriptor.Status.Aced;
		Race(divisions, 0, true);
		Race(divisions, 1, false);
		// A loss leaves a track unlocked; the next row stays locked until all three first-row
		// tracks are won.
		Assert.Equal(new[] { C, U, U, L, L }, Statuses(divisions).Take(5));
		Race(divisions, 1, true);
		Race(divisions, 2, true);
		Assert.Equal(new[] { C, C, C, L, U, U, U, L, L }, Statuses(divisions).Take(9));
		// Acing sets Aced even on a lost race, and the bonus track unlocks only on the race that
		// aces the last of tracks 0 to 2.
		Assert.False(Race(divisions, 0, false, true).unlockedBonusTrack);
		Assert.False(Race(divisions, 1, true, true).unlockedBonusTrack);
		Assert.True(Race(divisions, 2, false, true).unlockedBonusTrack);
		Assert.Equal(new[] { A, A, A, U }, Statuses(divisions).Take(4));
	}

	[Fact]
	public void OneByOneOpensOnlyTheNextTrack()
	{
		// The flag is a shared static, so finally restores it for the other tests in this process.
		GameABTests.unlockCareerTracksOneByOne = true;
		try
		{
			var divisions = Reload();
			var L = TrackDescriptor.Status.Locked; var U = TrackDescriptor.Status.Unlocked; var C = TrackDescriptor.Status.Completed;
			Assert.Equal(new[] { U, L, L }, Statuses(divisions).Take(3));
			Race(divisions, 0, true);
			Assert.Equal(new[] { C, U, L }, Statuses(divisions).Take(3));
			Race(divisions, 1, true);
			Race(divisions, 2, true);
			// After the first row, only track 4 opens; the bonus track 3 stays locked.
			Assert.Equal(new[] { C, C, C, L, U, L }, Statuses(divisions).Take(6));
		}
		finally
		{
			GameABTests.unlockCareerTracksOneByOne = false;
		}
	}

	[Fact]
	public void ADivisionWithAnAchievementStaysLocked()
	{
		var divisions = Reload();
		// With an achievement set, the nine wins that unlocked Amateur above no longer do.
		divisions.divisions[1].achievementId = "all_tracks_aced";
		foreach (int t in new[] { 0, 1, 2, 4, 5, 6, 8, 9, 10 })
			Assert.False(Race(divisions, t, true).unlockedDivision);
		Assert.False(divisions.divisions[1].unlocked);
	}

	[Fact]
	public void MergeTakesTheFurtherProgressAndReportsWhereLocalIsAhead()
	{
		var novice = Reload().divisions[0];
		novice.tracks[1].status = TrackDescriptor.Status.Aced;
		novice.tracks[0].careerAttempts = 2;
		// The server snapshot has track 1 Aced and two attempts; the local copy is then set behind
		// it.
		string server = JSON.Serialize(novice.AsDictionary());
		novice.tracks[1].status = TrackDescriptor.Status.Unlocked;
		novice.tracks[0].careerAttempts = 1;
		// Merge keeps the further status and the higher attempt count, and returns false because
		// nothing local is ahead.
		Assert.False(novice.Merge(JSON.DeserializeString(server)));
		Assert.Equal(TrackDescriptor.Status.Aced, novice.tracks[1].status);
		Assert.Equal(2, novice.tracks[0].careerAttempts);
		novice.tracks[2].status = TrackDescriptor.Status.Completed;
		// Local track 2 is now ahead of the server, so Merge returns true and keeps Completed.
		Assert.True(novice.Merge(JSON.DeserializeString(server)));
		Assert.Equal(TrackDescriptor.Status.Completed, novice.tracks[2].status);
	}

	[Fact]
	public void MissingTracksAreDownloadedWhenTheDivisionOpens()
	{
		string data = Device.NewDataFolder();
		Assert.Contains("DivisionSelect > TrackSelect\nPopupSystem: -\n", Device.Start(data, openAmateur));
		string downloaded = Path.Combine(data, "persistent", "DownloadedTracks");
		// The division holds 12 tracks; deleting one shows the next opening downloads it again.
		Assert.Equal(12, Directory.GetFiles(downloaded).Length);
		File.Delete(Path.Combine(downloaded, "amateur_05.zip"));
		string output = Device.Start(data, openAmateur);
		Assert.Contains("DivisionSelect > TrackSelect\nPopupSystem: -\n", output);
		Assert.True(File.Exists(Path.Combine(downloaded, "amateur_05.zip")));
	}

	[Fact]
	public void DownloadsGiveUpAfterTenErrors()
	{
		string server = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		// Port 1 refuses connections, so every download fails. The child process gets this value
		// because ProcessStartInfo copies the current environment, and finally restores it for
		// later processes.
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:1/");
		try
		{
			string output = Device.Start(Device.NewDataFolder(), openAmateur);
			Assert.Equal(10, Count(output, "Error: Connection refused"));
			Assert.Contains("DivisionSelect\nPopupSystem: MessagePopup\n", output);
			Assert.Contains("label messageLabel: Unable to download the track\n", output);
		}
		finally
		{
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", server);
		}
	}
}
