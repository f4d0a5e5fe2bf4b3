using System;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Signs in with Twitter (the SDK's sign-in is polled from the object that started it), then
	/// with the game server.
	/// </summary>
	public static class TwitterLoginFlow
	{
		public static void Login(GameObject attachee, SharedActivityPopup activityPopup, Action<User, TwitterFriendManager> onSuccess, Action onFailure, Action onCancel)
		{
			LoginRequest.Poller poller = null;
			TwitterSDKLogin login = TwitterSDK.Login(() =>
			{
				UnityEngine.Object.Destroy(poller);
				var credentials = new TwitterCredentials(TwitterSDK.userId, TwitterSDK.screenName, TwitterSDK.accessToken);
				LoginRequest.Send(attachee, activityPopup, credentials, user => onSuccess(user, new TwitterFriendManager(user, null)), onFailure, onCancel);
			}, () =>
			{
				UnityEngine.Object.Destroy(poller);
				onCancel();
			}, error =>
			{
				UnityEngine.Object.Destroy(poller);
				Debug.LogWarning("Twitter sign-in failed: " + error);
				onFailure();
			});
			poller = LoginRequest.AddPoller(attachee, login.Poll);
		}
	}
}
