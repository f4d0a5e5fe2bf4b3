using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// What a screen should do after a request failed.
/// </summary>
public enum FailureAction
{
	Ignore,
	Retry,
	LoginAgain
}

/// <summary>
/// The game's online side: the signed-in player (kept in PlayerPrefs between runs), the clients
/// that talk to the game server, and the managers built on them. Update polls the managers and
/// every client handed to PollClient.
/// </summary>
public class TurboNet : MonoSingleton<TurboNet>
{
	const string protocolVersion = "0.7";
	const string userKey = "turbonet.user";
	const string intactKey = "turbonet.authenticationIntact";

	public string game { get; private set; }
	public string gameVersion { get; private set; }
	public string platform { get; private set; }
	public User user { get; private set; }

	/// <summary>
	/// Set while racing: the managers are not polled then, only the clients handed to PollClient.
	/// </summary>
	public bool useLowResources;

	public Action userLoggedOutListener;

	public TrackChecker trackChecker { get; private set; }
	public HumanOpponentDownloader humanOpponentDownloader { get; private set; }
	public LeaderboardManager leaderboardManager { get; private set; }
	public FollowManager followManager { get; private set; }
	public JamManager jamManager { get; private set; }
	public JamEventManager jamEventManager { get; private set; }
	public FacebookFriendManager facebookFriendManager { get; private set; }
	public TwitterFriendManager twitterFriendManager { get; private set; }
	DummyFriendManager googlePlayFriendManager;

	bool authenticationIntact;
	bool initialized;
	string latestUsernameCheck;
	readonly List<Pollable> polled = new List<Pollable>();

	public FollowManager followings
	{
		get { return followManager; }
	}

	protected override void Init()
	{
		DontDestroyOnLoad(gameObject);
		game = DebugSettings.instance.turbonetGame;
		gameVersion = Game.version;
		platform = Platform.platform;
	}

	/// <summary>
	/// Restores the player signed in on an earlier run and builds the managers. Runs once.
	/// </summary>
	public void Initialize()
	{
		if (initialized)
		{
			return;
		}
		initialized = true;
		string stored = PlayerPrefs.GetString(userKey, string.Empty);
		if (!string.IsNullOrEmpty(stored))
		{
			try
			{
				user = User.FromDictionary(JSON.DeserializeString(stored, true));
				authenticationIntact = PlayerPrefs.GetInt(intactKey, 1) == 1;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				user = null;
			}
		}
		trackChecker = new TrackChecker();
		humanOpponentDownloader = new HumanOpponentDownloader(InstantiateClient());
		jamEventManager = new JamEventManager();
		CreateUserManagers(null);
	}

	void CreateUserManagers(LocalScores localScores)
	{
		followManager = new FollowManager(user == null ? "dont_save" : "followings-" + user.userId + ".json");
		leaderboardManager = new LeaderboardManager(game, gameVersion, platform, protocolVersion, user, localScores);
		leaderboardManager.facebookFriendManager = facebookFriendManager;
		leaderboardManager.followManager = followManager;
		jamManager = null;
		if (user != null)
		{
			EnsureJamManagerExists();
			followManager.Refresh(InstantiateAuthenticatedClient());
		}
	}

	void SaveUser()
	{
		PlayerPrefs.SetString(userKey, user == null ? string.Empty : JSON.Serialize(user.ToDictionary()));
		PlayerPrefs.SetInt(intactKey, authenticationIntact ? 1 : 0);
		PlayerPrefs.Save();
	}

	public bool IsAuthenticated()
	{
		return user != null;
	}

	/// <summary>
	/// False once the server has refused the stored sign-in, until the player signs in again.
	/// </summary>
	public bool IsAuthenticationIntact()
	{
		return user != null && authenticationIntact;
	}

	public bool IsLoggedIn<T>() where T : Credentials
	{
		return user != null && user.IsLoggedIn<T>();
	}

	/// <summary>
	/// Makes the player the signed-in one; a different player gets fresh managers, keeping the
	/// local scores made so far.
	/// </summary>
	public void ConnectUser(User newUser)
	{
		bool samePlayer = user != null && user.userId == newUser.userId;
		user = newUser;
		authenticationIntact = true;
		SaveUser();
		if (!samePlayer && initialized)
		{
			CreateUserManagers(GetLocalScores());
		}
	}

	/// <summary>
	/// Signs out of the game server and of the sign-in services, and tells the listeners.
	/// </summary>
	public void DisconnectUser()
	{
		user = null;
		authenticationIntact = false;
		SaveUser();
		facebookFriendManager = null;
		twitterFriendManager = null;
		googlePlayFriendManager = null;
		FacebookSDK.Logout();
		TwitterSDK.Logout();
		if (userLoggedOutListener != null)
		{
			userLoggedOutListener();
		}
		if (initialized)
		{
			CreateUserManagers(null);
		}
	}

	/// <summary>
	/// Unlinks one sign-in service; with none left the player is signed out.
	/// </summary>
	public void LogOutHard<T>() where T : Credentials
	{
		if (user == null)
		{
			return;
		}
		user.RemoveCredentials<T>();
		if (typeof(T) == typeof(FacebookCredentials))
		{
			FacebookSDK.Logout();
			SetFacebookFriendManager(null, false);
		}
		else if (typeof(T) == typeof(TwitterCredentials))
		{
			TwitterSDK.Logout();
			twitterFriendManager = null;
		}
		else if (typeof(T) == typeof(GooglePlayCredentials))
		{
			googlePlayFriendManager = null;
		}
		if (user.hasCredentials)
		{
			SaveUser();
		}
		else
		{
			DisconnectUser();
		}
	}

	public void SetFacebookFriendManager(FacebookFriendManager manager, bool update)
	{
		facebookFriendManager = manager;
		if (manager != null && update)
		{
			manager.Update();
		}
		if (leaderboardManager != null)
		{
			leaderboardManager.facebookFriendManager = manager;
		}
	}

	public void SetTwitterFriendManager(TwitterFriendManager manager, bool update)
	{
		twitterFriendManager = manager;
		if (manager != null && update)
		{
			manager.Update();
		}
	}

	public void SetGooglePlayFriendManager(DummyFriendManager manager, bool update)
	{
		googlePlayFriendManager = manager;
	}

	public Client InstantiateClient()
	{
		return new Client(game, gameVersion, platform, protocolVersion);
	}

	public AuthenticatedClient InstantiateAuthenticatedClient()
	{
		if (user == null)
		{
			throw new InvalidOperationException("No player is signed in");
		}
		var client = new AuthenticatedClient(game, gameVersion, platform, protocolVersion, user);
		client.facebookFriendManager = facebookFriendManager;
		client.twitterFriendManager = twitterFriendManager;
		client.followManager = followManager;
		return client;
	}

	public void PollClient(Pollable client)
	{
		if (!polled.Contains(client))
		{
			polled.Add(client);
		}
	}

	public void StopPollingClient(Pollable client)
	{
		polled.Remove(client);
	}

	/// <summary>
	/// A refused sign-in marks the stored one as broken and asks for a new sign-in; network and
	/// server troubles are worth a retry; the rest are final.
	/// </summary>
	public FailureAction HandleFailure(ResponseStatus status)
	{
		switch (status)
		{
			case ResponseStatus.INVALID_CREDENTIALS:
			case ResponseStatus.INVALID_ACCESS_TOKEN:
				authenticationIntact = false;
				SaveUser();
				return FailureAction.LoginAgain;
			case ResponseStatus.WWW_ERROR:
			case ResponseStatus.FAILED:
			case ResponseStatus.INVALID_RESPONSE:
			case ResponseStatus.EXTERNAL_SERVICE_TIMEOUT:
				return FailureAction.Retry;
			default:
				return FailureAction.Ignore;
		}
	}

	/// <summary>
	/// Asks the server whether a username is free. While typing (immediate false) only the latest
	/// check answers, so a slow reply for an older text is dropped.
	/// </summary>
	public void IsUsernameAvailable(string username, bool immediate, Action<string, bool> onSuccess, Client.RequestFailedDelegate onFailure)
	{
		latestUsernameCheck = username;
		Client client = InstantiateClient();
		PollClient(client);
		client.IsUsernameAvailable(username, (name, available) =>
		{
			StopPollingClient(client);
			if (immediate || latestUsernameCheck == username)
			{
				onSuccess(name, available);
			}
		}, (status, message) =>
		{
			StopPollingClient(client);
			if ((immediate || latestUsernameCheck == username) && onFailure != null)
			{
				onFailure(status, message);
			}
		});
	}

	/// <summary>
	/// Records a finished race's score: uploaded with its replay when upload is asked and a
	/// player is signed in, else kept among the local scores only.
	/// </summary>
	public void AddScore(string[] boardIds, string[] boardNames, string blobFilePath, long score, long? secondaryScore, IList<string> playedUserIds, Dictionary<string, string> properties, bool upload)
	{
		string[] played = playedUserIds == null ? null : playedUserIds.ToArray();
		if (upload && IsAuthenticated())
		{
			leaderboardManager.AddScore(boardIds, boardNames, blobFilePath, score, secondaryScore, played, properties);
		}
		else
		{
			GetLocalScores().AddScore(boardIds, boardNames, blobFilePath, score, secondaryScore, played, properties);
		}
	}

	public static void SetNationProperties(Dictionary<string, string> properties, Nation nation, Region region)
	{
		if (nation != null)
		{
			properties["nation"] = nation.id;
			if (region != null)
			{
				properties["region"] = region.id;
			}
		}
	}

	public LocalScores GetLocalScores()
	{
		return leaderboardManager == null ? null : leaderboardManager.localScores;
	}

	/// <summary>
	/// Makes the signed-in player's sign-in service picture the chosen avatar, unless one was
	/// chosen already.
	/// </summary>
	public void UploadSocialAvatar()
	{
		var avatarManager = new AvatarManager();
		PollClient(avatarManager);
		avatarManager.UploadSocialAvatar(() => StopPollingClient(avatarManager));
	}

	public void EnsureJamManagerExists()
	{
		if (jamManager == null && user != null)
		{
			jamManager = new JamManager(game, gameVersion, platform, protocolVersion, user);
		}
	}

	void Update()
	{
		if (!DebugSettings.instance.turboNetPollingEnabled)
		{
			return;
		}
		foreach (Pollable client in polled.ToArray())
		{
			client.Poll();
		}
		if (useLowResources || !initialized)
		{
			return;
		}
		trackChecker.Poll();
		leaderboardManager.Poll();
		if (facebookFriendManager != null)
		{
			facebookFriendManager.Poll();
		}
		if (twitterFriendManager != null)
		{
			twitterFriendManager.Poll();
		}
		if (jamManager != null)
		{
			jamManager.Poll();
		}
		jamEventManager.Poll();
	}
}
