using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// The game server's player-versus-player commands, sent as the signed-in player. Like any
	/// client, nothing happens between Poll calls.
	/// </summary>
	public class ChallengeManager : AuthenticatedClient
	{
		/// <summary>One page of a challenge list; nextPageCursor is null on the last page.</summary>
		public class ChallengePage
		{
			public List<Challenge> challenges;
			public string nextPageCursor;
		}

		/// <summary>The tracks offered for new rounds.</summary>
		public class LevelList
		{
			public List<Level> levels;
		}

		/// <summary>
		/// A finished round: the reward to collect (null for none) and whether the round no longer
		/// counts (deleted by the opponent meanwhile).
		/// </summary>
		public class FinishResult
		{
			public string rewardId;
			public bool deleted;
		}

		/// <summary>
		/// Experience given to the player, with the player's level before and after.
		/// </summary>
		public class PurchaseReward
		{
			public long experience;
			public bool won;
			public float multiplier = 1f;
			public long oldLevel;
			public long oldParagon;
			public float oldLevelProgress;
			public long newLevel;
			public long newParagon;
			public float newLevelProgress;
		}

		public ChallengeManager(string game, string platform, string protocolVersion, User user)
			: base(game, Game.version, platform, protocolVersion, user)
		{
		}

		void Command(string command, Dictionary<string, object> fields, Action onSuccess, RequestFailedDelegate onFailure)
		{
			Call(command, fields, data => true, ok => { if (onSuccess != null) onSuccess(); }, onFailure);
		}

		static Challenge ParseChallenge(IDictionary<string, object> data)
		{
			return ObjectMapper.Map<Challenge>(data.GetRequiredValue<Dictionary<string, object>>("challenge"));
		}

		static PurchaseReward ParseReward(IDictionary<string, object> data)
		{
			return ObjectMapper.Map<PurchaseReward>(data.GetRequiredValue<Dictionary<string, object>>("reward"));
		}

		static ChallengePage ParsePage(IDictionary<string, object> data)
		{
			return new ChallengePage
			{
				challenges = data.GetRequiredValue<List<object>>("challenges").Select(c => ObjectMapper.Map<Challenge>((Dictionary<string, object>)c)).ToList(),
				nextPageCursor = data.GetValue<string>("nextPageCursor", null)
			};
		}

		/// <summary>
		/// Counts of new invites and of opponents' answers since the badges were last cleared.
		/// </summary>
		public void GetBadges(Action<ChallengeController.Badges> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getchallengebadges", null, data => ObjectMapper.Map<ChallengeController.Badges>((Dictionary<string, object>)data), onSuccess, onFailure);
		}

		public void ClearBadges(Action onSuccess, RequestFailedDelegate onFailure)
		{
			Command("clearchallengebadges", null, onSuccess, onFailure);
		}

		/// <summary>
		/// The player's rounds with the given status, newest change first; a null or empty cursor
		/// asks for the first page.
		/// </summary>
		public void GetChallenges(Challenge.Status status, string cursor, int count, Action<ChallengePage> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getchallenges", Fields("status", status.ToString(), "cursor", cursor, "count", count), ParsePage, onSuccess, onFailure);
		}

		/// <summary>
		/// The player's open rounds (any status but ToBeDeleted) against one opponent.
		/// </summary>
		public void GetChallengesWithOpponent(Challenge.User opponent, string cursor, int count, Action<ChallengePage> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getchallenges", Fields("opponentId", opponent.userId, "cursor", cursor, "count", count), ParsePage, onSuccess, onFailure);
		}

		/// <summary>
		/// The track list is public, so it comes through a client of its own, which the caller
		/// polls.
		/// </summary>
		public Pollable GetLevels(Action<LevelList> onSuccess, Action<ResponseStatus> onFailure)
		{
			var client = new Client(game, version, platform, protocolVersion);
			client.SendRequest("getchallengelevels", null, Parsed(data => new LevelList
			{
				levels = data.GetRequiredValue<List<object>>("levels").Select(l => ObjectMapper.Map<Level>((Dictionary<string, object>)l)).ToList()
			}, onSuccess, (status, message) => { if (onFailure != null) onFailure(status); }));
			return client;
		}

		/// <summary>
		/// A new match against the opponent on the track (ChallengeTrack.Serialize), with time
		/// seconds for each player.
		/// </summary>
		public void CreateChallenge(Challenge.User opponent, string level, float time, Action<Challenge> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("createchallenge", Fields("opponentId", opponent.userId, "level", level, "time", time), ParseChallenge, onSuccess, onFailure);
		}

		/// <summary>
		/// A new match whose opponent is the first player to look for a random match.
		/// </summary>
		public void CreateRandomChallenge(string level, float time, Action<Challenge> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("createrandomchallenge", Fields("level", level, "time", time), ParseChallenge, onSuccess, onFailure);
		}

		/// <summary>
		/// Joins a waiting random match of a player close to the given level. The callback gets
		/// null when none is waiting, and tryAgain when the server asks for another attempt.
		/// </summary>
		public void FindRandomChallenge(long level, int bikeClass, int divisionLevel, float time, Action<Challenge, bool> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("findrandomchallenge", Fields("playerLevel", level, "bikeClass", bikeClass, "division", divisionLevel, "time", time), data =>
			{
				var found = data.GetValue<Dictionary<string, object>>("challenge", null);
				return Tuple.Create(found == null ? null : ObjectMapper.Map<Challenge>(found), data.GetValue<bool>("tryAgain", false));
			}, result => onSuccess(result.Item1, result.Item2), onFailure);
		}

		/// <summary>
		/// The next round of a completed one, on a new track, created by the player.
		/// </summary>
		public void ContinueChallenge(Challenge challenge, string level, float time, Action<Challenge> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("continuechallenge", Fields("challengeId", challenge.challengeId, "level", level, "time", time), ParseChallenge, onSuccess, onFailure);
		}

		/// <summary>
		/// Sends a better run of the round (a null primaryScore for a race not finished, measured by
		/// its distance) and the clock; the replay then goes to the address the server gives.
		/// </summary>
		public void UpdateChallenge(string challengeId, long? primaryScore, long raceDistanceScore, byte[] blob, float timeUsed, float timeAdded, Action onSuccess, RequestFailedDelegate onFailure)
		{
			bool hasBlob = blob != null && blob.Length > 0;
			Call("updatechallenge", Fields("challengeId", challengeId, "score", primaryScore, "distance", raceDistanceScore, "timeUsed", timeUsed, "timeAdded", timeAdded, "hasBlob", hasBlob),
				data => data.GetValue<string>("uploadUrl", null), uploadUrl =>
			{
				if (uploadUrl == null || !hasBlob)
				{
					if (onSuccess != null)
					{
						onSuccess();
					}
					return;
				}
				Send(uploadUrl, Fields("challengeId", challengeId, "uploaded", true), blob, Parsed<bool>(reply => true, ok => { if (onSuccess != null) onSuccess(); }, onFailure));
			}, onFailure);
		}

		public void UpdateChallengeTime(string challengeId, float timeUsed, float timeAdded, Action onSuccess, RequestFailedDelegate onFailure)
		{
			Command("updatechallengetime", Fields("challengeId", challengeId, "timeUsed", timeUsed, "timeAdded", timeAdded), onSuccess, onFailure);
		}

		/// <summary>
		/// Ends the player's part of the round with a taunt for the opponent. A failure tells
		/// whether the round is gone from the server (the reply's "deleted").
		/// </summary>
		public void FinishChallenge(string challengeId, string taunt, int bikeClass, int divisionLevel, Action<FinishResult> onSuccess, Action<ResponseStatus, string, bool> onFailure)
		{
			SendRequest("finishchallenge", Fields("challengeId", challengeId, "taunt", taunt ?? string.Empty, "bikeClass", bikeClass, "division", divisionLevel), (data, success, status) =>
			{
				bool deleted = data.GetValue<bool>("deleted", false);
				Parsed(reply => ObjectMapper.Map<FinishResult>((Dictionary<string, object>)reply), onSuccess,
					(failStatus, message) => { if (onFailure != null) onFailure(failStatus, message, deleted); })(data, success, status);
			});
		}

		/// <summary>
		/// Both players' runs of a completed round, from the player's side.
		/// </summary>
		public void GetChallengeResults(string challengeId, Action<ChallengeResults> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getchallengeresults", Fields("challengeId", challengeId), data => ObjectMapper.Map<ChallengeResults>(data.GetRequiredValue<Dictionary<string, object>>("results")), onSuccess, onFailure);
		}

		/// <summary>
		/// Gives the reward's experience. A failure tells whether the reward is unknown or already
		/// claimed (the reply's "missing").
		/// </summary>
		public void ClaimReward(string rewardId, Action<PurchaseReward> onSuccess, Action<string, bool> onFailure)
		{
			SendRequest("claimchallengereward", Fields("rewardId", rewardId), (data, success, status) =>
			{
				bool missing = data.GetValue<bool>("missing", false);
				Parsed(ParseReward, onSuccess, (failStatus, message) => { if (onFailure != null) onFailure(message, missing); })(data, success, status);
			});
		}

		/// <summary>
		/// Removes the round from the player's lists; the opponent sees it as ToBeDeleted.
		/// </summary>
		public void DeleteChallenge(string challengeId, Action onSuccess, RequestFailedDelegate onFailure)
		{
			Command("deletechallenge", Fields("challengeId", challengeId), onSuccess, onFailure);
		}

		/// <summary>
		/// Reminds the opponent of a round waiting on them.
		/// </summary>
		public void PokeChallenge(string challengeId, Action onSuccess, RequestFailedDelegate onFailure)
		{
			Command("pokechallenge", Fields("challengeId", challengeId), onSuccess, onFailure);
		}

		/// <summary>
		/// Multiplies the experience of the player's last collected reward (a free boost).
		/// </summary>
		public void AwardXPBoost(float multiplier, Action<PurchaseReward> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("awardxpboost", Fields("multiplier", multiplier), ParseReward, onSuccess, onFailure);
		}

		/// <summary>
		/// The same boost, paid for: the store's receipt goes along for the server to check.
		/// </summary>
		public void PurchaseXPBoost(PurchaseRequest request, float multiplier, Action<PurchaseReward> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("purchasexpboost", Fields("multiplier", multiplier, "purchase", request.ToDictionary()), ParseReward, onSuccess, onFailure);
		}
	}
}
