// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Dungeons (map, info, helpers, boards, board items, leaving, auto-complete)
// and the special event (raid boss fights and their leaderboard).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	static class DungeonEndpoints
	{
		public static void Register(Dictionary<string, Func<Call, JsonObject>> e)
		{
			e["get_dungeons"] = GetDungeons;
			e["get_dungeon_info"] = GetDungeonInfo;
			e["get_dungeons_ancient_ruins"] = GetDungeonsAncientRuins;
			e["get_dungeon_helpers"] = GetDungeonHelpers;
			e["enter_dungeon"] = EnterDungeon;
			e["open_item"] = OpenItem;
			e["abandon_dungeon"] = AbandonDungeon;
			e["ask_help_afterdeath"] = AskHelpAfterDeath;
			e["decide_after_death"] = c => new JsonObject();
			e["assault_dungeon"] = AssaultDungeon;
			e["share_event_boss"] = ShareEventBoss;
			e["get_event_info"] = c => EventInfo(c.S, c.A);
			e["dismiss_event_boss"] = DismissEventBoss;
			e["get_event_leaderboard"] = GetEventLeaderboard;
		}

		public static JsonNode Content(State s, int dungeon)
		{
			JsonNode content = s.Seed["dungeon_content"][dungeon.ToString()];
			if (content == null || s.DungeonRow(dungeon) == null)
				throw new GameError("object_not_found", "Dungeon " + dungeon + " not found");
			return content;
		}

		public static bool IsEventDungeon(State s, int dungeon)
		{
			return State.I(s.Seed["event"], "dungeon_id") == dungeon;
		}

		/// <summary>Enemy level: the dungeon's, raised per ancient-ruins difficulty above the first.</summary>
		public static int EnemyLevel(State s, int dungeon, int? level)
		{
			JsonNode content = Content(s, dungeon);
			return State.I(content, "enemy_level", 1) + State.I(content, "level_step") * Math.Max(0, (level ?? 1) - 1);
		}

		static int Energy(State s, int dungeon, int? level)
		{
			return State.I(Content(s, dungeon), "energy") * Math.Max(1, level ?? 1);
		}

		static JsonObject GetDungeons(Call c)
		{
			State s = c.S;
			JsonObject scores = new JsonObject();
			foreach (var kv in c.A.DungeonScores.Where(kv => kv.Value > 0)) {
				scores[kv.Key.ToString()] = kv.Value;
				// The tutorial plays dungeon d as its training dungeon d + 5000 (Tutorial.TrainingDungeon): won there, d is won.
				if (State.S(s.DungeonRow(kv.Key), "section") == "training" && s.DungeonRow(kv.Key - 5000) != null)
					scores[(kv.Key - 5000).ToString()] = kv.Value;
			}
			JsonObject answer = new JsonObject { ["dungeons"] = scores };
			if (DateTime.UtcNow < s.EventEnds) {
				answer["event_expires_in"] = State.SecondsUntil(s.EventEnds);
				answer["event"] = EventInfo(s, c.A);
			}
			List<Account> friends = new List<Account>();
			List<int> dungeons = new List<int>();
			foreach (Account ally in c.A.Allies.Select(s.ById).Where(x => x != null)) {
				int dungeon = ally.CorpseDungeon != 0 ? ally.CorpseDungeon
					: ally.DungeonScores.Keys.Where(d => s.DungeonRow(d) != null && State.S(s.DungeonRow(d), "section") == "normal").DefaultIfEmpty(0).Max();
				if (dungeon == 0 || s.Leader(ally) == null)
					continue;
				friends.Add(ally);
				dungeons.Add(dungeon);
			}
			answer["friends"] = State.Array(friends.Select(f => f.Id));
			answer["friend_dungeons"] = State.Array(dungeons);
			answer["friend_names"] = State.Array(friends.Select(f => f.Name));
			answer["friend_zomon_ids"] = State.Array(friends.Select(f => s.Leader(f).ZomonId));
			Account corpse = friends.FirstOrDefault(f => f.CorpseDungeon != 0);
			if (corpse != null)
				answer["fallen_corpse"] = corpse.Id;
			answer["background_map_icons"] = s.Seed["map_icons"].DeepClone();
			return answer;
		}

		/// <summary>The first-clear bonuses are answered only while they can still be won (no completion yet).</summary>
		static JsonObject GetDungeonInfo(Call c)
		{
			State s = c.S;
			int dungeon = c.Int("dungeon");
			int? level = c.IntOpt("level");
			JsonNode content = Content(s, dungeon);
			JsonObject row = s.DungeonRow(dungeon);
			List<int> zomonIds = State.Arr(content["zomon_ids"]).Select(z => (int)z.Num()).ToList();
			int boss = IsEventDungeon(s, dungeon) ? State.I(s.Seed["event"], "boss_zomon_id") : State.I(row, "boss_zomon_id");
			int score;
			c.A.DungeonScores.TryGetValue(dungeon, out score);
			return new JsonObject {
				["name"] = State.S(row, "name"),
				["description"] = State.S(content, "description"),
				["energy"] = Energy(s, dungeon, level),
				["boards"] = content["boards"].AsArray().Count,
				["first_type"] = State.S(content, "first_type"),
				["second_type"] = State.S(content, "second_type") ?? "N",
				["zomon_ids"] = State.Array(zomonIds),
				["revealed_zomon_ids"] = State.Array(zomonIds.Where(z => c.A.SeenZomons.Contains(z) || c.A.Zomons.Values.Any(i => i.ZomonId == z))),
				["loot"] = content["loot"].DeepClone(),
				["boss_zomon_id"] = boss,
				["boss_zomon_ids"] = new JsonArray(boss),
				["semi_boss_zomon_id"] = 0,
				["completion_level"] = score,
				["previous_completion_level"] = score,
				["level"] = level,
				["xp"] = State.I(content, "xp"),
				["bonus_xp"] = score == 0 ? State.I(content, "bonus_xp") : 0,
				["bonus_soft_coins"] = score == 0 ? State.I(content, "bonus_soft_coins") : 0,
				["bonus_pal_coins"] = score == 0 ? State.I(content, "bonus_pal_coins") : 0
			};
		}

		/// <summary>Difficulty 1 is open; winning difficulty n opens n + 1 (up to 4).</summary>
		static JsonObject GetDungeonsAncientRuins(Call c)
		{
			IEnumerable<JsonObject> ruins = c.S.Rows("dungeons").Where(r => State.S(r, "section") == "ancient-ruins");
			return new JsonObject {
				["dungeons"] = State.Table(new[] { "id", "name", "first_type", "unlocked_level" }, ruins.Select(r => new JsonArray(
					State.I(r, "id"), State.S(r, "name"), State.S(Content(c.S, State.I(r, "id")), "first_type"),
					c.A.RuinsUnlocked.GetValueOrDefault(State.I(r, "id"), 1))))
			};
		}

		public static int HelperPalCoins(State s, Account a, Account helper)
		{
			return State.I(s.Rules, a.Allies.Contains(helper.Id) ? "helper_pal_coins_ally" : "helper_pal_coins");
		}

		/// <summary>Allies first, then other players, each with a one-creature inventory (its leader).</summary>
		static JsonObject GetDungeonHelpers(Call c)
		{
			int max = State.I(c.S.Rules, "helpers_count", 5);
			List<Account> helpers = c.A.Allies.Select(c.S.ById).Where(h => h != null && c.S.Leader(h) != null).ToList();
			helpers.AddRange(c.S.Accounts.Where(h => h != c.A && !helpers.Contains(h) && c.S.Leader(h) != null).OrderBy(h => c.S.Rng.Next()));
			helpers = helpers.Take(max).ToList();
			// What each helper is to the player: the list shows it, and a FRIEND helper is offered an alliance after the dungeon.
			JsonObject table = c.S.UserTable(helpers, h => HelperPalCoins(c.S, c.A, h));
			table["fields"].AsArray().Add("player_type");
			for (int i = 0; i < helpers.Count; i++)
				table["rows"][i].AsArray().Add(c.A.Allies.Contains(helpers[i].Id) ? "ALLY"
					: helpers[i].FacebookId != null && c.A.FacebookFriendIds.Contains(helpers[i].FacebookId) ? "FRIEND" : "USER");
			return new JsonObject { ["dungeon_helpers"] = table };
		}

		static int[] MaxHealth(State s, Account a, TeamSlot team, Account helper)
		{
			int[] health = new int[5];
			long[] ids = { team.Leader, team.Members[0], team.Members[1], team.Members[2] };
			for (int i = 0; i < 4; i++)
				if (ids[i] != 0 && a.Zomons.ContainsKey(ids[i]))
					health[i] = s.Stats(a, a.Zomons[ids[i]])[0];
			if (helper != null)
				health[4] = s.Stats(helper, s.Leader(helper))[0];
			return health;
		}

		public static void CheckTeam(Account a, TeamSlot team)
		{
			if (team.Leader == 0 || !a.Zomons.ContainsKey(team.Leader))
				throw new GameError("invalid_team", "The team has no leader");
			if (team.Dice.All(d => d == null))
				throw new GameError("invalid_team", "The team has no dice");
		}

		static JsonObject EnterDungeon(Call c)
		{
			State s = c.S;
			int dungeon = c.Int("dungeon");
			int? level = c.IntOpt("level");
			JsonNode content = Content(s, dungeon);
			if (level != null && level > c.A.RuinsUnlocked.GetValueOrDefault(dungeon, 1))
				throw new GameError("dungeon_locked", "That difficulty is still locked");
			int slot = c.Int("team_slot");
			if (slot < 1 || slot > 5)
				throw new GameError("invalid_parameter", "Team slot out of range");
			TeamSlot team = c.A.Teams[slot - 1];
			CheckTeam(c.A, team);
			Account helper = null;
			if (c.Has("helper_user")) {
				helper = s.ById(c.Int("helper_user"));
				if (helper == null || helper == c.A)
					throw new GameError("user_not_found", "Helper not found");
			}
			s.SpendEnergy(c.A, Energy(s, dungeon, level));

			Run run = new Run { DungeonId = dungeon, Level = level, TeamSlot = slot, HelperId = helper == null ? 0 : helper.Id };
			run.Health = MaxHealth(s, c.A, team, helper);
			bool corpse = c.A.Allies.Select(s.ById).Any(a => a != null && a.CorpseDungeon == dungeon);
			JsonArray boards = new JsonArray();
			foreach (JsonNode b in State.Arr(content["boards"])) {
				List<string> items = State.Arr(b["items"]).Select(i => i.GetValue<string>()).ToList();
				if (corpse && boards.Count == 0)
					items.Add("item/corpse:1");
				foreach (string item in items) {
					string kind, id;
					int count;
					State.ParsePrize(item, out kind, out id, out count);
					string key = item.Split(':')[0];
					run.Offered[key] = run.Offered.GetValueOrDefault(key) + count;
				}
				JsonObject board = new JsonObject {
					["items"] = State.Array(items),
					["enemy_zomon_ids"] = b["enemy_zomon_ids"].DeepClone(),
					["boss_zomon_index"] = State.I(b, "boss_zomon_index", -1)
				};
				if (IsEventDungeon(s, dungeon) && State.I(b, "boss_zomon_index", -1) >= 0)
					board["enemy_zomon_ids"][State.I(b, "boss_zomon_index")] = State.I(s.Seed["event"], "boss_zomon_id");
				run.Boards.Add(board);
				boards.Add(board.DeepClone());
				foreach (JsonNode z in State.Arr(board["enemy_zomon_ids"]))
					c.A.SeenZomons.Add((int)z.Num());
			}
			c.A.Run = run;
			c.A.Battle = null;
			s.CountMission(c.A, "dungeons_entered");
			return new JsonObject { ["boards"] = boards };
		}

		public static Run ActiveRun(Call c)
		{
			Run run = c.A.Run;
			if (run == null || (c.Has("dungeon") && c.Int("dungeon") != run.DungeonId))
				throw new GameError("object_not_found", "You are not in that dungeon");
			return run;
		}

		public static long[] RunInstanceIds(State s, Account a, Run run)
		{
			TeamSlot team = a.Teams[run.TeamSlot - 1];
			Account helper = s.ById(run.HelperId);
			return new long[] { team.Leader, team.Members[0], team.Members[1], team.Members[2], helper == null ? 0 : s.Leader(helper).Id };
		}

		static JsonObject TeamHealth(State s, Account a, Run run)
		{
			JsonObject health = new JsonObject();
			long[] ids = RunInstanceIds(s, a, run);
			for (int i = 0; i < 5; i++)
				if (ids[i] != 0)
					health[ids[i].ToString()] = run.Health[i];
			return health;
		}

		/// <summary>Chests and vessels hold a random prize (a chest may hold a bomb); hearts heal; a corpse gives pal coins.</summary>
		static JsonObject OpenItem(Call c)
		{
			State s = c.S;
			Run run = ActiveRun(c);
			string item = c.Str("item");
			string key = item.Split(':')[0];
			if (run.Offered.GetValueOrDefault(key) <= 0)
				throw new GameError("object_not_found", "There is no " + item + " in this dungeon");
			run.Offered[key]--;
			int[] max = MaxHealth(s, c.A, c.A.Teams[run.TeamSlot - 1], s.ById(run.HelperId));
			JsonObject answer = new JsonObject();
			string prize = null;
			switch (key) {
				case "item/chest":
					prize = s.Pick(s.Seed["chest_prizes"]);
					break;
				case "item/vessel":
					prize = s.Pick(s.Seed["vessel_prizes"]);
					break;
				case "item/heart":
					for (int i = 0; i < 5; i++)
						run.Health[i] = Math.Min(max[i], run.Health[i] + max[i] * State.I(s.Rules, "heart_heal_pct") / 100);
					answer["team_health"] = TeamHealth(s, c.A, run);
					return answer;
				case "item/corpse":
					Account fallen = c.A.Allies.Select(s.ById).FirstOrDefault(a => a != null && a.CorpseDungeon == run.DungeonId);
					if (fallen != null)
						fallen.CorpseDungeon = 0;
					prize = "pal_coins/" + State.I(s.Rules, "corpse_pal_coins");
					break;
				default:
					throw new GameError("object_not_found", item + " cannot be opened");
			}
			if (prize == "item/bomb") {
				for (int i = 0; i < 5; i++)
					run.Health[i] = Math.Max(0, run.Health[i] - max[i] * State.I(s.Rules, "bomb_damage_pct") / 100);
				answer["team_health"] = TeamHealth(s, c.A, run);
			} else {
				run.Offered[prize] = run.Offered.GetValueOrDefault(prize) + 1;
			}
			answer["item"] = prize;
			return answer;
		}

		static JsonObject AbandonDungeon(Call c)
		{
			Run run = c.A.Run;
			c.A.Run = null;
			c.A.Battle = null;
			JsonObject answer = new JsonObject();
			if (run != null && IsEventDungeon(c.S, run.DungeonId))
				answer["event"] = EventInfo(c.S, c.A);
			return answer;
		}

		/// <summary>The fallen team leaves a corpse in the dungeon for the player's allies; the loot is lost.</summary>
		static JsonObject AskHelpAfterDeath(Call c)
		{
			Run run = ActiveRun(c);
			c.A.CorpseDungeon = run.DungeonId;
			c.A.Run = null;
			c.A.Battle = null;
			return new JsonObject();
		}

		/// <summary>A dungeon completed three times can be cleared at once for its energy: its loot and XP.</summary>
		static JsonObject AssaultDungeon(Call c)
		{
			State s = c.S;
			int dungeon = c.Int("dungeon");
			JsonNode content = Content(s, dungeon);
			if (c.A.DungeonScores.GetValueOrDefault(dungeon) < 3)
				throw new GameError("assault_not_allowed", "Complete the dungeon three times first");
			s.SpendEnergy(c.A, Energy(s, dungeon, null));
			List<string> earned = new List<string>();
			foreach (JsonNode b in State.Arr(content["boards"]))
				foreach (JsonNode i in State.Arr(b["items"]))
					if (!i.GetValue<string>().StartsWith("item/"))
						earned.Add(i.GetValue<string>());
			foreach (string prize in earned)
				s.Grant(c.A, prize);
			s.AddXp(c.A, State.I(content, "xp"));
			s.CountMission(c.A, "dungeons_completed");
			JsonObject answer = s.Inventory(c.A);
			answer["xp"] = State.I(content, "xp");
			answer["earned_items"] = State.Array(earned);
			answer["pal_coins"] = 0;
			answer["dungeons_updated"] = true;
			return answer;
		}

		#region Event

		static JsonObject FightJson(State s, EventFight f)
		{
			JsonNode ev = s.Seed["event"];
			JsonObject boss = s.Creature(State.I(ev, "boss_zomon_id"));
			string first = State.S(boss, "first_type");
			string second = State.S(boss, "second_type");
			return new JsonObject {
				["id"] = f.Id,
				["expires_in"] = State.SecondsUntil(f.ExpiresAt),
				["total_time"] = State.I(ev, "fight_seconds"),
				["boss_zomon_id"] = State.I(ev, "boss_zomon_id"),
				["boss_level"] = State.I(ev, "boss_level"),
				["boss_health"] = f.Health,
				["boss_total_health"] = f.TotalHealth,
				["coins"] = State.I(ev, "win_coins"),
				["points"] = State.I(ev, "win_points"),
				["fighting_user"] = FightingUser(s, f),
				["owner_user_id"] = f.OwnerId,
				["position"] = 0,
				["first_type"] = first,
				["second_type"] = second,
				["log"] = new JsonArray(f.Log.Select(l => (JsonNode)l.DeepClone()).ToArray())
			};
		}

		/// <summary>Who fights the boss now (0: nobody).</summary>
		static int FightingUser(State s, EventFight f)
		{
			Account fighter = s.Accounts.FirstOrDefault(o => o.Battle != null && !o.Battle.Over && o.Battle.EventBoss && o.Battle.FightId == f.Id);
			return fighter == null ? 0 : fighter.Id;
		}

		public static IEnumerable<EventFight> AllyFights(State s, Account a)
		{
			return a.Allies.Select(s.ById).Where(x => x != null && x.Fight != null && x.Fight.Shared
				&& x.Fight.Health > 0 && x.Fight.ExpiresAt > DateTime.UtcNow).Select(x => x.Fight);
		}

		public static int EventRank(State s, Account a)
		{
			if (a.EventPoints <= 0)
				return 0;
			return s.Accounts.Count(o => o.EventPoints > a.EventPoints) + 1;
		}

		/// <summary>The EventInfo object: the player's coins, points and rank, its boss fight and its allies' shared fights.</summary>
		public static JsonObject EventInfo(State s, Account a)
		{
			JsonNode ev = s.Seed["event"];
			if (a.Fight != null && a.Fight.ExpiresAt < DateTime.UtcNow)
				a.Fight = null;
			List<EventFight> allyFights = AllyFights(s, a).ToList();
			HashSet<int> fighterIds = new HashSet<int> { a.Id };
			foreach (EventFight f in allyFights.Concat(a.Fight == null ? new EventFight[0] : new[] { a.Fight })) {
				fighterIds.Add(f.OwnerId);
				fighterIds.Add(FightingUser(s, f));
				foreach (JsonObject l in f.Log)
					fighterIds.Add(State.I(l, "user_id"));
			}
			return new JsonObject {
				["id"] = State.I(ev, "id"),
				["name"] = State.S(ev, "name"),
				["dungeon_level"] = State.I(ev, "boss_level"),
				["coins"] = a.EventCoins,
				["points"] = a.EventPoints,
				["rank"] = EventRank(s, a),
				["mvp_coins"] = State.I(ev, "mvp_coins"),
				["mvp_points"] = State.D(ev, "mvp_points"),
				["first_blood_coins"] = State.I(ev, "first_blood_coins"),
				["first_blood_points"] = State.D(ev, "first_blood_points"),
				["finisher_coins"] = State.I(ev, "finisher_coins"),
				["finisher_points"] = State.D(ev, "finisher_points"),
				["boss_fight_energy_cost"] = State.I(ev, "energy_cost"),
				["boss_fight"] = a.Fight == null ? null : FightJson(s, a.Fight),
				["ally_fights"] = new JsonArray(allyFights.Select(f => (JsonNode)FightJson(s, f)).ToArray()),
				["fighters"] = new JsonArray(fighterIds.Select(s.ById).Where(u => u != null).Select(u => (JsonNode)s.UserObject(u)).ToArray()),
				["expires_in"] = State.SecondsUntil(s.EventEnds)
			};
		}

		/// <summary>The boss that lived is shared with the player's allies.</summary>
		static JsonObject ShareEventBoss(Call c)
		{
			if (c.A.Fight == null || c.A.Fight.Health <= 0)
				throw new GameError("object_not_found", "There is no boss to share");
			c.A.Fight.Shared = true;
			c.A.Run = null;
			c.A.Battle = null;
			return new JsonObject();
		}

		static JsonObject DismissEventBoss(Call c)
		{
			if (c.A.Fight == null || c.A.Fight.Id != c.Int("fight_id"))
				throw new GameError("object_not_found", "Boss fight not found");
			c.A.Fight = null;
			return EventInfo(c.S, c.A);
		}

		/// <summary>Players ranked by event points: the top, the window around the player, or the player and allies.</summary>
		static JsonObject GetEventLeaderboard(Call c)
		{
			State s = c.S;
			List<Account> ranked = s.Accounts.Where(a => a.EventPoints > 0 || a == c.A).OrderByDescending(a => a.EventPoints).ThenBy(a => a.Id).ToList();
			IEnumerable<Account> entries = Window(c, ranked);
			return new JsonObject {
				["leaderboard_entries"] = State.Table(new[] { "rank", "user_id", "user_name", "score", "inventory" },
					entries.Select(a => new JsonArray(ranked.IndexOf(a) + 1, a.Id, a.Name, a.EventPoints, s.UserInventory(a)))),
				["total_entries"] = ranked.Count
			};
		}

		/// <summary>Paging shared by both leaderboards: tab my / top / allies, positions 1-based.</summary>
		public static IEnumerable<Account> Window(Call c, List<Account> ranked)
		{
			string tab = c.Str("tab");
			if (tab == "allies")
				return ranked.Where(a => a == c.A || c.A.Allies.Contains(a.Id));
			int from, to;
			if (c.Has("initial_position") && c.Has("final_position")) {
				from = c.Int("initial_position");
				to = c.Int("final_position");
			} else if (tab == "my") {
				int me = ranked.IndexOf(c.A) + 1;
				from = Math.Max(1, me - 25);
				to = from + 49;
			} else {
				from = 1;
				to = 50;
			}
			return ranked.Skip(Math.Max(0, from - 1)).Take(Math.Max(0, to - from + 1));
		}

		#endregion
	}
}
