/*
 * Schedules local notifications through the Android plugin and keeps their handles, so CancelAll
 * can cancel all those scheduled since the last cancel. Errors are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.iOS;

public static class LocalNotification
{
    private static List<int> handles = new List<int>();

	public static void Schedule(DateTime when, string text, string action = "")
	{
        try
        {
            // Times at or before now are dropped. The delay is at least 10 s: 3 s ahead becomes
            // 10, and 2 minutes ahead stays 120.
            if (when > DateTime.Now)
            {
                int delay = Mathf.Max((int)(when - DateTime.Now).TotalSeconds, 10);
                handles.Add(EtceteraAndroid.scheduleNotification(/*seconds:*/delay, "Mad Skills Motocross 2", text, text, action, -1));
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
	}

	public static void ClearBadge()
	{
        try
        {
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
	}

    public static void CancelAll()
    {
        try
        {
            foreach (int handle in handles)
            {
                EtceteraAndroid.cancelNotification(handle);
            }
            // If any cancel throws, the list is not cleared, so its handles stay for the next
            // CancelAll.
            handles.Clear();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}
