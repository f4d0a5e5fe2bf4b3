using UnityEngine;

/// <summary>
/// PlayerPrefs has no bool; a bool is kept as the int 1 or 0.
/// </summary>
public static class PlayerPrefsUtil
{
	public static bool GetBool(string key, bool defaultValue = false)
	{
		return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
	}

	public static void SetBool(string key, bool value)
	{
		PlayerPrefs.SetInt(key, value ? 1 : 0);
	}
}
