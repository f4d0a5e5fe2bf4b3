/*
 * Authenticates with Google Play, reads the local player at once, and sends its id and name as
 * credentials to the game server login, failing immediately when no player comes back.
 */
using System;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Signs in with Google Play Game Services, then with the game server.
	/// </summary>
	public static class GooglePlayLoginFlow
	{
		public static void Login(GameObject attachee, SharedActivityPopup activityPopup, Action<User, DummyFriendManager> onSuccess, Action onFailure, Action onCancel)
		{
			GameService.Binding.AuthenticateLocalPlayer();
			GPGPlayerInfo player = PlayGameServices.getLocalPlayerInfo();
			// The activity popup has not been shown yet on this path, so the failure is reported
			// without hiding it.
			if (player == null)
			{
				Debug.LogWarning("Google Play sign-in failed");
				onFailure();
				return;
			}
			// On success the user is paired with a new DummyFriendManager; the popup, cancel and
			// server failures are handled inside LoginRequest.Send.
			LoginRequest.Send(attachee, activityPopup, new GooglePlayCredentials(player.playerId, player.name), user => onSuccess(user, new DummyFriendManager()), onFailure, onCancel);
		}
	}
}
