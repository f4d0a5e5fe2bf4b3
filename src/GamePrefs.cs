using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Small facts the game remembers between runs, kept in PlayerPrefs. Setting a value does not
/// write it to disk; Save does.
/// </summary>
public static class GamePrefs
{
	public static bool hasSetLanguage
	{
		get { return PlayerPrefsUtil.GetBool("hasSetLanguage"); }
		set { PlayerPrefsUtil.SetBool("hasSetLanguage", value); }
	}

	public static bool didTryGooglePlaySignIn
	{
		get { return PlayerPrefsUtil.GetBool("didTryGooglePlaySignIn"); }
		set { PlayerPrefsUtil.SetBool("didTryGooglePlaySignIn", value); }
	}

	public static bool isFacebookLiked
	{
		get { return PlayerPrefsUtil.GetBool("isFacebookLiked"); }
		set { PlayerPrefsUtil.SetBool("isFacebookLiked", value); }
	}

	public static bool isTwitterFollowed
	{
		get { return PlayerPrefsUtil.GetBool("isTwitterFollowed"); }
		set { PlayerPrefsUtil.SetBool("isTwitterFollowed", value); }
	}

	public static int winStreak
	{
		get { return PlayerPrefs.GetInt("winStreak", 0); }
		set { PlayerPrefs.SetInt("winStreak", value); }
	}

	public static int loseStreak
	{
		get { return PlayerPrefs.GetInt("loseStreak", 0); }
		set { PlayerPrefs.SetInt("loseStreak", value); }
	}

	public static int analyticsPremiumRoundsLeft
	{
		get { return PlayerPrefs.GetInt("analyticsPremiumRoundsLeft", 0); }
		set { PlayerPrefs.SetInt("analyticsPremiumRoundsLeft", value); }
	}

	/// <summary>
	/// Round number of the last jam round entered; -1 before the first.
	/// </summary>
	public static int lastEnteredJamRound
	{
		get { return PlayerPrefs.GetInt("lastEnteredJamRound", -1); }
		set { PlayerPrefs.SetInt("lastEnteredJamRound", value); }
	}

	public static int numRocketVideosWatched
	{
		get { return PlayerPrefs.GetInt("numRocketVideosWatched", 0); }
		set { PlayerPrefs.SetInt("numRocketVideosWatched", value); }
	}

	/// <summary>
	/// UTC time of the last rewarded rocket video; DateTime.MinValue when none was watched.
	/// </summary>
	public static DateTime lastRocketVideoTime
	{
		get
		{
			long ticks;
			string stored = PlayerPrefs.GetString("lastRocketVideoTime", string.Empty);
			return long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
				? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
		}
		set { PlayerPrefs.SetString("lastRocketVideoTime", value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)); }
	}

	/// <summary>
	/// Facebook friends count; null until the player has connected Facebook.
	/// </summary>
	public static int? numFacebookFriends
	{
		get { return GetOptionalInt("numFacebookFriends"); }
		set { SetOptionalInt("numFacebookFriends", value); }
	}

	/// <summary>
	/// Twitter followers count; null until the player has connected Twitter.
	/// </summary>
	public static int? numTwitterFollowers
	{
		get { return GetOptionalInt("numTwitterFollowers"); }
		set { SetOptionalInt("numTwitterFollowers", value); }
	}

	/// <summary>
	/// The ad day of the last shown ad and how many ads were shown on it; 0 and 0 when none was.
	/// </summary>
	public static void GetNumAdsDuringDay(out int day, out int numAds)
	{
		day = PlayerPrefs.GetInt("adDay", 0);
		numAds = PlayerPrefs.GetInt("numAdsDuringDay", 0);
	}

	public static void SetNumAdsDuringDay(int day, int numAds)
	{
		PlayerPrefs.SetInt("adDay", day);
		PlayerPrefs.SetInt("numAdsDuringDay", numAds);
	}

	public static void Save()
	{
		PlayerPrefs.Save();
	}

	private static int? GetOptionalInt(string key)
	{
		int value;
		return int.TryParse(PlayerPrefs.GetString(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
			? value : (int?)null;
	}

	private static void SetOptionalInt(string key, int? value)
	{
		PlayerPrefs.SetString(key, value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
	}
}
