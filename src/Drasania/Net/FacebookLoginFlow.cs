using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Signs in with Facebook, then with the game server: the server finds or makes the player
	/// for the Facebook account (or links the account to the signed-in player) and answers with
	/// the player.
	/// </summary>
	public static class FacebookLoginFlow
	{
		public static void Login(GameObject attachee, SharedActivityPopup activityPopup, Action<User, FacebookFriendManager> onSuccess, Action onFailure, Action onCancel)
		{
			FacebookSDK.Login(() =>
			{
				var credentials = new FacebookCredentials(FacebookSDK.userId, FacebookSDK.userId, FacebookSDK.accessToken, FacebookSDK.userId);
				LoginRequest.Send(attachee, activityPopup, credentials, user => onSuccess(user, new FacebookFriendManager(user, null)), onFailure, onCancel);
			}, () =>
			{
				activityPopup.Hide();
				onCancel();
			}, error =>
			{
				Debug.LogWarning("Facebook sign-in failed: " + error);
				activityPopup.Hide();
				onFailure();
			});
		}
	}

	/// <summary>
	/// The game server half of every sign-in: a "login" request with the service's credentials,
	/// polled by a component on the object that started the sign-in.
	/// </summary>
	internal static class LoginRequest
	{
		internal class Poller : MonoBehaviour
		{
			public Action poll;

			void Update()
			{
				if (poll != null)
				{
					poll();
				}
			}
		}

		internal static Poller AddPoller(GameObject attachee, Action poll)
		{
			Poller poller = attachee.AddComponent<Poller>();
			poller.poll = poll;
			return poller;
		}

		internal static void Send(GameObject attachee, SharedActivityPopup activityPopup, Credentials credentials, Action<User> onSuccess, Action onFailure, Action onCancel)
		{
			TurboNet turboNet = MonoSingleton<TurboNet>.instance;
			Client client = turboNet.IsAuthenticated() ? turboNet.InstantiateAuthenticatedClient() : turboNet.InstantiateClient();
			Poller poller = AddPoller(attachee, client.Poll);
			bool cancelled = false;
			activityPopup.Show(Language.GetTranslatedText("TURBONETLOGINFLOW_LOADINGPROFILE"), () =>
			{
				cancelled = true;
				UnityEngine.Object.Destroy(poller);
				onCancel();
			});
			client.SendRequest("login", new Dictionary<string, object> { { "credentials", credentials.ToDictionary() } }, (data, success, status) =>
			{
				UnityEngine.Object.Destroy(poller);
				if (cancelled)
				{
					return;
				}
				User user = null;
				try
				{
					user = success ? User.FromDictionary(data.GetRequiredValue<Dictionary<string, object>>("user")) : null;
				}
				catch (BadResponseException e)
				{
					Debug.LogException(e);
				}
				if (user == null)
				{
					activityPopup.Hide();
					object message;
					data.TryGetValue("errorMessage", out message);
					Debug.LogWarning("Game server sign-in failed: " + status + " " + message);
					Alert.Show(status == ResponseStatus.WWW_ERROR ? Language.GetTranslatedText("TURBONETLOGINFLOW_LOOKSLIKEYOUHAVENOINTERNET") : status + ": " + message);
					onFailure();
					return;
				}
				onSuccess(user);
			});
		}
	}
}
