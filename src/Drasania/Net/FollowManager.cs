using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The ids of the players the signed-in player follows, kept in a file in the documents folder
	/// ("dont_save" keeps them in memory only) and refreshed from the server.
	/// </summary>
	public class FollowManager
	{
		const string noFile = "dont_save";

		readonly string path;
		readonly HashSet<string> followings = new HashSet<string>();

		public FollowManager(string fileName)
		{
			if (fileName != noFile)
			{
				path = Paths.Combine(Paths.DocumentsPath, fileName);
				try
				{
					if (File.Exists(path))
					{
						followings.UnionWith(JSON.LoadFromFile(path, true).GetRequiredValue<List<object>>("userIds").Cast<string>());
					}
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		public IEnumerable<string> userIds
		{
			get { return followings; }
		}

		public bool IsFollowing(string userId)
		{
			return userId != null && followings.Contains(userId);
		}

		internal void SetFollowed(IEnumerable<string> ids, bool followed)
		{
			foreach (string id in ids)
			{
				if (followed)
				{
					followings.Add(id);
				}
				else
				{
					followings.Remove(id);
				}
			}
			Save();
		}

		void Save()
		{
			if (path != null)
			{
				JSON.SaveToFile(path, new Dictionary<string, object> { { "userIds", followings.Cast<object>().ToList() } });
			}
		}

		/// <summary>
		/// Replaces the list with the server's.
		/// </summary>
		public void Refresh(AuthenticatedClient client)
		{
			MonoSingleton<TurboNet>.instance.PollClient(client);
			client.GetFollowings(ids =>
			{
				MonoSingleton<TurboNet>.instance.StopPollingClient(client);
				followings.Clear();
				SetFollowed(ids, true);
			}, (status, message) =>
			{
				MonoSingleton<TurboNet>.instance.StopPollingClient(client);
				Debug.LogWarning("Failed to fetch followings: " + message);
			});
		}

		/// <summary>
		/// Follows a player through the server.
		/// </summary>
		public void Follow(string userId, Action onSuccess, Action<string> onFailure)
		{
			TurboNet turboNet = MonoSingleton<TurboNet>.instance;
			AuthenticatedClient client = turboNet.InstantiateAuthenticatedClient();
			client.followManager = this;
			turboNet.PollClient(client);
			client.SetFollowing(processed =>
			{
				turboNet.StopPollingClient(client);
				if (onSuccess != null)
				{
					onSuccess();
				}
			}, (status, message) =>
			{
				turboNet.StopPollingClient(client);
				if (onFailure != null)
				{
					onFailure(message);
				}
			}, userId);
		}

		/// <summary>
		/// Puts the real name of a Facebook friend, or the handle of a followed Twitter account, in
		/// place of the given name.
		/// </summary>
		public void SetRealNameIfFriend(string facebookId, string twitterId, string twitterHandle, ref string name)
		{
			TurboNet turboNet = MonoSingleton<TurboNet>.weakInstance;
			string found;
			if (turboNet == null)
			{
				return;
			}
			if (facebookId != null && turboNet.facebookFriendManager != null && turboNet.facebookFriendManager.friends != null
				&& turboNet.facebookFriendManager.friends.TryGetValue(facebookId, out found) && !string.IsNullOrEmpty(found))
			{
				name = found;
			}
			else if (twitterId != null && turboNet.twitterFriendManager != null && turboNet.twitterFriendManager.friends != null
				&& turboNet.twitterFriendManager.friends.ContainsKey(twitterId) && !string.IsNullOrEmpty(twitterHandle))
			{
				name = "@" + twitterHandle;
			}
		}
	}
}
