using System;
using UnityEngine;

/// <summary>
/// Unique ids. deviceID is made once per installation and kept in PlayerPrefs.
/// </summary>
public static class UUID
{
	private const string deviceIdKey = "deviceUUID";

	public static string Generate()
	{
		return Guid.NewGuid().ToString();
	}

	public static string deviceID
	{
		get
		{
			string id = PlayerPrefs.GetString(deviceIdKey, string.Empty);
			if (string.IsNullOrEmpty(id))
			{
				id = Generate();
				PlayerPrefs.SetString(deviceIdKey, id);
				PlayerPrefs.Save();
			}
			return id;
		}
	}
}
