// Stand-in for the Facebook SDK wrapper: signs a local test identity in and out, and answers Facebook's picture address on this machine.
using System;
using UnityEngine;

public static class FacebookSDK
{
	public static string userId { get; private set; }
	public static string accessToken { get; private set; }

	public static bool IsLoggedIn()
	{
		return userId != null;
	}

	/// <summary>Signs the local test identity ($FACEBOOK_USER, else fb-local-user) in and calls onSuccess; there is no dialog to cancel or fail.</summary>
	public static void Login(Action onSuccess, Action onCancel, Action<string> onFailure)
	{
		userId = Environment.GetEnvironmentVariable("FACEBOOK_USER") ?? "fb-local-user";
		accessToken = "fb-token-" + Guid.NewGuid().ToString("N");
		if (onSuccess != null)
			onSuccess();
	}

	public static void Logout()
	{
		userId = null;
		accessToken = null;
	}

	/// <summary>A player's picture (graph.facebook.com/.../ID/picture?width=W&amp;height=H) is a blank picture of the asked size; nothing else is answered.</summary>
	[System.Runtime.CompilerServices.ModuleInitializer]
	internal static void AnswerPictures()
	{
		WWW.standInHosts["graph.facebook.com"] = url =>
		{
			if (!url.AbsolutePath.EndsWith("/picture"))
				return null;
			var query = System.Web.HttpUtility.ParseQueryString(url.Query);
			int width = int.Parse(query["width"]), height = int.Parse(query["height"]);
			return Png.Encode(new Color32[width * height], width, height);
		};
	}
}

// Facebook's bundled copy of MiniJSON; the game imports the namespace and uses the global MiniJSON.
namespace Facebook.MiniJSON
{
}
