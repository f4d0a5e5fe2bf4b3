/*
 * Group-filtered logging: calls compile away unless TURBO_DEBUG_LOG is defined, and otherwise
 * print only when the group exactly matches an entry in DebugSettings.instance.logGroups.
 */
using System.Diagnostics;
using UnityEngine;

public class DebugLog : MonoBehaviour
{   
	[Conditional("TURBO_DEBUG_LOG")]
    public static void Log(string group,string message)
	{
		if( IsGroupEnabled(group) )
		{
			UnityEngine.Debug.Log(message);
		}
	}

	[Conditional("TURBO_DEBUG_LOG")]
	public static void LogWarning(string group,string message)
	{
		if( IsGroupEnabled(group) )
		{
			UnityEngine.Debug.LogWarning(message);
		}
	}
		
	private static bool IsGroupEnabled(string group)
	{
		string[] logGroups = DebugSettings.instance.logGroups;
		for(int i = 0;i < logGroups.Length;i++)
		{
			if( logGroups[i] == group )
			{
				return true;
			}
		}

		return false;
	}
}
