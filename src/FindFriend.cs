/*
 * Looks up a player by username, shows their name and avatar, and lets the local player follow or
 * unfollow them. OnClickSearch validates the typed name, then chains a user lookup into an avatar
 * fetch and a follow-state query, switching between the working, result and error nodes as replies
 * arrive. Update polls the network client and the avatar manager. On the first search it also
 * grows the background from its short height to its prefab height. Closing reports through
 * onClickClose whether any follow or unfollow succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using static Drasania.Net.Client;
using UnityEngine;

public class FindFriend : Popup
{
	private enum Node
	{
		None,
		Working,
		Friend,
		Error
	}

	public Action<bool> onClickClose;

	[SerializeField]
	private UIInput inputField;

	[SerializeField]
	private GameObject searchNode;

	[SerializeField]
	private GameObject workingNode;

	[SerializeField]
	private GameObject friendNode;

	[SerializeField]
	private GameObject errorNode;

	[SerializeField]
	private UILabel errorLabel;

	[SerializeField]
	private UISprite bgSprite;

	[SerializeField]
	private UIButton followButton;

	[SerializeField]
	private UILabel followButtonLabel;

	[SerializeField]
	private UILabel usernameLabel;

	[SerializeField]
	private UISprite imageSprite;

	[SerializeField]
	private GameObject followSpinner;

	[SerializeField]
	private GameObject imageSpinner;

	[SerializeField]
	private UIPanel workingPanel;

	[SerializeField]
	private MenuButton profileButton;

	private AuthenticatedClient client;

	/// <summary>
	/// The background height is read from the sprite in Awake, before the sprite is shrunk to
	/// smallHeight.
	/// </summary>
	private int fullHeight;

	private int smallHeight = 250;

	private bool isAnimatingBackground;

	/// <summary>
	/// Animation progress from 0 to 1; it is never reset, so the grow animation plays once per
	/// popup.
	/// </summary>
	private float tAnim;

	private AvatarManager avatarManager = new AvatarManager();

	private bool isFollowed;

	private bool isFirstSearch = true;

	private string userId;

	/// <summary>
	/// Set by any successful follow or unfollow and passed to onClickClose, so the caller can tell
	/// whether the follow list changed.
	/// </summary>
	private bool didModifyFollowings;

	private static readonly int minLength = 3;

	private static readonly int maxLength = 15;

	/// <summary>
	/// Lowercase letters, digits, hyphen and underscore; ValidateString lowercases its input first,
	/// so uppercase letters also pass.
	/// </summary>
	private static readonly string validUsernamesChars = "abcdefghijklmnopqrstuvwxyz-_0123456789";

	private void Awake()
	{
		this.inputField.characterLimit = FindFriend.maxLength;
		this.inputField.label.color = Color.white;
		this.ShowNode(FindFriend.Node.None);
		this.fullHeight = this.bgSprite.height;
		this.bgSprite.height = this.smallHeight;
	}

	/// <summary>
	/// Shows at most one of the three result nodes; None hides all of them, and searchNode is not
	/// touched here.
	/// </summary>
	private void ShowNode(FindFriend.Node node)
	{
		this.workingNode.SetActive(node == FindFriend.Node.Working);
		this.friendNode.SetActive(node == FindFriend.Node.Friend);
		this.errorNode.SetActive(node == FindFriend.Node.Error);
	}

	private void OnClickCancel()
	{
		this.DoBack();
		if (this.onClickClose != null)
		{
			this.onClickClose(this.didModifyFollowings);
		}
	}

	private void OnClickSearch()
	{
		string text = this.inputField.value.Trim();
		if (!FindFriend.ValidateString(text, FindFriend.validUsernamesChars))
		{
			Alert.Show(Language.GetTranslatedText("FINDFRIENDPOPUP_INVALIDUSERNAME"), Language.GetTranslatedText("FINDFRIENDPOPUP_USERNAMEINSTRUCTIONS", new object[]
			{
				FindFriend.minLength,
				FindFriend.maxLength
			}), Alert.Type.Ok);
			return;
		}
		if (this.isFirstSearch)
		{
			this.isAnimatingBackground = true;
		}
		this.ShowNode(FindFriend.Node.Working);
		this.isFollowed = false;
		// Each request gets a new client, which replaces the one that Update polls.
		this.client = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
		this.client.GetUserWithUsername(text, delegate(UserData userdata)
		{
			this.GetPicture(userdata);
			// The follow query asks about the single user that was found, so its result dictionary
			// is read through its first entry.
			this.client.IsFollowing(delegate(Dictionary<string, bool> following)
			{
				this.ShowNode(FindFriend.Node.Friend);
				this.usernameLabel.text = userdata.username;
				this.profileButton.SetArgument(0, userdata.userId);
				// The follow button is hidden when the found user is the local player, unless
				// isFollowed is already true; isFollowed is read here before the lines below
				// update it.
				this.followButton.gameObject.SetActive(this.isFollowed || PublicProfile.GetMe().userId != userdata.userId);
				this.followSpinner.SetActive(false);
				this.isFollowed = following.First<KeyValuePair<string, bool>>().Value;
				this.followButtonLabel.text = ((!this.isFollowed) ? Language.GetTranslatedText("FINDFRIENDPOPUP_FOLLOW") : Language.GetTranslatedText("FINDFRIENDPOPUP_UNFOLLOW"));
				// Stored for OnClickFollow, which follows or unfollows this ID.
				this.userId = userdata.userId;
			}, delegate(ResponseStatus status, string msg)
			{
				this.ShowNode(FindFriend.Node.Error);
				this.errorLabel.text = msg;
			}, new string[]
			{
				userdata.userId
			});
		}, delegate(ResponseStatus status, string msg)
		{
			this.ShowNode(FindFriend.Node.Error);
			this.errorLabel.text = msg;
		});
		this.isFirstSearch = false;
	}

	/// <summary>
	/// Hides the button and shows a spinner while the request runs; every callback path restores
	/// the button.
	/// </summary>
	private void OnClickFollow()
	{
		this.followSpinner.SetActive(true);
		this.followButton.gameObject.SetActive(false);
		this.client = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
		if (this.isFollowed)
		{
			this.client.SetUnfollowed(this.userId, delegate
			{
				this.isFollowed = false;
				this.followButtonLabel.text = Language.GetTranslatedText("FINDFRIENDPOPUP_FOLLOW");
				this.followSpinner.SetActive(false);
				this.followButton.gameObject.SetActive(true);
				this.didModifyFollowings = true;
			}, delegate(ResponseStatus status, string msg)
			{
				Alert.ShowError(Language.GetTranslatedText("FINDFRIENDPOPUP_FAILED"), msg, Alert.Type.Ok);
				this.followSpinner.SetActive(false);
				this.followButton.gameObject.SetActive(true);
			});
		}
		else
		{
			this.client.SetFollowing(delegate(List<AuthenticatedClient.ProcessedUser> processedUsers)
			{
				// A follow counts only when the server's processed list includes this user;
				// otherwise the button comes back with its label unchanged.
				if (processedUsers.Any((AuthenticatedClient.ProcessedUser pu) => pu.userId == this.userId))
				{
					this.isFollowed = true;
					this.followButtonLabel.text = Language.GetTranslatedText("FINDFRIENDPOPUP_UNFOLLOW");
					this.followSpinner.SetActive(false);
					this.followButton.gameObject.SetActive(true);
					this.didModifyFollowings = true;
				}
				else
				{
					this.followSpinner.SetActive(false);
					this.followButton.gameObject.SetActive(true);
				}
			}, delegate(ResponseStatus status, string msg)
			{
				Alert.ShowError(Language.GetTranslatedText("FINDFRIENDPOPUP_FAILED"), msg, Alert.Type.Ok);
				this.followSpinner.SetActive(false);
				this.followButton.gameObject.SetActive(true);
			}, new string[]
			{
				this.userId
			});
		}
	}

	/// <summary>
	/// Argument 0 is the user ID set on the profile button when the search result is shown.
	/// </summary>
	private void OnClickProfile(MenuButton.ClickEvent e)
	{
		if (e.arguments.Count > 0)
		{
			PlayerProfilePopup.Show(e.arguments[0], null);
		}
	}

	private void GetPicture(UserData userData)
	{
		this.imageSpinner.SetActive(true);
		this.imageSprite.enabled = false;
		Profile profile = new Profile(userData);
		this.avatarManager.GetAvatar(profile, delegate(Avatar avatar)
		{
			this.SetPicture(avatar.texture);
			this.imageSpinner.SetActive(false);
		});
	}

	/// <summary>
	/// A null texture re-enables the placeholder sprite and hides any UITexture; otherwise the
	/// sprite is hidden and a UITexture on the same object shows the avatar.
	/// </summary>
	private void SetPicture(Texture2D texture)
	{
		int newWidth = 90;
		int newHeight = 90;
		int newDepth = 0;
		Material baseMaterial = null;
		UITexture uITexture = this.imageSprite.GetComponent<UITexture>();
		if (texture == null)
		{
			if (uITexture != null)
			{
				uITexture.enabled = false;
			}
			this.imageSprite.enabled = true;
		}
		else
		{
			this.imageSprite.enabled = false;
			newWidth = this.imageSprite.width;
			newHeight = this.imageSprite.height;
			baseMaterial = this.imageSprite.material;
			newDepth = this.imageSprite.depth;
			// The UITexture is created only once, copying the sprite's size and depth and a new
			// material built from the sprite's material, so later avatars only swap the main
			// texture.
			if (uITexture == null)
			{
				uITexture = this.imageSprite.gameObject.AddComponent<UITexture>();
				uITexture.width = newWidth;
				uITexture.height = newHeight;
				uITexture.material = new Material(baseMaterial);
				uITexture.depth = newDepth;
			}
			uITexture.material.mainTexture = texture;
			uITexture.enabled = true;
		}
	}

	protected override void Update()
	{
		if (this.client != null)
		{
			this.client.Poll();
		}
		if (this.avatarManager != null)
		{
			this.avatarManager.Poll();
		}
		if (this.isAnimatingBackground)
		{
			// Multiplying by 4 makes the grow animation last a quarter second.
			this.tAnim += Time.deltaTime * 4f;
			if (this.tAnim >= 1f)
			{
				this.tAnim = 1f;
				this.isAnimatingBackground = false;
			}
			this.bgSprite.height = (int)Mathf.Lerp((float)this.smallHeight, (float)this.fullHeight, this.tAnim);
			Vector4 baseClipRegion = this.workingPanel.baseClipRegion;
			// The clip offset moves from the full clip height down to 0 as tAnim rises, revealing
			// the result area as the background grows.
			this.workingPanel.clipOffset = new Vector2(0f, baseClipRegion.w * (1f - this.tAnim));
		}
		base.Update();
	}

	/// <summary>
	/// Submitting the input field runs the same search as the button.
	/// </summary>
	public void OnSubmit()
	{
		this.OnClickSearch();
	}

	/// <summary>
	/// TrimStart strips leading characters found in validChars, so an empty remainder means every
	/// character is valid. Example: "Bob_99" lowercases to "bob_99" and trims to empty, so it
	/// passes; "bo b" leaves " b" and fails. The length bounds of 3 to 15 apply to s as given.
	/// </summary>
	public static bool ValidateString(string s, string validChars)
	{
		return s != null && s.Length >= FindFriend.minLength && s.Length <= FindFriend.maxLength && string.IsNullOrEmpty(s.ToLower().TrimStart(validChars.ToCharArray()));
	}

	/// <summary>
	/// Applies the same checks as ValidateString, but also turns the input label red when the name
	/// fails.
	/// </summary>
	private bool isValid(string username)
	{
		if (username.Length < FindFriend.minLength)
		{
			this.inputField.label.color = Color.red;
			return false;
		}
		if (username.Length > FindFriend.maxLength)
		{
			this.inputField.label.color = Color.red;
			return false;
		}
		if (!FindFriend.ValidateString(username, FindFriend.validUsernamesChars))
		{
			this.inputField.label.color = Color.red;
			return false;
		}
		return true;
	}
}
