/*
 * Checks the game's sound manager through the AudioSources on it, picked by clip name prefix: a
 * scripted career win is compared against its logged sound order, an ad shown mid-race must
 * silence the engine and ambient until it closes, an environment's ambient must loop and fade in,
 * and the bike's engine event must mix its loops by rpm and load. The engine world is shared and
 * static, so each test puts back inputs, flags and scenes in finally blocks or at its end.
 */
using System.IO;
using System.Linq;
using ChartboostSDK;
using UnityEngine;
using Xunit;

/// <summary>Sound: what a won race plays, race sounds muted by an ad, the ambient of an environment, the engine's sound definition.</summary>
public class SoundTests
{
	static GameSoundManager Sounds => MonoSingleton<GameSoundManager>.instance;

	/// <summary>
	/// Includes sources that are not playing, and a prefix such as "engine" covers all engine loops
	/// at once, so summing their volume gives the total engine loudness.
	/// </summary>
	static AudioSource[] Playing(string clipPrefix)
	{
		return Sounds.GetComponents<AudioSource>().Where(s => s.clip != null && s.clip.name.StartsWith(clipPrefix)).ToArray();
	}

	[Fact]
	public void AWonRacePlaysTheClicksWhooshesStartGateEngineAndWin()
	{
		string output = Device.Start(Device.NewDataFolder(), "click", "OnClickCareer", "frames", "30", "click", "OnClickCareer", "frames", "30",
			"click", "OnClickDivision", "0", "frames", "30", "click", "OnClickTrack", "0", "frames", "200",
			"hold", "Accelerate", "600", "hold", "Accelerate+LeanRight", "40", "hold", "Accelerate", "350", "frames", "120", "dump", "sounds");
		Assert.Contains("label lblResultText: You won!\n", output);
		// Each of the four menu clicks logs a whoosh then a click; the race adds engine, ambient
		// and start gate, then the results whoosh and the win.
		Assert.Contains("sounds: menu_whoosh, menu_click, menu_whoosh, menu_click, menu_whoosh, menu_click, menu_whoosh, menu_click, engine_low, engine_low, amb_mountain, start_gate, engine_mid, engine_high, menu_whoosh, win\n", output);
	}

	[Fact]
	public void AnAdMutesTheRaceSounds()
	{
		Device.Boot();
		while (SceneLoader.isLoading)
			Host.RunFrame();
		// The ad is loaded in the menu: races stop preloading.
		Chartboost.fillForTest = true;
		AdsAnalyticsTests.AdConfig("Race Results Career");
		var viewer = Object.FindObjectOfType<Chartboost>();
		GameSystem.StartLevel(GameSystem.GameMode.Career, Divisions.instance.divisions[0].firstTrack, new GameSystemSettings());
		Host.RunFrames(200);
		Input.SetButton("Accelerate", true);
		try
		{
			// Single throws if more than one ambient source exists, so this also checks there is
			// exactly one.
			Assert.True(Playing("engine").Sum(s => s.volume) > 0 && !Playing("amb_").Single().mute);
			Assert.True(MonoSingleton<AdManager>.instance.ShowAd("Race Results Career"));
			// The viewer keeps watching for a frame (the stand-in closes an ad in its next Update).
			viewer.enabled = false;
			Host.RunFrame();
			Assert.True(Playing("engine").Sum(s => s.volume) == 0 && Playing("amb_").Single().mute);
			viewer.enabled = true;
			// Once re-enabled, the viewer closes the ad and the sounds come back within three
			// frames.
			Host.RunFrames(3);
			Assert.True(Playing("engine").Sum(s => s.volume) > 0 && !Playing("amb_").Single().mute);
		}
		finally
		{
			// This cleanup runs even after a failed assert, because later tests reuse the same
			// engine.
			Input.SetButton("Accelerate", false);
			viewer.enabled = true;
			Chartboost.fillForTest = false;
			AdsAnalyticsTests.Remote("ads");
			RaceResults.ExitToMenu();
			Host.RunFrames(60);
		}
	}

	[Fact]
	public void TheAmbientIsTheEnvironmentsAndFadesIn()
	{
		Device.Boot();
		var before = Playing("amb_").SingleOrDefault()?.clip.name;
		Sounds.SetupRaceSounds(new MutableDictionary(Path.Combine(Paths.AppContentDataPath, "Environments", "desert.json")), null);
		Sounds.ResetSounds();
		Host.RunFrames(30);
		var ambient = Playing("amb_desert").Single();
		Assert.True(ambient.isPlaying && ambient.loop);
		// In menus the ambient plays at an eighth of the race's volume.
		float full = 0.7f * DebugSettings.instance.ambientBackgroundVolume / 8;
		// Thirty frames in, the fade is halfway; with a volume setting of 1, full is 0.7 / 8 =
		// 0.0875 and half is 0.04375.
		Assert.Equal(full / 2, ambient.volume, 4);
		Host.RunFrames(31);
		Assert.Equal(full, ambient.volume, 4);
		// Brings back the ambient that was playing before, or passes null if none was.
		Sounds.SetupAmbientSound(before?.Substring("amb_".Length));
	}

	[Fact]
	public void TheEngineDefinitionCrossFadesItsLoopsAlongTheRevs()
	{
		Device.Boot();
		var engine = FMOOD.EventProject.Load(Path.Combine(Paths.AppContentDataPath, "Sounds", "bike.xml")).GetEvent("engine");
		var go = new GameObject("Engine sound");
		engine.Start(go);
		var sources = go.GetComponents<AudioSource>();
		// The query is lazy, so these states are set and read one after another only when ToArray
		// runs in the assertion.
		var states = new[] { (0.2f, 0f), (0.4f, 1f), (0.9f, 0.5f) }.Select(((float rpm, float load) p) =>
		{
			engine.GetParameter("rpm").value = p.rpm;
			engine.GetParameter("load").value = p.load;
			engine.Update();
			return string.Join(" ", sources.Where(s => s.isPlaying).Select(s => s.clip.name + " " + s.volume.ToString("0.00")));
		});
		// The load envelope goes from 0.6 idle to 1 at full throttle; low and mid overlap from 0.35 to 0.45.
		Assert.Equal(new[] { "engine_low 0.60", "engine_low 0.50 engine_mid 0.50", "engine_high 0.80" }, states.ToArray());
		Object.Destroy(go);
	}
}
