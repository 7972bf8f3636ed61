// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Team and creature management: teams, dice, enhance, evolve, charm, engrave,
// sell and items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	static class ZomonEndpoints
	{
		public static void Register(Dictionary<string, Func<Call, JsonObject>> e)
		{
			e["change_team"] = ChangeTeam;
			e["set_dice"] = SetDice;
			e["enhance"] = Enhance;
			e["evolve_zomon"] = EvolveZomon;
			e["evolve_rune"] = EvolveRune;
			e["engrave"] = Engrave;
			e["sell_item"] = SellItem;
			e["consume_item"] = ConsumeItem;
		}

		static TeamSlot Team(Call c, string key = "slot")
		{
			int slot = c.Int(key);
			if (slot < 1 || slot > 5)
				throw new GameError("invalid_parameter", "Team slot " + slot + " out of range");
			return c.A.Teams[slot - 1];
		}

		static Zmn Owned(Call c, long id)
		{
			Zmn z;
			if (!c.A.Zomons.TryGetValue(id, out z))
				throw new GameError("zomon_instance_not_found", "Zomon instance " + id + " not found");
			return z;
		}

		/// <summary>The whole team is sent; members must be owned, distinct and within the team cost.</summary>
		static JsonObject ChangeTeam(Call c)
		{
			TeamSlot team = Team(c);
			long[] ids = new long[4];
			ids[0] = c.Has("leader") ? c.Long("leader") : 0;
			for (int i = 1; i <= 3; i++)
				ids[i] = c.Has("member" + i) ? c.Long("member" + i) : 0;
			List<long> used = ids.Where(id => id != 0).ToList();
			if (used.Distinct().Count() != used.Count)
				throw new GameError("invalid_team", "A zomon cannot be twice in a team");
			int cost = used.Sum(id => State.I(c.S.Creature(Owned(c, id).ZomonId), "team_cost"));
			int maxCost = c.S.MaxTeamCost(c.A);
			if (cost > maxCost)
				throw new GameError("team_cost_exceeded", "The team costs " + cost + ", the maximum is " + maxCost);
			team.Leader = ids[0];
			for (int i = 0; i < 3; i++)
				team.Members[i] = ids[i + 1];
			return new JsonObject();
		}

		/// <summary>Dice come from the inventory (a code used twice needs two of it) up to the unlocked slots.</summary>
		static JsonObject SetDice(Call c)
		{
			TeamSlot team = Team(c);
			string[] dice = new string[5];
			for (int i = 0; i < 5; i++) {
				string code = c.Str("dice_slot" + (i + 1));
				if (string.IsNullOrEmpty(code))
					continue;
				if (i >= c.A.TeamDiceSlots)
					throw new GameError("dice_slot_locked", "Dice slot " + (i + 1) + " is locked");
				dice[i] = code;
			}
			foreach (var group in dice.Where(d => d != null).GroupBy(d => d))
				if (c.A.Dice.GetValueOrDefault(group.Key) < group.Count())
					throw new GameError("insufficient_dice", "Not enough dice " + group.Key);
			team.Dice = dice;
			return c.S.TeamsJson(c.A);
		}

		static JsonObject OneZomon(Call c, Zmn z)
		{
			return new JsonObject { ["zomon_instances"] = c.S.ZomonTable(c.A, new[] { z }) };
		}

		/// <summary>Gold (coins) buys XP level by level; max_level pays jewels for the level limit.</summary>
		static JsonObject Enhance(Call c)
		{
			Zmn z = Owned(c, c.Long("zomon_instance"));
			if (z.Level >= c.S.LevelLimit(z))
				throw new GameError("max_level_reached", "The zomon is at its level limit");
			if (c.Bool("max_level")) {
				int goldPerJewel = Math.Max(1, State.I(c.S.Rules, "gold_per_jewel"));
				c.S.Pay(c.A, "hard_coins", (c.S.GoldToLimit(z) + goldPerJewel - 1) / goldPerJewel);
				c.S.GainXp(z, c.S.GoldToLimit(z));
			} else {
				int coins = c.Int("coins");
				if (coins <= 0)
					throw new GameError("invalid_parameter", "No coins to spend");
				int spend = Math.Min(coins, c.S.GoldToLimit(z));
				c.S.Pay(c.A, "soft_coins", spend);
				c.S.GainXp(z, spend);
			}
			c.S.CountMission(c.A, "enhances");
			return OneZomon(c, z);
		}

		/// <summary>
		/// Feeding sacrifices counts towards the next evolution; perform_evolve evolves a creature at
		/// its level limit (with the sacrifices counted, or for jewels with premium_evolve) and drops
		/// its engraved runes.
		/// </summary>
		static JsonObject EvolveZomon(Call c)
		{
			Zmn z = Owned(c, c.Long("zomon_instance"));
			int maxEvolve = State.I(c.S.Creature(z.ZomonId), "max_evolve", 2);
			if (z.Evolution >= maxEvolve)
				throw new GameError("max_evolution_reached", "The zomon cannot evolve further");
			if (c.Bool("perform_evolve")) {
				if (z.Level < c.S.LevelLimit(z))
					throw new GameError("level_limit_not_reached", "The zomon must reach its level limit first");
				if (c.Bool("premium_evolve")) {
					JsonArray prices = c.S.Rules["premium_evolve_price"].AsArray();
					c.S.Pay(c.A, "hard_coins", (int)prices[Math.Min(z.Evolution, prices.Count - 1)].Num());
				} else if (z.EvolutionCount < c.S.RequiredForEvolution(z)) {
					throw new GameError("insufficient_zomons", "More zomons are needed to evolve");
				}
				z.Evolution++;
				z.EvolutionCount = 0;
				z.Expended = 0;
				foreach (RuneInst r in c.A.Runes.Values.Where(r => r.ZomonInstanceId == z.Id).ToList())
					c.A.Runes.Remove(r.Id);
			} else {
				List<long> used = c.Ids("used_zomon_instances");
				if (used.Count == 0)
					throw new GameError("invalid_parameter", "No zomons to sacrifice");
				foreach (long id in used) {
					Owned(c, id);
					if (id == z.Id || c.S.InAnyTeam(c.A, id))
						throw new GameError("zomon_in_team", "Zomon " + id + " cannot be sacrificed");
				}
				foreach (long id in used)
					c.S.RemoveZomon(c.A, id);
				z.EvolutionCount = Math.Min(c.S.RequiredForEvolution(z), z.EvolutionCount + used.Count);
			}
			z.UpdatedAt = State.Now;
			return OneZomon(c, z);
		}

		/// <summary>
		/// Each target takes runes_to_evolve - 1 sacrifices of the same rune and evolution_price gold,
		/// and becomes the rune whose parent_rune_id is its rune.
		/// </summary>
		static JsonObject EvolveRune(Call c)
		{
			List<long> targets = c.Ids("rune_instances");
			List<long> used = c.Ids("used_rune_instances");
			if (targets.Count == 0)
				throw new GameError("rune_instance_not_found", "No runes to charm");
			int price = 0;
			int needed = 0;
			int runeId = 0;
			foreach (long id in targets.Concat(used)) {
				RuneInst r;
				if (!c.A.Runes.TryGetValue(id, out r))
					throw new GameError("rune_instance_not_found", "Rune instance " + id + " not found");
				if (runeId != 0 && r.RuneId != runeId)
					throw new GameError("rune_instance_different_type", "The runes are different");
				runeId = r.RuneId;
			}
			JsonObject rune = c.S.Rune(runeId);
			JsonObject next = c.S.Rows("runes").FirstOrDefault(r => State.I(r, "parent_rune_id") == runeId);
			if (next == null)
				throw new GameError("engrave_not_allowed", "The rune cannot be charmed further");
			foreach (long id in used)
				if (c.A.Runes[id].ZomonInstanceId != 0)
					throw new GameError("rune_instance_engraved", "An engraved rune cannot be sacrificed");
			needed = targets.Count * (State.I(rune, "runes_to_evolve", 4) - 1);
			if (used.Count < needed && !c.A.InTutorial)
				throw new GameError("insufficient_runes", "Not enough runes");
			price = targets.Count * State.I(rune, "evolution_price");
			c.S.Pay(c.A, "soft_coins", price);
			foreach (long id in used)
				c.A.Runes.Remove(id);
			List<RuneInst> evolved = new List<RuneInst>();
			HashSet<long> creatures = new HashSet<long>();
			foreach (long id in targets) {
				RuneInst r = c.A.Runes[id];
				r.RuneId = State.I(next, "id");
				evolved.Add(r);
				if (r.ZomonInstanceId != 0)
					creatures.Add(r.ZomonInstanceId);
			}
			JsonObject answer = new JsonObject { ["rune_instances"] = c.S.RuneTable(evolved) };
			if (creatures.Count > 0)
				answer["zomon_instances"] = c.S.ZomonTable(c.A, creatures.Select(id => c.A.Zomons[id]));
			return answer;
		}

		/// <summary>An engraved rune can be replaced (the old one goes back to the inventory, as the
		/// client keeps it) but not removed.</summary>
		static JsonObject Engrave(Call c)
		{
			RuneInst rune;
			if (!c.A.Runes.TryGetValue(c.Long("rune_instance"), out rune))
				throw new GameError("rune_instance_not_found", "Rune instance not found");
			Zmn z = Owned(c, c.Long("zomon_instance"));
			int slot = c.Int("zomon_slot");
			if (slot < 1 || slot > 4)
				throw new GameError("invalid_parameter", "Engrave slot " + slot + " out of range");
			if (rune.ZomonInstanceId != 0)
				throw new GameError("rune_instance_engraved", "The rune is already engraved");
			List<RuneInst> replaced = c.A.Runes.Values.Where(r => r.ZomonInstanceId == z.Id && r.Slot == slot).ToList();
			foreach (RuneInst old in replaced) {
				old.ZomonInstanceId = 0;
				old.Slot = 0;
			}
			rune.ZomonInstanceId = z.Id;
			rune.Slot = slot;
			z.UpdatedAt = State.Now;
			return new JsonObject {
				["zomon_instances"] = c.S.ZomonTable(c.A, new[] { z }),
				["rune_instances"] = c.S.RuneTable(replaced.Prepend(rune))
			};
		}

		/// <summary>Sells for sell_price gold; team members and engraved runes cannot be sold.</summary>
		static JsonObject SellItem(Call c)
		{
			List<long> zomons = c.Ids("zomon_instances");
			List<long> runes = c.Ids("rune_instances");
			if (zomons.Count + runes.Count == 0)
				throw new GameError("invalid_parameter", "Nothing to sell");
			int gold = 0;
			foreach (long id in zomons) {
				Zmn z = Owned(c, id);
				if (c.S.InAnyTeam(c.A, id))
					throw new GameError("zomon_in_team", "A team member cannot be sold");
				gold += c.S.SellPrice(z);
			}
			foreach (long id in runes) {
				RuneInst r;
				if (!c.A.Runes.TryGetValue(id, out r))
					throw new GameError("rune_instance_not_found", "Rune instance " + id + " not found");
				if (r.ZomonInstanceId != 0)
					throw new GameError("rune_instance_engraved", "An engraved rune cannot be sold");
				gold += State.I(c.S.Rune(r.RuneId), "sell_price");
			}
			foreach (long id in zomons)
				c.S.RemoveZomon(c.A, id);
			foreach (long id in runes)
				c.A.Runes.Remove(id);
			c.A.Soft += gold;
			return new JsonObject();
		}

		/// <summary>
		/// Potions give their tier XP per unit; dust makes level-1 copies of the creature. Both are
		/// limited to their element (M = any).
		/// </summary>
		static JsonObject ConsumeItem(Call c)
		{
			string item = c.Str("item") ?? "";
			string code = item.Contains('/') ? item.Substring(item.IndexOf('/') + 1) : item;
			int amount = c.Int("amount");
			Zmn z = Owned(c, c.Long("zomon_instance"));
			if (amount < 1 || c.A.Items.GetValueOrDefault(code) < amount)
				throw new GameError("insufficient_items", "Not enough " + code);
			char element = code[code.Length - 1];
			if (element != 'M' && State.S(c.S.Creature(z.ZomonId), "first_type")[0] != element)
				throw new GameError("item_not_allowed", "The item does not match the zomon's type");
			if (code.StartsWith("P")) {
				int tier = code.Length - 2;
				if (z.Level >= c.S.LevelLimit(z))
					throw new GameError("max_level_reached", "The zomon is at its level limit");
				c.S.GainXp(z, amount * (int)c.S.GameVar("potion_tier" + tier + "_xp"));
			} else if (code.StartsWith("D")) {
				for (int i = 0; i < amount; i++)
					c.S.AddZomon(c.A, z.ZomonId);
			} else {
				throw new GameError("item_not_allowed", "The item cannot be used on a zomon");
			}
			c.A.Items[code] -= amount;
			return c.S.Inventory(c.A);
		}
	}
}
