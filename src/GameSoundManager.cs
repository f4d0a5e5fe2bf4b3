/*
 * Keeps one persistent set of audio sources for ambience, start gate, race end and menu sounds,
 * plus a bike sound helper. PreloadEffect fills Sound holders either at once from built-in
 * resources or asynchronously from a .wav in the app content folder. Update polls those downloads
 * each frame, puts a loaded ambient clip in place, applies the mute rules and fades the ambient
 * volume in. ResetSounds and SetupRaceSounds prepare a race, and the Play methods start single
 * clips on their sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class GameSoundManager : MonoSingleton<GameSoundManager> {
    public BikeSound bikeSound;

    AudioSource backgroundAmbient;
    string backgroundAmbientFile;
    public float masterVolume { get; private set; }
    Sound backgroundAmbientId;
    float backgroundAmbientDefaultGain = 0.7f;
    float backgroundAmbientStartGain = 0;
    bool backgroundAmbientStartFadeDone;
    float backgroundAmbientStartFade = 0;
    bool playedEndRace;

    AudioSource startGate;
    Sound startGateId;

	AudioSource menuWhoosh;
	Sound menuWhooshId;

    AudioSource menuClick;
    Sound menuClickId;

    Sound menuBuyId;

	public bool muteRaceSounds { private get; set; }
	public bool adIsShowing { private get; set; }
	public bool isRaceSoundEnabled { get { return Config.instance.enableSound && !muteRaceSounds && !adIsShowing; } }
    AudioSource endRace;

    public Sound raceWonId;
    public Sound raceLostId;

    /// <summary>
    /// Holds sounds whose WWW download is still running; UpdateDownloads removes each one once it
    /// finishes or fails.
    /// </summary>
    List<Sound> asyncLoadedSounds = new List<Sound>();

    protected override void Init() {
        var audioListener = gameObject.AddComponent<AudioListener>();
        audioListener.enabled = true;

        bikeSound = new BikeSound(this);
        backgroundAmbient = gameObject.AddComponent<AudioSource>();
        startGate = gameObject.AddComponent<AudioSource>();
        endRace = gameObject.AddComponent<AudioSource>();

        menuWhoosh = gameObject.AddComponent<AudioSource>();
        PreloadEffect("menu_whoosh", ref menuWhooshId);

        menuClick = gameObject.AddComponent<AudioSource>();
        PreloadEffect("menu_click", ref menuClickId);
        PreloadEffect("menu_buy", ref menuBuyId);

        // Keeps this object and its sources alive across scene loads.
        DontDestroyOnLoad(gameObject);
    }

    private void UpdateDownloads(){
        for(int i = 0; i < asyncLoadedSounds.Count; i++){
            var downloadedSound = asyncLoadedSounds[i];
            bool isDone = downloadedSound.downloadWWW.isDone;
            bool hasError = !string.IsNullOrEmpty(downloadedSound.downloadWWW.error);
            // A finished or failed download leaves the list. The callback runs only on success,
            // with the clip already set.
            if(isDone || hasError){
                if(isDone && !hasError){
                    downloadedSound.clip = downloadedSound.downloadWWW.GetAudioClip(false);
                    if(downloadedSound.downloadComplete != null)
                        downloadedSound.downloadComplete(downloadedSound);
                }
                if(hasError){
                    Debug.LogError(downloadedSound.downloadWWW.error);
                }
                downloadedSound.downloadWWW = null;
                // This is a swap-remove: the last entry moves into slot i, and i steps back so the
                // moved entry is checked next. For example, [A,B,C] with A done becomes [C,B], and
                // C is checked at index 0. List order is not kept.
                asyncLoadedSounds[i--] = asyncLoadedSounds.Last();
                asyncLoadedSounds.RemoveAt(asyncLoadedSounds.Count - 1);
            }
        }
    }

    public void ResetSounds() {
        playedEndRace = false;
        backgroundAmbientStartGain = 0;
        backgroundAmbientStartFadeDone = false;
        backgroundAmbientStartFade = 0;
    }

    public void SetupAmbientSound(string ambientSound) {
        bool enableBackgroundAmbient = DebugSettings.instance.ambientBackgroundSound;
        // A null name clears the ambience with an empty Sound and a null clip.
        if (ambientSound == null) {
            backgroundAmbientFile = null;
            backgroundAmbientId = new Sound();
            backgroundAmbient.clip = backgroundAmbientId.clip;
        } else {
            var tAmbientSoundFile = "amb_" + ambientSound;
            // The sound reloads only when a different ambient file is asked for.
            if (tAmbientSoundFile != backgroundAmbientFile) {
                backgroundAmbientFile = tAmbientSoundFile;
                // The callback may run now or in a later frame. It starts the loop at volume 0,
                // and the debug flag it uses is the value read when setup ran, not when loading
                // finishes.
                PreloadEffect(backgroundAmbientFile, ref backgroundAmbientId, sound => {
                    backgroundAmbient.clip = sound.clip;
                    backgroundAmbient.loop = true;
                    backgroundAmbient.volume = 0f;
                    masterVolume = 0.2f;
                    if (enableBackgroundAmbient) {
                        backgroundAmbient.Play();
                    }
                });
                // The id is still null only when nothing could be loaded and no Sound was held
                // before. An empty Sound keeps later clip checks from meeting null.
                if (backgroundAmbientId == null) {
                    Debug.LogError("ambient sound (" + backgroundAmbientFile + ") does not exist");
                    backgroundAmbientId = new Sound();
                }
            }
        }
    }

    public void SetupRaceSounds(MutableDictionary environmentInfo, ReplayRecorder bikeRecorder) {
		bikeSound.Setup(bikeRecorder);
        var ambientSound = (string)environmentInfo["ambientSound"];
        SetupAmbientSound(ambientSound);
        PreloadEffect("start_gate", ref startGateId);
        PreloadEffect("lose", ref raceLostId);
        PreloadEffect("win", ref raceWonId);
    }

    public void PlayOpenStartGate() {
        if (isRaceSoundEnabled) {
            if(DebugSettings.instance.engineSound) {
                PlayEffect(startGate, startGateId, 1f, 0, 1f);
            }
        }
    }

	public void PlayMenuWoosh() {
		PlayEffect(menuWhoosh, menuWhooshId, 1f, 0, DebugSettings.instance.menuWhooshVolume);
	}

    public void PlayMenuBuy() {
        // This shares the whoosh source, so a buy sound replaces a whoosh that is still playing.
        PlayEffect(menuWhoosh, menuBuyId, 1f, 0, 1f);
    }

    public void PlayMenuClick() {
        // The own click clip plays only when SystemSound.PlayClick returns false.
        if (!SystemSound.PlayClick())
            PlayEffect(menuClick, menuClickId, 1f, 0, DebugSettings.instance.menuClickVolume);
    }

    public void PlayRaceLost() {
        if (playedEndRace) return;
        // Only the first win or loss sound plays, until ResetSounds clears the flag.
        playedEndRace = true;
		PlayEffect(endRace, raceLostId, 1f, 0, 1f);
    }

    public void PlayRaceWon() {
        if (playedEndRace) return;
        playedEndRace = true;
        PlayEffect(endRace, raceWonId, 1f, 0, 1f);
    }

    void Update() {
        bool isMenu = !MonoSingleton<GameSystem>.hasInstance;
        float dt = Time.deltaTime;

        UpdateDownloads();

        //set game manager sounds up
        if(MonoSingleton<GameSystem>.hasInstance) {
            if(MonoSingleton<GameSystem>.instance.isLevelLoaded) {
                // Once a level is loaded, an ambient clip that finished loading is put on the
                // source if nothing else set one.
                if(backgroundAmbient.clip == null) {
                    if(backgroundAmbientId.clip != null) {
                        backgroundAmbient.clip = backgroundAmbientId.clip;
                    }
                }
            }
        }

        // Unlike isRaceSoundEnabled, this ignores muteRaceSounds in the menu, that is, whenever no
        // GameSystem instance exists.
        bool enableSound = Config.instance.enableSound && (!muteRaceSounds || isMenu) && !adIsShowing;
        backgroundAmbient.mute = !enableSound;

        if (bikeSound != null) bikeSound.UpdateSounds();

        if (!backgroundAmbientStartFadeDone) {
            backgroundAmbientStartFade += dt;
            float dstGain;
            // The fade lasts one second. Halfway through, with a start gain of 0, the gain is
            // Lerp(0, 0.7, 0.5) = 0.35, which is then scaled by the debug ambient volume and by
            // 0.125 in the menu.
            if (backgroundAmbientStartFade < 1) {
                float fade = backgroundAmbientStartFade / 1;
                dstGain = Mathf.Lerp(backgroundAmbientStartGain, backgroundAmbientDefaultGain, fade);
            } else {
                // After the fade, Update stops setting the ambient volume until ResetSounds
                // restarts the fade.
                backgroundAmbientStartFadeDone = true;
                dstGain = backgroundAmbientDefaultGain;
            }
            masterVolume = dstGain;
            if (backgroundAmbient) {
                float volume = dstGain * DebugSettings.instance.ambientBackgroundVolume;
                if (isMenu) {
                    volume *= 0.125f;
                }
                backgroundAmbient.volume = volume;
            }
        }
    }

    public void PreloadEffect(string name, ref Sound sound, Action<Sound> callbackOnLoad = null) {
        if(sound != null && sound.clip != null && name.Equals(sound.name)) { 
            return;
        }
        var fullName = "Sounds/" + name;
        string url = Path.Combine(Paths.AppContentDataUri.ToString(), fullName + ".wav");
        string filePath = Path.Combine(Paths.AppContentDataPath, fullName + ".wav");
        // A .wav in the content folder takes priority over built-in resources. Without it, the
        // clip comes synchronously from Resources, and when that fails the passed sound is left
        // unchanged.
        bool loadFromBuiltInContent = !File.Exists(filePath);
        if(loadFromBuiltInContent) {
            var builtInSound = Resources.Load(fullName) as AudioClip;
            if(builtInSound != null) {
                sound = new Sound();
                sound.clip = builtInSound;
                sound.downloadComplete = callbackOnLoad;
                if(sound.downloadComplete != null)
                    sound.downloadComplete(sound);
            }
            return;
        }
        // With a content file, sound is replaced at once by an empty holder whose clip arrives
        // later through UpdateDownloads.
        sound = new Sound();
        sound.downloadComplete = callbackOnLoad;
        sound.downloadWWW = new WWW(url);
        asyncLoadedSounds.Add(sound);
    }

    public void PlayEffect(AudioSource source, Sound sound, float pitch, float pan, float gain) {
        if (!Config.instance.enableSound)
            return;

        // Each missing piece is reported, and the call ends without touching the source.
        if (source == null) {
            BugReportUtil.ReportIfNull(source, "source");
            return;
        }
        if(sound == null) {
            BugReportUtil.ReportIfNull(sound, "sound");
            return;
        }
        if(sound.clip == null) {
            BugReportUtil.ReportIfNull(sound.clip, "sound.clip");
            return;
        }
        source.clip = sound.clip;
        source.pitch = pitch;
        source.panStereo = pan;
        source.volume = gain;
        source.Play();
    }

    /// <summary>
    /// Holds a clip, its pending download and the callback that runs when loading completes.
    /// </summary>
    [Serializable]
    public class Sound {
        public AudioClip clip;
        public string name;
        public WWW downloadWWW;
        public Action<Sound> downloadComplete;
    }
}
