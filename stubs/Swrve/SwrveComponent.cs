// Stand-in for the Swrve analytics SDK's SwrveComponent, SwrveConfig and SwrveLog.
using Swrve.Messaging;
using UnityEngine;

public class SwrveComponent : MonoBehaviour
{
	public static SwrveComponent Instance;

	public SwrveSDK SDK;
	public SwrveConfig Config = new SwrveConfig();
	public bool InitialiseOnStart;

	void Awake()
	{
		Instance = this;
		SDK = new SwrveSDK();
	}

	public void Init(int appId, string apiKey)
	{
		SDK.Init(appId, apiKey, Config);
	}

	void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
		}
	}
}

public class SwrveConfig
{
	public string AppVersion;
	public string UserId;
	public int MaxBufferChars = 262144;
	public SwrveOrientation Orientation = SwrveOrientation.Both;
	public bool PushNotificationEnabled;
	public string GCMSenderId;
	public bool AutoDownloadCampaignsAndResources = true;
	public string GCMPushNotificationTitle;
}

public static class SwrveLog
{
	// When set, the SDK logs every event it is sent.
	public static bool Verbose;

	internal static void Log(string message)
	{
		if (Verbose)
		{
			Debug.Log("Swrve: " + message);
		}
	}
}
