using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Time checks and the server's clock. The offset between the server's clock and this device's
/// is learnt from server replies (SetServerTime) and kept in PlayerPrefs, so later runs can use
/// it before the first reply; Load reads it back at start-up.
/// </summary>
public static class TimeUtil
{
	private const string offsetKey = "serverTimeOffsetTicks";

	private static TimeSpan? serverOffset;
	private static bool serverTimeKnownThisRun;

	public static void Load()
	{
		long ticks;
		string stored = PlayerPrefs.GetString(offsetKey, string.Empty);
		serverOffset = long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
			? new TimeSpan(ticks) : (TimeSpan?)null;
	}

	/// <summary>
	/// Records the server's current UTC time, as read from a server reply.
	/// </summary>
	public static void SetServerTime(DateTime serverUtcNow)
	{
		serverOffset = serverUtcNow.ToUniversalTime() - DateTime.UtcNow;
		serverTimeKnownThisRun = true;
		PlayerPrefs.SetString(offsetKey, serverOffset.Value.Ticks.ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// The server's UTC time when its offset is known (from this run or an earlier one), else the
	/// device's UTC time.
	/// </summary>
	public static DateTime serverTimeIfAvailable
	{
		get { return serverOffset.HasValue ? DateTime.UtcNow + serverOffset.Value : DateTime.UtcNow; }
	}

	/// <summary>
	/// The server's UTC time, or null until a server reply in this run has given it.
	/// </summary>
	public static DateTime? serverTimeAccurate
	{
		get { return serverTimeKnownThisRun ? DateTime.UtcNow + serverOffset.Value : (DateTime?)null; }
	}

	/// <summary>
	/// True while less than maxAge has passed from lastUpdate to now. A lastUpdate after now (the
	/// clock was set back) is never up to date.
	/// </summary>
	public static bool IsUpToDate(DateTime now, DateTime lastUpdate, TimeSpan maxAge)
	{
		return now >= lastUpdate && now - lastUpdate < maxAge;
	}

	public static bool IsUpToDate(DateTime now, DateTime lastUpdate, double maxAgeSeconds)
	{
		return IsUpToDate(now, lastUpdate, TimeSpan.FromSeconds(maxAgeSeconds));
	}
}
