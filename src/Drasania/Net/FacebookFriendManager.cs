using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// The player's Facebook friends (id to name). The list is null until fetched; Update asks for
	/// it and the next Poll takes it from the Facebook SDK, or fails.
	/// </summary>
	public class FacebookFriendManager : Pollable
	{
		readonly User user;

		public Dictionary<string, string> friends { get; private set; }

		public FacebookFriendManager(User user, Dictionary<string, string> friends)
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
		/// The player's own Facebook id followed by the friends' ids.
		/// </summary>
		public List<string> facebookIds
		{
			get
			{
				var ids = new List<string>();
				FacebookCredentials mine = user == null ? null : user.GetCredentials<FacebookCredentials>();
				if (mine != null)
				{
					ids.Add(mine.facebookId);
				}
				if (friends != null)
				{
					ids.AddRange(friends.Keys.Where(id => !ids.Contains(id)));
				}
				return ids;
			}
		}

		public void Update()
		{
			isUpdating = true;
		}

		/// <summary>
		/// The SDK lists no friends, so a signed-in fetch completes with an empty list; signed out,
		/// the fetch fails and the list stays as it was.
		/// </summary>
		public void Poll()
		{
			if (!isUpdating)
			{
				return;
			}
			isUpdating = false;
			if (FacebookSDK.IsLoggedIn())
			{
				CompleteUpdate(new Dictionary<string, string>());
			}
			else
			{
				UnityEngine.Debug.LogWarning("Facebook friends not fetched: not signed in to Facebook");
			}
		}

		internal void CompleteUpdate(Dictionary<string, string> fetched)
		{
			friends = fetched;
		}
	}
}
