using System;

namespace Drasania.Net
{
	/// <summary>
	/// One round of a player-versus-player match as the signed-in player sees it: the creator sets a
	/// time on the round's track, the opponent tries to beat it, and whoever raced second picks the
	/// next round's track. Times are seconds of racing clock; a round starts with timeAdded seconds.
	/// </summary>
	public class Challenge
	{
		/// <summary>
		/// The player's side of the round: Active while the creator races, WaitingForOpponent once
		/// the player has finished and the other one has not, Invited for a round the opponent
		/// created, Completed when both finished, ToBeDeleted when the opponent deleted it.
		/// </summary>
		public enum Status
		{
			Active,
			Invited,
			WaitingForOpponent,
			Completed,
			ToBeDeleted
		}

		/// <summary>
		/// The other player of a match.
		/// </summary>
		public class User
		{
			public string userId;
			public string username;
			public string name;
			public string facebookId;
			public string twitterId;
			public string twitterHandle;
			public string nation;
			public string region;
			public long level;
			public long paragon;
			public float levelProgress;

			public User()
			{
			}

			public User(Client.UserData data)
			{
				userId = data.userId;
				username = data.username;
				name = data.name;
				facebookId = data.facebookId;
				twitterId = data.twitterId;
				twitterHandle = data.twitterHandle;
				nation = data.nation;
				region = data.region;
				level = data.level;
				paragon = data.paragon;
				levelProgress = data.experienceProgress;
			}

			/// <summary>
			/// The username is shown as the name, as for any player without a real name.
			/// </summary>
			public Profile ToProfile()
			{
				Nation n = Nation.GetNation(nation);
				return new Profile
				{
					userId = userId, name = string.IsNullOrEmpty(username) ? name : username, facebookId = facebookId,
					twitterId = twitterId, twitterHandle = twitterHandle, nation = n, region = n == null ? null : n.GetRegion(region),
					level = level, paragon = paragon, levelProgress = levelProgress
				};
			}
		}

		/// <summary>
		/// Poking the opponent again is allowed once this much time has passed.
		/// </summary>
		static readonly TimeSpan pokeInterval = TimeSpan.FromHours(12);

		public string challengeId;
		public string previousChallengeId;
		public Status status;
		public bool isCreator;
		/// <summary>The round's track, as ChallengeTrack.Serialize writes it.</summary>
		public string level;
		/// <summary>The board that holds both players' scores and replays of this round.</summary>
		public string boardId;
		public User opponent;
		public string opponentTaunt;
		/// <summary>The player's reward of the previous round (or of this one, once completed), until claimed.</summary>
		public string rewardId;
		public float timeUsed;
		public float timeAdded;
		public float bonusMultiplier = 1f;
		public long wins;
		public long losses;
		public long totalGamesPlayed;
		/// <summary>Milliseconds since 1970 (UTC).</summary>
		public long modificationDateMilli;
		public long pokeDateMilli;

		public float timeLeft
		{
			get { return System.Math.Max(0f, timeAdded - timeUsed); }
		}

		public DateTime modificationDate
		{
			get { return FromMilli(modificationDateMilli); }
		}

		static DateTime FromMilli(long milli)
		{
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milli);
		}

		/// <summary>
		/// Only a round waiting on a known opponent can be poked, and not again within the interval.
		/// </summary>
		public bool CanPoke()
		{
			return status == Status.WaitingForOpponent && opponent != null && TimeUtil.serverTimeIfAvailable - FromMilli(pokeDateMilli) >= pokeInterval;
		}

		/// <summary>
		/// Notes the poke (and the change) locally, ahead of the server.
		/// </summary>
		public void Poke()
		{
			modificationDateMilli = pokeDateMilli = (long)(TimeUtil.serverTimeIfAvailable - FromMilli(0)).TotalMilliseconds;
		}
	}
}
