using System;
using System.Collections.Generic;
using System.Linq;

namespace Drasania.Net
{
	/// <summary>
	/// A jam round as the server gives it to the signed-in player (getjamround): the current round
	/// (a null id) or one by id, kept in a file of the player's cache directory. The current round
	/// comes with the player's division (divisionData).
	/// </summary>
	public class CachedJamRound : Cached<JamRound>
	{
		const double currentRoundMaxAgeSeconds = 300;
		const double pastRoundMaxAgeSeconds = 24 * 3600;
		readonly string roundId;

		/// <summary>The "division" part of the latest reply read, or null.</summary>
		public Dictionary<string, object> divisionData { get; private set; }

		public CachedJamRound(string cacheDirectory, string roundId, bool encrypt)
			: base(Paths.Combine(cacheDirectory, "jamround_" + (roundId == null ? "current" : Paths.RemoveInvalidCharacters(roundId)) + (encrypt ? ".msm2" : ".json")),
				encrypt, FileCacheType.JSON, roundId == null ? currentRoundMaxAgeSeconds : pastRoundMaxAgeSeconds)
		{
			this.roundId = roundId;
		}

		protected override void Fetch(Action<object> onData, Client.RequestFailedDelegate onFailure)
		{
			client = client ?? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
			client.SendRequest("getjamround", new Dictionary<string, object> { { "roundId", roundId } }, (data, success, status) =>
			{
				if (success)
				{
					onData(data);
				}
				else
				{
					onFailure(status, data.GetValue<string>("errorMessage", status.ToString()));
				}
			});
		}

		static DateTime FromMilli(object milli)
		{
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToInt64(milli));
		}

		/// <summary>
		/// Board ids and times (Unix milliseconds) are read by hand; the rest by name.
		/// </summary>
		static T MapPlain<T>(Dictionary<string, object> data) where T : class
		{
			return ObjectMapper.Map<T>(data.Where(p => p.Key != "boardId" && p.Key != "levels" && !p.Key.EndsWith("Time")).ToDictionary(p => p.Key, p => p.Value));
		}

		protected override JamRound Parse(object data)
		{
			var reply = (IDictionary<string, object>)data;
			divisionData = reply.GetValue<Dictionary<string, object>>("division", null);
			var values = reply.GetRequiredValue<Dictionary<string, object>>("round");
			JamRound round = MapPlain<JamRound>(values);
			round.boardId = new BoardId(values.GetRequiredValue<string>("boardId"));
			round.openTime = FromMilli(values.GetRequiredValue<object>("openTime"));
			round.closeTime = FromMilli(values.GetRequiredValue<object>("closeTime"));
			List<object> levels = values.GetRequiredValue<List<object>>("levels");
			round.levels = new JamRound.Level[levels.Count];
			for (int i = 0; i < levels.Count; i++)
			{
				var levelValues = (Dictionary<string, object>)levels[i];
				JamRound.Level level = MapPlain<JamRound.Level>(levelValues);
				level.boardId = new BoardId(levelValues.GetRequiredValue<string>("boardId"));
				level.jamRound = round;
				level.index = i;
				round.levels[i] = level;
			}
			return round;
		}
	}
}
