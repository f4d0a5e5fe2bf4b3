using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A client that acts as a signed-in player: every request carries the player's id and a
	/// signature made with the player's password.
	/// </summary>
	public class AuthenticatedClient : Client
	{
		public delegate void RequestSucceededDelegate();
		public delegate void UserDataResponseDelegate(Dictionary<string, string> data);

		/// <summary>
		/// A player that a follow request was carried out for.
		/// </summary>
		public class ProcessedUser
		{
			public string userId;
			public string username;
		}

		readonly User user;
		public FacebookFriendManager facebookFriendManager;
		public TwitterFriendManager twitterFriendManager;
		public FollowManager followManager;
		readonly List<Action> waitingForFriends = new List<Action>();

		public AuthenticatedClient(string game, string version, string platform, string protocolVersion, User user)
			: base(game, version, platform, protocolVersion)
		{
			this.user = user;
		}

		/// <summary>
		/// Without a player the requests go unsigned, and the server refuses them.
		/// </summary>
		protected override string signerId
		{
			get { return user == null ? null : user.userId; }
		}

		protected override string signerKey
		{
			get { return user == null ? null : user.password; }
		}

		bool isUpdatingFriends
		{
			get
			{
				return (facebookFriendManager != null && facebookFriendManager.isUpdating)
					|| (twitterFriendManager != null && twitterFriendManager.isUpdating);
			}
		}

		/// <summary>
		/// Also drives the friend managers, and sends the friend requests waiting for them.
		/// </summary>
		public override void Poll()
		{
			if (waitingForFriends.Count > 0)
			{
				if (facebookFriendManager != null)
				{
					facebookFriendManager.Poll();
				}
				if (twitterFriendManager != null)
				{
					twitterFriendManager.Poll();
				}
				if (!isUpdatingFriends)
				{
					Action[] waiting = waitingForFriends.ToArray();
					waitingForFriends.Clear();
					foreach (Action send in waiting)
					{
						send();
					}
				}
			}
			base.Poll();
		}

		void Call(string command, IDictionary<string, object> fields, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure)
		{
			Call(command, fields, data => true, ok => { if (onSuccess != null) onSuccess(); }, onFailure);
		}

		/// <summary>
		/// The stored values of the given keys; keys without a value are left out.
		/// </summary>
		public void GetUserData(List<string> keys, UserDataResponseDelegate onResponse, RequestFailedDelegate onFailure)
		{
			Call("getuserdata", Fields("keys", keys), data =>
			{
				var values = new Dictionary<string, string>();
				foreach (KeyValuePair<string, object> pair in data.GetRequiredValue<Dictionary<string, object>>("data"))
				{
					if (pair.Value != null)
					{
						values[pair.Key] = (string)pair.Value;
					}
				}
				return values;
			}, values => onResponse(values), onFailure);
		}

		/// <summary>
		/// Merges the stored copy of each synchronizable into it and saves it; the callback gets
		/// them back.
		/// </summary>
		public void GetUserData(Action<Synchronizable[]> onSuccess, RequestFailedDelegate onFailure, params Synchronizable[] synchronizables)
		{
			GetUserData(synchronizables.Select(s => s.identifier).ToList(), data =>
			{
				foreach (Synchronizable s in synchronizables)
				{
					string json;
					if (data.TryGetValue(s.identifier, out json))
					{
						Dictionary<string, object> stored = JSON.DeserializeString(json);
						if (stored != null)
						{
							s.Merge(stored);
							s.Save();
						}
					}
				}
				if (onSuccess != null)
				{
					onSuccess(synchronizables);
				}
			}, onFailure);
		}

		/// <summary>
		/// Stores each key's value; isPublic tells which keys other players may read.
		/// </summary>
		public void SetUserData(Dictionary<string, string> data, Dictionary<string, bool> isPublic, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure)
		{
			Call("setuserdata", Fields("data", data, "public", isPublic ?? new Dictionary<string, bool>()), onSuccess, onFailure);
		}

		public void SetUserData(RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure, params Synchronizable[] synchronizables)
		{
			SetUserData(synchronizables.ToDictionary(s => s.identifier, s => JSON.Serialize(s.AsDictionary())),
				synchronizables.ToDictionary(s => s.identifier, s => s.isPublic), onSuccess, onFailure);
		}

		/// <summary>
		/// Sends a score to each board. When the server wants the replay it answers with an upload
		/// address, and the blob goes there in a second request (uploaded true); success comes after
		/// that. A score the server refuses ends in onInvalidated (or onFailure without one).
		/// </summary>
		public void SetHighscore(string[] boardIds, string[] boardNames, long score, long? secondaryScore, string[] passedUserIds, string[] playedUserIds,
			Dictionary<string, string> properties, byte[] blob, string scoreId, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure, RequestSucceededDelegate onInvalidated = null)
		{
			var fields = Fields("boardId", boardIds, "boardName", boardNames, "score", score, "secondaryScore", secondaryScore, "uploaded", false,
				"passedUserIds", passedUserIds, "playedUserId", playedUserIds, "properties", properties, "scoreId", scoreId, "hasBlob", blob != null);
			Call("sethighscore", fields, data => data, data =>
			{
				if (data.GetValue<bool>("invalid", false))
				{
					if (onInvalidated != null)
					{
						onInvalidated();
					}
					else if (onFailure != null)
					{
						onFailure(ResponseStatus.FAILED, "The score was not accepted");
					}
					return;
				}
				string uploadUrl = data.GetValue<string>("uploadUrl", null);
				if (uploadUrl == null || blob == null)
				{
					if (onSuccess != null)
					{
						onSuccess();
					}
					return;
				}
				Send(uploadUrl, Fields("boardId", boardIds, "boardName", boardNames, "score", score, "uploaded", true), blob,
					Parsed<bool>(reply => true, ok => { if (onSuccess != null) onSuccess(); }, onFailure));
			}, onFailure);
		}

		/// <summary>
		/// The scores of the player and the player's Facebook and Twitter friends on a board. The
		/// request waits for the friend lists to be fetched; a failed fetch leaves the friends out.
		/// </summary>
		public void GetFriendLeaderboard(string boardId, Action<Leaderboard> onSuccess, RequestFailedDelegate onFailure)
		{
			Action send = () => GetFriendLeaderboard(boardId,
				facebookFriendManager == null ? null : facebookFriendManager.facebookIds,
				twitterFriendManager == null ? null : twitterFriendManager.twitterIds,
				new List<string> { user.userId }, null, onSuccess, onFailure);
			if (facebookFriendManager != null && !facebookFriendManager.isUpdated && !facebookFriendManager.isUpdating)
			{
				facebookFriendManager.Update();
			}
			if (twitterFriendManager != null && !twitterFriendManager.isUpdated && !twitterFriendManager.isUpdating)
			{
				twitterFriendManager.Update();
			}
			if (isUpdatingFriends)
			{
				waitingForFriends.Add(send);
			}
			else
			{
				send();
			}
		}

		/// <summary>
		/// The scores of the player and of the players the player follows on a board.
		/// </summary>
		public void GetFollowingLeaderboard(string boardId, Action<Leaderboard> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getfollowingleaderboard", Fields("boardId", boardId), data => ParseLeaderboard(boardId, data), onSuccess, onFailure);
		}

		/// <summary>
		/// Changes the player's username; a name taken by someone else fails with
		/// BELONGS_TO_OTHER_USER.
		/// </summary>
		public void UpdateUser(string username, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure)
		{
			Call("updateuser", Fields("username", username), onSuccess, onFailure);
		}

		public void GetUserWithUsername(string username, Action<UserData> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getuser", Fields("username", username), data => Map<UserData>(data, "user"), onSuccess, onFailure);
		}

		/// <summary>
		/// For each given player, whether the signed-in player follows them.
		/// </summary>
		public void IsFollowing(Action<Dictionary<string, bool>> onSuccess, RequestFailedDelegate onFailure, params string[] userIds)
		{
			Call("isfollowing", Fields("userIds", userIds),
				data => data.GetRequiredValue<Dictionary<string, object>>("following").ToDictionary(pair => pair.Key, pair => (bool)pair.Value), onSuccess, onFailure);
		}

		/// <summary>
		/// Follows the given players; the callback gets those the server followed.
		/// </summary>
		public void SetFollowing(Action<List<ProcessedUser>> onSuccess, RequestFailedDelegate onFailure, params string[] userIds)
		{
			Call("follow", Fields("userIds", userIds), data => data.GetRequiredValue<List<object>>("processedUsers")
				.Select(entry => ObjectMapper.Map<ProcessedUser>((Dictionary<string, object>)entry)).ToList(), processed =>
			{
				if (followManager != null)
				{
					followManager.SetFollowed(processed.Select(p => p.userId), true);
				}
				onSuccess(processed);
			}, onFailure);
		}

		public void SetUnfollowed(string userId, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure)
		{
			Call("unfollow", Fields("userId", userId), data => true, ok =>
			{
				if (followManager != null)
				{
					followManager.SetFollowed(new[] { userId }, false);
				}
				if (onSuccess != null)
				{
					onSuccess();
				}
			}, onFailure);
		}

		/// <summary>
		/// The ids of the players the signed-in player follows.
		/// </summary>
		public void GetFollowings(Action<List<string>> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getfollowings", null, data => data.GetRequiredValue<List<object>>("userIds").Cast<string>().ToList(), onSuccess, onFailure);
		}

		/// <summary>
		/// Makes the PNG image the player's chosen avatar.
		/// </summary>
		public void UploadAvatar(byte[] png, RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure)
		{
			Send(HTTPRequestHandler.serverUrl + "setuseravatar", null, png, Parsed<bool>(data => true, ok => { if (onSuccess != null) onSuccess(); }, onFailure));
		}

		/// <summary>
		/// Chooses to have no avatar picture.
		/// </summary>
		public void ClearAvatar(RequestSucceededDelegate onSuccess, RequestFailedDelegate onFailure)
		{
			Call("clearuseravatar", null, onSuccess, onFailure);
		}
	}
}
