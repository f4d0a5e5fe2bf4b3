using System;

/// <summary>
/// Race times are seconds as float; leaderboard scores are the same time in units of 10
/// microseconds as long (61.01234 s is 6101234). Both are shown as m:ss.fff, and a time is always
/// shown through its score, so a time and its score read the same.
/// </summary>
public static class RaceTimeUtil
{
	private const double scoreUnitsPerSecond = 100000.0;
	private const long scoreUnitsPerMillisecond = 100;

	/// <summary>
	/// A finished race has a positive, finite time; 0 or null means no time.
	/// </summary>
	public static bool IsValid(float? time)
	{
		return time.HasValue && time.Value > 0f && !float.IsNaN(time.Value) && !float.IsInfinity(time.Value);
	}

	/// <summary>
	/// The score for a time, or null for an invalid time.
	/// </summary>
	public static long? TimeToScore(float? time)
	{
		if (!IsValid(time))
		{
			return null;
		}
		return (long)Math.Round(time.Value * scoreUnitsPerSecond);
	}

	public static string FormatTime(float? time, string invalidText = "N/A")
	{
		return FormatScore(TimeToScore(time), invalidText);
	}

	/// <summary>
	/// Minutes, seconds and milliseconds (truncated), e.g. 1:01.012; invalidText for a null or
	/// non-positive score.
	/// </summary>
	public static string FormatScore(long? score, string invalidText = "N/A")
	{
		if (!score.HasValue || score.Value <= 0)
		{
			return invalidText;
		}
		long milliseconds = score.Value / scoreUnitsPerMillisecond;
		long minutes = milliseconds / 60000;
		long seconds = milliseconds / 1000 % 60;
		return string.Format("{0}:{1:00}.{2:000}", minutes, seconds, milliseconds % 1000);
	}
}
