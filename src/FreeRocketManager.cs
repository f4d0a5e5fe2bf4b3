/*
 * Grants one free rocket per calendar day and one more per day for a win, and stores the day of
 * year of each last grant in a zipped dictionary under the documents path. State is static and is
 * loaded lazily on first use. Each grant updates its day, adds the rocket through Purchases and
 * saves it, shows a notification and then writes the days back.
 */
using System;
using System.IO;
using UnityEngine;

public static class FreeRocketManager {
    private static void Load() {
        // This flag is set before any branch so that the Save call below does not call Load again.
        loaded = true;
        zipPath = Path.Combine(Paths.DocumentsPath, "frm.msm2");
        if(File.Exists(zipPath)) {
            try {
                using(var reader = File.OpenRead(zipPath)) {
                    using(var writer = new MemoryStream()) {
                        // A failed unpack is only logged. Reading on may then throw, and the catch
                        // below logs that, so any day not yet read keeps its previous value.
                        if(!ZipUtil.UnpackFile(fileName, reader, writer, false)) {
                            Debug.LogError("Failed to extract: "+fileName);
                        }
                        writer.Seek(0, SeekOrigin.Begin);
                        MutableDictionary dict = new MutableDictionary(writer);
                        dailyFreeRocketDayOfYear = (int)dict["dailyFreeRocketDayOfYear"];
                        dailyWinRocketDayOfYear = (int) dict["dailyWinRocketDayOfYear"];
                    }
                }
            } catch(Exception e) {
                Debug.LogException(e);
            }
        } else {
            // With no file, today's free rocket counts as already granted. The win day 0 matches
            // no real day of year, so the first win grants a rocket.
            int curDayOfYear = DateTime.UtcNow.DayOfYear;
            dailyFreeRocketDayOfYear = curDayOfYear;
            dailyWinRocketDayOfYear = 0;
            Save();
        }
    }

    private static void Save() {
        if(!loaded) {
            Load();
        }

        try {
            MutableDictionary dict = new MutableDictionary();
            dict["dailyFreeRocketDayOfYear"] = dailyFreeRocketDayOfYear;
            dict["dailyWinRocketDayOfYear"] = dailyWinRocketDayOfYear;
            var json = dict.Serialize();
            using (var mem = new MemoryStream())
            {
                var writer = new StreamWriter(mem);
                writer.Write(json);
                // Flushing pushes the JSON into mem before it is rewound for packing.
                writer.Flush();
                mem.Seek(0, SeekOrigin.Begin);
                // Create truncates, so a shorter archive leaves no old trailing bytes in the file.
                using (var outfile = File.Create( zipPath ))
                {
                    if (!ZipUtil.PackFile(fileName, mem, outfile))
                    {
                        Debug.LogError ("Failed to pack file: " + fileName);
                    }
                }
            }

        } catch(Exception e) {
            Debug.LogException(e);
        }
    }

    public static void TryGetDailyFreeRocket() {
        if(!GameABTests.dailyRocketEnabled) {
            return;
        }

        if(!loaded) {
            Load();
        }
        // The time starts at -1, so the first grant of a session is never blocked. After a grant,
        // any call within 600 seconds of real time returns early.
        if(lastRewardTimeSinceStartupForDaily > 0f && (Time.realtimeSinceStartup - lastRewardTimeSinceStartupForDaily < 600f)) {
           return; //Prevents the situation when alerts are shown in neverending loop
        }
        int curDayOfYear = DateTime.UtcNow.DayOfYear;
        // Any change of day of year counts as a new day: if the last grant was on day 45 and today
        // is day 46, a rocket is granted again.
        if(curDayOfYear != dailyFreeRocketDayOfYear) {
            dailyFreeRocketDayOfYear = DateTime.UtcNow.DayOfYear;
            MonoSingleton<Purchases>.instance.AddFreeRockets(1, "daily_rocket");
            MonoSingleton<Purchases>.instance.Save();
            Show(Language.GetTranslatedText("FREEROCKETMANAGER_DAILYROCKET"), Language.GetTranslatedText("FREEROCKETMANAGER_YOUEARNED1ROCKET"));
            lastRewardTimeSinceStartupForDaily = Time.realtimeSinceStartup;
            Save();
        }
    }

    public static void TryGetDailyWinRocket() {
        if(!GameABTests.dailyRocketWinEnabled) {
            return;
        }

        if(!loaded) {
            Load();
        }
        int curDayOfYear = DateTime.UtcNow.DayOfYear;
        // Unlike the daily rocket, no cooldown applies here.
        if(curDayOfYear != dailyWinRocketDayOfYear) {
            dailyWinRocketDayOfYear = DateTime.UtcNow.DayOfYear;
            MonoSingleton<Purchases>.instance.AddFreeRockets(1, "daily_win");
            MonoSingleton<Purchases>.instance.Save();
            Show(Language.GetTranslatedText("FREEROCKETMANAGER_DAILYWIN"), Language.GetTranslatedText("FREEROCKETMANAGER_YOUEARNED1ROCKET"));
            Save();
        }
    }

    private static void Show(string text, string subText) {
         MonoSingleton<NotificationDisplay>.instance.ShowDailyRocket(text, subText);
    }

    private static int dailyFreeRocketDayOfYear;
    private static int dailyWinRocketDayOfYear;
    private static bool loaded = false;
    private static float lastRewardTimeSinceStartupForDaily = -1f;
    private static string zipPath;
    private static readonly string fileName = "frm.json";
}
