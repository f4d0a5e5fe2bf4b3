/*
 * Shows another player's profile in a popup. Show creates it, starts the fetch with Load, and
 * pushes it. Load asks a fresh network client for the user, and Update polls that client each
 * frame while it is set, then polls the avatar manager once there is one. Both the success and the
 * error callback clear the client, so polling stops once the request has answered.
 */
using System;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Another player's profile: name, level badge and picture, fetched from the server by user id.
/// </summary>
public class PlayerProfilePopup : Popup
{
	[SerializeField]
	private UILabel usernameLabel;
	[SerializeField]
	private UILabel statusLabel;
	[SerializeField]
	private UITexture picture;
	[SerializeField]
	private GameObject badgeNode;

	private Client client;
	private AvatarManager avatarManager;
	private LevelBadge levelBadge;

	/// <summary>Pushes the popup for this user; onClosed runs when it is popped.</summary>
	public static void Show(string userId, Action onClosed = null)
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		PlayerProfilePopup popup = popupSystem.CreatePopup<PlayerProfilePopup>("PlayerProfilePopup");
		// When the popup system gives back no popup, nothing is shown and onClosed never runs.
		if (popup == null)
		{
			return;
		}
		popup.onPop = onClosed;
		popup.Load(userId);
		popupSystem.Push(popup);
	}

	private void Load(string userId)
	{
		usernameLabel.text = string.Empty;
		statusLabel.text = Language.GetTranslatedText("PLAYERPROFILEPOPUP_LOADING");
		client = MonoSingleton<TurboNet>.instance.InstantiateClient();
		client.GetUserWithId(userId, OnUserData, (status, errorMessage) =>
		{
			statusLabel.text = errorMessage;
			client = null;
		});
	}

	private void OnUserData(Client.UserData user)
	{
		client = null;
		usernameLabel.text = user.username;
		statusLabel.text = string.Empty;
		// The badge is created once and reused if user data arrives again. When
		// LevelBadge.Instantiate gives null, the badge is left out.
		if (levelBadge == null)
		{
			levelBadge = LevelBadge.Instantiate();
			if (levelBadge != null)
			{
				GameObjectTools.AddChild(badgeNode.transform, levelBadge.transform);
			}
		}
		if (levelBadge != null)
		{
			levelBadge.Set(user.level, user.paragon, user.experienceProgress, gameObject.layer);
		}

		// A new avatar manager replaces any earlier one and Update polls it from here on. The
		// avatar's texture goes into picture when it arrives.
		avatarManager = new AvatarManager();
		avatarManager.GetAvatar(new Profile(user), avatar => AvatarManager.SetPicture(avatar.texture, null, picture));
	}

	protected override void Update()
	{
		if (client != null)
		{
			client.Poll();
		}
		if (avatarManager != null)
		{
			avatarManager.Poll();
		}
		base.Update();
	}
}
