// Stand-in for the Twitter SDK wrapper: signs a local test identity in; statuses and requests reach no service.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TwitterSDK
{
	public static string userId { get; private set; }
	public static string screenName { get; private set; }
	public static string accessToken { get; private set; }

	public static bool IsLoggedIn()
	{
		return userId != null;
	}

	/// <summary>Starts the login; it completes with onSuccess on the returned flow's next Poll.</summary>
	public static TwitterSDKLogin Login(Action onSuccess, Action onCancel, Action<string> onFailure)
	{
		return new TwitterSDKLogin(onSuccess);
	}

	internal static void SignIn()
	{
		userId = "tw-local-user";
		screenName = "localrider";
		accessToken = "tw-token-" + Guid.NewGuid().ToString("N");
	}

	public static void Logout()
	{
		userId = screenName = accessToken = null;
	}

	public static void ForcePostStatusUpdate(string status)
	{
		if (!IsLoggedIn())
			Debug.LogWarning("TwitterSDK: not logged in, status dropped");
	}

	public static void PerformRequest(string method, string path, Dictionary<string, string> parameters)
	{
		if (!IsLoggedIn())
			Debug.LogWarning("TwitterSDK: not logged in, request dropped: " + path);
	}

	/// <summary>The native composer exists on iOS only.</summary>
	public static bool CanIOSUserTweet()
	{
		return Application.platform == RuntimePlatform.IPhonePlayer;
	}

	/// <summary>The user would send the composed text; no service receives it here.</summary>
	public static void ShowIOSTweetComposer(string message)
	{
	}
}

/// <summary>A login in progress; the caller polls it each frame.</summary>
public class TwitterSDKLogin
{
	Action onSuccess;

	public TwitterSDKLogin(Action onSuccess)
	{
		this.onSuccess = onSuccess;
	}

	public void Poll()
	{
		if (onSuccess == null)
			return;
		Action done = onSuccess;
		onSuccess = null;
		TwitterSDK.SignIn();
		done();
	}
}
