// Stand-in for the game's online service: players, their stored data, follows, avatars, leaderboards with replays, challenges and jam rounds, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Wire format (the game's Drasania.Net.Client): POST /{command} with a JSON object; a signed-in player adds "authUserId" and the header X-Signature, the
// hex HMAC-SHA256 of the JSON with the player's password as key. Uploads (the uploadUrl a reply gives, /setuseravatar) carry the data as the body and
// the JSON in the header X-Request. Every reply is a JSON object with "result" (a ResponseStatus name), "errorMessage" on failure, and "serverTime"
// (Unix milliseconds). GET /files/{path} serves the files folder (GAME_SERVER_FILES, default stubs/GameServer/files), /blobs/{boardId}/{userId} replays and
// /avatars/{userId}/... avatar pictures. The port is GAME_SERVER_PORT (default 8642). Requests are handled one at a time, in arrival order.
static class Program
{
	internal static readonly string filesRoot = Path.GetFullPath(Environment.GetEnvironmentVariable("GAME_SERVER_FILES") ?? Path.Combine("stubs", "GameServer", "files"));

	static void Main()
	{
		string port = Environment.GetEnvironmentVariable("GAME_SERVER_PORT") ?? "8642";
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Console.WriteLine("Game server on http://127.0.0.1:" + port + "/, files from " + filesRoot);
		var server = new Server();
		while (listener.IsListening)
		{
			HttpListenerContext context = listener.GetContext();
			try
			{
				server.Handle(context);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				context.Response.StatusCode = 500;
				context.Response.Close();
			}
		}
	}
}

class ServerError : Exception
{
	public readonly string status;
	public bool deleted, missing;

	public ServerError(string status, string message) : base(message)
	{
		this.status = status;
	}
}

class Player
{
	public string id, password, username, name, nation, region;
	public readonly List<JsonObject> credentials = new List<JsonObject>();
	public readonly Dictionary<string, string> data = new Dictionary<string, string>();
	public readonly HashSet<string> publicKeys = new HashSet<string>();
	public readonly HashSet<string> follows = new HashSet<string>();
	public byte[] avatar;
	public bool hasChosenAvatar;
	public int avatarVersion;
	public long xp;

	public string Credential(string type, string key)
	{
		JsonObject c = credentials.FirstOrDefault(x => (string)x["type"] == type);
		return c == null ? null : (string)c[key];
	}
}

class Score
{
	public string userId, boardName, blobKey;
	public long score;
	public long? secondaryScore;
	public JsonObject properties;
	public DateTime time;
}

class Upload
{
	public string userId;
	public long score;
	public List<string> boards;
}

partial class Server
{
	const int xpPerLevel = 1000, levelsPerParagon = 50;
	static readonly Regex validUsername = new Regex("^[a-z0-9_-]{3,15}$", RegexOptions.IgnoreCase);

	readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
	readonly Dictionary<string, Dictionary<string, Score>> boards = new Dictionary<string, Dictionary<string, Score>>();
	readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
	readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
	readonly List<JsonObject> bugReports = new List<JsonObject>();
	int nextId = 1;
	string baseUrl;

	public void Handle(HttpListenerContext context)
	{
		HttpListenerRequest request = context.Request;
		string path = request.Url.AbsolutePath.Trim('/');
		baseUrl = request.Url.GetLeftPart(UriPartial.Authority) + "/";
		byte[] answer;
		if (request.HttpMethod == "GET")
		{
			answer = GetContent(Uri.UnescapeDataString(path));
			context.Response.StatusCode = answer == null ? 404 : 200;
			context.Response.ContentType = "application/octet-stream";
		}
		else
		{
			var body = new MemoryStream();
			request.InputStream.CopyTo(body);
			string json = request.Headers["X-Request"] ?? Encoding.UTF8.GetString(body.ToArray());
			JsonObject reply;
			try
			{
				JsonObject p = Parse(json) ?? throw new ServerError("WRONG_PARAMETERS", "The request is not a JSON object");
				Player caller = Authenticate(p, json, request.Headers["X-Signature"]);
				reply = Dispatch(path, p, caller, request.Headers["X-Request"] == null ? null : body.ToArray()) ?? new JsonObject();
				reply["result"] = "SUCCESS";
			}
			catch (ServerError e)
			{
				reply = new JsonObject { ["result"] = e.status, ["errorMessage"] = e.Message, ["deleted"] = e.deleted, ["missing"] = e.missing };
			}
			reply["serverTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			Console.WriteLine("/" + path + " -> " + reply["result"]);
			answer = Encoding.UTF8.GetBytes(reply.ToJsonString());
			context.Response.ContentType = "application/json";
		}
		if (answer != null)
			context.Response.OutputStream.Write(answer, 0, answer.Length);
		context.Response.Close();
	}

	static JsonObject Parse(string json)
	{
		try
		{
			return JsonNode.Parse(json ?? string.Empty) as JsonObject;
		}
		catch (Exception)
		{
			return null;
		}
	}

	byte[] GetContent(string path)
	{
		if (path.StartsWith("files/"))
		{
			string file = Path.GetFullPath(Path.Combine(Program.filesRoot, path.Substring(6)));
			return file.StartsWith(Program.filesRoot + Path.DirectorySeparatorChar) && File.Exists(file) ? File.ReadAllBytes(file) : null;
		}
		if (path.StartsWith("blobs/"))
			return blobs.GetValueOrDefault(path.Substring(6));
		if (path.StartsWith("avatars/"))
			return players.GetValueOrDefault(path.Split('/')[1])?.avatar;
		return null;
	}

	Player Authenticate(JsonObject p, string json, string signature)
	{
		string userId = Str(p, "authUserId");
		if (userId == null)
			return null;
		Player player = players.GetValueOrDefault(userId);
		if (player == null || signature == null)
			throw new ServerError("INVALID_CREDENTIALS", "Unknown player or unsigned request");
		using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(player.password)))
		{
			if (Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(json))) != signature.ToUpperInvariant())
				throw new ServerError("INVALID_CREDENTIALS", "Bad signature");
		}
		return player;
	}

	JsonObject Dispatch(string command, JsonObject p, Player caller, byte[] blob)
	{
		if (command.StartsWith("upload/"))
			return UploadReplay(command.Substring(7), p, Need(caller), blob);
		switch (command)
		{
			case "login": return Login(p, caller);
			case "isusernameavailable": return IsUsernameAvailable(p, caller);
			case "updateuser": return UpdateUser(p, Need(caller));
			case "getuser": return new JsonObject { ["user"] = Describe(FindPlayer(p)) };
			case "getuserdata": return GetUserData(p, caller);
			case "setuserdata": return SetUserData(p, Need(caller));
			case "sethighscore": return SetHighscore(p, Need(caller));
			case "getleaderboard": return GetLeaderboard(p);
			case "getfriendleaderboard": return GetFriendLeaderboard(p, caller);
			case "getfollowingleaderboard": return GetFollowingLeaderboard(p, Need(caller));
			case "getrankfromscore": return GetRankFromScore(p);
			case "gethighscoreatrank": return GetHighscoreAtRank(p);
			case "getuseravatar": return GetUserAvatar(FindPlayer(p));
			case "setuseravatar": return SetUserAvatar(Need(caller), blob);
			case "clearuseravatar": return SetUserAvatar(Need(caller), null);
			case "follow": return Follow(p, Need(caller));
			case "unfollow": Need(caller).follows.Remove(Required(p, "userId")); return null;
			case "isfollowing": return new JsonObject { ["following"] = new JsonObject(Strings(p, "userIds").Distinct().Select(id => KeyValuePair.Create(id, (JsonNode)Need(caller).follows.Contains(id)))) };
			case "getfollowings": return new JsonObject { ["userIds"] = Array(Need(caller).follows) };
			case "sendbugreport": bugReports.Add(p); Console.WriteLine("Bug report " + Str(p, "id") + ": " + Str(p, "message")); return null;
		}
		return DispatchGame(command, p, caller);
	}

	// ---- helpers ----

	static Player Need(Player caller) => caller ?? throw new ServerError("INVALID_CREDENTIALS", "This command needs a signed-in player");

	static string Str(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

	static string Required(JsonObject p, string key)
	{
		string value = Str(p, key);
		return string.IsNullOrEmpty(value) ? throw new ServerError("WRONG_PARAMETERS", "Missing " + key) : value;
	}

	static double? Number(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out double d) ? d : null;

	static long? Long(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out long l) ? l : (long?)Number(p, key);

	static bool Bool(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out bool b) && b;

	static List<string> Strings(JsonObject p, string key) => (p[key] as JsonArray ?? new JsonArray()).Select(n => n is JsonValue v && v.TryGetValue(out string s) ? s : null).Where(s => s != null).ToList();

	static JsonArray Array(IEnumerable<string> values) => new JsonArray(values.Select(v => (JsonNode)v).ToArray());

	static JsonNode Copy(JsonNode node) => node == null ? null : JsonNode.Parse(node.ToJsonString());

	string NewId(string prefix) => prefix + (nextId++).ToString("D6");

	Player FindPlayer(JsonObject p)
	{
		string username = Str(p, "username");
		Player player = username != null ? players.Values.FirstOrDefault(x => string.Equals(x.username, username, StringComparison.OrdinalIgnoreCase))
			: players.GetValueOrDefault(Str(p, "userId") ?? string.Empty);
		return player ?? throw new ServerError("FAILED", "No such player");
	}

	static long Level(long xp) => 1 + xp / xpPerLevel % levelsPerParagon;

	static long Paragon(long xp) => xp / xpPerLevel / levelsPerParagon;

	static double Progress(long xp) => (double)(xp % xpPerLevel) / xpPerLevel;

	// A player as others see one (the game's Client.UserData and Challenge.User).
	JsonObject Describe(Player player)
	{
		return new JsonObject
		{
			["userId"] = player.id, ["username"] = player.username, ["name"] = player.name,
			["facebookId"] = player.Credential("facebook", "facebookId"), ["twitterId"] = player.Credential("twitter", "twitterId"),
			["twitterHandle"] = player.Credential("twitter", "twitterHandle"), ["nation"] = player.nation, ["region"] = player.region,
			["level"] = Level(player.xp), ["paragon"] = Paragon(player.xp), ["experienceProgress"] = Progress(player.xp),
			["levelProgress"] = Progress(player.xp), ["hasChosenAvatar"] = player.hasChosenAvatar
		};
	}

	// ---- players ----

	static string CredentialKey(JsonObject c)
	{
		string type = Str(c, "type");
		string id = type == "facebook" ? Str(c, "facebookId") : type == "twitter" ? Str(c, "twitterId") : Str(c, "id");
		if (type == null || string.IsNullOrEmpty(id))
			throw new ServerError("WRONG_PARAMETERS", "Credentials need a type and an id");
		return type + ":" + id;
	}

	// Finds the player of a sign-in service account, or makes one; a signed-in caller gets the account linked instead, unless it belongs to someone
	// else.
	JsonObject Login(JsonObject p, Player caller)
	{
		var credentials = p["credentials"] as JsonObject ?? throw new ServerError("WRONG_PARAMETERS", "Missing credentials");
		string key = CredentialKey(credentials);
		Player owner = players.Values.FirstOrDefault(x => x.credentials.Any(c => CredentialKey(c) == key));
		if (caller != null && owner != null && owner != caller)
			throw new ServerError("BELONGS_TO_OTHER_USER", "That account is linked to another player");
		Player player = caller ?? owner;
		if (player == null)
		{
			player = new Player { id = NewId("u"), password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
			player.name = Str(credentials, "name") ?? Str(credentials, "twitterHandle") ?? Str(credentials, "alias");
			players[player.id] = player;
		}
		var stored = (JsonObject)Copy(credentials);
		if (Str(stored, "type") == "facebook" && Str(stored, "name") == null)
			stored["name"] = player.name ?? player.username;
		player.credentials.RemoveAll(c => Str(c, "type") == Str(stored, "type"));
		player.credentials.Add(stored);
		return new JsonObject
		{
			["user"] = new JsonObject
			{
				["userId"] = player.id, ["password"] = player.password, ["username"] = player.username, ["name"] = player.name,
				["credentials"] = new JsonArray(player.credentials.Select(c => Copy(c)).ToArray())
			}
		};
	}

	bool IsTaken(string username, Player except)
	{
		return players.Values.Any(x => x != except && string.Equals(x.username, username, StringComparison.OrdinalIgnoreCase));
	}

	static string ValidUsername(JsonObject p)
	{
		string username = Str(p, "username") ?? string.Empty;
		return validUsername.IsMatch(username) ? username : throw new ServerError("WRONG_PARAMETERS", "Usernames are 3 to 15 letters, digits, '-' or '_'");
	}

	// Whether a username is free (the caller's own counts as free), and else a free one like it.
	JsonObject IsUsernameAvailable(JsonObject p, Player caller)
	{
		string username = ValidUsername(p);
		bool taken = IsTaken(username, caller);
		string suggestion = !taken ? null : Enumerable.Range(1, 999).Select(n => username.Substring(0, Math.Min(username.Length, 15 - n.ToString().Length)) + n)
			.FirstOrDefault(candidate => !IsTaken(candidate, caller));
		return new JsonObject { ["available"] = !taken, ["suggestion"] = suggestion };
	}

	JsonObject UpdateUser(JsonObject p, Player caller)
	{
		string username = ValidUsername(p);
		if (IsTaken(username, caller))
			throw new ServerError("BELONGS_TO_OTHER_USER", "The username is taken");
		caller.username = username;
		return null;
	}

	// The caller's own stored values, or the public ones of the player given as ownerId.
	JsonObject GetUserData(JsonObject p, Player caller)
	{
		Player owner = Str(p, "ownerId") != null ? players.GetValueOrDefault(Str(p, "ownerId")) : caller;
		if (owner == null)
			throw new ServerError(caller == null ? "INVALID_CREDENTIALS" : "FAILED", "No such player");
		var data = new JsonObject();
		foreach (string key in Strings(p, "keys").Distinct())
		{
			if (owner.data.ContainsKey(key) && (owner == caller || owner.publicKeys.Contains(key)))
				data[key] = owner.data[key];
		}
		return new JsonObject { ["data"] = data };
	}

	// Stores values (JSON texts); the public profile also gives the player's nation and region.
	JsonObject SetUserData(JsonObject p, Player caller)
	{
		var data = p["data"] as JsonObject ?? throw new ServerError("WRONG_PARAMETERS", "Missing data");
		var isPublic = p["public"] as JsonObject ?? new JsonObject();
		foreach (KeyValuePair<string, JsonNode> pair in data)
		{
			string value = pair.Value is JsonValue v && v.TryGetValue(out string s) ? s : pair.Value?.ToJsonString();
			caller.data[pair.Key] = value;
			if (Bool(isPublic, pair.Key))
				caller.publicKeys.Add(pair.Key);
			else
				caller.publicKeys.Remove(pair.Key);
			var profile = pair.Key == "public-profile" ? Parse(value)?["version1"] as JsonObject : null;
			if (profile != null)
			{
				caller.nation = Str(profile, "nation");
				caller.region = Str(profile, "region");
			}
		}
		return null;
	}

	// ---- avatars and follows ----

	JsonObject GetUserAvatar(Player player)
	{
		return new JsonObject
		{
			["hasChosenAvatar"] = player.hasChosenAvatar,
			["imageUrl"] = player.avatar == null ? null : baseUrl + "avatars/" + player.id + "/v" + player.avatarVersion
		};
	}

	// The chosen picture; none (null) means the player chose to have no picture.
	JsonObject SetUserAvatar(Player caller, byte[] png)
	{
		caller.avatar = png == null || png.Length == 0 ? null : png;
		caller.hasChosenAvatar = true;
		caller.avatarVersion++;
		return null;
	}

	JsonObject Follow(JsonObject p, Player caller)
	{
		var processed = new JsonArray();
		foreach (string id in Strings(p, "userIds").Where(id => id != caller.id && players.ContainsKey(id)))
		{
			caller.follows.Add(id);
			processed.Add(new JsonObject { ["userId"] = id, ["username"] = players[id].username });
		}
		return new JsonObject { ["processedUsers"] = processed };
	}

	// ---- leaderboards ----

	Dictionary<string, Score> Board(string boardId)
	{
		if (!boards.ContainsKey(boardId))
			boards[boardId] = new Dictionary<string, Score>();
		return boards[boardId];
	}

	// A board's scores, best (lowest) first; ties by secondary score, then by who got it first.
	List<Score> Sorted(string boardId)
	{
		return Board(boardId).Values.OrderBy(s => s.score).ThenBy(s => s.secondaryScore ?? long.MaxValue).ThenBy(s => s.time).ToList();
	}

	JsonObject Entry(Score score, int rank, string boardId)
	{
		JsonObject entry = Describe(players[score.userId]);
		entry["boardId"] = boardId;
		entry["boardName"] = score.boardName;
		entry["score"] = score.score;
		entry["secondaryScore"] = score.secondaryScore;
		entry["blobKey"] = score.blobKey;
		entry["rank"] = rank;
		entry["properties"] = Copy(score.properties);
		return entry;
	}

	JsonArray Entries(List<Score> sorted, int start, int count, string boardId)
	{
		return new JsonArray(Enumerable.Range(start, Math.Max(0, Math.Min(count, sorted.Count - start))).Select(i => (JsonNode)Entry(sorted[i], i + 1, boardId)).ToArray());
	}

	// One page of a board; the cursor of the next page is the offset where it starts.
	JsonObject Page(string boardId, List<Score> sorted, int offset, int count)
	{
		return new JsonObject
		{
			["boardId"] = boardId, ["highscores"] = Entries(sorted, offset, count, boardId), ["numberOfScores"] = sorted.Count,
			["nextPageCursor"] = offset + count < sorted.Count ? (offset + count).ToString() : null
		};
	}

	JsonObject GetLeaderboard(JsonObject p)
	{
		string boardId = Required(p, "boardId");
		int offset;
		int.TryParse(Str(p, "cursor"), out offset);
		return Page(boardId, Sorted(boardId), Math.Max(0, offset), (int)Math.Max(1, Long(p, "count") ?? 20));
	}

	// The scores of the players named by Facebook id, Twitter id or player id, and the caller's.
	JsonObject GetFriendLeaderboard(JsonObject p, Player caller)
	{
		string boardId = Required(p, "boardId");
		var ids = new HashSet<string>(Strings(p, "userIds").Concat(Strings(p, "facebookIds").Select(id => "fb:" + id)).Concat(Strings(p, "twitterIds").Select(id => "tw:" + id)));
		List<Score> friends = Sorted(boardId).Where(s => s.userId == caller?.id || ids.Contains(s.userId)
			|| ids.Contains("fb:" + players[s.userId].Credential("facebook", "facebookId")) || ids.Contains("tw:" + players[s.userId].Credential("twitter", "twitterId"))).ToList();
		return Page(boardId, friends, 0, friends.Count);
	}

	JsonObject GetFollowingLeaderboard(JsonObject p, Player caller)
	{
		string boardId = Required(p, "boardId");
		List<Score> scores = Sorted(boardId).Where(s => s.userId == caller.id || caller.follows.Contains(s.userId)).ToList();
		return Page(boardId, scores, 0, scores.Count);
	}

	// Keeps the score on each board where it beats the player's own, and asks for the replay (uploadUrl) when it did and the game has one. Scores of
	// zero or less are refused (invalid).
	JsonObject SetHighscore(JsonObject p, Player caller)
	{
		long score = Long(p, "score") ?? 0;
		if (score <= 0)
			return new JsonObject { ["invalid"] = true };
		List<string> boardIds = Strings(p, "boardId"), boardNames = Strings(p, "boardName");
		var improved = new List<string>();
		for (int i = 0; i < boardIds.Count; i++)
		{
			Score old = Board(boardIds[i]).GetValueOrDefault(caller.id);
			if (old != null && old.score <= score)
				continue;
			Board(boardIds[i])[caller.id] = new Score
			{
				userId = caller.id, score = score, secondaryScore = Long(p, "secondaryScore"), time = DateTime.UtcNow,
				boardName = i < boardNames.Count ? boardNames[i] : boardIds[i], properties = Copy(p["properties"]) as JsonObject
			};
			improved.Add(boardIds[i]);
		}
		var reply = new JsonObject { ["invalid"] = false, ["improvedBoards"] = Array(improved) };
		if (improved.Count > 0 && Bool(p, "hasBlob"))
			reply["uploadUrl"] = NewUpload(caller, score, improved);
		return reply;
	}

	string NewUpload(Player caller, long score, List<string> boardIds)
	{
		string token = NewId("up");
		uploads[token] = new Upload { userId = caller.id, score = score, boards = boardIds };
		return baseUrl + "upload/" + token;
	}

	// Stores the replay of a score sent earlier, as each board's replay of the player.
	JsonObject UploadReplay(string token, JsonObject p, Player caller, byte[] blob)
	{
		Upload upload = uploads.GetValueOrDefault(token);
		if (upload == null || upload.userId != caller.id || (Long(p, "score") ?? upload.score) != upload.score)
			throw new ServerError("FAILED", "No such upload");
		if (blob == null || blob.Length == 0)
			throw new ServerError("WRONG_PARAMETERS", "No replay in the upload");
		uploads.Remove(token);
		foreach (string boardId in upload.boards)
		{
			blobs[boardId + "/" + caller.id] = blob;
			Score entry = Board(boardId).GetValueOrDefault(caller.id);
			if (entry != null && entry.score == upload.score)
				entry.blobKey = boardId + "/" + caller.id;
		}
		return null;
	}

	// Where each score would rank on its board, among the scores of the last maxAgeDays days (0: all).
	JsonObject GetRankFromScore(JsonObject p)
	{
		List<string> boardIds = Strings(p, "boardIds");
		var scores = p["scores"] as JsonArray ?? new JsonArray();
		long maxAgeDays = Long(p, "maxAgeDays") ?? 0;
		bool lowerIsBetter = p["lowerIsBetter"] == null || Bool(p, "lowerIsBetter");
		var ranks = new JsonArray();
		for (int i = 0; i < Math.Min(boardIds.Count, scores.Count); i++)
		{
			long score = scores[i].GetValue<long>();
			List<Score> counted = Board(boardIds[i]).Values.Where(s => maxAgeDays <= 0 || s.time >= DateTime.UtcNow.AddDays(-maxAgeDays)).ToList();
			int better = counted.Count(s => lowerIsBetter ? s.score < score : s.score > score);
			ranks.Add(new JsonObject { ["boardId"] = boardIds[i], ["score"] = score, ["rank"] = better + 1, ["numberOfScores"] = counted.Count });
		}
		return new JsonObject { ["ranks"] = ranks };
	}

	// The score at a rank given from 0 (best) to 1 (worst), among those with a replay when asked.
	JsonObject GetHighscoreAtRank(JsonObject p)
	{
		string boardId = Required(p, "boardId");
		List<Score> sorted = Sorted(boardId);
		List<Score> candidates = Bool(p, "withReplay") ? sorted.Where(s => s.blobKey != null).ToList() : sorted;
		if (candidates.Count == 0)
			return new JsonObject { ["highscore"] = null };
		Score found = candidates[(int)Math.Round(Math.Clamp(Number(p, "rank") ?? 0, 0, 1) * (candidates.Count - 1))];
		JsonObject entry = Entry(found, sorted.IndexOf(found) + 1, boardId);
		entry["numberOfScores"] = sorted.Count;
		return new JsonObject { ["highscore"] = entry };
	}

	// The nearest score with a replay better than the caller's (the worst with a replay when the caller has none); null when there is none.
	JsonObject BetterHighscore(string boardId, Player caller)
	{
		List<Score> sorted = Sorted(boardId);
		int mine = sorted.FindIndex(s => s.userId == caller.id), end = mine < 0 ? sorted.Count : mine;
		int better = end == 0 ? -1 : sorted.FindLastIndex(end - 1, end, s => s.blobKey != null);
		return new JsonObject { ["highscore"] = better < 0 ? null : Entry(sorted[better], better + 1, boardId) };
	}

	// Up to betterCount scores just above and worseCount just below the caller's.
	JsonObject MultipleHighscores(JsonObject p, Player caller)
	{
		string boardId = Required(p, "boardId");
		List<Score> sorted = Sorted(boardId);
		int mine = sorted.FindIndex(s => s.userId == caller.id), end = mine < 0 ? sorted.Count : mine;
		int better = (int)(Long(p, "betterCount") ?? 5), start = Math.Max(0, end - better);
		return new JsonObject
		{
			["betterScores"] = Entries(sorted, start, end - start, boardId),
			["worseScores"] = Entries(sorted, end + 1, (int)(Long(p, "worseCount") ?? 5), boardId)
		};
	}
}
