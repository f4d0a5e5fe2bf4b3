// Stand-in for the Facebook SDK wrapper: signs a local test identity in and out.
using System;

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
}

// Facebook's bundled copy of MiniJSON; the game imports the namespace and uses the global MiniJSON.
namespace Facebook.MiniJSON
{
}
