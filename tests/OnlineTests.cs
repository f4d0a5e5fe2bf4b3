/*
 * Checks sign-in, cloud save, friends and avatars in two ways. Scripted device sessions are
 * started with a Facebook identity in an environment variable, and their output is searched.
 * In-process tests sign in through the game's login flow and drive AvatarManager or the
 * Synchronizer by polling. The constructor starts the server before each test. NewId, Start,
 * SignIn and Until are internal so that PvPTests can reuse them. Tests that connect a user
 * disconnect it in finally.
 */
using System;
using System.Linq;
using Drasania.Net;
using UnityEngine;
using Xunit;

/// <summary>Sign-in, cloud save, friends and avatars through the game's client against the server stand-in.</summary>
public class OnlineTests
{
	public OnlineTests()
	{
		Device.StartServer();
	}

	internal static string NewId(string prefix)
	{
		// Appends ten hex digits of a new GUID to the prefix, so every run signs up new identities
		// and usernames.
		return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
	}

	/// <summary>Runs the start command signed in to Facebook as facebookUser.</summary>
	internal static string Start(string facebookUser, string dataFolder, params string[] steps)
	{
		// Set only while Device.Start runs and cleared in finally, so no later session sees this
		// identity.
		Environment.SetEnvironmentVariable("FACEBOOK_USER", facebookUser);
		try
		{
			return Device.Start(dataFolder, steps);
		}
		finally
		{
			Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
		}
	}

	/// <summary>Account, Facebook, then (for a new player) the first region of the nation, the username and the attach popup.</summary>
	internal static string[] SignIn(string username, params string[] more)
	{
		var steps = "frames 5 click OnClickAccount frames 3 click OnClickFacebook frames 30".Split(' ').ToList();
		// A null username means the identity already has an account, so the region and username
		// steps are left out.
		if (username != null)
			steps.AddRange(new[] { "click", "OnClickRegionDropDownButton", "click", "OnClickDropDownEntry", "4", "click", "OnClickDone", "frames", "5", "type", username, "click", "OnClickDone", "frames", "60", "click", "OnClickDone", "frames", "20" });
		return steps.Concat(more).ToArray();
	}

	/// <summary>
	/// Splitting at spaces is enough here because no step holds a space. The steps leave the
	/// account screen, open division 0's rocket shop and dump it.
	/// </summary>
	static readonly string[] rockets = "click OnClickBack frames 30 click OnClickCareer frames 10 click OnClickCareer frames 10 click OnClickDivision 0 frames 10 click OnClickBuyRockets frames 10 dump".Split(' ');

	[Fact]
	public void SignUpGivesFiveRocketsOnceAndAFreshDeviceGetsTheProgressBack()
	{
		string facebook = NewId("fb-"), name = NewId("r");
		// A new data folder: sign up, dump the account screen, then dump the rocket shop.
		string first = Start(facebook, Device.NewDataFolder(), SignIn(name, new[] { "dump" }.Concat(rockets).ToArray()));
		Assert.Contains("MenuSystem: MainMenu > AccountSettingsMenu\nPopupSystem: -\n", first);
		Assert.Contains("label usernameLabel: " + name, first);
		Assert.Contains("You have 5 rockets.", first);

		// Same identity on another new folder. The account is found, so no nation step appears.
		// Five rockets rather than ten shows the sign-up gift came back once and was not granted
		// again.
		string again = Start(facebook, Device.NewDataFolder(), SignIn(null, new[] { "click", "OnClickDone", "frames", "20", "dump" }.Concat(rockets).ToArray()));
		Assert.DoesNotContain("LoginFlowNation", again);
		Assert.Contains("label usernameLabel: " + name, again);
		Assert.Contains("You have 5 rockets.", again);
	}

	[Fact]
	public void FindFriendFollowsASecondPlayerAndOpensTheirProfileWithTheFacebookPictureTheyChose()
	{
		string friend = NewId("f");
		// Choosing the next avatar on the account screen picks the Facebook picture, dumped as a
		// 130x130 texture.
		string chosen = Start(NewId("fb-"), Device.NewDataFolder(), SignIn(friend, "frames", "60", "click", "OnClickNextAvatar", "dump", "click", "OnClickBack", "frames", "60", "dump"));
		Assert.Contains("texture avatar: 130x130\nsprite avatarIcon: facebook\n", chosen);
		// Only the last dump, taken after Back, is checked for the main menu.
		Assert.Contains("MenuSystem: MainMenu\n", chosen.Substring(chosen.LastIndexOf("scene:")));
		string output = Start(NewId("fb-"), Device.NewDataFolder(), SignIn(NewId("r"),
			"click", "OnClickFindFriend", "frames", "10", "type", friend + "\n", "frames", "30", "click", "OnClickFollow", "frames", "20", "dump",
			"click", "OnClickProfile", "frames", "30", "dump"));
		// After the follow, the button reads Unfollow and the friend's row carries the picture.
		Assert.Contains("label followButtonLabel: Unfollow\nlabel usernameLabel: " + friend + "\ntexture imageSprite: 130x130\n", output);
		string profile = output.Substring(output.LastIndexOf("scene:"));
		Assert.Contains("PopupSystem: FindFriend > PlayerProfilePopup", profile);
		Assert.Contains("label usernameLabel: " + friend + "\ntexture picture: 130x130\nlabel levelLabel: 1\n", profile);
		Assert.DoesNotContain("Exception", chosen + output);
	}

	[Fact]
	public void SwapUserSignsOutAfterSyncingAndFacebookSignsBackIn()
	{
		string name = NewId("r");
		string output = Start(NewId("fb-"), Device.NewDataFolder(), SignIn(name,
			"click", "OnClickSwapUser", "frames", "5", "click", "OnClickButton", "logout", "frames", "60", "dump", "click", "OnClickFacebook", "frames", "60", "dump"));
		// The text between the first dump and the last one, which is the signed-out dump.
		string signedOut = output.Substring(output.IndexOf("scene:"), output.LastIndexOf("scene:") - output.IndexOf("scene:"));
		Assert.Contains("PopupSystem: -\nlabel label: Connect Twitter\nlabel label: Connect Facebook\n", signedOut);
		Assert.DoesNotContain("usernameLabel", signedOut);
		Assert.Contains("label usernameLabel: " + name, output.Substring(output.LastIndexOf("scene:")));
	}

	/// <summary>Signs a new Facebook identity in through the game's own sign-in and connects it.</summary>
	internal static User SignInHere()
	{
		Device.Boot();
		User user = null;
		Environment.SetEnvironmentVariable("FACEBOOK_USER", NewId("fb-"));
		// The variable is cleared as soon as Login returns, before any frame runs.
		FacebookLoginFlow.Login(new GameObject("signin"), new SharedActivityPopup(), (u, friends) => user = u, () => { }, () => { });
		Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
		Until(() => user != null);
		TurboNet.instance.ConnectUser(user);
		return user;
	}

	/// <summary>
	/// Takes a single optional poll source and has the same 300-frame limit and final assert as the
	/// other Until helper.
	/// </summary>
	internal static void Until(Func<bool> done, Pollable polled = null)
	{
		for (int i = 0; i < 300 && !done(); i++)
		{
			if (polled != null)
				polled.Poll();
			UnityEngine.Host.RunFrame();
		}
		Assert.True(done());
	}

	[Fact]
	public void AnUploadedAvatarIsWhatOthersGetUntilItIsCleared()
	{
		User me = SignInHere();
		try
		{
			var manager = new AvatarManager();
			bool uploaded = false, cleared = false;
			Avatar got = null;
			// The unusual 24x16 size lets the test recognise its own upload: width 24 on the
			// fetched texture shows that the upload came back.
			manager.UploadAvatar(new Texture2D(24, 16), () => uploaded = true, error => Assert.Fail(error));
			Until(() => uploaded, manager);
			manager.GetAvatar(new Profile { userId = me.userId }, a => got = a);
			Until(() => got != null, manager);
			Assert.True(got.hasChosenAvatar);
			Assert.Equal(24, got.texture.width);

			manager.ClearAvatar(() => cleared = true, error => Assert.Fail(error));
			Until(() => cleared, manager);
			got = null;
			manager.GetAvatar(new Profile { userId = me.userId }, a => got = a);
			Until(() => got != null, manager);
			// After clearing, the avatar still counts as chosen but has no texture.
			Assert.True(got.hasChosenAvatar);
			Assert.Null(got.texture);
		}
		finally
		{
			TurboNet.instance.DisconnectUser();
		}
	}

	[Fact]
	public void CareerProgressSyncKeepsTheBetterStatusOfEachTrack()
	{
		SignInHere();
		try
		{
			DivisionDescriptor novice = Divisions.instance.GetDivisionByFilename("novice");
			TrackDescriptor first = novice.tracks[0], second = novice.tracks[1];
			first.status = TrackDescriptor.Status.Aced;
			second.status = TrackDescriptor.Status.Unlocked;
			// The first sync records Aced and Unlocked.
			Sync();
			// A device that lost the first track's result, and raced the second meanwhile.
			first.status = TrackDescriptor.Status.Unlocked;
			second.status = TrackDescriptor.Status.Completed;
			Sync();
			// The merge keeps the better status of each track: Aced over Unlocked, and Completed
			// over Unlocked.
			Assert.Equal(TrackDescriptor.Status.Aced, first.status);
			Assert.Equal(TrackDescriptor.Status.Completed, second.status);
			// A worse local status (Locked) does not pull Completed down.
			second.status = TrackDescriptor.Status.Locked;
			Sync();
			Assert.Equal(TrackDescriptor.Status.Completed, second.status);
		}
		finally
		{
			TurboNet.instance.DisconnectUser();
		}
	}

	static void Sync()
	{
		bool done = false;
		// done is set only on success, and any failure fails the test with its status and message.
		ForcedSynchronization sync = Synchronizer.instance.ForceSynchronization(true, () => done = true, (status, message) => Assert.Fail(status + " " + message));
		Until(() => done, sync);
	}
}
