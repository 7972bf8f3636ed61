// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Battles (dungeon, league, coliseum, event boss), dice rolls, the enemy's
// turn, skills and captures; the league (rivals, leaderboard, season rewards) and the coliseum.
// The damage the enemy deals follows the client's own formula (BattleScene.ExecuteAttack), so
// both sides agree on the health that results.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	/// <summary>Five figures (player: leader, three members, helper; enemy: boss/leader and minions).</summary>
	class BTeam
	{
		public long[] Inst = new long[5];
		public int[] Zomons = new int[5], Attack = new int[5], Defense = new int[5], Critical = new int[5], Evade = new int[5];
		public int[] Cur = new int[5], Max = new int[5], Skill = new int[5], MaxSkill = new int[5];
		public int[] Evolution = new int[5], Levels = new int[5], Limits = new int[5], Costs = new int[5];
		public int[][] Runes = new int[5][];
		public int[] Reduction = new int[6];
		public int[] Multiplier = { 100, 100, 100, 100, 100 };

		public bool Alive(int i)
		{
			return Zomons[i] != 0 && Cur[i] > 0;
		}

		public bool AllDead { get { return !Enumerable.Range(0, 5).Any(Alive); } }

		public void Set(State s, int i, Account owner, Zmn z, int? health = null)
		{
			int[] stats = s.Stats(owner, z);
			Inst[i] = owner == null ? 0 : z.Id;
			Zomons[i] = z.ZomonId;
			Max[i] = stats[0];
			Attack[i] = stats[1];
			Defense[i] = stats[2];
			Critical[i] = stats[3];
			Evade[i] = stats[4];
			Cur[i] = health ?? stats[0];
			Skill[i] = owner != null && owner.SkillBarFull ? State.I(s.Rules, "skill_bar") : 0;
			MaxSkill[i] = State.I(s.Rules, "skill_bar");
			Evolution[i] = z.Evolution;
			Levels[i] = z.Level;
			Limits[i] = s.LevelLimit(z);
			Costs[i] = State.I(s.Creature(z.ZomonId), "team_cost");
			if (owner != null) {
				int[] runes = owner.Runes.Values.Where(r => r.ZomonInstanceId == z.Id).OrderBy(r => r.Slot).Select(r => r.RuneId).ToArray();
				Runes[i] = runes.Length > 0 ? runes : null;
			}
		}

		public JsonObject Json()
		{
			JsonArray runes = new JsonArray();
			foreach (int[] r in Runes)
				runes.Add(r == null ? null : State.Array(r));
			return new JsonObject {
				["zomon_instances"] = State.Array(Inst), ["zomons"] = State.Array(Zomons),
				["attack"] = State.Array(Attack), ["defense"] = State.Array(Defense),
				["critical"] = State.Array(Critical), ["evade"] = State.Array(Evade),
				["current_health"] = State.Array(Cur), ["max_health"] = State.Array(Max),
				["current_skill_bar"] = State.Array(Skill), ["max_skill_bar"] = State.Array(MaxSkill),
				["evolutions"] = State.Array(Evolution), ["levels"] = State.Array(Levels),
				["level_limits"] = State.Array(Limits), ["team_costs"] = State.Array(Costs),
				["engraved_runes"] = runes,
				["damage_reduction"] = State.Array(Reduction), ["damage_multiplier"] = State.Array(Multiplier)
			};
		}
	}

	class Battle
	{
		public string Kind;
		public BTeam Player = new BTeam(), Enemy = new BTeam();
		public string[] PlayerDice;
		public int EnemyDiceCount;
		public bool Boss, EventBoss, Over, Won, Captured;
		public int DungeonId, BoardNumber, EnemyNumber, TeamSlot, OpponentId, FightId;
		public int? Level;
		public int FightHealthAtStart;
		public List<string> Claimed = new List<string>();
	}

	static class BattleEndpoints
	{
		static readonly int[] attackOrder = { 1, 2, 3, 0, 4 };
		const int WATER = 0, AIR = 1, FIRE = 2, EARTH = 3, DARKNESS = 4, NONE = 5;

		public static void Register(Dictionary<string, Func<Call, JsonObject>> e)
		{
			e["battle_solo"] = BattleSolo;
			e["battle_pvp"] = BattlePvp;
			e["battle_coliseum"] = BattleColiseum;
			e["battle_event"] = BattleEvent;
			e["roll_dice"] = RollDice;
			e["hit_targets"] = HitTargets;
			e["roll_dice_enemy"] = RollDiceEnemy;
			e["use_skill"] = UseSkill;
			e["capture_zomon"] = CaptureZomon;
			e["get_pvp_opponents"] = GetPvpOpponents;
			e["get_leaderboard"] = GetLeaderboard;
			e["get_final_pvp_rewards"] = GetFinalPvpRewards;
			e["claim_final_pvp_rewards"] = ClaimFinalPvpRewards;
			e["get_coliseum"] = GetColiseum;
			e["get_coliseum_chest"] = GetColiseumChest;
			e["open_coliseum_chest"] = OpenColiseumChest;
		}

		#region Rules: types, damage, dice

		static int TypeIndex(string letter)
		{
			return letter == null ? NONE : "WAFEDN".IndexOf(letter[0]);
		}

		static int[] Types(State s, int zomonId)
		{
			JsonObject c = s.Creature(zomonId);
			return new[] { TypeIndex(State.S(c, "first_type")), TypeIndex(State.S(c, "second_type") ?? "N") };
		}

		static bool Strong(int t1, int t2)
		{
			return t1 == EARTH && t2 == AIR || t1 == FIRE && t2 == EARTH || t1 == AIR && t2 == WATER || t1 == WATER && t2 == FIRE
				|| (t1 != DARKNESS && t1 != NONE && t2 == DARKNESS) || (t1 == DARKNESS && t2 != DARKNESS && t2 != NONE);
		}

		static bool Weak(int t1, int t2)
		{
			return t1 == AIR && t2 == EARTH || t1 == EARTH && t2 == FIRE || t1 == WATER && t2 == AIR || t1 == FIRE && t2 == WATER;
		}

		static int TypeMultiplier(int[] a, int[] r)
		{
			int result = 32;
			if (Weak(a[0], r[0])) result >>= 1;
			if (Weak(a[1], r[0])) result >>= 1;
			if (Weak(a[0], r[1])) result >>= 1;
			if (Weak(a[1], r[1])) result >>= 1;
			if (Strong(a[0], r[0])) result <<= 1;
			if (Strong(a[0], r[1])) result <<= 1;
			if (Strong(a[1], r[0])) result <<= 1;
			if (Strong(a[1], r[1])) result <<= 1;
			return result;
		}

		/// <summary>The client's damage formula; the target's health floors at 0.</summary>
		static int Attack(State s, BTeam attackers, int a, BTeam targets, int t, bool critical, int factor = 1)
		{
			int[] at = Types(s, attackers.Zomons[a]);
			long effectiveness = TypeMultiplier(at, Types(s, targets.Zomons[t]));
			effectiveness = effectiveness * attackers.Multiplier[a] / 100;
			long atk = (long)attackers.Attack[a] * attackers.Attack[a] + 1024;
			long def = 0x320L * 0x100000 / (100 + targets.Defense[t]);
			long damage = atk * def * effectiveness >> 33;
			if (critical)
				damage *= 2;
			damage *= factor;
			int[] dr = targets.Reduction;
			int reduction = dr[5];
			if (at.Contains(FIRE)) reduction += dr[0];
			if (at.Contains(EARTH)) reduction += dr[1];
			if (at.Contains(AIR)) reduction += dr[2];
			if (at.Contains(WATER)) reduction += dr[3];
			if (at.Contains(DARKNESS)) reduction += dr[4];
			long after = damage * (100 - reduction) / 100 + 1;
			targets.Cur[t] = (int)Math.Max(0, targets.Cur[t] - after);
			return (int)after;
		}

		/// <summary>One face per die, weighted by the die's face counts: F, A, W, E, D or M (miss).</summary>
		static string Roll(State s, string code)
		{
			JsonObject die = s.DiceRow(code);
			string[] faces = { "F", "A", "W", "E", "D", "M" };
			string[] keys = { "faces_fire", "faces_air", "faces_water", "faces_earth", "faces_darkness", "faces_miss" };
			int total = keys.Sum(k => State.I(die, k));
			int roll = s.Rng.Next(Math.Max(1, total));
			for (int i = 0; i < faces.Length; i++) {
				roll -= State.I(die, keys[i]);
				if (roll < 0)
					return faces[i];
			}
			return "M";
		}

		static bool Matches(State s, BTeam team, int i, List<string> faces)
		{
			return faces.Contains(State.S(s.Creature(team.Zomons[i]), "first_type"));
		}

		/// <summary>Each rolled face of a figure's first type fills its skill bar by one.</summary>
		static void FillSkillBars(State s, BTeam team, List<string> faces)
		{
			for (int i = 0; i < 5; i++)
				if (team.Alive(i))
					team.Skill[i] = Math.Min(team.MaxSkill[i], team.Skill[i] + faces.Count(f => f == State.S(s.Creature(team.Zomons[i]), "first_type")));
		}

		static JsonArray Activable(BTeam team)
		{
			return State.Array(Enumerable.Range(0, 5).Select(i => team.Alive(i) && team.MaxSkill[i] > 0 && team.Skill[i] >= team.MaxSkill[i]));
		}

		static JsonArray NoneActivable()
		{
			return State.Array(new bool[5]);
		}

		/// <summary>Evasion bits per target figure: bit k dodges the k-th hit on it this turn.</summary>
		static JsonArray EvadeBits(State s, BTeam targets)
		{
			return State.Array(Enumerable.Range(0, 5).Select(i => {
				long bits = 0;
				if (targets.Zomons[i] != 0)
					for (int k = 0; k < 5; k++)
						if (s.Rng.Next(100) < targets.Evade[i])
							bits |= 1L << k;
				return bits;
			}));
		}

		#endregion

		#region Battle start and end

		static Battle Active(Call c)
		{
			Battle b = c.A.Battle;
			if (b == null || b.Over)
				throw new GameError("battle_not_allowed", "There is no battle going on");
			return b;
		}

		static void SetTeam(State s, BTeam team, Account owner, TeamSlot slot, int[] health = null)
		{
			long[] ids = { slot.Leader, slot.Members[0], slot.Members[1], slot.Members[2] };
			for (int i = 0; i < 4; i++)
				if (ids[i] != 0 && owner.Zomons.ContainsKey(ids[i]))
					team.Set(s, i, owner, owner.Zomons[ids[i]], health == null ? (int?)null : health[i]);
		}

		static Zmn Enemy(int zomonId, int level, int evolution = 0)
		{
			return new Zmn { ZomonId = zomonId, Level = Math.Max(1, level), Evolution = evolution };
		}

		static JsonObject StartAnswer(Call c, Battle b)
		{
			b.Player.Skill = b.Player.Skill.Select((v, i) => b.Player.Alive(i) ? v : 0).ToArray();
			JsonObject answer = new JsonObject {
				["enemy_dice_count"] = b.EnemyDiceCount,
				["player_dice_count"] = b.PlayerDice.Length,
				["coin_tossed"] = true,
				["player_starts"] = c.S.Rng.Next(2) == 0,
				["player_activable_skill"] = Activable(b.Player),
				["enemy_activable_skill"] = NoneActivable(),
				["battle_status"] = new JsonArray(new JsonObject {
					["step_type"] = "INITIAL", ["player_team"] = b.Player.Json(), ["enemy_team"] = b.Enemy.Json()
				})
			};
			if (b.EventBoss) {
				answer["event_id"] = State.I(c.S.Seed["event"], "id");
				answer["event_boss_battle"] = true;
			}
			c.A.Battle = b;
			return answer;
		}

		static string[] TeamDice(TeamSlot team)
		{
			return team.Dice.Where(d => d != null).ToArray();
		}

		static int EnemyDice(State s, bool boss)
		{
			return State.I(s.Rules, boss ? "boss_enemy_dice" : "enemy_dice", 2);
		}

		/// <summary>The player's own boss fight of the event, made anew when there is none alive.</summary>
		static EventFight OwnFight(State s, Account a)
		{
			if (a.Fight != null && a.Fight.Health > 0 && a.Fight.ExpiresAt > DateTime.UtcNow)
				return a.Fight;
			JsonNode ev = s.Seed["event"];
			int health = s.Stats(null, Enemy(State.I(ev, "boss_zomon_id"), State.I(ev, "boss_level")))[0] * State.I(ev, "boss_health_multiplier", 1);
			a.Fight = new EventFight {
				Id = s.NewFightId(), OwnerId = a.Id, Health = health, TotalHealth = health,
				ExpiresAt = DateTime.UtcNow.AddSeconds(State.I(ev, "fight_seconds"))
			};
			return a.Fight;
		}

		static EventFight FindFight(State s, int id)
		{
			return s.Accounts.Select(a => a.Fight).FirstOrDefault(f => f != null && f.Id == id);
		}

		static void SetBoss(State s, Battle b, EventFight fight)
		{
			JsonNode ev = s.Seed["event"];
			b.Enemy.Set(s, 0, null, Enemy(State.I(ev, "boss_zomon_id"), State.I(ev, "boss_level")));
			b.Enemy.Max[0] = fight.TotalHealth;
			b.Enemy.Cur[0] = fight.Health;
			b.FightId = fight.Id;
			b.FightHealthAtStart = fight.Health;
			b.EventBoss = true;
		}

		/// <summary>The prizes claimed at the boss, as many of each as the dungeon offered.</summary>
		static List<string> ValidClaims(Run run, string claimed)
		{
			List<string> valid = new List<string>();
			if (string.IsNullOrEmpty(claimed))
				return valid;
			Dictionary<string, int> left = new Dictionary<string, int>(run.Offered);
			foreach (string entry in claimed.Split(',')) {
				string key = entry.Split(':')[0];
				int count = 1;
				if (entry.Contains(':'))
					int.TryParse(entry.Split(':')[1], out count);
				int take = Math.Min(count, left.GetValueOrDefault(key));
				if (take <= 0 || key.StartsWith("item/"))
					continue;
				left[key] -= take;
				valid.Add(key + ":" + take);
			}
			return valid;
		}

		static JsonObject BattleSolo(Call c)
		{
			State s = c.S;
			Run run = DungeonEndpoints.ActiveRun(c);
			Battle last = c.A.Battle;
			Battle b = new Battle { Kind = "solo", DungeonId = run.DungeonId, Level = run.Level, TeamSlot = run.TeamSlot };
			if (c.Has("recharge_health")) {
				if (last == null || last.Kind != "solo" || !last.Over || last.Won)
					throw new GameError("battle_not_allowed", "There is no lost battle to play again");
				if (c.Bool("recharge_health")) {
					s.Pay(c.A, "hard_coins", (int)s.GameVar("price_recharge_health"));
					for (int i = 0; i < 5; i++)
						run.Health[i] = last.Player.Max[i];
				}
				b.BoardNumber = last.BoardNumber;
				b.EnemyNumber = last.EnemyNumber;
				b.Claimed = last.Claimed;
			} else {
				b.BoardNumber = c.Int("board_number");
				b.EnemyNumber = c.Int("enemy_number");
				if (b.BoardNumber < 0 || b.BoardNumber >= run.Boards.Count)
					throw new GameError("battle_not_allowed", "No such board");
			}
			JsonObject board = run.Boards[b.BoardNumber];
			List<int> enemies = State.Arr(board["enemy_zomon_ids"]).Select(z => (int)z.Num()).ToList();
			if (b.EnemyNumber < 0 || b.EnemyNumber >= enemies.Count)
				throw new GameError("battle_not_allowed", "No such enemy");
			b.Boss = b.EnemyNumber == State.I(board, "boss_zomon_index", -1);
			if (b.Boss && !c.Has("recharge_health"))
				b.Claimed = ValidClaims(run, c.Str("claimed_items"));

			TeamSlot team = c.A.Teams[run.TeamSlot - 1];
			SetTeam(s, b.Player, c.A, team, run.Health);
			Account helper = s.ById(run.HelperId);
			if (helper != null)
				b.Player.Set(s, 4, helper, s.Leader(helper), run.Health[4]);
			if (b.Player.AllDead)
				throw new GameError("battle_not_allowed", "Your zomons are dead");
			// A dungeon whose content says leader_skill_full (the tutorial's rune dungeon) starts its first battle with the leader's skill bar full.
			if (State.B(DungeonEndpoints.Content(s, run.DungeonId), "leader_skill_full") && b.BoardNumber == 0 && b.EnemyNumber == 0)
				b.Player.Skill[0] = b.Player.MaxSkill[0];
			b.PlayerDice = TeamDice(team);
			if (b.Boss && DungeonEndpoints.IsEventDungeon(s, run.DungeonId))
				SetBoss(s, b, OwnFight(s, c.A));
			else
				b.Enemy.Set(s, 0, null, Enemy(enemies[b.EnemyNumber], DungeonEndpoints.EnemyLevel(s, run.DungeonId, run.Level)));
			b.EnemyDiceCount = EnemyDice(s, b.Boss);
			return StartAnswer(c, b);
		}

		static JsonObject BattlePvp(Call c)
		{
			State s = c.S;
			s.CheckSeason(c.A);
			if (c.A.PvpFinalRewards != null)
				throw new GameError("battle_not_allowed", "The season is over");
			Account foe = s.ById(c.Int("opponent_user_id"));
			if (foe == null || !c.A.Opponents.Contains(foe.Id))
				throw new GameError("user_not_found", "That rival is not in your list");
			int slot = c.Int("team_slot");
			if (slot < 1 || slot > 5)
				throw new GameError("invalid_parameter", "Team slot out of range");
			TeamSlot team = c.A.Teams[slot - 1];
			DungeonEndpoints.CheckTeam(c.A, team);
			if (s.CurrentPvpEnergy(c.A) < 1)
				throw new GameError("insufficient_pvp_energy", "Not enough league energy");
			c.A.PvpEnergy -= 1;
			Battle b = new Battle { Kind = "pvp", OpponentId = foe.Id, TeamSlot = slot };
			SetTeam(s, b.Player, c.A, team);
			SetTeam(s, b.Enemy, foe, foe.Teams[0]);
			b.PlayerDice = TeamDice(team);
			b.EnemyDiceCount = Math.Max(1, TeamDice(foe.Teams[0]).Length);
			return StartAnswer(c, b);
		}

		static JsonNode ColiseumLevel(State s, int level)
		{
			return s.Seed["coliseum"]["levels"][level - 1];
		}

		static JsonObject BattleColiseum(Call c)
		{
			State s = c.S;
			Account a = c.A;
			if (a.ColiseumLevel > s.Seed["coliseum"]["levels"].AsArray().Count)
				throw new GameError("battle_not_allowed", "The coliseum is complete");
			if (c.Has("recharge_health")) {
				if (a.ColiseumState != 'L' || a.ColiseumTeam == null)
					throw new GameError("battle_not_allowed", "There is no lost battle to play again");
				if (c.Bool("recharge_health")) {
					s.Pay(a, "hard_coins", (int)s.GameVar("price_recharge_health"));
					a.ColiseumTeam.Cur = (int[])a.ColiseumTeam.Max.Clone();
				}
			} else {
				if (a.ColiseumState != 'R')
					throw new GameError("battle_not_allowed", "The coliseum level is not ready");
				if (a.ColiseumTeam == null) {
					int slot = c.Int("team_slot");
					if (slot < 1 || slot > 5)
						throw new GameError("invalid_parameter", "Team slot out of range");
					DungeonEndpoints.CheckTeam(a, a.Teams[slot - 1]);
					a.ColiseumTeam = new BTeam();
					SetTeam(s, a.ColiseumTeam, a, a.Teams[slot - 1]);
					a.ColiseumDice = TeamDice(a.Teams[slot - 1]);
				}
			}
			Battle b = new Battle { Kind = "coliseum", Player = a.ColiseumTeam };
			b.Player.Skill = new int[5];
			if (b.Player.AllDead)
				throw new GameError("battle_not_allowed", "Your zomons are dead");
			int i = 0;
			foreach (JsonNode e in State.Arr(ColiseumLevel(s, a.ColiseumLevel)["enemy_team"]))
				if (i < 4)
					b.Enemy.Set(s, i++, null, Enemy(State.I(e, "zomon_id"), State.I(e, "level"), State.I(e, "evolution")));
			b.PlayerDice = a.ColiseumDice;
			b.EnemyDiceCount = EnemyDice(s, true);
			a.ColiseumState = 'B';
			return StartAnswer(c, b);
		}

		/// <summary>A raid boss fight (own or an ally's shared one, not while another player fights it) for the event's energy cost; a retry after a loss sends recharge_health, paid in jewels.</summary>
		static JsonObject BattleEvent(Call c)
		{
			State s = c.S;
			EventFight fight = FindFight(s, c.Int("fight_id"));
			if (fight == null || fight.Health <= 0 || fight.ExpiresAt < DateTime.UtcNow
				|| (fight.OwnerId != c.A.Id && !(fight.Shared && c.A.Allies.Contains(fight.OwnerId))))
				throw new GameError("battle_not_allowed", "That boss cannot be fought");
			if (s.Accounts.Any(o => o != c.A && o.Battle != null && !o.Battle.Over && o.Battle.EventBoss && o.Battle.FightId == fight.Id))
				throw new GameError("battle_not_allowed", "The boss is fighting another player");
			int slot = c.Int("team_slot");
			if (slot < 1 || slot > 5)
				throw new GameError("invalid_parameter", "Team slot out of range");
			TeamSlot team = c.A.Teams[slot - 1];
			DungeonEndpoints.CheckTeam(c.A, team);
			int cost = State.I(s.Seed["event"], "energy_cost");
			if (s.CurrentEnergy(c.A) < cost)
				throw new GameError("recharge_not_allowed", "Not enough energy");
			if (c.Bool("recharge_health"))
				s.Pay(c.A, "hard_coins", (int)s.GameVar("price_recharge_health"));
			c.A.Energy -= cost;
			Battle b = new Battle { Kind = "event", TeamSlot = slot, Boss = true };
			SetTeam(s, b.Player, c.A, team);
			SetBoss(s, b, fight);
			b.PlayerDice = TeamDice(team);
			b.EnemyDiceCount = EnemyDice(s, true);
			return StartAnswer(c, b);
		}

		/// <summary>Ends the battle: results, rewards and what carries over (dungeon health, coliseum team, boss health).</summary>
		static JsonObject Finish(Call c, Battle b, bool won)
		{
			State s = c.S;
			Account a = c.A;
			b.Over = true;
			b.Won = won;
			JsonObject result = new JsonObject { ["player_won"] = won, ["earned_item"] = null };
			if (won)
				s.CountMission(a, "battles_won");
			if (b.EventBoss) {
				EventFight fight = FindFight(s, b.FightId);
				if (fight != null) {
					fight.Health = b.Enemy.Cur[0];
					fight.Log.Add(new JsonObject {
						["id"] = (int)s.NewMessageId(), ["boss_fight_id"] = fight.Id, ["date"] = State.Now, ["user_id"] = a.Id,
						["damage"] = b.FightHealthAtStart - fight.Health, ["winner"] = won
					});
				}
				if (won) {
					JsonNode ev = s.Seed["event"];
					a.EventPoints += State.I(ev, "win_points");
					a.EventCoins += State.I(ev, "win_coins");
					result["event_points"] = State.I(ev, "win_points");
					result["event_coins"] = State.I(ev, "win_coins");
				}
			}
			switch (b.Kind) {
				case "solo":
					Run run = a.Run;
					if (run != null)
						for (int i = 0; i < 5; i++)
							run.Health[i] = b.Player.Zomons[i] == 0 ? run.Health[i] : b.Player.Cur[i];
					if (!won || run == null)
						break;
					if (!b.Boss) {
						// A board's own enemy_drops (the tutorial's first board: its enemy guards the key) go before the seed's.
						string drop = s.Pick(DungeonEndpoints.Content(s, run.DungeonId)["boards"][b.BoardNumber]["enemy_drops"] ?? s.Seed["enemy_drops"]);
						if (drop.Length > 0) {
							result["earned_item"] = drop;
							run.Offered[drop] = run.Offered.GetValueOrDefault(drop) + 1;
						}
						break;
					}
					JsonNode content = DungeonEndpoints.Content(s, run.DungeonId);
					foreach (string prize in b.Claimed)
						s.Grant(a, prize);
					int score = a.DungeonScores.GetValueOrDefault(run.DungeonId);
					int xp = State.I(content, "xp");
					int bonusXp = score == 0 ? State.I(content, "bonus_xp") : 0;
					int bonusSoft = score == 0 ? State.I(content, "bonus_soft_coins") : 0;
					int palCoins = score == 0 ? State.I(content, "bonus_pal_coins") : 0;
					Account helper = s.ById(run.HelperId);
					if (helper != null)
						palCoins += DungeonEndpoints.HelperPalCoins(s, a, helper);
					a.Soft += bonusSoft;
					a.Pal += palCoins;
					s.AddXp(a, xp + bonusXp);
					a.DungeonScores[run.DungeonId] = Math.Min(9, score + 1);
					if (run.Level != null)
						a.RuinsUnlocked[run.DungeonId] = Math.Min(4, Math.Max(a.RuinsUnlocked.GetValueOrDefault(run.DungeonId, 1), run.Level.Value + 1));
					s.CountMission(a, "dungeons_completed");
					result["xp"] = xp;
					result["bonus_xp"] = bonusXp;
					result["bonus_soft_coins"] = bonusSoft;
					result["pal_coins"] = palCoins;
					result["completion_level"] = a.DungeonScores[run.DungeonId];
					a.Run = null;
					break;
				case "pvp":
					s.CountMission(a, "pvp_battles");
					JsonNode league = s.Seed["league"];
					if (won) {
						a.PvpScore += State.I(league, "win_score");
						a.PvpCoins += State.I(league, "win_pvp_coins");
						if (a.PvpRank > 0 && ++a.PvpStars > StarsForRank(a.PvpRank)) {
							a.PvpRank--;
							a.PvpStars = 0;
						}
					} else if (a.PvpStars > 0) {
						a.PvpStars--;
					}
					a.Opponents.Clear();
					break;
				case "coliseum":
					a.ColiseumState = won ? 'W' : 'L';
					break;
			}
			return result;
		}

		/// <summary>Player.StarsForRank of the client.</summary>
		static int StarsForRank(int rank)
		{
			if (rank >= 1 && rank <= 3) return 6;
			if (rank >= 4 && rank <= 7) return 5;
			if (rank >= 8 && rank <= 11) return 4;
			if (rank >= 12) return 3;
			return 0;
		}

		#endregion

		#region Turns

		static JsonObject RollDice(Call c)
		{
			State s = c.S;
			Battle b = Active(c);
			List<string> faces = b.PlayerDice.Select(d => Roll(s, d)).ToList();
			FillSkillBars(s, b.Player, faces);
			return new JsonObject {
				["player_dice"] = State.Array(b.PlayerDice),
				["player_activable_skill"] = Activable(b.Player),
				["player_dice_roll"] = State.Array(faces),
				["player_current_skill_bar"] = State.Array(b.Player.Skill),
				["player_critical"] = State.Array(Enumerable.Range(0, 5).Select(i => b.Player.Alive(i) && s.Rng.Next(100) < b.Player.Critical[i])),
				["enemy_evade"] = EvadeBits(s, b.Enemy)
			};
		}

		static void SyncBoss(State s, Battle b)
		{
			if (b.EventBoss) {
				EventFight fight = FindFight(s, b.FightId);
				if (fight != null)
					fight.Health = b.Enemy.Cur[0];
			}
		}

		/// <summary>The client reports the enemy health after its attacks; health only goes down.</summary>
		static JsonObject HitTargets(Call c)
		{
			Battle b = Active(c);
			List<long> health = c.Ids("enemy_health");
			for (int i = 0; i < 5 && i < health.Count; i++)
				if (b.Enemy.Zomons[i] != 0 && health[i] >= 0)
					b.Enemy.Cur[i] = (int)Math.Min(b.Enemy.Cur[i], health[i]);
			SyncBoss(c.S, b);
			JsonObject answer = b.Enemy.AllDead ? Finish(c, b, true) : new JsonObject();
			answer["player_activable_skill"] = Activable(b.Player);
			return answer;
		}

		/// <summary>
		/// The enemy's turn: its dice (one per living figure, of that figure's type), each figure
		/// with a matching face attacks a random living player figure, in the client's attack order.
		/// </summary>
		static JsonObject RollDiceEnemy(Call c)
		{
			State s = c.S;
			Battle b = Active(c);
			List<int> living = Enumerable.Range(0, 5).Where(b.Enemy.Alive).ToList();
			List<string> dice = new List<string>();
			for (int i = 0; i < b.EnemyDiceCount; i++) {
				string type = State.S(s.Creature(b.Enemy.Zomons[living[i % living.Count]]), "first_type");
				dice.Add(State.S(s.Rules["enemy_dice_codes"], type));
			}
			List<string> faces = dice.Select(d => Roll(s, d)).ToList();
			int[] targets = { -1, -1, -1, -1, -1 };
			List<int> players = Enumerable.Range(0, 5).Where(b.Player.Alive).ToList();
			foreach (int j in attackOrder)
				if (b.Enemy.Alive(j) && Matches(s, b.Enemy, j, faces) && players.Count > 0)
					targets[j] = players[s.Rng.Next(players.Count)];
			bool[] critical = Enumerable.Range(0, 5).Select(i => b.Enemy.Alive(i) && s.Rng.Next(100) < b.Enemy.Critical[i]).ToArray();
			JsonArray evade = EvadeBits(s, b.Player);
			long[] bits = evade.Select(e => e.GetValue<long>()).ToArray();
			foreach (int j in attackOrder) {
				int t = targets[j];
				if (t < 0)
					continue;
				bool dodged = (bits[t] & 1) != 0;
				bits[t] >>= 1;
				if (!dodged)
					Attack(s, b.Enemy, j, b.Player, t, critical[j]);
			}
			FillSkillBars(s, b.Enemy, faces);
			for (int i = 0; i < 5; i++)
				b.Enemy.Skill[i] = Math.Min(b.Enemy.Skill[i], Math.Max(0, b.Enemy.MaxSkill[i] - 1));
			if (b.Kind == "solo" && c.A.Run != null)
				for (int i = 0; i < 5; i++)
					if (b.Player.Zomons[i] != 0)
						c.A.Run.Health[i] = b.Player.Cur[i];
			JsonObject answer = new JsonObject {
				["enemy_dice"] = State.Array(dice),
				["player_activable_skill"] = Activable(b.Player),
				["enemy_activable_skill"] = NoneActivable(),
				["enemy_dice_roll"] = State.Array(faces),
				["enemy_targets"] = State.Array(targets),
				["enemy_critical"] = State.Array(critical),
				["player_evade"] = evade,
				["battle_status"] = new JsonArray(new JsonObject {
					["step_type"] = "ATTACK", ["player_team"] = b.Player.Json(), ["enemy_team"] = b.Enemy.Json()
				})
			};
			if (b.Player.AllDead)
				State.Merge(answer, Finish(c, b, false));
			return answer;
		}

		/// <summary>A full skill bar lets a figure strike one enemy for skill_damage_factor times its attack; its bar empties.</summary>
		static JsonObject UseSkill(Call c)
		{
			State s = c.S;
			Battle b = Active(c);
			int source = c.Int("source");
			if (source < 0 || source > 4 || !b.Player.Alive(source) || b.Player.Skill[source] < b.Player.MaxSkill[source])
				throw new GameError("skill_not_allowed", "That skill is not ready");
			int target = c.Has("target") ? c.Int("target") : -1;
			if (target < 0 || target > 4 || !b.Enemy.Alive(target))
				target = Enumerable.Range(0, 5).First(b.Enemy.Alive);
			int damage = Attack(s, b.Player, source, b.Enemy, target, false, State.I(s.Rules, "skill_damage_factor", 2));
			b.Player.Skill[source] = 0;
			SyncBoss(s, b);
			JsonObject fx = new JsonObject {
				["skill_use_id"] = s.NewMessageId(),
				["effect"] = "apply_status",
				["image"] = "",
				["zomons"] = new JsonArray("e" + target, "p" + source),
				["text_overlays"] = new JsonArray("damage/" + damage, ""),
				["duration"] = 1.0
			};
			JsonObject answer = new JsonObject {
				["battle_status"] = new JsonArray(new JsonObject {
					["step_type"] = "SKILL",
					["skill_info"] = new JsonObject { ["source_zomon"] = "p" + source, ["type"] = "NORMAL_ATTACK", ["fx"] = new JsonArray(fx) },
					["player_team"] = b.Player.Json(),
					["enemy_team"] = b.Enemy.Json()
				}),
				["player_activable_skill"] = Activable(b.Player)
			};
			if (b.Enemy.AllDead)
				State.Merge(answer, Finish(c, b, true));
			return answer;
		}

		/// <summary>
		/// After a won boss battle (not in ancient ruins) or an event boss: the basic ball uses the VIP
		/// chance, the master ball its own, a type ball must match the boss's type.
		/// </summary>
		static JsonObject CaptureZomon(Call c)
		{
			State s = c.S;
			Battle b = c.A.Battle;
			bool ruins = b != null && s.DungeonRow(b.DungeonId) != null && State.S(s.DungeonRow(b.DungeonId), "section") == "ancient-ruins";
			if (b == null || !b.Over || !b.Won || b.Captured || !(b.EventBoss || (b.Kind == "solo" && b.Boss && !ruins)))
				throw new GameError("capture_not_allowed", "There is nothing to capture");
			string ball = c.Str("ball");
			if (c.A.Items.GetValueOrDefault(ball) < 1)
				throw new GameError("insufficient_items", "No ball of that kind left");
			int zomonId = b.Enemy.Zomons[0];
			string type = State.S(s.Creature(zomonId), "first_type");
			double chance;
			if (ball == "BB")
				chance = State.D(s.VipRow(c.A.Vip), "capture_ball_chance");
			else if (ball == "BM")
				chance = s.GameVar("ball_master_capture_pct");
			else if (ball.Length == 2 && ball[0] == 'B' && ball[1] == type[0])
				chance = s.GameVar("ball_type_capture_pct");
			else
				throw new GameError("item_not_allowed", "That ball does not fit this zomon");
			c.A.Items[ball]--;
			JsonObject answer = new JsonObject();
			if (s.Rng.NextDouble() < chance) {
				Zmn captured = s.AddZomon(c.A, zomonId);
				captured.Level = Math.Min(b.Enemy.Levels[0], s.LevelLimit(captured));
				b.Captured = true;
				answer["zomon_instances"] = s.ZomonTable(c.A, new[] { captured });
			} else {
				answer["can_reattempt"] = c.A.Items.Where(i => i.Key.StartsWith("B")).Sum(i => i.Value) > 0;
			}
			answer["item_inventory"] = s.Inventory(c.A)["item_inventory"].DeepClone();
			return answer;
		}

		#endregion

		#region League

		/// <summary>Three rivals picked at random among the other players; refresh=True pays for new ones.</summary>
		static JsonObject GetPvpOpponents(Call c)
		{
			State s = c.S;
			s.CheckSeason(c.A);
			if (c.Bool("refresh")) {
				s.Pay(c.A, "hard_coins", (int)s.GameVar("price_refresh_pvp_opponents"));
				c.A.Opponents.Clear();
			}
			if (c.A.Opponents.Count == 0)
				c.A.Opponents = s.Accounts.Where(a => a != c.A && s.Leader(a) != null && a.Teams[0].Leader != 0)
					.OrderBy(a => s.Rng.Next()).Take(State.I(s.Seed["league"], "opponents", 3)).Select(a => a.Id).ToList();
			return new JsonObject {
				["opponents"] = s.UserTable(c.A.Opponents.Select(s.ById)),
				["pvp_shop_reset_in"] = State.SecondsUntil(c.A.SeasonEnd)
			};
		}

		static JsonObject GetLeaderboard(Call c)
		{
			State s = c.S;
			List<Account> ranked = s.Ranked();
			IEnumerable<Account> entries = DungeonEndpoints.Window(c, ranked);
			return new JsonObject {
				["leaderboard_entries"] = State.Table(new[] { "rank_legend", "user_id", "user_name", "score", "inventory" },
					entries.Select(a => new JsonArray(ranked.IndexOf(a) + 1, a.Id, a.Name, a.PvpScore, s.UserInventory(a)))),
				["total_entries"] = ranked.Count
			};
		}

		static JsonObject GetFinalPvpRewards(Call c)
		{
			c.S.CheckSeason(c.A);
			if (c.A.PvpFinalRewards == null)
				throw new GameError("object_not_found", "There are no season rewards to claim");
			return new JsonObject {
				["rewards"] = State.Array(c.A.PvpFinalRewards),
				["rank"] = c.A.PvpFinalRank,
				["rank_legend"] = c.A.PvpFinalLegend,
				["rank_stars"] = c.A.PvpFinalStars
			};
		}

		static JsonObject ClaimFinalPvpRewards(Call c)
		{
			c.S.CheckSeason(c.A);
			if (c.A.PvpFinalRewards == null)
				throw new GameError("object_not_found", "There are no season rewards to claim");
			foreach (string prize in c.A.PvpFinalRewards)
				c.S.Grant(c.A, prize);
			c.A.PvpFinalRewards = null;
			return new JsonObject();
		}

		#endregion

		#region Coliseum

		static int Today { get { return (int)(DateTime.UtcNow.Date - DateTime.UnixEpoch).TotalDays; } }

		/// <summary>
		/// The ladder of levels; the team chosen for the first fight carries its health from level to
		/// level. restart=True starts over: free a few times a day (VIP), then for jewels.
		/// </summary>
		static JsonObject GetColiseum(Call c)
		{
			State s = c.S;
			Account a = c.A;
			JsonNode coliseum = s.Seed["coliseum"];
			if (a.FreeRestartsDay != Today) {
				a.FreeRestartsDay = Today;
				a.FreeRestartsUsed = 0;
			}
			int freeRestarts = State.I(s.VipRow(a.Vip), "daily_coliseum_restarts");
			if (c.Bool("restart")) {
				if (a.FreeRestartsUsed < freeRestarts)
					a.FreeRestartsUsed++;
				else
					s.Pay(a, "hard_coins", State.I(coliseum, "restart_price"));
				a.ColiseumLevel = 1;
				a.ColiseumState = 'R';
				a.ColiseumTeam = null;
				a.ColiseumDice = null;
			}
			JsonArray levels = new JsonArray();
			int number = 1;
			foreach (JsonNode level in State.Arr(coliseum["levels"]))
				levels.Add(new JsonObject { ["number"] = number++, ["enemy_team"] = level["enemy_team"].DeepClone() });
			return new JsonObject {
				["current_level"] = a.ColiseumLevel,
				["level_state"] = a.ColiseumState.ToString(),
				["free_restarts_used"] = a.FreeRestartsUsed,
				["restart_price"] = a.FreeRestartsUsed < freeRestarts ? 0 : State.I(coliseum, "restart_price"),
				["free_restart_in"] = State.SecondsUntil(DateTime.UtcNow.Date.AddDays(1)),
				["coliseum_shop_reset_in"] = State.SecondsUntil(DateTime.UtcNow.Date.AddDays(1)),
				["player_team"] = a.ColiseumTeam == null ? null : a.ColiseumTeam.Json(),
				["player_dice"] = a.ColiseumDice == null ? null : State.Array(a.ColiseumDice),
				["levels"] = levels
			};
		}

		static JsonNode WonChest(Call c)
		{
			if (c.A.ColiseumState != 'W')
				throw new GameError("object_not_found", "There is no chest to open");
			return ColiseumLevel(c.S, c.A.ColiseumLevel)["chest"];
		}

		static JsonObject GetColiseumChest(Call c)
		{
			return new JsonObject { ["contents"] = WonChest(c).DeepClone() };
		}

		static JsonObject OpenColiseumChest(Call c)
		{
			foreach (JsonNode prize in State.Arr(WonChest(c)))
				c.S.Grant(c.A, prize.GetValue<string>());
			c.A.ColiseumLevel++;
			c.A.ColiseumState = 'R';
			if (c.A.ColiseumTeam != null)
				c.A.ColiseumTeam.Skill = new int[5];
			return new JsonObject();
		}

		#endregion
	}
}
