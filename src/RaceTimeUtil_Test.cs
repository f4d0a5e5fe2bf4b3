/*
 * Checks that race times and their integer scores format identically, and that a zero time formats
 * as the fallback text and converts to a null score.
 */
using System;

using UnityEngine;

public class RaceTimeUtil_Test : SharpUnit.TestCase
{
	public RaceTimeUtil_Test() {}

	public override void SetUp()
	{
	}

	public override void TearDown()
	{
	}

	[SharpUnit.UnitTest]
	public void TestTimeToScoreConversion()
	{
		const int num = 1000;
		for (int i = 0; i < num; i++)
		{
			// After the cast to float, times step from about 61.01235 to 61.02234 in increments of
			// 0.00001, so many fractional values near one minute are tried.
			float testTime = (float)(61.0123456789 + (0.00001 * i));
			long? convertedScore = RaceTimeUtil.TimeToScore(testTime);
			String readableTime = RaceTimeUtil.FormatTime(testTime, "N/A");
			String readableScore = RaceTimeUtil.FormatScore(convertedScore, "N/A");
			if (readableTime != readableScore)
			{
				Debug.LogError("BAH");
				Debug.Log(readableTime + " : " + readableScore);
				Debug.Log(testTime + " : " + testTime);
				Debug.Log(convertedScore + " : " + convertedScore);
			}
			SharpUnit.Assert.Equal(readableTime, readableScore, "Conversion between Time and Score failed");
		}
	}

	[SharpUnit.UnitTest]
	public void TestFormatTimeWithZero()
	{
		const int num = 1000;
		for (int i = 0; i < num; i++)
		{
			// Every iteration uses 0, which FormatTime must render as the supplied fallback.
			float testTime = 0.0f;
			String result = RaceTimeUtil.FormatTime(testTime, "N/A");
			String expected = "N/A";
			SharpUnit.Assert.Equal(expected, result);
		}
	}

	[SharpUnit.UnitTest]
	public void TestTimeToScoreWithNullScore()
	{
		const int num = 1000;
		for (int i = 0; i < num; i++)
		{
			float testTime = 0.0f;
			long? readableTime = RaceTimeUtil.TimeToScore(testTime);
			SharpUnit.Assert.Null(readableTime);
		}
	}
}
