using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Talks to the game server. Each command is a POST of a JSON object to the server address
	/// plus the command name; the reply is a JSON object whose "result" names a ResponseStatus.
	/// Nothing happens between Poll calls: replies are handled, and callbacks run, inside Poll.
	/// </summary>
	public class Client : Pollable
	{
		public delegate void RequestFailedDelegate(ResponseStatus status, string errorMessage);
		public delegate void ResponseDelegate(IDictionary<string, object> responseData, bool success, ResponseStatus status);

		/// <summary>
		/// A player as the server describes one; nation and region are ids.
		/// </summary>
		public class UserData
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
			public float experienceProgress;
			public bool hasChosenAvatar;
		}

		protected readonly string game;
		protected readonly string version;
		protected readonly string platform;
		protected readonly string protocolVersion;
		readonly List<HTTPRequestHandler> requests = new List<HTTPRequestHandler>();

		public Client(string game, string version, string platform, string protocolVersion)
		{
			this.game = game;
			this.version = version;
			this.platform = platform;
			this.protocolVersion = protocolVersion;
		}

		public virtual void Poll()
		{
			foreach (HTTPRequestHandler request in requests.ToArray())
			{
				request.Poll();
				if (request.isFinished)
				{
					requests.Remove(request);
				}
			}
		}

		/// <summary>
		/// Sends one command with the given fields (plus the game, version, platform and protocol
		/// version). The callback gets the reply, whether its result is SUCCESS, and the status;
		/// transport errors give WWW_ERROR and unreadable replies INVALID_RESPONSE, each with an
		/// "errorMessage".
		/// </summary>
		public void SendRequest(string command, IDictionary<string, object> fields, ResponseDelegate callback)
		{
			Send(HTTPRequestHandler.serverUrl + command, fields, null, callback);
		}

		protected void Send(string url, IDictionary<string, object> fields, byte[] blob, ResponseDelegate callback)
		{
			var parameters = new Dictionary<string, object>();
			parameters["game"] = game;
			parameters["version"] = version;
			parameters["platform"] = platform;
			parameters["protocolVersion"] = protocolVersion;
			if (fields != null)
			{
				foreach (KeyValuePair<string, object> pair in fields)
				{
					parameters[pair.Key] = pair.Value;
				}
			}
			if (signerId != null)
			{
				parameters["authUserId"] = signerId;
			}
			var headers = new Dictionary<string, string>();
			string json = JSON.Serialize(parameters);
			if (blob != null)
			{
				// The blob is the body, so the parameters travel in a header.
				headers["X-Request"] = json;
			}
			else
			{
				headers["Content-Type"] = "application/json";
			}
			if (signerKey != null)
			{
				// The server checks this against its copy of the player's password.
				using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signerKey)))
				{
					headers["X-Signature"] = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", string.Empty).ToLowerInvariant();
				}
			}
			requests.Add(new HTTPRequestHandler(HTTPRequestHandler.Method.POST, url, parameters, blob ?? Encoding.UTF8.GetBytes(json), headers,
				www => HandleReply(www, callback)));
		}

		/// <summary>
		/// Who signs the requests (sent as "authUserId") and the key of the signature over the sent
		/// JSON; a plain client sends anonymously.
		/// </summary>
		protected virtual string signerId
		{
			get { return null; }
		}

		protected virtual string signerKey
		{
			get { return null; }
		}

		static void HandleReply(IWWW www, ResponseDelegate callback)
		{
			var data = new Dictionary<string, object>();
			ResponseStatus status = ResponseStatus.INVALID_RESPONSE;
			if (!string.IsNullOrEmpty(www.error))
			{
				status = ResponseStatus.WWW_ERROR;
				data["errorMessage"] = www.error;
			}
			else
			{
				Dictionary<string, object> reply = MiniJSON.Json.Deserialize(www.text) as Dictionary<string, object>;
				object result = null;
				if (reply != null)
				{
					reply.TryGetValue("result", out result);
				}
				if (!(result is string) || !Enum.IsDefined(typeof(ResponseStatus), result))
				{
					data["errorMessage"] = "Invalid response from " + www.url;
				}
				else
				{
					data = reply;
					status = (ResponseStatus)Enum.Parse(typeof(ResponseStatus), (string)result);
					object serverTime;
					if (reply.TryGetValue("serverTime", out serverTime) && serverTime is long)
					{
						TimeUtil.SetServerTime(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)serverTime));
					}
				}
			}
			if (callback != null)
			{
				callback(data, status == ResponseStatus.SUCCESS, status);
			}
		}

		/// <summary>
		/// Sends a command and turns a successful reply into a result with parse; a reply that
		/// parse cannot read fails with INVALID_RESPONSE. Callbacks run outside the parsing.
		/// </summary>
		protected void Call<T>(string command, IDictionary<string, object> fields, Func<IDictionary<string, object>, T> parse, Action<T> onSuccess, RequestFailedDelegate onFailure)
		{
			SendRequest(command, fields, Parsed(parse, onSuccess, onFailure));
		}

		protected static ResponseDelegate Parsed<T>(Func<IDictionary<string, object>, T> parse, Action<T> onSuccess, RequestFailedDelegate onFailure)
		{
			return (data, success, status) =>
			{
				string error = null;
				T result = default(T);
				if (success)
				{
					try
					{
						result = parse(data);
					}
					catch (Exception e) when (e is BadResponseException || e is InvalidCastException || e is NullReferenceException || e is FormatException || e is ArgumentException)
					{
						status = ResponseStatus.INVALID_RESPONSE;
						error = e.Message;
					}
				}
				else
				{
					object message;
					data.TryGetValue("errorMessage", out message);
					error = message as string ?? status.ToString();
				}
				if (error == null)
				{
					if (onSuccess != null)
					{
						onSuccess(result);
					}
				}
				else if (onFailure != null)
				{
					onFailure(status, error);
				}
			};
		}

		protected static Dictionary<string, object> Fields(params object[] keysAndValues)
		{
			var fields = new Dictionary<string, object>();
			for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
			{
				fields[(string)keysAndValues[i]] = keysAndValues[i + 1];
			}
			return fields;
		}

		protected static T Map<T>(IDictionary<string, object> data, string key) where T : class
		{
			return ObjectMapper.Map<T>(data.GetRequiredValue<Dictionary<string, object>>(key));
		}

		protected static Leaderboard ParseLeaderboard(string boardId, IDictionary<string, object> data)
		{
			var highscores = new List<Highscore>();
			foreach (object entry in data.GetRequiredValue<List<object>>("highscores"))
			{
				highscores.Add(ObjectMapper.Map<Highscore>((Dictionary<string, object>)entry));
			}
			return new Leaderboard(boardId, highscores, data.GetValue<string>("nextPageCursor", null));
		}

		/// <summary>
		/// The scores of the given players (by Facebook, Twitter or player id) on a board, a page
		/// at a time; a null cursor asks for the first page.
		/// </summary>
		public void GetFriendLeaderboard(string boardId, List<string> facebookIds, List<string> twitterIds, List<string> userIds, string cursor, Action<Leaderboard> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getfriendleaderboard", Fields("boardId", boardId, "facebookIds", facebookIds ?? new List<string>(), "twitterIds", twitterIds ?? new List<string>(), "userIds", userIds ?? new List<string>(), "cursor", cursor),
				data => ParseLeaderboard(boardId, data), onSuccess, onFailure);
		}

		/// <summary>
		/// One page of everybody's scores on a board, best first; the reply's cursor asks for the
		/// next page and is null on the last one.
		/// </summary>
		public void GetLeaderboard(string boardId, string cursor, int count, Action<Leaderboard> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getleaderboard", Fields("boardId", boardId, "cursor", cursor, "count", count),
				data => ParseLeaderboard(boardId, data), onSuccess, onFailure);
		}

		/// <summary>
		/// Where each score would rank on its board (scores from the last maxAgeDays days only,
		/// 0 for all), lower scores ranking first when lowerIsBetter.
		/// </summary>
		public void GetRankFromScore(string[] boardIds, long[] scores, int maxAgeDays, bool lowerIsBetter, Action<BoardRankList> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getrankfromscore", Fields("boardIds", boardIds, "scores", scores, "maxAgeDays", maxAgeDays, "lowerIsBetter", lowerIsBetter),
				data => ObjectMapper.Map<BoardRankList>((Dictionary<string, object>)data), onSuccess, onFailure);
		}

		/// <summary>
		/// The score found at a rank given from 0 (best) to 1 (worst); with withReplay only scores
		/// that have a replay count. A board without such scores gives null.
		/// </summary>
		public void GetHighscoreAtRank(string boardId, float normalizedRank, bool withReplay, Action<HighscoreAtRank> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("gethighscoreatrank", Fields("boardId", boardId, "rank", normalizedRank, "withReplay", withReplay),
				data => data.GetValue<Dictionary<string, object>>("highscore", null) == null ? null : Map<HighscoreAtRank>(data, "highscore"), onSuccess, onFailure);
		}

		/// <summary>
		/// The callback gets the name and true when the name is free, or a free name like it (null
		/// when none is found) and false. Names the server does not allow fail with
		/// WRONG_PARAMETERS.
		/// </summary>
		public void IsUsernameAvailable(string username, Action<string, bool> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("isusernameavailable", Fields("username", username),
				data => data.GetRequiredValue<bool>("available") ? Tuple.Create(username, true) : Tuple.Create(data.GetValue<string>("suggestion", null), false),
				result => onSuccess(result.Item1, result.Item2), onFailure);
		}

		public void GetUserWithId(string userId, Action<UserData> onSuccess, RequestFailedDelegate onFailure)
		{
			Call("getuser", Fields("userId", userId), data => Map<UserData>(data, "user"), onSuccess, onFailure);
		}

		/// <summary>
		/// A replay blob as stored by the server, fetched as plain bytes.
		/// </summary>
		public void GetReplayBlob(string blobKey, Action<byte[]> onSuccess, Action<string> onFailure)
		{
			Download(HTTPRequestHandler.serverUrl + "blobs/" + Uri.EscapeDataString(blobKey), onSuccess, onFailure);
		}

		/// <summary>
		/// A jam level's track file from the server's files.
		/// </summary>
		public void DownloadLevel(string levelId, Action<byte[]> onSuccess, Action<string> onFailure)
		{
			Download(HTTPRequestHandler.serverUrl + "files/levels/" + Uri.EscapeDataString(levelId), onSuccess, onFailure);
		}

		void Download(string url, Action<byte[]> onSuccess, Action<string> onFailure)
		{
			requests.Add(new HTTPRequestHandler(HTTPRequestHandler.Method.GET, url, null, null, null, www =>
			{
				if (string.IsNullOrEmpty(www.error) && www.bytes != null)
				{
					if (onSuccess != null)
					{
						onSuccess(www.bytes);
					}
				}
				else if (onFailure != null)
				{
					onFailure(string.IsNullOrEmpty(www.error) ? "No data at " + url : www.error);
				}
			}));
		}
	}
}
