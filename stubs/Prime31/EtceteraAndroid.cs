// Stand-in for Prime31's EtceteraAndroid local notifications: keeps the scheduled ones until cancelled.
using System;
using System.Collections.Generic;

public static class EtceteraAndroid
{
	public class ScheduledNotification
	{
		public DateTime fireTime;
		public string title;
		public string subtitle;
		public string tickerText;
		public string extraData;
	}

	public static readonly Dictionary<int, ScheduledNotification> scheduled = new Dictionary<int, ScheduledNotification>();
	static int lastRequestCode;

	/// <summary>Returns the notification's request code: the one given, or a new one for -1.</summary>
	public static int scheduleNotification(long secondsFromNow, string title, string subtitle, string tickerText, string extraData, int requestCode = -1)
	{
		if (requestCode == -1)
			requestCode = ++lastRequestCode;
		scheduled[requestCode] = new ScheduledNotification { fireTime = DateTime.Now.AddSeconds(secondsFromNow), title = title, subtitle = subtitle, tickerText = tickerText, extraData = extraData };
		return requestCode;
	}

	public static void cancelNotification(int requestCode)
	{
		scheduled.Remove(requestCode);
	}
}
