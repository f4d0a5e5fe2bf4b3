using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// The Twitter accounts the player follows (id to handle), fetched with the Twitter API on
	/// Update (answered on a later Poll); null until a fetch succeeds.
	/// </summary>
	public class TwitterFriendManager : Pollable
	{
		readonly User user;
		readonly TwitterRequestHandler requests = new TwitterRequestHandler();

		public Dictionary<string, string> friends { get; private set; }

		public TwitterFriendManager(User user, Dictionary<string, string> friends)
		{
			this.user = user;
			this.friends = friends;
		}

		public bool isUpdated
		{
			get { return friends != null; }
		}

		public bool isUpdating { get; private set; }

		/// <summary>
		/// The player's own Twitter id followed by the friends' ids.
		/// </summary>
		public List<string> twitterIds
		{
			get
			{
				var ids = new List<string>();
				TwitterCredentials mine = user == null ? null : user.GetCredentials<TwitterCredentials>();
				if (mine != null)
				{
					ids.Add(mine.twitterId);
				}
				if (friends != null)
				{
					ids.AddRange(friends.Keys);
				}
				return ids;
			}
		}

		public void Update()
		{
			isUpdating = true;
			requests.SendRequest(HTTPRequestHandler.Method.GET, "friends/list.json", new Dictionary<string, string> { { "count", "200" } }, (success, dictionary, list, error, errorCode) =>
			{
				isUpdating = false;
				if (!success || dictionary == null)
				{
					UnityEngine.Debug.LogWarning("Twitter friends not fetched: " + error);
					return;
				}
				var fetched = new Dictionary<string, string>();
				foreach (object entry in dictionary.GetValue<List<object>>("users", new List<object>()))
				{
					var friend = (Dictionary<string, object>)entry;
					fetched[friend.GetRequiredValue<string>("id_str")] = friend.GetValue<string>("screen_name", null);
				}
				friends = fetched;
			});
		}

		public void Poll()
		{
			requests.Poll();
		}
	}
}
