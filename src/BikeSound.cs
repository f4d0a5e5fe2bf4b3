using System.IO;
using UnityEngine;

/// <summary>
/// The race sounds of the bike the camera follows: its engine, an FMOOD event whose layer
/// cross-fades engine loops along the revs, and the rider's shout when the rider crashes.
/// </summary>
public class BikeSound
{
	/// <summary>
	/// Stored as a byte in replays; 0 (Male) is what files from before voices read as.
	/// </summary>
	public enum RiderVoice
	{
		Male,
		Female
	}

	/// <summary>Sound definitions under the content folder; the event "engine" has parameters "rpm" and "load".</summary>
	const string projectFile = "Sounds/bike.xml";

	GameSoundManager manager;
	AudioSource voiceSource;
	GameSoundManager.Sound crashShout;
	FMOOD.Event engineEvent;
	FMOOD.EventParameter rpmParameter;
	FMOOD.EventParameter loadParameter;
	bool wasCrashed;

	public BikeSound(GameSoundManager manager)
	{
		this.manager = manager;
		voiceSource = manager.gameObject.AddComponent<AudioSource>();
	}

	/// <summary>
	/// Readies the sounds for a race. The engine event is loaded and started on the first race and
	/// kept after. The recorder is not needed: the throttle the replay revs with is recorded by
	/// PlayerBike.SoundController.
	/// </summary>
	public void Setup(ReplayRecorder bikeRecorder)
	{
		wasCrashed = false;
		if (engineEvent != null)
		{
			return;
		}
		string path = Path.Combine(Paths.AppContentDataPath, projectFile);
		if (!File.Exists(path))
		{
			Debug.LogError("engine sounds (" + path + ") do not exist");
			return;
		}
		engineEvent = FMOOD.EventProject.Load(path).GetEvent("engine");
		rpmParameter = engineEvent.GetParameter("rpm");
		loadParameter = engineEvent.GetParameter("load");
		engineEvent.Start(manager.gameObject);
		SetEngineVolume(0f, 0f);
	}

	/// <summary>
	/// Picks the shout of the given voice ("Sounds/rider_crash_male" or "..._female").
	/// </summary>
	public void SetVoice(RiderVoice voice)
	{
		manager.PreloadEffect("rider_crash_" + voice.ToString().ToLowerInvariant(), ref crashShout);
	}

	/// <summary>
	/// Every frame: the engine follows the revs, load, loudness and side of the followed bike's
	/// engine, silent outside a race or while race sounds are off; the shout plays once per crash.
	/// </summary>
	public void UpdateSounds()
	{
		GameSystem game = MonoSingleton<GameSystem>.hasInstance ? MonoSingleton<GameSystem>.instance : null;
		Bike bike = game != null && game.isLevelLoaded && game.bikeCamera != null ? game.bikeCamera.bikeToFollow : null;
		bool audible = bike != null && manager.isRaceSoundEnabled;

		if (engineEvent != null)
		{
			Engine engine = bike != null ? bike.engine : null;
			if (engine != null)
			{
				rpmParameter.value = engine.RPM / Engine.maxRPM;
				loadParameter.value = engine.load;
			}
			bool engineOn = audible && engine != null && DebugSettings.instance.engineSound;
			SetEngineVolume(engineOn ? engine.volume : 0f, engine != null ? engine.curveVariance : 0f);
			engineEvent.Update();
		}

		bool crashed = bike != null && bike.hasCrashed;
		if (crashed && !wasCrashed && audible)
		{
			manager.PlayEffect(voiceSource, crashShout, 1f, 0f, 1f);
		}
		wasCrashed = crashed;
	}

	void SetEngineVolume(float volume, float pan)
	{
		for (int i = 0; i < engineEvent.layers.Count; ++i)
		{
			engineEvent.layers[i].volume = volume;
			engineEvent.layers[i].pan = pan;
		}
	}
}
