using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// The nearest better score than the player's own on a board (getbetterhighscore), kept in a
	/// file of the cache directory. Get is null when there is none.
	/// </summary>
	public class CachedBetterHighscore : Cached<BetterHighscore>
	{
		const double maxAgeSeconds = 300;
		readonly string boardId;

		public CachedBetterHighscore(string cacheDirectory, string boardId, bool encrypt)
			: base(Paths.Combine(cacheDirectory, "betterhighscore_" + Paths.RemoveInvalidCharacters(boardId) + (encrypt ? ".msm2" : ".json")), encrypt, FileCacheType.JSON, maxAgeSeconds)
		{
			this.boardId = boardId;
		}

		protected override void Fetch(Action<object> onData, Client.RequestFailedDelegate onFailure)
		{
			client = client ?? MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
			client.SendRequest("getbetterhighscore", new Dictionary<string, object> { { "boardId", boardId } }, (data, success, status) =>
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

		protected override BetterHighscore Parse(object data)
		{
			return ObjectMapper.Map<BetterHighscore>(((IDictionary<string, object>)data).GetValue<Dictionary<string, object>>("highscore", null));
		}
	}
}
