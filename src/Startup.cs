/*
 * Sets up the game's services once, when this component wakes, and passes any exception from that
 * setup to Bailout.Bail. Initialize sets the initialized flag only after every step has succeeded,
 * so if a step throws, the flag stays false and a later call runs the whole sequence again.
 * OnApplicationPause does nothing while a purchase is in progress or before the deadline set by
 * DelaySavingOnPause. Otherwise, pausing saves achievements and flushes due analytics, and
 * resuming may refresh remote campaigns.
 */
using UnityEngine;

public class Startup : MonoBehaviour {
	/// <summary>
	/// Deadline measured in realtimeSinceStartup seconds; the default of zero never delays anything
	/// because real time is never below zero.
	/// </summary>
	private static float saveOnPauseTime = 0;

    public static bool initialized { get; private set; }
	public static bool started { get; private set; }

	public static void Initialize() {
		if(!initialized) {
            BugReportUtil.InitializeCrashReporting();

			SetUnknownAtlasQuality();

			// switch to using a simple json implementation instead of MiniJSON
            // since using MiniJSON on iOS creates a crash when trying to serialize an empty object or empty list.
            // details: http://stackoverflow.com/questions/11808512/monodevelop-cannot-inflate-given-byte-array-data
            Prime31.Json.useSimpleJson = true;

			GameCircleInit.Init();

			TimeUtil.Load();

			Platform.Awake ();

			MonoSingleton<Purchases>.EnsureExistance ();

			MonoSingleton<AchievementSystem>.EnsureExistance();

            // rethrow any exception that happened when loading achievements.
            if(MonoSingleton<AchievementSystem>.instance.exceptionWhileLoading != null) {
                // Throwing here leaves initialized false, and Awake hands the exception to
                // Bailout.
                throw MonoSingleton<AchievementSystem>.instance.exceptionWhileLoading;
            }

			Divisions.EnsureExistance ();

            MonoSingleton<GameSoundManager>.EnsureExistance();

			MonoSingleton<Analytics>.EnsureExistance (); 
			
			MonoSingleton<TurboNet>.instance.Initialize();

            // The username is stored only when a user with a non-empty name exists; otherwise any
            // earlier stored value is kept.
            if (MonoSingleton<TurboNet>.instance.user != null && !string.IsNullOrEmpty(MonoSingleton<TurboNet>.instance.user.username)) {
                PlayerPrefs.SetString("username", MonoSingleton<TurboNet>.instance.user.username);
                PlayerPrefs.Save();
            }
			
			MonoSingleton<PrivateProfile>.EnsureExistance ();
			
			MonoSingleton<Analytics>.instance.Track("Startup", null);
            GameAnalytics.Init();

			MonoSingleton<AdManager>.instance.Startup();

            // delete the social pictures if it exists.
            try {
                if(System.IO.Directory.Exists(Paths.SocialPicturesPathNoCreate)) {
                    System.IO.Directory.Delete(Paths.SocialPicturesPathNoCreate, recursive: true);
                }
            }
            catch(System.Exception ex) {
                Debug.LogException(ex);
            }

            MonoSingleton<DynamicPerspective>.EnsureExistance();

            DebugSettings.instance.Startup();

            MonoSingleton<Purchases>.instance.UnlockPurchasedCustomizeItemAchievements();

			initialized = true;
		}
	}

	void Awake() {
		try {
			Initialize ();
		}
		catch(System.Exception ex) {
			Bailout.Bail(ex);
		}
	}

	/// <summary>
	/// Example: calling this with 5 at real time 10 makes pause events ignored until 15. Each call
	/// replaces the earlier deadline, even with a shorter one.
	/// </summary>
	public static void DelaySavingOnPause(float seconds) {
		saveOnPauseTime = Time.realtimeSinceStartup + seconds;
	}

	void OnApplicationPause(bool pause) {
		if(MonoSingleton<Purchases>.hasInstance && MonoSingleton<Purchases>.instance.isPurchaseInProgress) {
			// don't mess with anything when a purchase is in progress.
			return;
		}
		
		if(Time.realtimeSinceStartup < Startup.saveOnPauseTime) {
			// if this is startup and there is a save sleep command, don't dirty a save.
			return;
		}

		if(pause) {
			MonoSingleton<AchievementSystem>.instance.SaveIfDirty();

            if(GameAnalytics.IsTimeToUpdateSessionUserProperties()) {
                GameAnalytics.UpdateSessionUserProperties();
            }

            if(MonoSingleton<Analytics>.instance.IsTimeToSendSwrveEvents()) {
                MonoSingleton<Analytics>.instance.SendSwrveEvents();
            }
		} else {
            // The refresh on resume runs only outside low-resource mode, when Analytics exists and
            // its timer says a refresh is due.
            if(!MonoSingleton<TurboNet>.instance.useLowResources
            && MonoSingleton<Analytics>.hasInstance
            && MonoSingleton<Analytics>.instance.IsTimeToRefreshSwrveResourcesAndCampaigns())
                MonoSingleton<Analytics>.instance.RefreshSwrveResourcesAndCampaigns();
		}
	}

	void Start() {
		// If Initialize failed, started stays false.
		if(!initialized) {
			return;
		}
		try {
			if(!started) {
				started = true;
			}
		}
		catch(System.Exception ex) {
			Bailout.Bail(ex);
		}
	}

	public static void SetUnknownAtlasQuality() {
	}
}
