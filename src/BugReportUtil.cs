/*
 * Collects error reports and sends them two ways: to the game server as a "sendbugreport" request
 * carrying the message plus account, build and device details, and to Unity crash reporting
 * through private CrashReporting members reached by reflection. The public SendReport overloads
 * turn a StackTrace or Exception into text, unescape the message, apply a per-id sampling chance
 * to the server send, then forward to crash reporting. Crash reporting is set up lazily, once per
 * run, and skipped in the editor. ReportIfNull and LogCallback feed crash reporting directly,
 * ReportIfNull at most once per variable name.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using UnityEngine.CrashLog;
using System.Reflection;


public static class BugReportUtil
{
	/// <summary>
	/// True only while SendToUnityPerf runs; LogCallback forwards errors only inside that window.
	/// </summary>
	private static bool logErrorsToUnityPerf = false;
	/// <summary>
	/// Set once CrashReporting.Init has returned and never cleared.
	/// </summary>
	private static bool crashReportingInitialized = false;

	/// <summary>
	/// Names already reported by ReportIfNull, so each name is sent at most once per run.
	/// </summary>
	private static HashSet<string> reportedVariables = new HashSet<string>();

	public static void SendReport(string id,string message, System.Diagnostics.StackTrace trace,string returnEmail=null)
	{
		string stackTrace = trace.ToString();
		SendReport(id,message,stackTrace,returnEmail);
	}

	public static void SendReport(string id,string message, System.Exception exception,string returnEmail=null)
	{
		string stackTrace = exception.ToString();
		SendReport(id,message,stackTrace,returnEmail);
	}

	/// <summary>
	/// Shared tail of both public overloads. The server send may be dropped by sampling, but the
	/// crash-reporting send after it runs on every call.
	/// </summary>
	private static void SendReport(string id,string message,string stackTrace,string returnEmail)
	{
		// Unescaping first gives both destinations the same text.
		message = FormatMessage(message);

		string fullMessage = message + "\n" + stackTrace;
		SendReport(id,fullMessage,returnEmail);

		SendToUnityPerf(message,stackTrace);
	}

	/// <summary>
	/// Turns literal two-character escapes into real characters: the text a\nb (backslash, n)
	/// becomes a, newline, b, and backslash-quote becomes a quote.
	/// </summary>
	private static string FormatMessage(string message)
	{
		message = message.Replace("\\n", "\n");
		message = message.Replace("\\r", "\r");
		message = message.Replace("\\t", "\t");
		message = message.Replace("\\\"", "\"");

		return message;
	}

	private const bool shouldReportToUnityPerfFromEditor = false;

	public static void ReportIfNull(System.Object obj,string variableName)
	{
		if( obj == null && !reportedVariables.Contains(variableName) )
		{
			// Skipping one frame leaves out ReportIfNull itself, so the trace starts at the
			// caller; true adds file and line info where available.
			System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace( 1 , true);
			SendToUnityPerf("Variable "+variableName+" is null",stackTrace.ToString());

			reportedVariables.Add(variableName);
		}
	}

	/// <summary>
	/// User fields appear only for an authenticated session; every other value is read fresh on
	/// each call, with most numeric and boolean device values stored as strings.
	/// </summary>
	public static Dictionary<string,object> BuildBugReportParameters( string id, string message ,string returnEmail = null)
	{
		Dictionary<string,object> parameters = new Dictionary<string, object>();
		parameters["id"] = id;
		parameters["message"] = message;
		parameters["returnEmail"] = returnEmail;

		string releaseConfiguration = "release";
		parameters["config"] = releaseConfiguration;

		if( MonoSingleton<TurboNet>.instance.IsAuthenticated() )
		{
			parameters["userId"] = MonoSingleton<TurboNet>.instance.user.userId;
			parameters["username"] = MonoSingleton<TurboNet>.instance.user.username;
			parameters["name"] = MonoSingleton<TurboNet>.instance.user.name;
		}

		parameters["version"] = Game.version;
		parameters["androidVersionCode"] = Game.androidVersionCode;

		parameters["deviceModel"] = SystemInfo.deviceModel;

		parameters["operatingSystem"] = SystemInfo.operatingSystem;

		parameters["screen"] = Screen.width + "x" + Screen.height + " (" + Platform.dpi + " dpi)";
		// QualitySettings.names is indexed by the current level, giving the level's name rather
		// than its number.
		parameters["qualityLevel"] = QualitySettings.names[QualitySettings.GetQualityLevel()];

		parameters["graphicsShaderLevel"] = SystemInfo.graphicsShaderLevel.ToString();
		parameters["graphicsDeviceName"] = SystemInfo.graphicsDeviceName;
		parameters["graphicsDeviceID"] = SystemInfo.graphicsDeviceID.ToString();
		parameters["graphicsDeviceVendor"] = SystemInfo.graphicsDeviceVendor;
		parameters["graphicsDeviceVendorID"] = SystemInfo.graphicsDeviceVendorID.ToString();
		parameters["graphicsDeviceVersion"] = SystemInfo.graphicsDeviceVersion;
		parameters["graphicsMemorySize"] = SystemInfo.graphicsMemorySize.ToString();
		parameters["graphicsPixelFillrate"] = SystemInfo.graphicsPixelFillrate.ToString();
		parameters["maxTextureSize"] = SystemInfo.maxTextureSize.ToString();
		parameters["npotSupport"] = SystemInfo.npotSupport.ToString();
		parameters["processorCount"] = SystemInfo.processorCount.ToString();
		parameters["processorType"] = SystemInfo.processorType;
		parameters["supportedRenderTargetCount"] = SystemInfo.supportedRenderTargetCount.ToString();
		parameters["supportsAccelerometer"] = SystemInfo.supportsAccelerometer.ToString();
		parameters["supportsComputeShaders"] = SystemInfo.supportsComputeShaders.ToString();
		parameters["supportsGyroscope"] = SystemInfo.supportsGyroscope.ToString();
		parameters["supportsImageEffects"] = SystemInfo.supportsImageEffects.ToString();
		parameters["supportsInstancing"] = SystemInfo.supportsInstancing.ToString();
		parameters["supportsLocationService"] = SystemInfo.supportsLocationService.ToString();
		parameters["supportsRenderTextures"] = SystemInfo.supportsRenderTextures.ToString();
		parameters["supportsRenderToCubemap"] = SystemInfo.supportsRenderToCubemap.ToString();
		parameters["supportsShadows"] = SystemInfo.supportsShadows.ToString();
		parameters["supportsSparseTextures"] = SystemInfo.supportsSparseTextures.ToString();
		parameters["supportsShadows"] = SystemInfo.supportsStencil.ToString();
		parameters["supportsVertexPrograms"] = SystemInfo.supportsVertexPrograms.ToString();
		parameters["supportsVibration"] = SystemInfo.supportsVibration.ToString();
		parameters["systemMemorySize"] = SystemInfo.systemMemorySize.ToString();

		return parameters;
	}

	private static void SendReport(string id,string message,string returnEmail = null)
	{
		// Per-id sampling: with chance 0.25 any roll above 0.25 drops the report, so about one in
		// four is sent; a chance of 1 or more always sends and a negative chance never does.
		float chance = GameABTests.GetSendBugReportChance(id);
		if( chance < UnityEngine.Random.Range(0.0f,1.0f) )
		{
			return;
		}

		Dictionary<string,object> parameters = BuildBugReportParameters( id, message , returnEmail );

		bool shouldSend = true;
		if(shouldSend)
		{
			// Each report gets its own client, polled until the response arrives; the callback
			// stops polling whether or not the request succeeded.
			Client client = MonoSingleton<TurboNet>.instance.InstantiateClient();
			client.SendRequest("sendbugreport",parameters,delegate(IDictionary<string,object> responseData,bool success,ResponseStatus status) {
				MonoSingleton<TurboNet>.instance.StopPollingClient(client);
			});
			MonoSingleton<TurboNet>.instance.PollClient(client);
		}
	}

	public static void ShowDefaultAlert()
	{
		string title = "Oops! Something went wrong.";

		string message = string.Empty;
		message += "Please close and restart the game. If the problem persists we recommend that you reinstall the game.\n\n";

		// && short-circuits, so instance is read only when hasInstance is true.
		if( MonoSingleton<TurboNet>.hasInstance && MonoSingleton<TurboNet>.instance.IsAuthenticated() )
		{
			message += "All your progress is saved online and will be restored when logging in to the same account again.\n";
		}
		else
		{
			message += "All your progress will be saved online if you log in to our Multiplayer section. Please log in before reinstalling the game if you don't want to lose your progress.";
		}

		Alert.Show(title,message,Alert.Type.Ok);
	}

	public static void SendToUnityPerf(string message,string stackTrace)
	{
		logErrorsToUnityPerf = true;

		// Every disk-full error is reduced to one fixed message with no stack trace, so these
		// reports all carry identical text.
		if( message.StartsWith("IOException: Disk full") )
		{
			message = "IOException: Disk full";
			stackTrace = string.Empty;
		}

		try
		{
			// Returning inside try still runs finally, so the flag is cleared in the editor too.
			if(Application.isEditor)
			{
				return;
			}

			InitializeCrashReporting();

			// Reaches a private static field and method of CrashReporting by name; if either is
			// absent, the resulting exception is caught below and logged.
			FieldInfo handlerField = typeof(CrashReporting).GetField("s_CrashHandler",BindingFlags.Static|BindingFlags.NonPublic);
			object handler = handlerField.GetValue(null);

			if(handler != null)
			{
				MethodInfo mi = typeof(CrashReporting).GetMethod("Log", BindingFlags.Static|BindingFlags.NonPublic);
				mi.Invoke(null,new object[] {"Error: " + message, stackTrace, LogType.Exception});
			}
		}
		catch(System.Exception e)
		{
			Debug.LogError("couldn't send log info to Unity Perf: " + e.ToString());
		}
		finally
		{
			logErrorsToUnityPerf = false;
		}
	}

	public static void InitializeCrashReporting()
	{
		if( crashReportingInitialized )
		{
			return;
		}

		if(Application.isEditor)
		{
			return;
		}

		// Init receives the saved username, or a fixed fallback string when none is stored,
		// together with the game version.
		string userId = PlayerPrefs.GetString("username","__unknown_user__");
		string version = Game.version;
		CrashReporting.Init("YOUR_CRASH_REPORTING_APP_ID",version,userId);

		// Set only after Init returns, so an Init that throws is retried on the next call.
		crashReportingInitialized = true;
	}

	/// <summary>
	/// Passes on only Exception and Error entries, and only while logErrorsToUnityPerf is set.
	/// </summary>
	static void LogCallback(string logString, string stackTrace, LogType type)
	{
		if( type == LogType.Exception || type == LogType.Error)
		{
			if( logErrorsToUnityPerf )
			{
				SendToUnityPerf(logString,stackTrace);
			}
		}
	}
}
