/*
 * xUnit tests of the achievement system, the pits rewards and the customize screen, run in two
 * ways. In-process tests change the shared singletons directly (AchievementSystem.instance,
 * PublicProfile.GetMe(), MonoSingleton instances), then call Host.RunFrames before reading
 * GameHost.Dump or clicking, so shown menus and popups get their frames first. Device.Start tests
 * instead pass a script of clicks, frame counts, typed text and dumps, and search the text it
 * returns. Two Device.Start calls on the same data folder act as a restart.
 */
using System;
using System.Collections.Generic;
using Achievements;
using UnityEngine;
using Xunit;

/// <summary>Achievements, the pits rewards and the customize screen.</summary>
public class AchievementTests : IDisposable
{
	/// <summary>Each in-process test starts from no saved achievements and no notification showing, and leaves none.</summary>
	public AchievementTests()
	{
		Device.Boot();
		// Setup reuses Dispose, so construction and teardown clear the same two singletons.
		Dispose();
	}

	public void Dispose()
	{
		// hasInstance is checked first so Dispose does not reach through instance, which, as the
		// save test below relies on, yields a fresh system after the old one is destroyed.
		if (AchievementSystem.hasInstance)
		{
			// Wipe runs while the instance still exists, before its object is destroyed.
			AchievementSystem.instance.Wipe();
			UnityEngine.Object.DestroyImmediate(AchievementSystem.instance.gameObject);
		}
		if (NotificationDisplay.hasInstance)
		{
			UnityEngine.Object.DestroyImmediate(NotificationDisplay.instance.gameObject);
		}
	}

	[Fact]
	public void FinishingAFirstRaceShowsItsAchievement()
	{
		// A race does not reach its finish line here yet, so the race end's own hook runs on the recorded result.
		TrackDescriptor track = Divisions.instance.currentDivision.tracks[0];
		// The track's status is saved and restored around the hook, so the shared division data
		// reads as before for later tests.
		TrackDescriptor.Status status = track.status;
		track.status = TrackDescriptor.Status.Completed;
		GameAchievements.CareerTrackFinished(true);
		track.status = status;
		// Two frames let the notification draw its labels before the dump is searched.
		Host.RunFrames(2);
		Assert.Contains("label title: Rookie\nlabel description: Finish a career track\n", GameHost.Dump());
	}

	[Fact]
	public void AnAchievementUnlocksOnceAllItsRequirementsHold()
	{
		AchievementSystem system = AchievementSystem.instance;
		// requirements[1] is the achievement's second requirement.
		Assert.False(system.GetAchievement("win_no_rockets").requirements[1].isFulfilled, "a variable never set does not hold");
		system.SetVariable("won", true);
		// With rocketsUsed at 2 the achievement stays locked. Setting it to 0 unlocks it with no
		// separate check call in between.
		system.SetVariable("rocketsUsed", 2);
		Assert.False(system.GetAchievement("win_no_rockets").unlocked);
		system.SetVariable("rocketsUsed", 0);
		Assert.True(system.GetAchievement("win_no_rockets").unlocked);
		// An unlock unlocks what requires it; a loaded whole number meets an int requirement.
		system.FromDictionary(new Dictionary<string, object> { { "variables", new Dictionary<string, object> { { "customize_bike_1_completed", true }, { "player_level", 3L } } } });
		// The unlock pass runs after loading, and the asserts read its result: a long 3 meets
		// player level 3 but not 5.
		system.FullUnlockCheck(DisplayMode.None);
		Assert.True(system.GetAchievement("pvpreward_number_plates").unlocked);
		Assert.True(system.GetAchievement("player_level_3").unlocked);
		Assert.False(system.GetAchievement("player_level_5").unlocked);
		// Without a type the value's own decides, and the operator defaults by type.
		var parsed = new MutableDictionary(new Dictionary<string, object> { { "n", 2.5 }, { "s", "x" } });
		// A double 2.5 with no type gives a float requirement using GreaterOrEquals. A string
		// gives Equals, and the type name "date" gives null.
		Assert.Equal(Operator.GreaterOrEquals, ((VariableRequirement<float>)Requirement.CreateVariableRequirement("v", parsed["n"], false, Operator.Invalid, null)).op);
		Assert.Equal(Operator.Equals, ((VariableRequirement<string>)Requirement.CreateVariableRequirement("v", parsed["s"], false, Operator.Invalid, null)).op);
		Assert.Null(Requirement.CreateVariableRequirement("v", parsed["s"], false, Operator.Invalid, "date"));
		// An empty set of loaded achievements throws.
		Assert.Throws<Exception>(() => GameAchievements.VerifyLoadedAchievements(new Dictionary<string, Achievement>()));
	}

	[Fact]
	public void MergeTakesWhatEachOperatorPrefersAndASaveKeepsTheOperators()
	{
		AchievementSystem system = AchievementSystem.instance;
		system.SetVariable("career_tracks_completed", 5);
		system.SetVariable("jam_reach_division", 3);
		system.SetVariable("nickname", "local");
		system.MarkVariableAsPersisting("nickname", MergeOperator.Newest);
		system.SetVariable("won", true);
		// Only the nickname is marked persisting locally. The remote adds a persisting entry for
		// rockets_won, a change time one day ahead for the nickname, and one unlocked achievement.
		var remote = new Dictionary<string, object>
		{
			{ "variables", new Dictionary<string, object> { { "career_tracks_completed", 9L }, { "jam_reach_division", 6L }, { "nickname", "remote" }, { "won", false } } },
			{ "persisting", new Dictionary<string, object> { { "nickname", "Newest" }, { "rockets_won", "Max" } } },
			{ "times", new Dictionary<string, object> { { "nickname", DateTime.UtcNow.AddDays(1).Ticks } } },
			{ "unlocked", new List<object> { "jam_win" } },
		};
		Assert.True(system.Merge(remote), "the local division is better, so the local copy goes up");
		// The remote 9 replaces the local 5, but the remote division 6 does not replace the local
		// 3. The nickname takes the remote value because its remote time is newer.
		Assert.Equal(9, system.GetVariable("career_tracks_completed", 0));
		Assert.Equal(3, system.GetVariable("jam_reach_division", 0));
		Assert.Equal("remote", system.GetVariable("nickname", ""));
		Assert.True(system.GetVariable("won", false), "a variable that does not persist is not merged");
		Assert.True(system.GetAchievement("jam_win").unlocked);
		// Merging the system's own dictionary reports nothing new.
		Assert.False(system.Merge(system.AsDictionary()), "nothing new for an account that holds the same");

		// Saving and then destroying the object makes the next instance read back what was saved.
		// The persisting operators, including rockets_won taken only from the remote, come back
		// with the merged values.
		system.Save();
		UnityEngine.Object.DestroyImmediate(system.gameObject);
		var persisting = (Dictionary<string, object>)AchievementSystem.instance.AsDictionary()["persisting"];
		Assert.Equal("Newest", persisting["nickname"]);
		Assert.Equal("Max", persisting["rockets_won"]);
		Assert.Equal(9, AchievementSystem.instance.GetVariable("career_tracks_completed", 0));
		Assert.True(AchievementSystem.instance.GetAchievement("jam_win").unlocked);
	}

	[Fact]
	public void ThePitsListTheRewardsWithWhatTheyTake()
	{
		// A fresh data folder starts with no rewards. The script dumps the pits list, then tries
		// to buy the black rims and dumps again, and the output must hold the failed purchase
		// message.
		string output = Device.Start(Device.NewDataFolder(), "click", "OnClickPits", "frames", "30", "dump", "click", "OnClickBuy", "pvpreward_black_rims", "frames", "30", "dump");
		Assert.Contains("label Label: Reach player level 10\nlabel nameLabel: Black Rims\n", output);
		Assert.Contains("label Label: Reach player level 15\nlabel nameLabel: Turbozilla\nlabel Label: Reach player level 10\n", output);
		Assert.Contains("Purchase failed for com.drasania.madskillsmotocross2.pvpreward.black_rims", output);
	}

	[Fact]
	public void TheLoadingScreenShowsWhatTheNextBikeTakes()
	{
		// Career is clicked twice, then division 0 and track 0, and the loading screen's labels
		// are dumped.
		string output = Device.Start(Device.NewDataFolder(), "click", "OnClickCareer", "frames", "30", "click", "OnClickCareer", "frames", "30", "click", "OnClickDivision", "0", "frames", "30", "click", "OnClickTrack", "0", "dump");
		Assert.Contains("label lblBikeNumber: #2\nlabel lblRequirements: Complete 3 career tracks\n", output);
	}

	[Fact]
	public void AnEarnedRewardIsWornAndTakenOffAndTheGoldenFrameIsOfferedOnce()
	{
		AchievementSystem system = AchievementSystem.instance;
		PlayerSkin skin = PublicProfile.GetMe().playerSkin;
		Achievement rims = system.GetAchievement("pvpreward_black_rims");
		// Unlocking with DisplayMode.None lets the reward be worn. Wearing the rims sets the front
		// wheel's group to 20, and toggling again restores it to the bike's own id.
		rims.Unlock(DisplayMode.None);
		PvPRewards.ToggleEquip(rims);
		Assert.True(PvPRewards.IsEquipped(rims));
		Assert.Equal(20, skin.bikeSkin.GetSkinPart(BikePart.FrontWheel).groupId);
		PvPRewards.ToggleEquip(rims);
		Assert.Equal(skin.bikeId, skin.bikeSkin.GetSkinPart(BikePart.FrontWheel).groupId);

		PopupSystem popups = MonoSingleton<PopupSystem>.instance;
		system.GetAchievement("golden_bike_frame").Unlock(DisplayMode.None);
		// The check offers the golden frame as a popup. After 30 frames the equip click wears it,
		// setting the bike part's group to 20.
		GoldenFrameUnlock.CheckAchievement(true);
		Host.RunFrames(30);
		Assert.True(GameHost.Click("OnClickEquip"));
		Host.RunFrames(30);
		Assert.Equal(20, skin.bikeSkin.GetSkinPart(BikePart.Bike).groupId);
		// A second check adds no popup, so the frame is offered once.
		GoldenFrameUnlock.CheckAchievement(true);
		Assert.True(popups.IsEmpty());
		// Toggling again takes the frame off, as the rims toggle above showed for a worn reward.
		PvPRewards.ToggleEquip(system.GetAchievement("golden_bike_frame"));
	}

	[Fact]
	public void ColoursAndPlateSurviveARestartAndALockedCategoryShowsItsPrice()
	{
		// Both runs share one data folder, so the second start loads the colours and plate the
		// first run left. Category 0 takes the two colours, and category 3 takes the typed plate
		// number.
		string data = Device.NewDataFolder();
		string first = Device.Start(data, "click", "OnClickCustomize", "frames", "10", "click", "OnClickCategoryButton", "0", "frames", "30",
			"click", "OnClickEquipColorRight", "D02020", "click", "OnClickEquipColorLeft", "2050D0", "frames", "10", "dump",
			"click", "OnClickBack", "frames", "30", "click", "OnClickCategoryButton", "3", "frames", "30", "type", "42\n", "frames", "10", "dump");
		Assert.Contains("label title: Fresh Paint\n", first);
		Assert.Contains("bike: Bike D02020, Body 2050D0, plate 42\n", first);
		// Category 1 is still locked in the second run, so opening it shows the buy popup with its
		// price.
		string second = Device.Start(data, "click", "OnClickCustomize", "frames", "10", "dump", "click", "OnClickCategoryButton", "1", "frames", "30", "dump");
		Assert.Contains("bike: Bike D02020, Body 2050D0, plate 42\n", second);
		Assert.Contains("PopupSystem: BuyCustomizeItemPopup\n", second);
		Assert.Contains("label title: Unlock pro colors\nlabel priceLabel: $1.99\n", second);
	}

	[Fact]
	public void TyreColoursAndEmojiPlatesWaitForTheirRewards()
	{
		MenuSystem menus = MonoSingleton<MenuSystem>.instance;
		CustomizeCharacter customize = menus.CreateMenu<CustomizeCharacter>("CustomizeCharacter");
		customize.Init();
		menus.Push(customize);
		Host.RunFrames(10);
		// Opening the locked tyre colours shows the buy popup. The test pops it before unlocking
		// the reward and opening the category again.
		customize.OpenCategory("tire colors", false);
		Host.RunFrames(10);
		Assert.Equal("BuyCustomizeItemPopup", MonoSingleton<PopupSystem>.instance.Peek().name);
		MonoSingleton<PopupSystem>.instance.Pop();
		AchievementSystem.instance.GetAchievement("pvpreward_tire_colors").Unlock(DisplayMode.None);
		customize.OpenCategory("tire colors", false);
		Host.RunFrames(2);
		Assert.True(GameHost.Click("OnClickEquipColorRight", "D02020"));
		Assert.True(GameHost.Click("OnClickEquipColorLeft", "FFFFFF"));
		BikeSkin skin = PublicProfile.GetMe().playerSkin.bikeSkin;
		// The right colour lands on the front wheel and the left on the rear, with the front
		// wheel's group set to 21.
		Assert.Equal(21, skin.GetSkinPart(BikePart.FrontWheel).groupId);
		Assert.Equal("D02020", ColorUtil.ColorToHex(skin.GetSkinPart(BikePart.FrontWheel).colors[0].color));
		Assert.Equal("FFFFFF", ColorUtil.ColorToHex(skin.GetSkinPart(BikePart.RearWheel).colors[0].color));
		AchievementSystem.instance.GetAchievement("pvpreward_emoji_plates").Unlock(DisplayMode.None);
		customize.OpenCategory("emoji plate", false);
		Host.RunFrames(2);
		// Emoji index 3 sets the plate text shown in the assert.
		Assert.True(GameHost.Click("OnClickEmojiEquip", "3"));
		Assert.Equal("[EMOJI]love", PublicProfile.GetMe().playerSkin.plateText);
		// The menu is popped and frames run so the screen closes before teardown.
		menus.Pop();
		Host.RunFrames(30);
	}
}
