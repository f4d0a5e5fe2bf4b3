/*
 * Converts sign-in service credentials to and from plain dictionaries. Each subclass names its
 * service through type, and ToDictionary starts from the base entry holding that type before
 * adding the subclass's own fields. FromDictionary reads a stored dictionary back by switching on
 * that type string, so each case label must equal what the matching subclass's type returns. The
 * three platform game services share one layout, "id" and "alias", through IdProviderCredentials.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Proof of one sign-in service linked to a player. Stored and sent as a dictionary whose
	/// "type" names the service.
	/// </summary>
	public abstract class Credentials
	{
		public abstract string type { get; }

		public virtual Dictionary<string, object> ToDictionary()
		{
			return new Dictionary<string, object> { { "type", type } };
		}

		/// <summary>
		/// Null for an unknown type.
		/// </summary>
		public static Credentials FromDictionary(IDictionary<string, object> dict)
		{
			// Read for every type, though only the three platform service cases use them; a
			// missing key gives null.
			string id = dict.GetValue<string>("id", null);
			string alias = dict.GetValue<string>("alias", null);
			// Matched exactly and case-sensitively against the strings the subclasses' type
			// properties produce.
			switch (dict.GetRequiredValue<string>("type"))
			{
				case "facebook":
					// Only facebookId is required; the other fields may be null, as ToDictionary
					// also writes null values.
					return new FacebookCredentials(dict.GetRequiredValue<string>("facebookId"), dict.GetValue<string>("appScopedId", null), dict.GetValue<string>("accessToken", null), dict.GetValue<string>("name", null));
				case "twitter":
					return new TwitterCredentials(dict.GetRequiredValue<string>("twitterId"), dict.GetValue<string>("twitterHandle", null), dict.GetValue<string>("accessToken", null));
				case "gamecenter":
					return new GameCenterCredentials(id, alias);
				case "googleplay":
					return new GooglePlayCredentials(id, alias);
				case "gamecircle":
					return new GameCircleCredentials(id, alias);
			}
			return null;
		}
	}

	public class FacebookCredentials : Credentials
	{
		public readonly string facebookId;
		public readonly string appScopedId;
		public readonly string accessToken;
		public readonly string name;

		public FacebookCredentials(string facebookId, string appScopedId, string accessToken, string name)
		{
			this.facebookId = facebookId;
			this.appScopedId = appScopedId;
			this.accessToken = accessToken;
			this.name = name;
		}

		public override string type { get { return "facebook"; } }

		public override Dictionary<string, object> ToDictionary()
		{
			// The base call puts "type" in first, so this dictionary reads back through the
			// "facebook" case under the same keys.
			var dict = base.ToDictionary();
			dict["facebookId"] = facebookId;
			dict["appScopedId"] = appScopedId;
			dict["accessToken"] = accessToken;
			dict["name"] = name;
			return dict;
		}
	}

	public class TwitterCredentials : Credentials
	{
		public readonly string twitterId;
		public readonly string twitterHandle;
		public readonly string accessToken;

		public TwitterCredentials(string twitterId, string twitterHandle, string accessToken)
		{
			this.twitterId = twitterId;
			this.twitterHandle = twitterHandle;
			this.accessToken = accessToken;
		}

		public override string type { get { return "twitter"; } }

		public override Dictionary<string, object> ToDictionary()
		{
			// These keys match the ones FromDictionary's "twitter" case reads, so a stored
			// dictionary reads back unchanged.
			var dict = base.ToDictionary();
			dict["twitterId"] = twitterId;
			dict["twitterHandle"] = twitterHandle;
			dict["accessToken"] = accessToken;
			return dict;
		}
	}

	/// <summary>
	/// A platform game service account: the service's name, the player's id there and the
	/// player's alias.
	/// </summary>
	public abstract class IdProviderCredentials : Credentials
	{
		public readonly string playerId;
		public readonly string alias;

		protected IdProviderCredentials(string playerId, string alias)
		{
			this.playerId = playerId;
			this.alias = alias;
		}

		public abstract string providerName { get; }

		/// <summary>
		/// For example, "Game Center" becomes "gamecenter", "Google Play" becomes "googleplay" and
		/// "GameCircle" becomes "gamecircle", matching FromDictionary's cases. Changing a
		/// providerName changes the stored type, and FromDictionary then returns null for it.
		/// </summary>
		public override string type { get { return providerName.ToLowerInvariant().Replace(" ", string.Empty); } }

		public override Dictionary<string, object> ToDictionary()
		{
			var dict = base.ToDictionary();
			// These are the keys FromDictionary reads for all three platform service types.
			dict["id"] = playerId;
			dict["alias"] = alias;
			return dict;
		}
	}

	public class GameCenterCredentials : IdProviderCredentials
	{
		public GameCenterCredentials(string playerId, string alias) : base(playerId, alias)
		{
		}

		public override string providerName { get { return "Game Center"; } }
	}

	public class GooglePlayCredentials : IdProviderCredentials
	{
		public GooglePlayCredentials(string playerId, string alias) : base(playerId, alias)
		{
		}

		public override string providerName { get { return "Google Play"; } }
	}

	public class GameCircleCredentials : IdProviderCredentials
	{
		public GameCircleCredentials(string playerId, string alias) : base(playerId, alias)
		{
		}

		public override string providerName { get { return "GameCircle"; } }
	}
}
