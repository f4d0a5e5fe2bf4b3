// Stand-in for the Twitter SDK wrapper: signs a local test identity in and keeps the statuses and requests it is sent.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TwitterSDK
{
	public static string userId { get; private set; }
	public static string screenName { get; private set; }
	public static string accessToken { get; private set; }
	/// <summary>Statuses posted and API requests made ("METHOD path?query"), oldest first.</summary>
	public static readonly List<string> statuses = new List<string>();
	public static readonly List<string> requests = new List<string>();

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
		if (IsLoggedIn())
			statuses.Add(status);
		else
			Debug.LogWarning("TwitterSDK: not logged in, status dropped");
	}

	public static void PerformRequest(string method, string path, Dictionary<string, string> parameters)
	{
		if (!IsLoggedIn())
		{
			Debug.LogWarning("TwitterSDK: not logged in, request dropped: " + path);
			return;
		}
		var query = new List<string>();
		if (parameters != null)
			foreach (var p in parameters)
				query.Add(Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
		requests.Add(method.ToUpperInvariant() + " " + path + (query.Count > 0 ? "?" + string.Join("&", query) : ""));
	}

	/// <summary>The native composer exists on iOS only.</summary>
	public static bool CanIOSUserTweet()
	{
		return Application.platform == RuntimePlatform.IPhonePlayer;
	}

	/// <summary>The user sends the composed text as it is.</summary>
	public static void ShowIOSTweetComposer(string message)
	{
		statuses.Add(message);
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
