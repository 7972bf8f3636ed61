// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. This file holds the in-memory state (accounts seeded from seed.json) and the
// rules every area shares: creature stats, prizes, player levels, the inventory tables and the
// common "player" block.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	static class JsonExtensions
	{
		/// <summary>A JSON number as double, whether parsed from text or created in memory.</summary>
		public static double Num(this JsonNode node)
		{
			JsonValue v = node.AsValue();
			double d;
			if (v.TryGetValue(out d))
				return d;
			return double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture);
		}
	}

	/// <summary>A game-level error, answered HTTP 200 {"error", "error_description"}.</summary>
	class GameError : Exception
	{
		public string Code;

		public GameError(string code, string description) : base(description)
		{
			Code = code;
		}
	}

	class Zmn
	{
		public long Id;
		public int ZomonId;
		public int Level = 1;
		public int Evolution;
		public int Expended;
		public int EvolutionCount;
		public long CreatedAt;
		public long UpdatedAt;
	}

	class RuneInst
	{
		public long Id;
		public int RuneId;
		public long ZomonInstanceId;
		public int Slot;
	}

	class TeamSlot
	{
		public long Leader;
		public long[] Members = new long[3];
		public string[] Dice = new string[5];

		public IEnumerable<long> All()
		{
			if (Leader != 0) yield return Leader;
			foreach (long m in Members) if (m != 0) yield return m;
		}
	}

	class Account
	{
		public int Id;
		public bool IsBot;
		public bool AutoAcceptAllies;
		public List<string> Tokens = new List<string>();
		public string Name;
		public string SearchCode;
		public string FacebookToken;
		public string FacebookId;
		public List<string> FacebookFriendIds = new List<string>();
		public string DeviceToken;
		public int Level = 1;
		public int Xp;
		public double Energy;
		public DateTime EnergyAt;
		public int Soft, Hard, Pal, PvpCoins, ColiseumCoins;
		public int Vip, JewelsPurchased;
		public int Settings;
		public bool InTutorial;
		public int TeamDiceSlots = 2;
		public int MaxZomons = 50;
		public DateTime LastSeen;
		public bool SkillBarFull;

		public Dictionary<long, Zmn> Zomons = new Dictionary<long, Zmn>();
		public Dictionary<long, RuneInst> Runes = new Dictionary<long, RuneInst>();
		public Dictionary<string, int> Dice = new Dictionary<string, int>();
		public Dictionary<string, int> Items = new Dictionary<string, int>();
		public TeamSlot[] Teams = { new TeamSlot(), new TeamSlot(), new TeamSlot(), new TeamSlot(), new TeamSlot() };

		public Dictionary<int, int> DungeonScores = new Dictionary<int, int>();
		public Dictionary<int, int> RuinsUnlocked = new Dictionary<int, int>();
		public HashSet<int> SeenZomons = new HashSet<int>();
		public Run Run;
		public Battle Battle;
		public int CorpseDungeon;

		// league
		public int PvpRank, PvpStars, PvpScore;
		public double PvpEnergy;
		public DateTime PvpEnergyAt;
		public DateTime SeasonEnd;
		public List<string> PvpFinalRewards;
		public int PvpFinalRank, PvpFinalLegend, PvpFinalStars;
		public List<int> Opponents = new List<int>();

		// social
		public HashSet<int> Allies = new HashSet<int>();
		public List<int> AllyRequests = new List<int>();
		public List<Gift> Gifts = new List<Gift>();
		public List<Mail> Mailbox = new List<Mail>();
		public Dictionary<int, Conversation> Conversations = new Dictionary<int, Conversation>();

		// shop, rewards
		public Dictionary<int, DateTime> FreePackAt = new Dictionary<int, DateTime>();
		public int MidasUses;
		public HashSet<int> SpecialShopBought = new HashSet<int>();
		public DateTime SpecialShopExpires;
		public DateTime CardStart;
		public HashSet<int> CardOpened = new HashSet<int>();
		public int CardMultiplier = 1;
		public int MissionDay;
		public Dictionary<string, int> MissionCounters = new Dictionary<string, int>();
		public HashSet<int> MissionsClaimed = new HashSet<int>();

		// coliseum
		public int ColiseumLevel = 1;
		public char ColiseumState = 'R';
		public BTeam ColiseumTeam;
		public string[] ColiseumDice;
		public int FreeRestartsUsed;
		public int FreeRestartsDay;

		// event
		public int EventPoints, EventCoins;
		public EventFight Fight;
	}

	class Run
	{
		public int DungeonId;
		public int? Level;
		public int TeamSlot;
		public int HelperId;
		public List<JsonObject> Boards = new List<JsonObject>();
		public int[] Health = new int[5];
		public Dictionary<string, int> Offered = new Dictionary<string, int>();
		public List<string> Claimed;
	}

	class Gift
	{
		public long Id;
		public string Item;
		public int Amount;
		public string Title;
	}

	class Mail
	{
		public int Id;
		public string Sender;
		public string Title;
		public string Body;
		public List<string> Rewards = new List<string>();
		public long SentAt;
		public bool Read;
	}

	class Conversation
	{
		public bool Unread;
		public bool Blocked;
		public long HiddenUpTo;
	}

	class ImMessage
	{
		public long Id;
		public int Sender;
		public int Recipient;
		public string Content;
		public long Date;
		/// <summary>Kept for its sender only: the recipient had blocked the sender.</summary>
		public bool Withheld;
	}

	class EventFight
	{
		public int Id;
		public int OwnerId;
		public DateTime ExpiresAt;
		public int Health;
		public int TotalHealth;
		public bool Shared;
		public List<JsonObject> Log = new List<JsonObject>();
	}

	/// <summary>All in-memory state, the seed data and the shared rules.</summary>
	class State
	{
		public JsonObject Seed;
		/// <summary>The seed file, whose data version is read again on each answer so that it can change while the server runs.</summary>
		public string SeedPath;
		public int MinClientVersion;
		/// <summary>Seeded from the seed file's settings.random_seed, so that runs repeat.</summary>
		public Random Rng;
		public List<Account> Accounts = new List<Account>();
		public List<ImMessage> ImMessages = new List<ImMessage>();
		public List<JsonObject> Winners = new List<JsonObject>();
		public Dictionary<int, int> LimitedRemaining = new Dictionary<int, int>();
		public HashSet<string> StoreOrders = new HashSet<string>();
		public DateTime EventEnds;
		/// <summary>Level-up coins granted during the current call.</summary>
		public int[] LevelUpCoins = new int[2];
		long nextInstanceId = 10000;
		int nextAccountId = 1000;
		long nextMessageId = 1;
		int nextFightId = 1;
		Dictionary<string, List<JsonObject>> rowsCache = new Dictionary<string, List<JsonObject>>();

		public State(JsonObject seed, int minClientVersion)
		{
			Seed = seed;
			MinClientVersion = minClientVersion;
			Rng = new Random(I(Seed["settings"], "random_seed"));
			EventEnds = DateTime.UtcNow.AddSeconds(I(Seed["event"], "length_seconds"));
			foreach (JsonObject machine in Arr(Seed["gachas"]))
				if (I(machine, "limited_zomon_id") != 0)
					LimitedRemaining[I(machine, "id")] = I(machine, "limited_zomon_count");
			foreach (JsonObject bot in Arr(Seed["players"]))
				CreateBot(bot);
		}

		#region JSON helpers

		public static int I(JsonNode node, string key, int otherwise = 0)
		{
			JsonNode v = node?[key];
			return v == null ? otherwise : (int)v.Num();
		}

		public static double D(JsonNode node, string key, double otherwise = 0)
		{
			JsonNode v = node?[key];
			return v == null ? otherwise : v.Num();
		}

		public static string S(JsonNode node, string key)
		{
			JsonNode v = node?[key];
			return v == null ? null : v.GetValue<string>();
		}

		public static bool B(JsonNode node, string key)
		{
			JsonNode v = node?[key];
			return v != null && v.GetValue<bool>();
		}

		public static IEnumerable<JsonNode> Arr(JsonNode node)
		{
			return node == null ? Enumerable.Empty<JsonNode>() : node.AsArray();
		}

		public static JsonNode Copy(JsonNode node)
		{
			return node?.DeepClone();
		}

		public static JsonNode Value(object v)
		{
			switch (v) {
				case null: return null;
				case string s: return JsonValue.Create(s);
				case int i: return JsonValue.Create(i);
				case long l: return JsonValue.Create(l);
				case bool b: return JsonValue.Create(b);
				case double d: return JsonValue.Create(d);
				case JsonNode n: return n;
				default: throw new ArgumentException("Unsupported JSON value " + v.GetType());
			}
		}

		public static JsonArray Array<T>(IEnumerable<T> values)
		{
			JsonArray array = new JsonArray();
			foreach (T v in values)
				array.Add(Value(v));
			return array;
		}

		public static JsonObject Table(IEnumerable<string> fields, IEnumerable<JsonArray> rows)
		{
			JsonArray rowArray = new JsonArray();
			foreach (JsonArray row in rows)
				rowArray.Add(row);
			return new JsonObject { ["fields"] = Array(fields), ["rows"] = rowArray };
		}

		public static long Epoch(DateTime utc)
		{
			return new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds();
		}

		public static long Now { get { return Epoch(DateTime.UtcNow); } }

		public static int SecondsUntil(DateTime utc)
		{
			return (int)Math.Ceiling((utc - DateTime.UtcNow).TotalSeconds);
		}

		/// <summary>The rows of a seed table as objects keyed by field name.</summary>
		public List<JsonObject> Rows(string table)
		{
			List<JsonObject> rows;
			if (!rowsCache.TryGetValue(table, out rows)) {
				rows = new List<JsonObject>();
				JsonNode t = Seed["tables"][table];
				List<string> fields = Arr(t["fields"]).Select(f => f.GetValue<string>()).ToList();
				foreach (JsonNode row in Arr(t["rows"])) {
					JsonObject o = new JsonObject();
					for (int i = 0; i < fields.Count; i++)
						o[fields[i]] = Copy(row[i]);
					rows.Add(o);
				}
				rowsCache[table] = rows;
			}
			return rows;
		}

		public JsonObject Creature(int id)
		{
			return Rows("zomons").FirstOrDefault(r => I(r, "id") == id);
		}

		public JsonObject Rune(int id)
		{
			return Rows("runes").FirstOrDefault(r => I(r, "id") == id);
		}

		public JsonObject DiceRow(string code)
		{
			return Rows("dice").FirstOrDefault(r => S(r, "code") == code);
		}

		public JsonObject Goodie(string code)
		{
			return Rows("goodies").FirstOrDefault(r => S(r, "code") == code);
		}

		public JsonObject DungeonRow(int id)
		{
			return Rows("dungeons").FirstOrDefault(r => I(r, "id") == id);
		}

		public double GameVar(string name)
		{
			JsonObject row = Rows("game_variables").FirstOrDefault(r => S(r, "variable") == name);
			return row == null ? 0 : D(row, "value");
		}

		public JsonNode Rules { get { return Seed["rules"]; } }

		public JsonObject VipRow(int level)
		{
			return Rows("vip").Where(r => I(r, "level") <= level).OrderBy(r => I(r, "level")).LastOrDefault();
		}

		public JsonNode LevelRow(int level)
		{
			JsonNode found = null;
			foreach (JsonNode row in Arr(Seed["player_levels"]))
				if (I(row, "level") <= level)
					found = row;
			return found;
		}

		#endregion

		#region Accounts

		public long NewInstanceId()
		{
			return nextInstanceId++;
		}

		public long NewMessageId()
		{
			return nextMessageId++;
		}

		public int NewFightId()
		{
			return nextFightId++;
		}

		public Account ByToken(string token)
		{
			if (string.IsNullOrEmpty(token))
				return null;
			return Accounts.FirstOrDefault(a => a.Tokens.Contains(token));
		}

		public Account ById(int id)
		{
			return Accounts.FirstOrDefault(a => a.Id == id);
		}

		public string NewToken(Account a)
		{
			string token = Guid.NewGuid().ToString();
			a.Tokens.Add(token);
			return token;
		}

		string NewSearchCode()
		{
			string code;
			do {
				code = Rng.Next(100000, 999999).ToString();
			} while (Accounts.Any(a => a.SearchCode == code));
			return code;
		}

		/// <summary>A new guest account with the startup team of the given type letter.</summary>
		public Account CreateAccount(string type)
		{
			JsonNode start = Seed["startup_teams"][type];
			JsonNode n = Seed["new_account"];
			Account a = new Account();
			a.Id = nextAccountId++;
			a.Name = S(n, "name") + a.Id;
			a.SearchCode = NewSearchCode();
			a.Level = I(n, "level", 1);
			a.Energy = I(LevelRow(a.Level), "energy_max");
			a.EnergyAt = DateTime.UtcNow;
			a.Soft = I(n, "soft_coins");
			a.Hard = I(n, "hard_coins");
			a.Pal = I(n, "pal_coins");
			a.PvpCoins = I(n, "pvp_coins");
			a.ColiseumCoins = I(n, "coliseum_coins");
			a.EventCoins = I(n, "event_coins");
			a.Settings = I(n, "settings");
			a.InTutorial = B(n, "in_tutorial");
			a.TeamDiceSlots = I(n, "team_dice_slots", 2);
			a.MaxZomons = I(n, "max_zomons", 50);
			a.LastSeen = DateTime.UtcNow;
			foreach (var item in n["items"].AsObject())
				a.Items[item.Key] = (int)item.Value.Num();
			foreach (var die in start["dice"].AsObject())
				a.Dice[die.Key] = (int)die.Value.Num();
			List<long> ids = new List<long>();
			foreach (JsonNode z in Arr(start["zomons"]))
				ids.Add(AddZomon(a, (int)z.Num()).Id);
			foreach (JsonNode r in Arr(n["runes"]))
				AddRune(a, (int)r.Num());
			List<int> team = Arr(start["team"]).Select(x => (int)x.Num()).ToList();
			a.Teams[0].Leader = ids[team[0]];
			for (int i = 1; i < team.Count; i++)
				a.Teams[0].Members[i - 1] = ids[team[i]];
			int d = 0;
			foreach (JsonNode code in Arr(start["team_dice"]))
				a.Teams[0].Dice[d++] = code.GetValue<string>();

			StartSeason(a);
			a.PvpEnergy = I(LevelRow(a.Level), "pvp_energy_max");
			a.PvpEnergyAt = DateTime.UtcNow;
			a.CardStart = DateTime.UtcNow.Date.AddDays(1 - I(n, "daily_reward_day", 1));
			a.SpecialShopExpires = DateTime.UtcNow.AddSeconds(I(Seed["special_shop"], "refresh_seconds"));
			foreach (JsonNode g in Arr(Seed["gifts"]))
				a.Gifts.Add(new Gift { Id = NewMessageId(), Item = S(g, "item"), Amount = I(g, "amount", 1), Title = S(g, "title") });
			foreach (JsonNode m in Arr(Seed["mailbox"])) {
				Mail mail = new Mail { Id = (int)NewMessageId(), Sender = S(m, "sender"), Title = S(m, "title"), Body = S(m, "body"), SentAt = Now };
				mail.Rewards.AddRange(Arr(m["rewards"]).Select(x => x.GetValue<string>()));
				a.Mailbox.Add(mail);
			}
			foreach (JsonNode id in Arr(n["ally_requests_from"]))
				a.AllyRequests.Add((int)id.Num());
			foreach (var score in (n["dungeon_scores"] ?? new JsonObject()).AsObject())
				a.DungeonScores[int.Parse(score.Key)] = (int)score.Value.Num();
			foreach (JsonNode m in Arr(n["welcome_messages"]))
				SendIm(I(m, "from"), a, S(m, "content"));
			Accounts.Add(a);
			return a;
		}

		void CreateBot(JsonNode bot)
		{
			Account a = new Account();
			a.Id = I(bot, "id");
			a.IsBot = true;
			a.Name = S(bot, "name");
			a.Level = I(bot, "level", 1);
			a.SearchCode = S(bot, "search_code");
			a.FacebookId = S(bot, "facebook_id");
			a.AutoAcceptAllies = B(bot, "auto_accept_allies");
			a.PvpRank = I(bot, "pvp_rank");
			a.PvpStars = I(bot, "pvp_stars");
			a.PvpScore = I(bot, "pvp_score");
			a.EventPoints = I(bot, "event_points");
			a.CorpseDungeon = I(bot, "corpse_dungeon");
			a.LastSeen = DateTime.UtcNow.AddSeconds(-I(bot, "last_seen_seconds_ago"));
			a.DungeonScores[I(bot, "dungeon")] = 3;
			int i = 0;
			foreach (JsonNode z in Arr(bot["team"])) {
				Zmn zmn = AddZomon(a, I(z, "zomon_id"));
				zmn.Level = I(z, "level", 1);
				zmn.Evolution = I(z, "evolution");
				if (i == 0) a.Teams[0].Leader = zmn.Id;
				else if (i <= 3) a.Teams[0].Members[i - 1] = zmn.Id;
				i++;
			}
			foreach (JsonNode d in Arr(bot["dice"]))
				a.Dice[d.GetValue<string>()] = a.Dice.GetValueOrDefault(d.GetValue<string>()) + 1;
			int s = 0;
			foreach (JsonNode d in Arr(bot["dice"]))
				if (s < 5) a.Teams[0].Dice[s++] = d.GetValue<string>();
			Accounts.Add(a);
		}

		public Zmn AddZomon(Account a, int zomonId)
		{
			Zmn z = new Zmn { Id = NewInstanceId(), ZomonId = zomonId, CreatedAt = Now, UpdatedAt = Now };
			a.Zomons[z.Id] = z;
			return z;
		}

		public RuneInst AddRune(Account a, int runeId)
		{
			RuneInst r = new RuneInst { Id = NewInstanceId(), RuneId = runeId };
			a.Runes[r.Id] = r;
			return r;
		}

		public bool InAnyTeam(Account a, long id)
		{
			return a.Teams.Any(t => t.All().Contains(id));
		}

		public void RemoveZomon(Account a, long id)
		{
			a.Zomons.Remove(id);
			foreach (RuneInst r in a.Runes.Values.Where(r => r.ZomonInstanceId == id).ToList())
				a.Runes.Remove(r.Id);
		}

		// To a player who blocked the sender, the message is kept for the sender only (Withheld).
		public void SendIm(int from, Account to, string content)
		{
			Conversation c;
			if (!to.Conversations.TryGetValue(from, out c))
				to.Conversations[from] = c = new Conversation();
			ImMessages.Add(new ImMessage { Id = NewMessageId(), Sender = from, Recipient = to.Id, Content = content, Date = Now, Withheld = c.Blocked });
			c.Unread |= !c.Blocked;
			Account sender = ById(from);
			if (sender != null && !sender.Conversations.ContainsKey(to.Id))
				sender.Conversations[to.Id] = new Conversation();
		}

		#endregion

		#region Creature stats

		public int LevelLimit(Zmn z)
		{
			JsonNode limits = Rules["level_limits"];
			int count = limits.AsArray().Count;
			return (int)limits[Math.Min(z.Evolution, count - 1)].Num();
		}

		/// <summary>Gold still needed to reach the next level (0 at the level limit).</summary>
		public int NextLevelPrice(Zmn z)
		{
			if (z.Level >= LevelLimit(z))
				return 0;
			return XpForLevel(z.Level + 1) - z.Expended;
		}

		public int XpForLevel(int level)
		{
			JsonObject row = Rows("zomons_xp").FirstOrDefault(r => I(r, "level") == level);
			return row == null ? int.MaxValue / 4 : I(row, "xp");
		}

		/// <summary>Gold until the level limit, from the current level and what was spent in it.</summary>
		public int GoldToLimit(Zmn z)
		{
			int total = NextLevelPrice(z);
			for (int l = z.Level + 2; l <= LevelLimit(z); l++)
				total += XpForLevel(l);
			return total;
		}

		/// <summary>Spends gold (or potion XP) on a creature, as CreatureInstance.GainXp does.</summary>
		public int GainXp(Zmn z, int xp)
		{
			int used = 0;
			while (xp > 0 && z.Level < LevelLimit(z)) {
				int need = NextLevelPrice(z);
				int take = Math.Min(need, xp);
				z.Expended += take;
				xp -= take;
				used += take;
				if (take == need) {
					z.Level++;
					z.Expended = 0;
				}
			}
			z.UpdatedAt = Now;
			return used;
		}

		int Grow(int value, Zmn z)
		{
			long v = (long)value * (100 + I(Rules, "stat_growth_per_level_pct") * (z.Level - 1)) / 100;
			v = v * (100 + I(Rules, "stat_growth_per_evolution_pct") * z.Evolution) / 100;
			return (int)v;
		}

		/// <summary>health, attack, defense, critical, evade including engraved runes.</summary>
		public int[] Stats(Account owner, Zmn z)
		{
			JsonObject c = Creature(z.ZomonId);
			int[] s = {
				Grow(I(c, "base_health"), z), Grow(I(c, "base_attack"), z), Grow(I(c, "base_defense"), z),
				I(c, "base_critical"), I(c, "base_evade")
			};
			if (owner != null) {
				foreach (RuneInst r in owner.Runes.Values.Where(r => r.ZomonInstanceId == z.Id)) {
					JsonObject rune = Rune(r.RuneId);
					s[0] += I(rune, "health");
					s[1] += I(rune, "attack");
					s[2] += I(rune, "defense");
					s[3] += I(rune, "critical");
					s[4] += I(rune, "evade");
				}
			}
			return s;
		}

		public int SellPrice(Zmn z)
		{
			return I(Rules, "sell_price_per_level") * z.Level * (z.Evolution + 1);
		}

		public static readonly string[] ZomonFields = {
			"id", "zomon_id", "level", "level_limit", "team_cost", "health", "attack", "defense", "critical", "evade",
			"sell_price", "skill_bar", "next_level_price", "max_level_price", "current_level_expended", "created_at",
			"updated_at", "evolution", "evolution_zomon_count", "next_evolution_price"
		};

		public JsonArray ZomonRow(Account owner, Zmn z)
		{
			int[] s = Stats(owner, z);
			JsonObject c = Creature(z.ZomonId);
			int goldPerJewel = Math.Max(1, I(Rules, "gold_per_jewel"));
			JsonArray prices = Rules["premium_evolve_price"].AsArray();
			int evolutionPrice = z.Evolution >= I(c, "max_evolve", 2) ? 0 : (int)prices[Math.Min(z.Evolution, prices.Count - 1)].Num();
			return new JsonArray(z.Id, z.ZomonId, z.Level, LevelLimit(z), I(c, "team_cost"), s[0], s[1], s[2], s[3], s[4],
				SellPrice(z), I(Rules, "skill_bar"), NextLevelPrice(z), (GoldToLimit(z) + goldPerJewel - 1) / goldPerJewel,
				z.Expended, z.CreatedAt, z.UpdatedAt, z.Evolution, z.EvolutionCount, evolutionPrice);
		}

		public JsonObject ZomonTable(Account owner, IEnumerable<Zmn> zomons)
		{
			return Table(ZomonFields, zomons.Select(z => ZomonRow(owner, z)));
		}

		public static readonly string[] RuneFields = { "id", "rune_id", "zomon_instance_id", "zomon_slot" };

		public JsonObject RuneTable(IEnumerable<RuneInst> runes)
		{
			return Table(RuneFields, runes.Select(r => new JsonArray(r.Id, r.RuneId, r.ZomonInstanceId, r.Slot)));
		}

		public int RequiredForEvolution(Zmn z)
		{
			JsonArray needed = Creature(z.ZomonId)["zomons_to_evolve"].AsArray();
			return z.Evolution < needed.Count ? (int)needed[z.Evolution].Num() : 0;
		}

		#endregion

		#region Inventory and player block

		public JsonObject TeamsJson(Account a)
		{
			JsonArray teams = new JsonArray();
			for (int i = 0; i < 5; i++) {
				TeamSlot t = a.Teams[i];
				teams.Add(new JsonObject {
					["slot"] = i + 1,
					["leader"] = t.Leader == 0 ? null : JsonValue.Create(t.Leader),
					["members"] = Array(t.Members.Select(m => m == 0 ? (long?)null : m)),
					["dice"] = Array(t.Dice)
				});
			}
			return new JsonObject { ["teams"] = teams };
		}

		/// <summary>The five inventory keys, complete.</summary>
		public JsonObject Inventory(Account a)
		{
			JsonObject o = new JsonObject {
				["zomon_instances"] = ZomonTable(a, a.Zomons.Values),
				["rune_instances"] = RuneTable(a.Runes.Values),
				["dice_inventory"] = Table(new[] { "dice_code", "count" }, a.Dice.Where(d => d.Value > 0).Select(d => new JsonArray(d.Key, d.Value))),
				["item_inventory"] = Table(new[] { "item_code", "count" }, a.Items.Where(d => d.Value > 0).Select(d => new JsonArray(d.Key, d.Value)))
			};
			o["teams"] = TeamsJson(a)["teams"].DeepClone();
			return o;
		}

		public static JsonObject Merge(JsonObject into, JsonObject from)
		{
			foreach (var kv in from.ToList()) {
				from.Remove(kv.Key);
				into[kv.Key] = kv.Value;
			}
			return into;
		}

		public int EnergyMax(Account a)
		{
			return I(LevelRow(a.Level), "energy_max");
		}

		public int MaxTeamCost(Account a)
		{
			return I(LevelRow(a.Level), "max_team_cost") + I(VipRow(a.Vip), "team_cost_bonus");
		}

		public int PvpEnergyMax(Account a)
		{
			return I(LevelRow(a.Level), "pvp_energy_max");
		}

		/// <summary>Energy regenerates at energy_per_second up to the maximum.</summary>
		public int CurrentEnergy(Account a)
		{
			DateTime now = DateTime.UtcNow;
			int max = EnergyMax(a);
			if (a.Energy < max)
				a.Energy = Math.Min(max, a.Energy + (now - a.EnergyAt).TotalSeconds * GameVar("energy_per_second"));
			a.EnergyAt = now;
			return (int)Math.Floor(a.Energy);
		}

		public int CurrentPvpEnergy(Account a)
		{
			DateTime now = DateTime.UtcNow;
			int max = PvpEnergyMax(a);
			if (a.PvpEnergy < max)
				a.PvpEnergy = Math.Min(max, a.PvpEnergy + (now - a.PvpEnergyAt).TotalSeconds * GameVar("pvp_energy_per_second"));
			a.PvpEnergyAt = now;
			return (int)Math.Floor(a.PvpEnergy);
		}

		public void SpendEnergy(Account a, int amount)
		{
			if (CurrentEnergy(a) < amount)
				throw new GameError("insufficient_energy", "Not enough energy");
			a.Energy -= amount;
		}

		/// <summary>Takes a price in a currency named as in the goodies table.</summary>
		public void Pay(Account a, string currency, int price)
		{
			if (price <= 0)
				return;
			switch (currency) {
				case "hard_coins":
					if (a.Hard < price) throw new GameError("insufficient_hard_coins", "Not enough jewels");
					a.Hard -= price;
					break;
				case "soft_coins":
					if (a.Soft < price) throw new GameError("insufficient_soft_coins", "Not enough gold");
					a.Soft -= price;
					break;
				case "pal_coins":
					if (a.Pal < price) throw new GameError("insufficient_pal_coins", "Not enough pal coins");
					a.Pal -= price;
					break;
				case "pvp_coins":
					if (a.PvpCoins < price) throw new GameError("insufficient_pvp_coins", "Not enough league coins");
					a.PvpCoins -= price;
					break;
				case "coliseum_coins":
					if (a.ColiseumCoins < price) throw new GameError("insufficient_coliseum_coins", "Not enough coliseum coins");
					a.ColiseumCoins -= price;
					break;
				case "event_coins":
					if (a.EventCoins < price) throw new GameError("insufficient_event_coins", "Not enough event coins");
					a.EventCoins -= price;
					break;
				default:
					throw new GameError("purchase_not_available", "Unknown currency " + currency);
			}
		}

		/// <summary>Player XP with level-ups; the level-up coins are granted and noted in LevelUpCoins.</summary>
		public void AddXp(Account a, int xp)
		{
			a.Xp += xp;
			while (true) {
				JsonNode row = LevelRow(a.Level);
				JsonNode next = LevelRow(a.Level + 1);
				if (next == null || I(next, "level") != a.Level + 1 || a.Xp < I(row, "xp"))
					break;
				a.Xp -= I(row, "xp");
				a.Level++;
				a.Soft += I(next, "level_up_soft_coins");
				a.Hard += I(next, "level_up_hard_coins");
				LevelUpCoins[0] += I(next, "level_up_soft_coins");
				LevelUpCoins[1] += I(next, "level_up_hard_coins");
				a.Energy = Math.Max(a.Energy, EnergyMax(a));
			}
		}

		public void StartSeason(Account a)
		{
			JsonNode league = Seed["league"];
			a.SeasonEnd = DateTime.UtcNow.AddSeconds(I(league, "length_seconds"));
			a.PvpRank = I(league, "start_rank");
			a.PvpStars = 0;
			a.PvpScore = 0;
		}

		/// <summary>A finished season leaves its final rewards pending until claimed; the next one starts.</summary>
		public void CheckSeason(Account a)
		{
			if (a.IsBot || a.PvpFinalRewards != null || DateTime.UtcNow < a.SeasonEnd)
				return;
			string table = a.PvpRank == 0 ? "pvp_legend_final" : "pvp_ladder_final";
			int rank = a.PvpRank == 0 ? LegendRank(a) : a.PvpRank;
			List<string> rewards = new List<string>();
			foreach (JsonObject row in Rows(table)) {
				if (I(row, "rank_initial") <= rank && rank <= I(row, "rank_final")) {
					if (I(row, "pvp_coins") > 0) rewards.Add("pvp_coins/" + I(row, "pvp_coins"));
					if (I(row, "hard_coins") > 0) rewards.Add("hard_coins/" + I(row, "hard_coins"));
					if (I(row, "soft_coins") > 0) rewards.Add("soft_coins/" + I(row, "soft_coins"));
					rewards.AddRange(Arr(row["other_rewards"]).Select(x => x.GetValue<string>()));
					break;
				}
			}
			a.PvpFinalRewards = rewards;
			a.PvpFinalRank = a.PvpRank;
			a.PvpFinalLegend = LegendRank(a);
			a.PvpFinalStars = a.PvpStars;
			StartSeason(a);
		}

		/// <summary>Position among the legend players (rank 0), the leaderboard's; 0 when not a legend.</summary>
		public int LegendRank(Account a)
		{
			if (a.PvpRank != 0)
				return 0;
			return Ranked().IndexOf(a) + 1;
		}

		/// <summary>The leaderboard's order: legends first, then by rank, stars, score and id.</summary>
		public List<Account> Ranked()
		{
			return Accounts.OrderBy(a => a.PvpRank == 0 ? 0 : 1).ThenBy(a => a.PvpRank)
				.ThenByDescending(a => a.PvpStars).ThenByDescending(a => a.PvpScore).ThenBy(a => a.Id).ToList();
		}

		public int Alerts(Account a)
		{
			int alerts = 0;
			foreach (JsonNode m in Arr(Seed["gachas"])) {
				switch (S(m, "kind")) {
					case "event": alerts |= 1; break;
					case "pal": alerts |= 512; break;
					case "special": alerts |= 1024; break;
				}
			}
			if (DailyRewardDay(a) > 0 && !a.CardOpened.Contains(DailyRewardDay(a)))
				alerts |= 2;
			if (a.PvpFinalRewards != null)
				alerts |= 4;
			if (a.Gifts.Count > 0)
				alerts |= 8;
			if (a.AllyRequests.Count > 0)
				alerts |= 16;
			if (a.Mailbox.Any(m => !m.Read))
				alerts |= 32;
			if (MissionsClaimable(a))
				alerts |= 64;
			if (Arr(Seed["special_shop"]["items"]).Any(i => !a.SpecialShopBought.Contains(I(i, "id"))))
				alerts |= 128;
			if (a.Mailbox.Count > 0)
				alerts |= 256;
			if (a.Conversations.Values.Any(c => c.Unread))
				alerts |= 4096;
			return alerts;
		}

		/// <summary>Day of the reward card to open today (1-based), 0 when the card is over.</summary>
		public int DailyRewardDay(Account a)
		{
			int day = (int)(DateTime.UtcNow.Date - a.CardStart).TotalDays + 1;
			int cells = Seed["daily_rewards"]["cells"].AsArray().Count;
			if (day > cells) {
				a.CardStart = DateTime.UtcNow.Date;
				a.CardOpened.Clear();
				a.CardMultiplier = 1;
				day = 1;
			}
			return day;
		}

		public void CountMission(Account a, string counter, int amount = 1)
		{
			ResetMissionsIfNewDay(a);
			a.MissionCounters[counter] = a.MissionCounters.GetValueOrDefault(counter) + amount;
		}

		public void ResetMissionsIfNewDay(Account a)
		{
			int today = (int)(DateTime.UtcNow.Date - DateTime.UnixEpoch).TotalDays;
			if (a.MissionDay != today) {
				a.MissionDay = today;
				a.MissionCounters.Clear();
				a.MissionsClaimed.Clear();
			}
		}

		public bool MissionsClaimable(Account a)
		{
			ResetMissionsIfNewDay(a);
			return Arr(Seed["daily_missions"]).Any(m => !a.MissionsClaimed.Contains(I(m, "id"))
				&& a.MissionCounters.GetValueOrDefault(S(m, "counter")) >= I(m, "required"));
		}

		/// <summary>The common "player" block (CONTRACTS.md).</summary>
		public JsonObject PlayerBlock(Account a)
		{
			CheckSeason(a);
			JsonNode row = LevelRow(a.Level);
			int pvpEnergy = CurrentPvpEnergy(a);
			int pvpMax = PvpEnergyMax(a);
			double pvpRate = GameVar("pvp_energy_per_second");
			int refillIn = 0, fullRefillIn = 0;
			if (pvpEnergy < pvpMax && pvpRate > 0) {
				refillIn = (int)Math.Ceiling((Math.Floor(a.PvpEnergy) + 1 - a.PvpEnergy) / pvpRate);
				fullRefillIn = (int)Math.Ceiling((pvpMax - a.PvpEnergy) / pvpRate);
			}
			return new JsonObject {
				["name"] = a.Name,
				["id"] = a.Id,
				["level"] = a.Level,
				["xp"] = a.Xp,
				["next_level_xp"] = Math.Max(0, I(row, "xp") - a.Xp),
				["energy"] = CurrentEnergy(a),
				["energy_max"] = EnergyMax(a),
				["soft_coins"] = a.Soft,
				["hard_coins"] = a.Hard,
				["pal_coins"] = a.Pal,
				["pvp_coins"] = a.PvpCoins,
				["coliseum_coins"] = a.ColiseumCoins,
				["vip"] = a.Vip,
				["jewels_purchased"] = a.JewelsPurchased,
				["alerts"] = Alerts(a),
				["settings"] = a.Settings,
				["in_tutorial"] = a.InTutorial,
				["max_team_cost"] = MaxTeamCost(a),
				["team_dice_slots"] = a.TeamDiceSlots,
				["max_allies"] = I(row, "max_allies"),
				["max_zomons"] = a.MaxZomons,
				["pvp_rank"] = a.PvpRank,
				["pvp_legend_rank"] = LegendRank(a),
				["pvp_rank_stars"] = a.PvpStars,
				["pvp_energy"] = pvpEnergy,
				["pvp_energy_max"] = pvpMax,
				["pvp_energy_refill_in"] = refillIn,
				["pvp_energy_full_refill_in"] = fullRefillIn,
				["pvp_season_expires_in"] = SecondsUntil(a.SeasonEnd),
				["pvp_season_name"] = S(Seed["league"], "name"),
				["pvp_season_type"] = S(Seed["league"], "type"),
				["maintenance_in"] = null,
				["data_version"] = DataVersion()
			};
		}

		/// <summary>settings.data_version as the seed file holds it now (a changed file means new data to download).</summary>
		public string DataVersion()
		{
			return S(JsonNode.Parse(File.ReadAllText(SeedPath))["settings"], "data_version");
		}

		#endregion

		#region Prizes

		/// <summary>"kind/id:count" split into kind, id text and count.</summary>
		public static void ParsePrize(string prize, out string kind, out string id, out int count)
		{
			string[] pairCount = prize.Split(':');
			count = 1;
			if (pairCount.Length > 1)
				int.TryParse(pairCount[1], out count);
			string[] pair = pairCount[0].Split('/');
			kind = pair[0];
			id = pair.Length > 1 ? pair[1] : null;
		}

		string ItemCode(string prefix, string code)
		{
			if (Rows("items").Any(r => S(r, "code") == code))
				return code;
			if (Rows("items").Any(r => S(r, "code") == prefix + code))
				return prefix + code;
			throw new GameError("object_not_found", "Unknown item " + code);
		}

		/// <summary>Grants a prize string, times over. Dungeon-board objects (item/...) grant nothing.</summary>
		public void Grant(Account a, string prize, int times = 1)
		{
			string kind, id;
			int count;
			ParsePrize(prize, out kind, out id, out count);
			count *= times;
			int amount = 0;
			int.TryParse(id, out amount);
			switch (kind) {
				case "zomon":
					if (Creature(amount) == null) throw new GameError("object_not_found", "Unknown zomon " + id);
					for (int i = 0; i < count; i++) AddZomon(a, amount);
					break;
				case "rune":
					if (Rune(amount) == null) throw new GameError("object_not_found", "Unknown rune " + id);
					for (int i = 0; i < count; i++) AddRune(a, amount);
					break;
				case "dice":
					if (DiceRow(id) == null) throw new GameError("object_not_found", "Unknown dice " + id);
					a.Dice[id] = a.Dice.GetValueOrDefault(id) + count;
					break;
				case "potion":
				case "dust":
				case "ball":
					string code = ItemCode(kind == "potion" ? "P" : kind == "dust" ? "D" : "B", id);
					a.Items[code] = a.Items.GetValueOrDefault(code) + count;
					break;
				case "soft_coins": a.Soft += amount * count; break;
				case "hard_coins": a.Hard += amount * count; break;
				case "pal_coins": a.Pal += amount * count; break;
				case "pvp_coins": a.PvpCoins += amount * count; break;
				case "coliseum_coins": a.ColiseumCoins += amount * count; break;
				case "energy": CurrentEnergy(a); a.Energy += amount * count; break;
				case "xp": AddXp(a, amount * count); break;
				case "item": break;
				default: throw new GameError("object_not_found", "Unknown prize " + prize);
			}
		}

		/// <summary>Picks one value by weight from [[value, weight], ...].</summary>
		public string Pick(JsonNode weighted)
		{
			List<JsonNode> list = Arr(weighted).ToList();
			int total = list.Sum(e => (int)e[1].Num());
			int roll = Rng.Next(total);
			foreach (JsonNode e in list) {
				roll -= (int)e[1].Num();
				if (roll < 0)
					return e[0].GetValue<string>();
			}
			return list[0][0].GetValue<string>();
		}

		#endregion

		#region Users

		public Zmn Leader(Account a)
		{
			Zmn z;
			return a.Zomons.TryGetValue(a.Teams[0].Leader, out z) ? z : a.Zomons.Values.FirstOrDefault();
		}

		/// <summary>A User.Inventory: the leader (first) and its engraved runes, or the whole team.</summary>
		public JsonObject UserInventory(Account a, bool wholeTeam = false)
		{
			List<Zmn> zomons = new List<Zmn>();
			if (wholeTeam)
				zomons.AddRange(a.Teams[0].All().Where(a.Zomons.ContainsKey).Select(id => a.Zomons[id]));
			else if (Leader(a) != null)
				zomons.Add(Leader(a));
			return new JsonObject {
				["zomon_instances"] = ZomonTable(a, zomons),
				["rune_instances"] = RuneTable(a.Runes.Values.Where(r => zomons.Any(z => z.Id == r.ZomonInstanceId)))
			};
		}

		public static readonly string[] UserFields = {
			"user_id", "user_name", "user_level", "pal_coins", "rank", "rank_stars", "rank_legend", "inventory", "last_connection"
		};

		public JsonArray UserRow(Account u, int palCoins = 0)
		{
			return new JsonArray(u.Id, u.Name, u.Level, palCoins, u.PvpRank, u.PvpStars, LegendRank(u), UserInventory(u),
				(int)(DateTime.UtcNow - u.LastSeen).TotalSeconds);
		}

		public JsonObject UserTable(IEnumerable<Account> users, Func<Account, int> palCoins = null)
		{
			return Table(UserFields, users.Select(u => UserRow(u, palCoins == null ? 0 : palCoins(u))));
		}

		public JsonObject UserObject(Account u)
		{
			JsonArray row = UserRow(u);
			JsonObject o = new JsonObject();
			for (int i = 0; i < UserFields.Length; i++)
				o[UserFields[i]] = row[i].DeepClone();
			return o;
		}

		#endregion
	}
}
