using UnityEngine;

public static class Game
{
    public const string name = "Mad Skills Motocross 2";

    public static string version = Game.majorGameVersion + "." + Game.minorGameVersion + "." + Game.buildGameVersion;
    public static string storeId = "com.drasania.MadSkillsMotocross2";
    public static readonly string versionCodename = "Party Monster";
    public static readonly int androidVersionCode = 660; // Store/Platform release version

    public const string turboNetGameRelease = "madskillsmotocross2-release";
    public const string turboNetGameDebug = "madskillsmotocross2-debug";
    public const AndroidPlatform androidPlatform = AndroidPlatform.Google;

    public const byte majorGameVersion = 2;
    public const byte minorGameVersion = 3;
    public const short buildGameVersion = 2;

    public const int gameVersionCombined = majorGameVersion * 0x1000000 + minorGameVersion * 0x10000 + buildGameVersion;

    public static string highresBundleVersion
    {
        get
        {
#if TEST
            return testHighresBundleVersion;
#else
            return releaseHighresBundleVersion;
#endif
        }
    }

    public static string extraBundlesVersion
    {
        get
        {
#if TEST
            return testExtraBundlesVersion;
#else
            return releaseExtraBundlesVersion;
#endif
        }
    }
    public const string releaseHighresBundleVersion = "release-2.3.1-rc-1";
    public const string releaseExtraBundlesVersion = "extra-007";
    public const string testHighresBundleVersion = "46";
    public const string testExtraBundlesVersion = "extra-007";

    public enum AndroidPlatform
    {
        Google,
        Amazon
    }

    public static string GetBuildText() { return "Version " + version; }

    public const string facebookPageId = "FACEBOOK_PAGE_ID";
    public const string gumblerAppId = "GUMBLER_APP_ID";

    public const string twitterHashtag = "#madskillsmx2";
    public const string twitterDownloadLink = "download.example/game";
}
