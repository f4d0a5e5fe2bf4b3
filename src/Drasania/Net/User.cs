using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A signed-in player: the server's id and password for the player, the chosen username, the
	/// display name, and the sign-in services linked to the account.
	/// </summary>
	public class User
	{
		public readonly string userId;
		public readonly string password;
		public string username;
		public string name;
		readonly List<Credentials> credentials = new List<Credentials>();

		public User(string userId, string password, string username, string name, params Credentials[] credentials)
		{
			this.userId = userId;
			this.password = password;
			this.username = username;
			this.name = name;
			foreach (Credentials c in credentials)
			{
				AddCredentials(c);
			}
		}

		public T GetCredentials<T>() where T : Credentials
		{
			return credentials.OfType<T>().FirstOrDefault();
		}

		public IEnumerable<Credentials> GetAllCredentials<T>() where T : Credentials
		{
			return credentials.OfType<T>().Cast<Credentials>().ToList();
		}

		public bool IsLoggedIn<T>() where T : Credentials
		{
			return GetCredentials<T>() != null;
		}

		/// <summary>
		/// Replaces any credentials of the same service.
		/// </summary>
		public void AddCredentials(Credentials c)
		{
			if (c != null)
			{
				credentials.RemoveAll(old => old.type == c.type);
				credentials.Add(c);
			}
		}

		public void RemoveCredentials<T>() where T : Credentials
		{
			credentials.RemoveAll(c => c is T);
		}

		public bool hasCredentials
		{
			get { return credentials.Count > 0; }
		}

		public Dictionary<string, object> ToDictionary()
		{
			return new Dictionary<string, object> {
				{ "userId", userId }, { "password", password }, { "username", username }, { "name", name },
				{ "credentials", credentials.Select(c => (object)c.ToDictionary()).ToList() }
			};
		}

		/// <summary>
		/// Reads a user as stored by ToDictionary, or as the server's login reply gives it.
		/// </summary>
		public static User FromDictionary(IDictionary<string, object> dict)
		{
			var user = new User(dict.GetRequiredValue<string>("userId"), dict.GetRequiredValue<string>("password"),
				dict.GetValue<string>("username", null), dict.GetValue<string>("name", null));
			foreach (object c in dict.GetValue<List<object>>("credentials", new List<object>()))
			{
				user.AddCredentials(Credentials.FromDictionary((Dictionary<string, object>)c));
			}
			return user;
		}
	}

	/// <summary>
	/// A user who signed in with Facebook.
	/// </summary>
	public class FacebookUser : User
	{
		public FacebookUser(string userId, string password, string username, string name, FacebookCredentials credentials)
			: base(userId, password, username, name, credentials)
		{
		}
	}
}
