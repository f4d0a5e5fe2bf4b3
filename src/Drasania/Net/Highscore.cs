namespace Drasania.Net
{
	/// <summary>
	/// One player's score on a board, as the server lists it. A lower score ranks higher.
	/// </summary>
	public class Highscore
	{
		public string userId;
		public string username;
		public string name;
		public string facebookId;
		public string twitterId;
		public string twitterHandle;
		public long score;
		public long? secondaryScore;

		/// <summary>
		/// The username is shown when there is one, else the real name.
		/// </summary>
		public Profile ToProfile()
		{
			return new Profile
			{
				userId = userId,
				name = string.IsNullOrEmpty(username) ? name : username,
				facebookId = facebookId,
				twitterId = twitterId,
				twitterHandle = twitterHandle
			};
		}
	}
}
