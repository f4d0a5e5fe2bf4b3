/*
 * Drives leaderboard checks end to end. A shared fixture runs three scripted device sessions once
 * and keeps their text output, and the tests split that output into dumps and into rows of rank,
 * name and time. The other tests boot the game in-process, create extra players and upload scores
 * through the game's own client and LeaderboardManager. They then open the TrackLeaderboard screen
 * directly and read its dump. Until pumps frames for at most 300 frames and fails the test if its
 * condition never holds. Tests that connect a user or push a screen undo it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Drasania.Net;
using UnityEngine;
using Xunit;

/// <summary>
/// Two new players race the first career track (the second a little slower, after following the first); then the first,
/// on its own device again, follows the second from the board, looks at both tabs, watches the second's replay and races it.
/// </summary>
public class LeaderboardFixture
{
	/// <summary>
	/// A random eight-hex-digit suffix makes both usernames new on each run, so their rows can be
	/// told apart from any other rows on the same board.
	/// </summary>
	public readonly string a = "ra" + Guid.NewGuid().ToString("N").Substring(0, 8), b = "rb" + Guid.NewGuid().ToString("N").Substring(0, 8);
	/// <summary>
	/// The whole text output of each session, in the order the sessions run; the tests read it only
	/// through Dumps and Rows.
	/// </summary>
	public readonly string first, second, again;

	/// <summary>
	/// The steps from the end of sign-in to the start of a race on division 0, track 0. They are
	/// appended to SignIn's text, which ends in a space, so the joined string still splits cleanly.
	/// </summary>
	static readonly string race = "click OnClickBack frames 30 click OnClickCareer frames 30 click OnClickCareer frames 30 click OnClickDivision 0 frames 30 click OnClickTrack 0 frames 200";
	/// <summary>
	/// Starts with a space so it can follow the hold steps directly. It waits out the finish, moves
	/// on with OnClickNext and dumps the board shown after the race.
	/// </summary>
	static readonly string results = " frames 300 click OnClickNext frames 60 dump";

	/// <summary>
	/// The order matters. The second session can follow the first player only after the first has
	/// signed up and raced, and the third session needs both times on the board.
	/// </summary>
	public LeaderboardFixture()
	{
		// The first player's data folder is reused by the third session, which is why that script
		// has no SignIn: the player is still signed in on that device.
		string home = Device.NewDataFolder();
		// Holding Accelerate for the whole race sets the faster time, which the tests expect to
		// read as 0:16.102.
		first = Start("fb-" + a, home, SignIn(a) + race + " hold Accelerate 1000 frames 120" + results);
		// The typed name ends in a line break, which survives because Start splits at spaces only.
		// The race holds Accelerate for 50 frames, lets go, then holds it again, which the tests
		// expect to give 0:16.242. After the post-race dump it switches to World and dumps a
		// second time.
		second = Start("fb-" + b, Device.NewDataFolder(), SignIn(b) + "click OnClickFindFriend frames 10 type " + a + "\n frames 30 click OnClickFollow frames 20 click OnClickCancel frames 20 "
			+ race + " hold Accelerate 50 frames 10 hold Accelerate 950 frames 120" + results + " click OnToggleLeaderboard worldToggle frames 30 dump");
		// The dumps come in this order: 0 is the Time Attack board, 1 is after following the
		// second player, 2 is the World tab, 3 is during the replay, 4 is after the replay, and 5
		// is after racing the second player's replay.
		again = Start("fb-" + a, home, "frames 5 click OnClickCareer frames 30 click OnClickTimeAttack frames 30 click OnClickDivision 0 frames 30 click OnClickTrack 0 frames 60 dump "
			+ "click OnClickFindFriends frames 10 type " + b + "\n frames 30 click OnClickFollow frames 20 click OnClickCancel frames 60 dump click OnToggleLeaderboard worldToggle frames 30 dump "
			+ "click OnClickWatch " + b + " frames 600 dump frames 800 dump click OnClickPlay " + b + " frames 200 hold Accelerate 1000 frames 120 dump");
	}

	/// <summary>
	/// Sign-up for a new player: picks entry 4 of the region drop-down, types the name and confirms
	/// three Done screens. The trailing space lets the next script be appended directly.
	/// </summary>
	static string SignIn(string name)
	{
		return "frames 5 click OnClickAccount frames 3 click OnClickFacebook frames 30 click OnClickRegionDropDownButton click OnClickDropDownEntry 4 click OnClickDone frames 5 type "
			+ name + " click OnClickDone frames 60 click OnClickDone frames 20 ";
	}

	/// <summary>Runs the start command signed in to Facebook as facebookUser; a step's text may hold a line break (typed), so steps split at spaces only.</summary>
	static string Start(string facebookUser, string dataFolder, string steps)
	{
		// The variable is set only while Device.Start runs and is cleared in finally, even if the
		// start throws, so no later session or in-process test sees this identity.
		Environment.SetEnvironmentVariable("FACEBOOK_USER", facebookUser);
		try
		{
			// RemoveEmptyEntries drops the empty steps that a doubled or trailing space where
			// pieces are joined would otherwise leave.
			return Device.Start(dataFolder, steps.Split(' ', StringSplitOptions.RemoveEmptyEntries));
		}
		finally
		{
			Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
		}
	}

	/// <summary>The dumps in the output, in order.</summary>
	public static string[] Dumps(string output)
	{
		// Splitting at "scene: " and skipping the first piece drops the text before the first
		// dump, and the prefix is put back on each piece. For example, "log scene: A x scene: B"
		// gives "scene: A x " and "scene: B".
		return output.Split("scene: ").Skip(1).Select(d => "scene: " + d).ToArray();
	}

	/// <summary>The players listed in a dump, each "rank name time".</summary>
	public static string[] Rows(string dump)
	{
		// A row is a rank label, a username label, an optional name label and a time label on
		// consecutive lines. Groups 1 to 3 are joined as "1 <name> 0:16.102". Labels that are out
		// of this order or not adjacent are not matched.
		return Regex.Matches(dump, @"label rankLabel: (\d+)\nlabel usernameLabel: (\S+)\n(?:label nameLabel: \S+\n)?label timeLabel: (\S+)").Select(m => m.Groups[1] + " " + m.Groups[2] + " " + m.Groups[3]).ToArray();
	}
}

/// <summary>Score upload, the leaderboard screen's tabs, paging, filters and retry, and racing or watching a board's replay.</summary>
public class LeaderboardTests : IClassFixture<LeaderboardFixture>
{
	/// <summary>
	/// Built once by xUnit for all tests in this class, before the first test runs.
	/// </summary>
	readonly LeaderboardFixture run;

	public LeaderboardTests(LeaderboardFixture run)
	{
		// Each test instance boots the in-process game before it touches Host, GameHost or
		// TurboNet.
		Device.Boot();
		this.run = run;
	}

	/// <summary>The rows of the two players, in the order shown.</summary>
	string[] Both(string dump)
	{
		// Matches the name with a space on each side, so a longer name that merely contains it
		// does not match. The rank is dropped because World ranks depend on everyone else on the
		// board. For example, "7 <a> 0:16.102" becomes "<a> 0:16.102".
		return LeaderboardFixture.Rows(dump).Where(r => r.Contains(" " + run.a + " ") || r.Contains(" " + run.b + " ")).Select(r => r.Substring(r.IndexOf(' ') + 1)).ToArray();
	}

	[Fact]
	public void EachPlayerSeesBothTimesInOrderOnTheWorldAndFriendTabs()
	{
		string[] both = { run.a + " 0:16.102", run.b + " 0:16.242" };
		string[] first = LeaderboardFixture.Dumps(run.first), second = LeaderboardFixture.Dumps(run.second), again = LeaderboardFixture.Dumps(run.again);
		// Right after the first race, the board lists the first player alone.
		Assert.Contains("MenuSystem: TrackLeaderboard\n", first[0]);
		Assert.Equal(new[] { "1 " + run.a + " 0:16.102" }, LeaderboardFixture.Rows(first[0]));
		// The second player's board opens on Friends' records and, after the follow, lists both
		// players with the faster first.
		Assert.Contains("label filterLabel: Friends' records\n", second[0]);
		Assert.Equal(new[] { "1 " + both[0], "2 " + both[1] }, LeaderboardFixture.Rows(second[0]));
		Assert.Contains("label filterLabel: World records\n", second[1]);
		Assert.Equal(both, Both(second[1]));
		// Opened from track select, the board shows the whole menu path. Before the follow, the
		// friends tab holds only the player's own time.
		Assert.Contains("MenuSystem: MainMenu > GameMode > DivisionSelect > TrackSelect > TrackLeaderboard\n", again[0]);
		Assert.Equal(new[] { "1 " + both[0] }, LeaderboardFixture.Rows(again[0]));
		// After following the second player, the friends tab lists both, ranked 1 and 2.
		Assert.Equal(new[] { "1 " + both[0], "2 " + both[1] }, LeaderboardFixture.Rows(again[1]));
		Assert.Contains("label filterLabel: World records\n", again[2]);
		Assert.Equal(both, Both(again[2]));
	}

	[Fact]
	public void OnePlayerWatchesTheOthersReplayToItsEndAndRacesAgainstIt()
	{
		string[] again = LeaderboardFixture.Dumps(run.again);
		// The watch dump is taken in the race scene with no menu open, and names whose replay is
		// playing.
		Assert.StartsWith("scene: GameScene\nMenuSystem: -\n", again[3]);
		Assert.Contains("replay: " + run.b + " 0:16.242\n", again[3]);
		// Once the replay ends, the game returns to the board it was started from.
		Assert.Contains("MenuSystem: MainMenu > GameMode > DivisionSelect > TrackSelect > TrackLeaderboard\n", again[4]);
		// Racing the replay compares the first player's 0:16.102 with the second's 0:16.242, so
		// the first wins.
		Assert.Contains("label lblYourTime: 0:16.102\nlabel lblTheirName: " + run.b + "\nlabel lblTheirTime: 0:16.242\n", again[5]);
		Assert.Contains("label lblResultText: You won!\n", again[5]);
	}

	static void Until(Func<bool> done, params Pollable[] polled)
	{
		// Each pass polls every given source, then runs one frame so callbacks can fire. The final
		// assert fails the test if done never became true within 300 passes.
		for (int i = 0; i < 300 && !done(); i++)
		{
			foreach (Pollable p in polled)
				p.Poll();
			Host.RunFrame();
		}
		Assert.True(done());
	}

	/// <summary>A new player, signed in to the server through the game's client but not on this device.</summary>
	static User NewPlayer()
	{
		// A client of its own, polled by Until, logs the identity in without connecting it to the
		// game here.
		Client client = TurboNet.instance.InstantiateClient();
		// The full GUID makes each identity new, and the same id fills every credential field.
		string id = "fb-" + Guid.NewGuid().ToString("N");
		User user = null;
		client.SendRequest("login", new Dictionary<string, object> { { "credentials", new FacebookCredentials(id, id, "token", id).ToDictionary() } },
			(data, ok, status) => user = User.FromDictionary((IDictionary<string, object>)data["user"]));
		Until(() => user != null, client);
		return user;
	}

	/// <summary>Sends the player's score on the board as the game does after a race (without a replay).</summary>
	static void Upload(User user, string boardId, long score)
	{
		var net = TurboNet.instance;
		// The manager is built for this user alone, so the upload does not depend on which user
		// the game has connected.
		var manager = new LeaderboardManager(net.game, net.gameVersion, net.platform, "0.7", user, null);
		manager.AddScore(new[] { boardId }, new[] { boardId }, null, score, null, null, new Dictionary<string, string>());
		// Finished only when both the processing queue and the upload queue are empty, so the
		// score has been sent before the next upload or before the board is opened.
		Until(() => manager.processQueueSize + manager.uploadQueueSize == 0, manager);
	}

	/// <summary>Signs the player in here and opens the board of the track, on its World tab.</summary>
	static TrackLeaderboard Open(User user, TrackDescriptor track)
	{
		TurboNet.instance.ConnectUser(user);
		var menus = MonoSingleton<MenuSystem>.instance;
		var screen = menus.CreateMenu<TrackLeaderboard>();
		screen.Init(track, false);
		menus.Push(screen);
		// Thirty frames let the first fetch arrive before the tab switch, and thirty more after it
		// let the World fetch arrive.
		Host.RunFrames(30);
		GameHost.Click("OnToggleLeaderboard", "worldToggle");
		Host.RunFrames(30);
		return screen;
	}

	static void Close()
	{
		// Pops the board, lets the menus settle, then disconnects so the next test starts signed
		// out.
		MonoSingleton<MenuSystem>.instance.Pop();
		Host.RunFrames(30);
		TurboNet.instance.DisconnectUser();
	}

	[Fact]
	public void WorldPagesFollowTheCursorWithTheLocalBestOnceAndRocketRunsHaveTheirOwnBoard()
	{
		// Each in-process test uses its own track of the first division (11, 10 and 9), so their
		// uploads don't mix.
		TrackDescriptor track = Divisions.instance.divisions[0].tracks[11];
		User me = NewPlayer();
		// 22 players, the first being me, with scores rising by 1000 from 2000000. On the scale
		// the asserts use (1000000 reads 0:10.000), that is 0:20.000 up to 0:20.210, which the
		// test expects to span more than one World page.
		for (int i = 0; i < 22; i++)
			Upload(i == 0 ? me : NewPlayer(), track.boardId.id, 2000000 + i * 1000);
		// A better run of the player, kept here and not yet on the server, goes to the top in place of the server's.
		TurboNet.instance.ConnectUser(me);
		// The local 1000000 is better than me's uploaded 2000000, and is recorded only in the
		// local store.
		TurboNet.instance.GetLocalScores().AddScore(new[] { track.boardId.id }, new[] { "Novice 12" }, null, 1000000, null, null, null);
		var screen = Open(me, track);
		try
		{
			string[] page = LeaderboardFixture.Rows(GameHost.Dump());
			// The top row reads 0:10.000, the local score rather than the uploaded 0:20.000.
			Assert.Equal("1 " + me.name + " 0:10.000", page[0]);
			// Scrolled to the end, the next page joins the list.
			screen.transform.Find("World").GetComponentInChildren<UIScrollView>().SetDragAmount(0f, 1f);
			Host.RunFrames(30);
			string[] rows = LeaderboardFixture.Rows(GameHost.Dump());
			Assert.True(rows.Length > page.Length);
			// Times compare correctly as ordinal strings because they share one format; for
			// example, 0:20.010 sorts before 0:20.200. This checks that the appended page
			// continues the order.
			Assert.Equal(rows.Select(r => r.Split(' ')[2]).OrderBy(t => t, StringComparer.Ordinal), rows.Select(r => r.Split(' ')[2]));
			// The local best replaces me's server row rather than being added next to it, and the
			// next page does not repeat it.
			Assert.Single(rows, r => r.Contains(" " + me.name + " "));
			// Switches to the rocket runs' board, where none of these uploads went.
			GameHost.Click("OnToggleRockets");
			Host.RunFrames(30);
			Assert.Contains("label messageLabel: No times yet.\n", GameHost.Dump());
			Assert.Empty(LeaderboardFixture.Rows(GameHost.Dump()));
		}
		finally
		{
			// Toggles back even when an assert has failed, before the screen is closed.
			GameHost.Click("OnToggleRockets");
			Close();
		}
	}

	[Fact]
	public void AFailedFetchOffersRetryAndRefreshShowsNewTimes()
	{
		TrackDescriptor track = Divisions.instance.divisions[0].tracks[10];
		User me = NewPlayer(), other = NewPlayer();
		Upload(me, track.boardId.id, 3000000);
		string url = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
		// The old URL is kept so it can be restored. Nothing is expected to listen on loopback
		// port 1, so the board's first fetch fails.
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:1/");
		var screen = Open(me, track);
		try
		{
			var world = screen.transform.Find("World").GetComponent<LeaderboardPanel>();
			Assert.True(world.isShowingRetry);
			// The URL is restored before Retry, so the retried fetch reaches the server.
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);
			GameHost.Click("OnClickRetryConnection");
			Host.RunFrames(30);
			Assert.False(world.isShowingRetry);
			Assert.Contains(LeaderboardFixture.Rows(GameHost.Dump()), r => r.EndsWith(" " + me.name + " 0:30.000"));
			// 2900000 is below me's 3000000, so the other player's time is faster and must come
			// first after a refresh.
			Upload(other, track.boardId.id, 2900000);
			GameHost.Click("OnClickRefresh");
			Host.RunFrames(30);
			string[] rows = LeaderboardFixture.Rows(GameHost.Dump());
			// Compares the positions of the names, which are field 1 of each row, in the refreshed
			// list.
			Assert.True(Array.IndexOf(rows.Select(r => r.Split(' ')[1]).ToArray(), other.name) < Array.IndexOf(rows.Select(r => r.Split(' ')[1]).ToArray(), me.name));
		}
		finally
		{
			// Restored again here in case an assert failed before the earlier restore.
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);
			Close();
		}
	}

	[Fact]
	public void AMissingReplayOffersTheOwnRunThenNoOpponentAndWatchingOneEndsInAnError()
	{
		TrackDescriptor track = Divisions.instance.divisions[0].tracks[9];
		// A new connected player has no run of its own on this board, and "nobody" has no replay
		// on it.
		TurboNet.instance.ConnectUser(NewPlayer());
		var popups = MonoSingleton<PopupSystem>.instance;
		try
		{
			var downloader = new ReplayDownloader();
			bool cancelled = false, failed = false;
			var nobody = new Profile { userId = "nobody", name = "Nobody" };
			downloader.DownloadAndPlayReplay(track, track.boardId.id, nobody, new GameSystemSettings(), GameSystem.GameMode.ReplayAttack, false, null, null, () => cancelled = true, null);
			// Both prompts are reached by polling the downloader and checking the dump each frame.
			Until(() => GameHost.Dump().Contains("The replay could not be downloaded. Race against yourself?"), downloader);
			// Yes to racing yourself leads to a second prompt, since this new player has no own
			// run either. No there ends the flow through its cancel callback.
			GameHost.Click("OnClickButton", Alert.ActionYes);
			Until(() => GameHost.Dump().Contains("The replay could not be downloaded. Race without an opponent?"), downloader);
			GameHost.Click("OnClickButton", Alert.ActionNo);
			Assert.True(cancelled);

			// While watching, nothing else can be offered, so the flow calls its failure callback
			// and shows an error.
			downloader.DownloadAndPlayReplay(track, track.boardId.id, nobody, new GameSystemSettings { isWatchingReplay = true }, GameSystem.GameMode.ReplayAttack, false, null, null, null, () => failed = true);
			Until(() => failed, downloader);
			Assert.Contains("Could not download the replay.", GameHost.Dump());
		}
		finally
		{
			// Pops every popup the flows left open, including the error message.
			while (!popups.IsEmpty())
				popups.Pop();
			Host.RunFrames(30);
			TurboNet.instance.DisconnectUser();
		}
	}
}
