using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

class Challenge
{
	public string id, creatorId, opponentId, level, previousId;
	public bool random;
	public double initialTime;
	public long modified, poked;
	public readonly Dictionary<string, JsonObject> runs = new Dictionary<string, JsonObject>();
	public readonly HashSet<string> finished = new HashSet<string>(), deletedBy = new HashSet<string>(), seenBy = new HashSet<string>();
	public readonly Dictionary<string, string> taunts = new Dictionary<string, string>(), rewards = new Dictionary<string, string>();

	public string Other(string userId) => userId == creatorId ? opponentId : creatorId;

	public long? Get(string userId, string key) => userId != null && runs.ContainsKey(userId) ? (long?)runs[userId][key] : null;

	public bool isCompleted => opponentId != null && finished.Contains(creatorId) && finished.Contains(opponentId);
}

class Reward
{
	public string userId;
	public long experience;
	public bool won, claimed;
}

// Challenges between two players (rounds on one track, a clock per player, the lower time wins and earns more experience) and weekly jam rounds over the
// levels listed in the files folder (levels/levels.json: {id, name, designer, environment, laps, gameMode}; track files levels/{id}).
partial class Server
{
	const long xpForWin = 300, xpForLoss = 100;
	static readonly TimeSpan roundLength = TimeSpan.FromDays(7);
	static readonly DateTime firstRound = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
	readonly Dictionary<string, Reward> rewards = new Dictionary<string, Reward>();
	readonly Dictionary<string, Reward> lastClaimed = new Dictionary<string, Reward>();
	readonly HashSet<string> transactions = new HashSet<string>();
	readonly Dictionary<string, long> attempts = new Dictionary<string, long>();
	readonly Dictionary<string, long> premiumRounds = new Dictionary<string, long>();
	readonly HashSet<string> premiumRoundsSpent = new HashSet<string>();
	readonly Dictionary<string, JsonObject> registrations = new Dictionary<string, JsonObject>();

	JsonObject DispatchGame(string command, JsonObject p, Player caller)
	{
		switch (command)
		{
			case "getchallengelevels": return new JsonObject { ["levels"] = new JsonArray(Levels().Select(l => Copy(l)).ToArray()) };
			case "createchallenge": return Create(Need(caller), FindPlayer(new JsonObject { ["userId"] = Required(p, "opponentId") }), p, null);
			case "createrandomchallenge": return Create(Need(caller), null, p, null);
			case "continuechallenge": return Continue(p, Need(caller));
			case "findrandomchallenge": return FindRandom(p, Need(caller));
			case "getchallenges": return GetChallenges(p, Need(caller));
			case "updatechallenge":
			case "updatechallengetime": return UpdateChallenge(p, Need(caller));
			case "finishchallenge": return Finish(p, Need(caller));
			case "getchallengeresults": return new JsonObject { ["results"] = Results(Find(p, Need(caller)), caller) };
			case "claimchallengereward": return Claim(Required(p, "rewardId"), Need(caller));
			case "awardxpboost":
			case "purchasexpboost": return Boost(p, Need(caller));
			case "deletechallenge": Find(p, Need(caller)).deletedBy.Add(caller.id); return null;
			case "pokechallenge": return Poke(Find(p, Need(caller)));
			case "getchallengebadges": return Badges(Need(caller));
			case "clearchallengebadges": foreach (Challenge c in Mine(Need(caller))) c.seenBy.Add(caller.id); return null;
			case "getbetterhighscore": return BetterHighscore(Required(p, "boardId"), Need(caller));
			case "getmultiplehighscores": return MultipleHighscores(p, Need(caller));
			case "getjamround": return new JsonObject { ["round"] = Round(RoundNumber(p), Need(caller)), ["division"] = Str(p, "roundId") == null ? JamDivision(caller) : null };
			case "setjamattempts": return AddAttempts(p, Need(caller));
			case "registeremail": registrations[Need(caller).id] = p; return null;
			case "savepremiumpurchase": return SavePremium(p, Need(caller));
			case "getjamevent": return new JsonObject { ["event"] = Event(Str(p, "eventId")) };
		}
		throw new ServerError("WRONG_PARAMETERS", "Unknown command " + command);
	}

	static JsonNode ReadJson(string relative)
	{
		string file = Path.Combine(Program.filesRoot, relative);
		return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
	}

	static List<JsonObject> Levels() => (ReadJson("levels/levels.json") as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();

	// The event of events/{id}.json (events/current.json without an id), its files under events/{id}/; without one, an event that does not exist.
	static JsonObject Event(string id)
	{
		var evnt = ReadJson("events/" + (id == null ? "current" : Path.GetFileName(id)) + ".json") as JsonObject ?? new JsonObject();
		evnt["exists"] = evnt["id"] != null;
		return evnt;
	}

	// ---- challenges ----

	// The caller's rounds but those deleted by the caller or continued; the opponent is invited once the creator has raced.
	IEnumerable<Challenge> Mine(Player caller)
	{
		return challenges.Values.Where(c => (c.creatorId == caller.id || c.opponentId == caller.id && c.finished.Contains(c.creatorId)) && !c.deletedBy.Contains(caller.id)
			&& !Continued(c));
	}

	// A round whose next round exists: the match goes on there.
	bool Continued(Challenge c) => challenges.Values.Any(x => x.previousId == c.id);

	Challenge Find(JsonObject p, Player caller)
	{
		Challenge c = challenges.GetValueOrDefault(Required(p, "challengeId"));
		return c != null && (c.creatorId == caller.id || c.opponentId == caller.id) ? c : throw new ServerError("FAILED", "No such challenge");
	}

	static string Status(Challenge c, string userId)
	{
		if (c.deletedBy.Contains(c.Other(userId) ?? string.Empty)) return "ToBeDeleted";
		if (c.isCompleted) return "Completed";
		if (c.finished.Contains(userId)) return "WaitingForOpponent";
		return userId == c.opponentId && !c.runs.ContainsKey(userId) ? "Invited" : "Active";
	}

	// The creator, the opponent or null (a draw): the lower time wins; without times, the longer distance.
	static string Winner(Challenge c)
	{
		long? a = c.Get(c.creatorId, "score"), b = c.Get(c.opponentId, "score");
		if (a == null && b == null)
		{
			a = -c.Get(c.creatorId, "distance");
			b = -c.Get(c.opponentId, "distance");
		}
		return a == b ? null : b == null || (a != null && a < b) ? c.creatorId : c.opponentId;
	}

	// The completed rounds between two players, and the wins and losses of the first.
	JsonObject Record(string a, string b)
	{
		List<Challenge> past = challenges.Values.Where(x => x.isCompleted && (x.creatorId == a && x.opponentId == b || x.creatorId == b && x.opponentId == a)).ToList();
		return new JsonObject { ["wins"] = past.Count(x => Winner(x) == a), ["losses"] = past.Count(x => Winner(x) == b), ["totalGamesPlayed"] = past.Count };
	}

	// The player's unclaimed reward of this round, else of the previous one.
	string RewardOf(Challenge c, string userId)
	{
		foreach (Challenge x in new[] { c, c.previousId == null ? null : challenges.GetValueOrDefault(c.previousId) })
		{
			string id = x?.rewards.GetValueOrDefault(userId);
			if (id != null && !rewards[id].claimed)
				return id;
		}
		return null;
	}

	// A round as one of its players sees it (the game's Challenge).
	JsonObject View(Challenge c, Player viewer)
	{
		string other = c.Other(viewer.id);
		JsonObject run = c.runs.GetValueOrDefault(viewer.id);
		var view = new JsonObject
		{
			["challengeId"] = c.id, ["previousChallengeId"] = c.previousId, ["status"] = Status(c, viewer.id), ["isCreator"] = c.creatorId == viewer.id,
			["level"] = c.level, ["boardId"] = "challenge-" + c.id, ["opponent"] = other == null ? null : Describe(players[other]),
			["opponentTaunt"] = other == null ? null : c.taunts.GetValueOrDefault(other), ["rewardId"] = RewardOf(c, viewer.id),
			["timeUsed"] = (double)(run?["timeUsed"] ?? 0.0), ["timeAdded"] = (double)(run?["timeAdded"] ?? c.initialTime),
			["modificationDateMilli"] = c.modified, ["pokeDateMilli"] = c.poked
		};
		foreach (KeyValuePair<string, JsonNode> pair in Record(viewer.id, other))
			view[pair.Key] = Copy(pair.Value);
		return view;
	}

	void Touch(Challenge c)
	{
		c.modified = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		c.seenBy.Clear();
	}

	// A new round on the given track with time seconds on each clock; without an opponent it waits for one (a random match).
	JsonObject Create(Player caller, Player opponent, JsonObject p, string previousId)
	{
		var c = new Challenge
		{
			id = NewId("c"), creatorId = caller.id, opponentId = opponent?.id, random = opponent == null,
			level = Required(p, "level"), initialTime = Number(p, "time") ?? 120, previousId = previousId
		};
		challenges[c.id] = c;
		Touch(c);
		return new JsonObject { ["challenge"] = View(c, caller) };
	}

	JsonObject Continue(JsonObject p, Player caller)
	{
		Challenge previous = Find(p, caller);
		if (!previous.isCompleted || Continued(previous))
			throw new ServerError("FAILED", "The round is not completed, or continued already");
		return Create(caller, players[previous.Other(caller.id)], p, previous.id);
	}

	// Joins the waiting random match whose creator's level is nearest the caller's; with none waiting, no challenge (the caller creates one).
	JsonObject FindRandom(JsonObject p, Player caller)
	{
		long level = Long(p, "playerLevel") ?? Level(caller.xp);
		Challenge found = challenges.Values.Where(c => c.random && c.opponentId == null && c.creatorId != caller.id && c.finished.Contains(c.creatorId))
			.OrderBy(c => Math.Abs(Level(players[c.creatorId].xp) - level)).FirstOrDefault();
		if (found == null)
			return new JsonObject { ["challenge"] = null, ["tryAgain"] = false };
		found.opponentId = caller.id;
		found.initialTime = Number(p, "time") ?? found.initialTime;
		Touch(found);
		return new JsonObject { ["challenge"] = View(found, caller), ["tryAgain"] = false };
	}

	// The caller's rounds with a status, or the open ones against an opponent; newest change first.
	JsonObject GetChallenges(JsonObject p, Player caller)
	{
		string status = Str(p, "status"), opponentId = Str(p, "opponentId");
		List<Challenge> list = Mine(caller).Where(c => opponentId == null ? Status(c, caller.id) == status : c.Other(caller.id) == opponentId && Status(c, caller.id) != "ToBeDeleted")
			.OrderByDescending(c => c.modified).ToList();
		int offset, count = (int)Math.Max(1, Long(p, "count") ?? 25);
		int.TryParse(Str(p, "cursor"), out offset);
		return new JsonObject
		{
			["challenges"] = new JsonArray(list.Skip(offset).Take(count).Select(c => (JsonNode)View(c, caller)).ToArray()),
			["nextPageCursor"] = offset + count < list.Count ? (offset + count).ToString() : null
		};
	}

	// Keeps the player's clock, and the run (time, or distance for a race not finished) when it is the player's best so far; asks for its replay when
	// the game has one.
	JsonObject UpdateChallenge(JsonObject p, Player caller)
	{
		Challenge c = Find(p, caller);
		if (c.finished.Contains(caller.id))
			throw new ServerError("FAILED", "The round is finished for this player");
		JsonObject run = c.runs.GetValueOrDefault(caller.id) ?? new JsonObject();
		run["timeUsed"] = Number(p, "timeUsed") ?? (double)(run["timeUsed"] ?? 0.0);
		run["timeAdded"] = Number(p, "timeAdded") ?? (double)(run["timeAdded"] ?? c.initialTime);
		c.runs[caller.id] = run;
		Touch(c);
		long? score = Long(p, "score"), distance = Long(p, "distance"), oldScore = (long?)run["score"];
		if (distance == null || (score != null ? oldScore != null && score >= oldScore : oldScore != null || distance <= ((long?)run["distance"] ?? -1)))
			return null;
		run["score"] = score;
		run["distance"] = distance;
		return Bool(p, "hasBlob") ? new JsonObject { ["uploadUrl"] = NewUpload(caller, score ?? 0, new List<string> { "challenge-" + c.id }) } : null;
	}

	// Ends the caller's part of the round; the second to finish completes it, and both get a reward of experience.
	JsonObject Finish(JsonObject p, Player caller)
	{
		Challenge c = Find(p, caller);
		if (c.deletedBy.Contains(c.Other(caller.id) ?? string.Empty))
			throw new ServerError("FAILED", "The opponent deleted the round") { deleted = true };
		c.finished.Add(caller.id);
		if (!c.runs.ContainsKey(caller.id))
			c.runs[caller.id] = new JsonObject { ["timeUsed"] = c.initialTime, ["timeAdded"] = c.initialTime };
		c.taunts[caller.id] = Str(p, "taunt");
		if (c.isCompleted && c.rewards.Count == 0)
		{
			foreach (string id in new[] { c.creatorId, c.opponentId })
			{
				c.rewards[id] = NewId("r");
				rewards[c.rewards[id]] = new Reward { userId = id, won = id == Winner(c), experience = id == Winner(c) ? xpForWin : xpForLoss };
			}
		}
		Touch(c);
		return new JsonObject { ["rewardId"] = c.rewards.GetValueOrDefault(caller.id), ["deleted"] = false };
	}

	// A round's runs from the caller's side (the game's ChallengeResults).
	JsonObject Results(Challenge c, Player caller)
	{
		string other = c.Other(caller.id), winner = Winner(c);
		JsonObject results = Record(caller.id, other);
		results["challengeId"] = c.id;
		results["level"] = c.level;
		results["boardId"] = "challenge-" + c.id;
		results["myScore"] = c.Get(caller.id, "score");
		results["myDistance"] = c.Get(caller.id, "distance") ?? 0;
		results["opponentScore"] = c.Get(other, "score");
		results["opponentDistance"] = c.Get(other, "distance") ?? 0;
		results["won"] = !c.isCompleted || winner == null ? null : winner == caller.id;
		return results;
	}

	JsonObject Give(Player caller, Reward reward, double multiplier, long experience)
	{
		long before = caller.xp;
		caller.xp += experience;
		return new JsonObject
		{
			["reward"] = new JsonObject
			{
				["experience"] = experience, ["won"] = reward.won, ["multiplier"] = multiplier,
				["oldLevel"] = Level(before), ["oldParagon"] = Paragon(before), ["oldLevelProgress"] = Progress(before),
				["newLevel"] = Level(caller.xp), ["newParagon"] = Paragon(caller.xp), ["newLevelProgress"] = Progress(caller.xp)
			}
		};
	}

	JsonObject Claim(string rewardId, Player caller)
	{
		Reward reward = rewards.GetValueOrDefault(rewardId);
		if (reward == null || reward.userId != caller.id || reward.claimed)
			throw new ServerError("FAILED", "No such reward, or claimed already") { missing = true };
		reward.claimed = true;
		lastClaimed[caller.id] = reward;
		return Give(caller, reward, 1, reward.experience);
	}

	// Multiplies the experience of the caller's last claimed reward, once per reward; a paid boost needs a store transaction not used before.
	JsonObject Boost(JsonObject p, Player caller)
	{
		var purchase = p["purchase"] as JsonObject;
		if (!lastClaimed.ContainsKey(caller.id))
			throw new ServerError("FAILED", "No reward to boost");
		if (purchase != null && !transactions.Add(Required(purchase, "transactionId")))
			throw new ServerError("FAILED", "The purchase was used already");
		Reward reward;
		lastClaimed.Remove(caller.id, out reward);
		double multiplier = Number(p, "multiplier") ?? 1;
		return Give(caller, reward, multiplier, (long)Math.Max(0, (multiplier - 1) * reward.experience));
	}

	JsonObject Poke(Challenge c)
	{
		long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		if (now - c.poked < (long)TimeSpan.FromHours(12).TotalMilliseconds)
			throw new ServerError("FAILED", "Poked less than 12 hours ago");
		c.poked = c.modified = now;
		return null;
	}

	// Since the last clear: rounds the caller is invited to, and rounds of the caller's that the opponent has raced.
	JsonObject Badges(Player caller)
	{
		List<Challenge> unseen = Mine(caller).Where(c => !c.seenBy.Contains(caller.id)).ToList();
		return new JsonObject
		{
			["numberOfInvites"] = unseen.Count(c => Status(c, caller.id) == "Invited"),
			["numberOfReciprocations"] = unseen.Count(c => c.creatorId == caller.id && c.opponentId != null && c.finished.Contains(c.opponentId))
		};
	}

	// ---- jam rounds ----

	// Adds premium jam rounds, once per purchase id; a gift code counts once for each player.
	JsonObject SavePremium(JsonObject p, Player caller)
	{
		string giftCode = Str(p, "giftCode") == null ? null : caller.id + "/" + Str(p, "giftCode");
		if (giftCode != null && transactions.Contains("gift:" + giftCode))
			throw new ServerError("WRONG_PARAMETERS", "The gift code was used already");
		if (transactions.Add("premium:" + Required(p, "purchaseId")))
			premiumRounds[caller.id] = premiumRounds.GetValueOrDefault(caller.id) + (Long(p, "rounds") ?? 0);
		if (giftCode != null)
			transactions.Add("gift:" + giftCode);
		return null;
	}

	static long RoundNumber(JsonObject p)
	{
		string id = Str(p, "roundId");
		long number;
		return id != null && id.StartsWith("round-") && long.TryParse(id.Substring(6), out number) ? number : (DateTime.UtcNow - firstRound).Ticks / roundLength.Ticks;
	}

	// Round n runs for a week over three of the listed levels, taken in turn; attempts and scores are the server's, the player's among them.
	JsonObject Round(long number, Player caller)
	{
		List<JsonObject> all = Levels();
		var levels = new JsonArray();
		var racers = new HashSet<string>();
		for (int i = 0; i < Math.Min(3, all.Count); i++)
		{
			var level = (JsonObject)Copy(all[(int)((number * 3 + i) % all.Count)]);
			string board = "jam-" + number + "-" + Str(level, "id");
			Score mine = caller == null ? null : Board(board).GetValueOrDefault(caller.id);
			racers.UnionWith(Board(board).Keys.Concat(attempts.Keys.Where(k => k.StartsWith(board + "/")).Select(k => k.Substring(board.Length + 1))));
			level["boardId"] = board;
			level["attempts"] = attempts.Where(a => a.Key.StartsWith(board + "/")).Sum(a => a.Value);
			level["userAttempts"] = caller == null ? 0 : attempts.GetValueOrDefault(board + "/" + caller.id);
			level["score"] = mine?.score ?? 0;
			level["secondaryScore"] = mine?.secondaryScore;
			levels.Add(level);
		}
		DateTimeOffset open = new DateTimeOffset(firstRound + TimeSpan.FromTicks(roundLength.Ticks * number));
		return new JsonObject
		{
			["id"] = "round-" + number, ["name"] = "Round " + (number + 1), ["roundNumber"] = number, ["previousRoundId"] = "round-" + (number - 1),
			["openTime"] = open.ToUnixTimeMilliseconds(), ["closeTime"] = (open + roundLength).ToUnixTimeMilliseconds(), ["boardId"] = "jam-" + number,
			["levels"] = levels, ["attempts"] = levels.Sum(l => (long)l["attempts"]), ["userAttempts"] = levels.Sum(l => (long)l["userAttempts"]),
			["players"] = racers.Count,
			// The rounds left count the round the player spent one on.
			["premiumRoundsLeft"] = caller == null ? 0 : premiumRounds.GetValueOrDefault(caller.id) + (premiumRoundsSpent.Contains(caller.id + "/" + number) ? 1 : 0),
			["starStreak"] = caller == null ? 0 : Enumerable.Range(1, (int)Math.Min(number, 52)).TakeWhile(k => Combined(number - k).ContainsKey(caller.id)).Count()
		};
	}

	// The summed scores of the players who raced every level of a round.
	Dictionary<string, long> Combined(long number)
	{
		List<string> boardIds = ((JsonArray)Round(number, null)["levels"]).Select(l => (string)l["boardId"]).ToList();
		return players.Keys.Where(id => boardIds.Count > 0 && boardIds.All(b => Board(b).ContainsKey(id))).ToDictionary(id => id, id => boardIds.Sum(b => Board(b)[id].score));
	}

	// The caller's division (1 the best, 10 the last: 50 places a division in the previous round) and places in the current round, overall and within
	// the division, nation and region.
	JsonObject JamDivision(Player caller)
	{
		long number = RoundNumber(new JsonObject());
		List<string> previous = Combined(number - 1).OrderBy(x => x.Value).Select(x => x.Key).ToList();
		Func<string, int> divisionOf = id => previous.Contains(id) ? Math.Min(10, 1 + previous.IndexOf(id) / 50) : 10;
		int division = divisionOf(caller.id);
		List<Player> ranked = Combined(number).OrderBy(x => x.Value).Select(x => players[x.Key]).ToList();
		var reply = new JsonObject { ["division"] = division, ["name"] = "Division " + division };
		var groups = new Dictionary<string, List<Player>>
		{
			["Global"] = ranked, ["Division"] = ranked.Where(x => divisionOf(x.id) == division).ToList(),
			["National"] = ranked.Where(x => x.nation != null && x.nation == caller.nation).ToList(),
			["Regional"] = ranked.Where(x => x.region != null && x.nation == caller.nation && x.region == caller.region).ToList()
		};
		foreach (KeyValuePair<string, List<Player>> group in groups)
		{
			reply["last" + group.Key + "Rank"] = group.Value.Contains(caller) ? group.Value.IndexOf(caller) + 1 : null;
			reply["last" + group.Key + "NumScores"] = group.Value.Count;
		}
		return reply;
	}

	// Adds race attempts, by board id; the first in a round spends one of the player's premium rounds.
	JsonObject AddAttempts(JsonObject p, Player caller)
	{
		if (premiumRounds.GetValueOrDefault(caller.id) > 0 && premiumRoundsSpent.Add(caller.id + "/" + RoundNumber(p)))
			premiumRounds[caller.id]--;
		foreach (KeyValuePair<string, JsonNode> pair in p["attempts"] as JsonObject ?? new JsonObject())
			attempts[pair.Key + "/" + caller.id] = attempts.GetValueOrDefault(pair.Key + "/" + caller.id) + pair.Value.GetValue<long>();
		return null;
	}
}
