// Stand-in for the Unity engine's performance-reporting CrashReporting (keeps the reports it is sent; sends nothing).
using System.Collections.Generic;

namespace UnityEngine.CrashLog
{
	public static class CrashReporting
	{
		class CrashHandler
		{
			public string appId, version, userId;
			public readonly List<string> reports = new List<string>();
		}

		// Read through reflection by the game, as the engine keeps it non-public.
		static CrashHandler s_CrashHandler;

		public static void Init(string cloudProjectId, string appVersion, string appUserId) => s_CrashHandler = new CrashHandler { appId = cloudProjectId, version = appVersion, userId = appUserId };

		static void Log(string message, string stackTrace, LogType type)
		{
			if (s_CrashHandler != null)
			{
				s_CrashHandler.reports.Add(type + ": " + message + "\n" + stackTrace);
			}
		}
	}
}
