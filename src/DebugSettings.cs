/*
 * Holds developer tuning and debug switches as public fields on one MonoBehaviour that stays alive
 * across scene loads. The instance getter creates it on first access through ClearAllSettings.
 * ClearAllSettings destroys any existing object and builds a fresh GameObject, so every field
 * returns to its initializer value. Group attributes tag fields with a category name and add no
 * behaviour in this class; fields without one belong to no group. hasInstance lets callers check
 * for the object without creating it, and Destroy removes it.
 */
using UnityEngine;
using System;

// Add all new properties to the right group, create new group if necessary.
// At the end of the file you find the list of groups.

public class DebugSettings : MonoBehaviour
{
	/// <summary>
	/// Editor asset path of the settings prefab, inside the Resources folder.
	/// </summary>
	public const string PrefabPath = "Assets/Resources/DebugSettings.prefab";

	// Can be used for overriding quality.
	public OverrideQuality graphicQualityOverride = OverrideQuality.DontOverride;

	/// <summary>
	/// HideInInspector only hides the field in the Unity inspector. The field stays public and
	/// serialized, so code can still set it.
	/// </summary>
	[HideInInspector]
	public string startTrack = string.Empty;

	[DebugSettings.Group( "Game" )]
	public GameSystem.GameMode gameMode = GameSystem.GameMode.Career;

	/// <summary>
	/// The -1 default has every bit set, so bits 0, 1 and 2 all read as set.
	/// </summary>
	[DebugSettings.Group( "Game" )]
	public int bikeClass = -1; // bitfield for bike class index [0,2] - career, practice, arcade

	[HideInInspector]
	public string environment = string.Empty;

	[DebugSettings.Group( "Debug" )]
	public bool useRawUserFiles = false;

	[DebugSettings.Group( "Skins" )]
	public bool editableBikeSkins = false;

	[DebugSettings.Group( "Game" )]
	public bool showBikeSkeleton = false;

	[DebugSettings.Group( "Game" )]
	public bool showOpponentArrowGizmo = false;

	[DebugSettings.Group( "Game" )]
	public bool saveAllReplays = false;

	[DebugSettings.Group( "TurboNet" )]
	public string turbonetUrl = string.Empty;

	[DebugSettings.Group( "TurboNet" )]
	public string turbonetGame = "madskillsmotocross2-release";

	[DebugSettings.Group( "Game" )]
	public float winAfterTime = 0f;

	[DebugSettings.Group( "Game" )]
	public float loseAfterTime = 0f;

	[DebugSettings.Group( "Purchases" )]
	public bool freeInAppPurchases = false;

	[DebugSettings.Group( "Career" )]
	public bool alwaysUnlockNextDivision = false;

	[DebugSettings.Group( "Career" )]
	public bool unlockAllTracks = false;

	[DebugSettings.Group( "Career" )]
	public bool downloadOpponentsOnCompletedTracks = false;

	[DebugSettings.Group( "Career" )]
	public bool normalHumanOpponent = false;

	[DebugSettings.Group( "Career" )]
	public bool aceHumanOpponent = false;

	[DebugSettings.Group( "Career" )]
	public float myNormalizedRank = -1f;

	[DebugSettings.Group( "Debug" )]
	public float menuAnimationSpeed = 1f;

	[DebugSettings.Group("Debug")]
	public float timeScale = 1f;

	[DebugSettings.Group("Debug")]
	public bool showPositionDiffs = false;

	[DebugSettings.Group("Debug")]
	public bool drawRestartDebugLines = false;

	[DebugSettings.Group("Debug")]
	public bool drawCameraDebugLines = false;

	[DebugSettings.Group("Debug")]
	public bool showRidersLeftSide = true;

	/// <summary>
	/// Starts as an empty array rather than null, so it can be iterated without a null check.
	/// </summary>
	[DebugSettings.Group( "Debug" )]
	public string[] logGroups = new string[0];

	/// <summary>
	/// This field and the two below have no Group attribute, so they belong to no group.
	/// </summary>
	public bool verboseTwitterLogging = false;

	public bool insertLeaderboardFacebookTestData = false;

	public bool insertLeaderboardTwitterTestData = false;

	[DebugSettings.Group("Debug")]
	public bool changeTimescale = false;

	[DebugSettings.Group("Debug")]
	public bool drawSpriteAABB = false;

	[DebugSettings.Group("HUD")]
	public bool diagonalControls = false;

	[DebugSettings.Group("HUD")]
	public float dpi = 0f;

	[DebugSettings.Group("Debug")]
	public bool printLoadedTextures = false;

	// Things to try out when working on leaderboards show rank gui
	[DebugSettings.Group( "TurboNet" )]
	public bool dummyFollowings = false;

	[DebugSettings.Group( "TurboNet" )]
	public string facebookAccessToken = string.Empty;

	[DebugSettings.Group( "TurboNet" )]
	public bool httpBadResponseBody = false;

	[DebugSettings.Group( "TurboNet" )]
	public bool httpResponse500 = false;

	[DebugSettings.Group( "TurboNet" )]
	public bool turboNetPollingEnabled = true;

	[DebugSettings.Group( "TurboNet" )]
	public float httpFailureRate = 0f;

	[DebugSettings.Group( "TurboNet" )]
	public float httpDelay = 0;

	[DebugSettings.Group( "TurboNet" )]
	public bool autoLogin = true;

	[DebugSettings.Group( "TurboNet" )]
	public bool syncWithTurboCloud = true;

	public bool debugAssetBundleLoading = false;

	public bool useLocalAssetBundle = false;

	[DebugSettings.Group( "Jam" )]
	public bool forcePremium = false;

	[DebugSettings.Group( "Jam" )]
	public bool alwaysRegisterForEvents = false;

	[DebugSettings.Group( "Debug" )]
	public string gameServicesPlayerId = "testare1";

	//Unlock next locked bike from UI
	public bool unlockNextBike = false;

	public bool verboseSwrveLog = false;

	/// <summary>
	/// Defaults to null, unlike the string fields above that start as string.Empty.
	/// </summary>
	public string unlockAchievement = null;

	[DebugSettings.Group( "Sound" )]
	public float throttleInAirForSecounds = 0.5f;

	[DebugSettings.Group( "Sound" )]
	public bool engineSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool wheelsSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool wheelCrunchSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool riderArgsSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool riderImpactSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool bikeJumpSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool bikeImpactSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool bikeRocketSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool windSound = true;

	[DebugSettings.Group( "Sound" )]
	public bool ambientBackgroundSound = true;

	[DebugSettings.Group( "Sound" )]
	public float windVolume = 0.25f;

	[DebugSettings.Group( "Sound" )]
	public float bikeJumpVolume = 0.5f;

	[DebugSettings.Group( "Sound" )]
	public float engineVolume = 0.75f;

	[DebugSettings.Group( "Sound" )]
	public float ambientBackgroundVolume = 0.75f;

	[DebugSettings.Group( "Sound" )]
	public float menuWhooshVolume = 1f;

	[DebugSettings.Group( "Sound" )]
	public float menuClickVolume = 1f;

	[DebugSettings.Group( "Purchases" )]
	public bool testDeferredPurchases = false;

	[DebugSettings.Group( "Game" )]
	public bool alwaysShowDesertRV = false;

	[DebugSettings.Group( "PvP" )]
	public int pvpTimeAdded = 0;

	[DebugSettings.Group( "PvP" )]
	public int pvpTimeUsed = 0;

	[DebugSettings.Group( "PvP" )]
	public bool levelUpButton = false;

	[DebugSettings.Group( "Sound" )]
	public bool drawEngineSliders = false;

	[DebugSettings.Group( "Sound" )]
	public bool showSoundToggler = false;

	[DebugSettings.Group( "Sound" )]
	public float windCalmTime = 0f;

	[DebugSettings.Group( "Debug" )]
	public bool infiniteLeaderboards = false;

	[DebugSettings.Group( "Localization" )]
	public bool overrideLanguage = false;

	/// <summary>
	/// Read back through languageCode at the end of the class.
	/// </summary>
	[DebugSettings.Group( "Localization" )]
	public SystemLanguage language = SystemLanguage.English;

	[DebugSettings.Group( "Localization" )]
	public bool keyboardSwitchLanguage = false;

	[DebugSettings.Group( "Screen Record" )]
	public bool recordMovie = false;

	[DebugSettings.Group( "Screen Record" )]
	public bool saveWatchedReplays = false;

	[DebugSettings.Group( "Screen Record" )]
	public bool screenshotMode = false;

	[DebugSettings.Group( "Screen Record" )]
	public bool landscapeScreenshot = false;

	[DebugSettings.Group( "Screen Record" )]
	public int screenshotSuperSize = 1;

	public bool hideBikes = false;

	public bool keyboardHidesButtons = false;

	[DebugSettings.Group( "Advertisement" )]
	public bool alwaysShowAds = false;

	[DebugSettings.Group( "Advertisement" )]
	public string adManager = string.Empty;

	[DebugSettings.Group( "Advertisement" )]
	public bool userSelectsAdManagers = false;

	[DebugSettings.Group( "Advertisement" )]
	public bool activateAllAdLocations = false;

	public bool useMouseAsDynamicPerspectiveInput = false;

	[HideInInspector]
	public string playerSkin;

	[HideInInspector]
	public string opponentSkin;

	[HideInInspector]
	public ScriptEditedType scriptEditedResponse = ScriptEditedType.Stop;

	// Things from TurboNet settings
	[DebugSettings.Group( "TurboNet" )]
	public string currentUserId;

	[DebugSettings.Group( "TurboNet" )]
	public string currentPassword;

	[DebugSettings.Group( "TurboNet" )]
	public string storedUserId;

	[DebugSettings.Group( "TurboNet" )]
	public string storedPassword;

	/// <summary>
	/// Stores only the name given where it is applied; for example, Group("Sound") sets group to
	/// "Sound". Without an AttributeUsage it may be applied to any target, at most once per member.
	/// </summary>
	public class GroupAttribute : System.Attribute
	{
		public string group;

		public GroupAttribute( string group )
		{
			this.group = group;
		}
	};

	/// <summary>
	/// DontOverride is the first member, so it is the default value 0, which graphicQualityOverride
	/// also starts with.
	/// </summary>
	public enum OverrideQuality
	{
		DontOverride,
		High,
		Medium,
		Low,
	}

	/// <summary>
	/// Choices for scriptEditedResponse, whose initial value is Stop.
	/// </summary>
	public enum ScriptEditedType
	{
		DoNothing,
		Stop,
		StopAndRestart,
	}

	/// <summary>
	/// Compared with Unity's overloaded ==, so a destroyed component reads as null, and the getter
	/// then builds a new one.
	/// </summary>
	private static DebugSettings m_instance;

	public static DebugSettings instance
	{
		get
		{
			//It should contain something sine Destroy is always followed by CreateIfNotExist
			if( m_instance == null )
				ClearAllSettings();

			return m_instance;
		}
	}

	/// <summary>
	/// Checks for the object without the getter's side effect of creating it.
	/// </summary>
	public static bool hasInstance
	{
		get { return m_instance != null; }
	}

	/// <summary>
	/// Destroys before creating, so two DebugSettings objects never coexist. The new component
	/// starts from field initializers, which discards every changed value.
	/// </summary>
	public static void ClearAllSettings()
	{
		Destroy();

		var debugSettings = new GameObject();
		m_instance = debugSettings.AddComponent<DebugSettings>();
		m_instance.Init();
	}

	/// <summary>
	/// DontDestroyOnLoad keeps the object, and so its settings, through scene changes. The object
	/// is named DebugSettings in the hierarchy.
	/// </summary>
	void Init()
	{
		gameObject.name = "DebugSettings";
		DontDestroyOnLoad( gameObject );
	}

	public void Startup()
	{
	}

	/// <summary>
	/// DestroyImmediate removes the object at once rather than at frame end, so ClearAllSettings
	/// can create the replacement straight after. Clearing m_instance makes the getter rebuild on
	/// its next access.
	/// </summary>
	public static void Destroy()
	{
		if( m_instance != null )
		{
			DestroyImmediate( m_instance.gameObject );
			m_instance = null;
		}
	}

	// Common method to unlock next bike
	[System.Diagnostics.Conditional( "TURBO_DEBUG" )]
	public void UnlockNextBike()
	{
		// Calls to this method compile only when TURBO_DEBUG is defined. It tries achievements
		// bike1 to bike9 in order, unlocks the first one that exists and is still locked without
		// display, then stops. If none qualify, nothing changes. Example: with bike1 unlocked and
		// bike2 locked, bike2 is unlocked and bike3 is untouched.
		int i = 1;
		Achievements.Achievement ach = null;
		for( ; i < 10; ++i )
		{
			ach = AchievementSystem.instance.GetAchievement( "bike" + i );
			if( ach != null && ach.unlocked == false )
			{
				ach.Unlock( Achievements.DisplayMode.None );
				break;
			}
		}
	}

	/// <summary>
	/// Converts language on every read and does not check overrideLanguage.
	/// </summary>
	public LanguageCode languageCode
	{
		get { return Language.LanguageNameToCode( language ); }
	}
}
