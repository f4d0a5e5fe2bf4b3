/*
 * Fetches, as the signed-in player, the scores around the player's own on a board, and keeps them
 * in memory and in a file, refreshed after 300 seconds. The counts are part of the file name, so
 * each board and pair of counts has its own file. For example, 2 better and 3 worse scores without
 * encryption give multiplehighscores_<board>_2_3.json.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Up to betterCount scores above and worseCount scores below the player's own on a board
	/// (getmultiplehighscores), kept in a file of the cache directory.
	/// </summary>
	public class CachedMultipleHighscores : Cached<MultipleHighscores>
	{
		const double maxAgeSeconds = 300;
		readonly string boardId;
		readonly int betterCount;
		readonly int worseCount;

		public CachedMultipleHighscores(string cacheDirectory, string boardId, int betterCount, int worseCount, bool encrypt)
			: base(Paths.Combine(cacheDirectory, "multiplehighscores_" + Paths.RemoveInvalidCharacters(boardId) + "_" + betterCount + "_" + worseCount + (encrypt ? ".msm2" : ".json")), encrypt, FileCacheType.JSON, maxAgeSeconds)
		{
			this.boardId = boardId;
			this.betterCount = betterCount;
			this.worseCount = worseCount;
		}

		protected override void Fetch(Action<object> onData, Client.RequestFailedDelegate onFailure)
		{
			client = client ?? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
			var fields = new Dictionary<string, object> { { "boardId", boardId }, { "betterCount", betterCount }, { "worseCount", worseCount } };
			client.SendRequest("getmultiplehighscores", fields, (data, success, status) =>
			{
				if (success)
				{
					onData(data);
				}
				else
				{
					// A failed reply passes on its errorMessage field, or the status name when the
					// reply has none.
					onFailure(status, data.GetValue<string>("errorMessage", status.ToString()));
				}
			});
		}

		protected override MultipleHighscores Parse(object data)
		{
			// The whole reply is mapped, after being copied into a Dictionary.
			return ObjectMapper.Map<MultipleHighscores>(new Dictionary<string, object>((IDictionary<string, object>)data));
		}
	}
}
