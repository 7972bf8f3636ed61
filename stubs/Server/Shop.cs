// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Shop: gacha machines, goodies (paid from the stored coins), the midas hand,
// the black market, store purchases (not verifiable here), daily rewards and daily missions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	static class ShopEndpoints
	{
		public static void Register(Dictionary<string, Func<Call, JsonObject>> e)
		{
			e["get_gachas"] = GetGachas;
			e["pick_gacha"] = c => { Machine(c.S, c.Int("machine")); return new JsonObject(); };
			e["purchase_gacha"] = PurchaseGacha;
			e["purchase_goodie"] = PurchaseGoodie;
			e["get_user_specific_goodies"] = c => new JsonObject { ["goodies"] = GoodieTable(c.S, new[] { Midas(c.S, c.A) }) };
			e["get_special_shop"] = c => new JsonObject { ["special_shop"] = SpecialShop(c.S, c.A) };
			e["purchase_special_shop_refill"] = PurchaseSpecialShopRefill;
			e["purchase_google_play"] = PurchaseGooglePlay;
			e["get_daily_rewards"] = GetDailyRewards;
			e["open_daily_reward"] = OpenDailyReward;
			e["purchase_daily_reward_missed_day"] = PurchaseDailyRewardMissedDay;
			e["purchase_daily_reward_multiply"] = PurchaseDailyRewardMultiply;
			e["get_daily_missions"] = GetDailyMissions;
			e["claim_daily_mission"] = ClaimDailyMission;
		}

		#region Gacha

		static JsonNode Machine(State s, int id)
		{
			JsonNode m = State.Arr(s.Seed["gachas"]).FirstOrDefault(x => State.I(x, "id") == id);
			if (m == null)
				throw new GameError("object_not_found", "Machine " + id + " not found");
			return m;
		}

		static JsonObject PackJson(Account a, JsonNode pack)
		{
			if (pack == null)
				return null;
			JsonObject o = new JsonObject {
				["id"] = State.I(pack, "id"), ["hint"] = State.S(pack, "hint"),
				["price"] = State.I(pack, "price"), ["currency"] = State.S(pack, "currency")
			};
			if (State.S(pack, "currency") == "FREE") {
				DateTime at;
				o["next_free_pack_in"] = a.FreePackAt.TryGetValue(State.I(pack, "id"), out at) ? Math.Max(0, State.SecondsUntil(at)) : 0;
			}
			return o;
		}

		static JsonObject MachineJson(State s, Account a, JsonNode m)
		{
			int id = State.I(m, "id");
			return new JsonObject {
				["id"] = id, ["name"] = State.S(m, "name"), ["description"] = State.S(m, "description"),
				["model"] = State.S(m, "model"), ["materials"] = m["materials"].DeepClone(), ["ball_model"] = State.S(m, "ball_model"),
				["kind"] = State.S(m, "kind"), ["pack1"] = PackJson(a, m["pack1"]), ["pack2"] = PackJson(a, m["pack2"]),
				["zomons_preview"] = m["zomons_preview"].DeepClone(),
				["limited_zomon_id"] = State.I(m, "limited_zomon_id"),
				["limited_zomon_count"] = State.I(m, "limited_zomon_count"),
				["limited_zomon_remaining"] = s.LimitedRemaining.GetValueOrDefault(id)
			};
		}

		static JsonObject WinnerJson(JsonObject w)
		{
			JsonObject o = (JsonObject)w.DeepClone();
			o["elapsed"] = State.Now - State.I(w, "at");
			o.Remove("at");
			return o;
		}

		static IEnumerable<JsonNode> OpenMachines(State s)
		{
			return State.Arr(s.Seed["gachas"]).Where(m => State.I(m, "limited_zomon_id") == 0 || s.LimitedRemaining.GetValueOrDefault(State.I(m, "id")) > 0);
		}

		static JsonObject GetGachas(Call c)
		{
			return new JsonObject {
				["machines"] = new JsonArray(OpenMachines(c.S).Select(m => (JsonNode)MachineJson(c.S, c.A, m)).ToArray()),
				["winners"] = new JsonArray(c.S.Winners.Select(w => (JsonNode)WinnerJson(w)).ToArray())
			};
		}

		static readonly Dictionary<string, string> packCurrency = new Dictionary<string, string> {
			{ "HARD_COINS", "hard_coins" }, { "PAL_COINS", "pal_coins" }, { "SOFT_COINS", "soft_coins" }, { "EVENT_COINS", "event_coins" }
		};

		/// <summary>
		/// A pack draws "count" prizes from the machine's weighted pool; a limited creature runs out
		/// for everybody. Free packs wait for their cooldown.
		/// </summary>
		static JsonObject PurchaseGacha(Call c)
		{
			State s = c.S;
			JsonNode m = Machine(s, c.Int("machine"));
			int machineId = State.I(m, "id");
			if (!OpenMachines(s).Contains(m))
				throw new GameError("purchase_not_available", "The machine is empty");
			int packId = c.Int("pack");
			JsonNode pack = new[] { m["pack1"], m["pack2"] }.FirstOrDefault(p => p != null && State.I(p, "id") == packId);
			if (pack == null)
				throw new GameError("object_not_found", "Pack " + packId + " not found");
			string currency = State.S(pack, "currency");
			if (currency == "FREE") {
				DateTime at;
				if (c.A.FreePackAt.TryGetValue(packId, out at) && at > DateTime.UtcNow)
					throw new GameError("purchase_not_available", "The free pack is not ready yet");
				int cooldown = State.I(pack, "cooldown_seconds") - State.I(s.VipRow(c.A.Vip), "free_gacha_cooldown");
				c.A.FreePackAt[packId] = DateTime.UtcNow.AddSeconds(Math.Max(0, cooldown));
			} else {
				s.Pay(c.A, packCurrency[currency], State.I(pack, "price"));
			}
			int limited = State.I(m, "limited_zomon_id");
			List<string> items = new List<string>();
			JsonArray winners = new JsonArray();
			for (int i = 0; i < State.I(pack, "count", 1); i++) {
				JsonArray pool = new JsonArray(State.Arr(m["pool"]).Where(e => limited == 0 || s.LimitedRemaining[machineId] > 0
					|| e[0].GetValue<string>() != "zomon/" + limited).Select(e => e.DeepClone()).ToArray());
				string prize = s.Pick(pool);
				if (limited != 0 && prize == "zomon/" + limited)
					s.LimitedRemaining[machineId]--;
				s.Grant(c.A, prize);
				items.Add(prize);
				string kind, id;
				int count;
				State.ParsePrize(prize, out kind, out id, out count);
				if (kind == "zomon" && State.S(s.Creature(int.Parse(id)), "rarity") != "C") {
					JsonObject winner = new JsonObject {
						["machine_id"] = machineId, ["zomon_id"] = int.Parse(id), ["name"] = c.A.Name, ["user_id"] = c.A.Id, ["at"] = State.Now
					};
					s.Winners.Add(winner);
					winners.Add(WinnerJson(winner));
				}
			}
			s.CountMission(c.A, "gachas");
			JsonObject answer = new JsonObject {
				["items"] = State.Array(items),
				["winners"] = winners,
				["machines"] = new JsonArray(MachineJson(s, c.A, m))
			};
			if (!OpenMachines(s).Contains(m))
				answer["remove_machine_id"] = machineId;
			if (currency == "EVENT_COINS")
				answer["event"] = DungeonEndpoints.EventInfo(s, c.A);
			return answer;
		}

		#endregion

		#region Goodies

		static JsonObject GoodieTable(State s, IEnumerable<JsonObject> goodies)
		{
			JsonNode table = s.Seed["tables"]["goodies"];
			List<string> fields = State.Arr(table["fields"]).Select(f => f.GetValue<string>()).ToList();
			return State.Table(fields, goodies.Select(g => new JsonArray(fields.Select(f => State.Copy(g[f])).ToArray())));
		}

		/// <summary>The player's midas hand: one more hand each time it is used, each hand paid.</summary>
		static JsonObject Midas(State s, Account a)
		{
			JsonNode midas = s.Seed["midas_hand"];
			JsonObject goodie = (JsonObject)s.Goodie("midas_hand").DeepClone();
			int hands = Math.Min(State.I(midas, "max_hands"), a.MidasUses + 1);
			goodie["amount"] = hands;
			goodie["price"] = hands * State.I(midas, "price_per_hand");
			goodie["shops"] = new JsonArray("shop");
			return goodie;
		}

		static JsonNode SpecialShopItem(State s, int id)
		{
			return State.Arr(s.Seed["special_shop"]["items"]).FirstOrDefault(i => State.I(i, "id") == id);
		}

		static JsonObject SpecialShop(State s, Account a)
		{
			JsonNode shop = s.Seed["special_shop"];
			if (a.SpecialShopExpires < DateTime.UtcNow) {
				a.SpecialShopBought.Clear();
				a.SpecialShopExpires = DateTime.UtcNow.AddSeconds(State.I(shop, "refresh_seconds"));
			}
			return new JsonObject {
				["refresh_when_items_expire"] = true,
				["refill_price"] = State.I(shop, "refill_price"),
				["refill_enabled"] = a.SpecialShopBought.Count > 0,
				["items_expire_in"] = State.SecondsUntil(a.SpecialShopExpires),
				["shop_expired"] = false,
				["items"] = new JsonArray(State.Arr(shop["items"]).Select(i => (JsonNode)new JsonObject {
					["id"] = State.I(i, "id"), ["enabled"] = !a.SpecialShopBought.Contains(State.I(i, "id")),
					["item"] = State.S(i, "item"), ["goodie"] = State.S(i, "goodie")
				}).ToArray())
			};
		}

		static JsonObject PurchaseSpecialShopRefill(Call c)
		{
			c.S.Pay(c.A, "hard_coins", State.I(c.S.Seed["special_shop"], "refill_price"));
			c.A.SpecialShopBought.Clear();
			c.A.SpecialShopExpires = DateTime.UtcNow.AddSeconds(State.I(c.S.Seed["special_shop"], "refresh_seconds"));
			return new JsonObject { ["special_shop"] = SpecialShop(c.S, c.A) };
		}

		/// <summary>
		/// The price (times count) is paid in the goodie's currency, then its effect applies: energy,
		/// league energy, rename, revive in the dungeon, inventory size, dice slots, midas hand,
		/// a rune from the rune shop, a black-market item, or else the goodie's item times amount.
		/// </summary>
		static JsonObject PurchaseGoodie(Call c)
		{
			State s = c.S;
			Account a = c.A;
			string code = c.Str("code");
			int count = c.Has("count") ? c.Int("count") : 1;
			if (count < 1)
				throw new GameError("invalid_parameter", "Invalid count");
			JsonObject goodie = code == "midas_hand" ? Midas(s, a) : s.Goodie(code);
			if (goodie == null)
				throw new GameError("purchase_not_available", "Unknown goodie " + code);
			string currency = State.S(goodie, "currency");
			int price = State.I(goodie, "price");
			int amount = State.I(goodie, "amount", 1);
			string item = State.S(goodie, "item");
			JsonObject answer = new JsonObject();

			if (c.Has("special_shop_item_id")) {
				SpecialShop(s, a);
				int id = c.Int("special_shop_item_id");
				JsonNode shopItem = SpecialShopItem(s, id);
				if (shopItem == null || State.S(shopItem, "goodie") != code || a.SpecialShopBought.Contains(id))
					throw new GameError("purchase_not_available", "That item is no longer available");
				s.Pay(a, currency, price);
				s.Grant(a, State.S(shopItem, "item"));
				a.SpecialShopBought.Add(id);
				answer["special_shop"] = SpecialShop(s, a);
				return State.Merge(answer, s.Inventory(a));
			}

			JsonNode shops = goodie["shops"];
			bool runeShop = State.Arr(shops).Any(x => x.GetValue<string>() == "rune_shop");
			switch (code) {
				case "energy_refill":
					if (s.CurrentEnergy(a) >= s.EnergyMax(a))
						throw new GameError("purchase_not_available", "Your energy is full");
					s.Pay(a, currency, price);
					a.Energy = s.EnergyMax(a);
					break;
				case "pvp_energy_refill":
					if (s.CurrentPvpEnergy(a) >= s.PvpEnergyMax(a))
						throw new GameError("purchase_not_available", "Your league energy is full");
					s.Pay(a, currency, price);
					a.PvpEnergy = s.PvpEnergyMax(a);
					break;
				case "name_change":
					string name = c.Str("new_user_name");
					if (!AccountEndpoints.ValidName(s, name))
						throw new GameError("invalid_name", "That name is not valid");
					if (!AccountEndpoints.NameAvailable(s, a, name))
						throw new GameError("name_not_available", "That name is taken");
					s.Pay(a, currency, price);
					a.Name = name;
					break;
				case "revive_in_dungeon":
					Run run = DungeonEndpoints.ActiveRun(c);
					s.Pay(a, currency, price);
					Account helper = s.ById(run.HelperId);
					long[] ids = DungeonEndpoints.RunInstanceIds(s, a, run);
					for (int i = 0; i < 5; i++) {
						Zmn z = null;
						Account owner = i == 4 ? helper : a;
						if (ids[i] != 0 && owner != null && owner.Zomons.TryGetValue(ids[i], out z))
							run.Health[i] = s.Stats(owner, z)[0];
					}
					break;
				case "extend_inventory_tier_1":
				case "extend_inventory_tier_2":
					if (a.MaxZomons + amount * count > (int)s.GameVar("max_inventory_zomons"))
						throw new GameError("purchase_not_available", "The inventory cannot grow further");
					s.Pay(a, currency, price * count);
					a.MaxZomons += amount * count;
					break;
				case "dice_slot_1":
				case "dice_slot_2":
				case "dice_slot_3":
					if (a.TeamDiceSlots != code[code.Length - 1] - '0' + 1)
						throw new GameError("purchase_not_available", "That dice slot cannot be bought now");
					s.Pay(a, currency, price);
					a.TeamDiceSlots++;
					break;
				case "midas_hand":
					s.Pay(a, currency, price);
					JsonNode midas = s.Seed["midas_hand"];
					double bonus = 1 + State.D(s.VipRow(a.Vip), "midas_hand_bonus");
					List<int> hands = new List<int>();
					while (hands.Count < amount || (hands.Count < amount + 3 && s.Rng.NextDouble() < State.D(midas, "lucky_chance")))
						hands.Add((int)(s.Rng.Next(State.I(midas, "gold_min"), State.I(midas, "gold_max") + 1) * bonus));
					a.Soft += hands.Sum();
					a.MidasUses++;
					answer["midas_hands"] = State.Array(hands);
					break;
				default:
					if (runeShop) {
						JsonObject rune = s.Rune(c.Int("rune"));
						if (rune == null || !State.B(rune, "visible_in_shop"))
							throw new GameError("purchase_not_available", "That rune is not for sale");
						s.Pay(a, currency, price * count);
						s.Grant(a, "rune/" + State.I(rune, "id"), count);
					} else {
						if (string.IsNullOrEmpty(item))
							throw new GameError("purchase_not_available", "Goodie " + code + " has nothing to give");
						s.Pay(a, currency, price * count);
						s.Grant(a, item, amount * count);
					}
					break;
			}
			return State.Merge(answer, s.Inventory(a));
		}

		#endregion

		#region Store purchases

		/// <summary>
		/// A store purchase of a known product is credited once per order: jewels (with the VIP
		/// bonus) count towards the VIP level, a VIP product sets that level. No store signs
		/// purchases on this machine, so the signature is not checked.
		/// </summary>
		static JsonObject PurchaseGooglePlay(Call c)
		{
			State s = c.S;
			JsonNode data;
			try {
				data = JsonNode.Parse(c.Str("purchase_data") ?? "");
			} catch (System.Text.Json.JsonException) {
				throw new GameError("invalid_parameter", "Invalid purchase data");
			}
			JsonObject product = s.Rows("store_products").FirstOrDefault(p => State.S(p, "google_play_id") == State.S(data, "productId"));
			if (product == null || State.I(data, "purchaseState") != 0)
				throw new GameError("purchase_not_available", "Unknown or unpaid store product");
			if (!s.StoreOrders.Add(State.S(data, "orderId") ?? ""))
				return new JsonObject { ["result"] = "already_processed" };
			string[] kind = State.S(product, "product").Split('/');
			int amount = int.Parse(kind[1]);
			if (kind[0] == "vip") {
				c.A.Vip = Math.Max(c.A.Vip, amount);
			} else {
				c.A.Hard += (int)(amount * (1 + State.D(s.VipRow(c.A.Vip), "jewels_purchase_bonus")));
				c.A.JewelsPurchased += amount;
				c.A.Vip = Math.Max(c.A.Vip, State.I(s.Rows("vip").Where(r => State.I(r, "jewels") <= c.A.JewelsPurchased).LastOrDefault(), "level"));
			}
			return new JsonObject { ["result"] = "success" };
		}

		#endregion

		#region Daily rewards and missions

		static JsonObject GetDailyRewards(Call c)
		{
			State s = c.S;
			Account a = c.A;
			JsonNode daily = s.Seed["daily_rewards"];
			int today = s.DailyRewardDay(a);
			JsonArray prices = daily["multiply_prices"].AsArray();
			int maxMultiplier = prices.Count + 1;
			int day = 0;
			return new JsonObject {
				["reward_card"] = new JsonObject {
					["id"] = CardId(a),
					["multiplier"] = a.CardMultiplier,
					["multiply_price"] = a.CardMultiplier < maxMultiplier ? (int)prices[a.CardMultiplier - 1].Num() : 0,
					["recover_price"] = State.I(daily, "recover_price"),
					["current_day"] = a.CardOpened.Contains(today) ? 0 : today,
					["use_vip_multiplier"] = State.B(daily, "use_vip_multiplier")
				},
				["rewards"] = State.Table(new[] { "item", "amount", "state" }, State.Arr(daily["cells"]).Select(cell => {
					day++;
					string state = a.CardOpened.Contains(day) ? "v" : day < today ? "x" : "?";
					return new JsonArray(State.S(cell, "item"), State.I(cell, "amount", 1), state);
				}))
			};
		}

		static int CardId(Account a)
		{
			return (int)(a.CardStart - DateTime.UnixEpoch).TotalDays;
		}

		static void OpenDay(Call c, int day)
		{
			JsonNode cell = c.S.Seed["daily_rewards"]["cells"][day - 1];
			int times = State.I(cell, "amount", 1) * c.A.CardMultiplier * State.I(c.S.VipRow(c.A.Vip), "daily_rewards_multiplier", 1);
			c.S.Grant(c.A, State.S(cell, "item"), times);
			c.A.CardOpened.Add(day);
		}

		static int Day(Call c)
		{
			if (c.Int("reward_card_id") != CardId(c.A))
				throw new GameError("object_not_found", "That reward card is over");
			int day = c.Int("day");
			if (day < 1 || day > c.S.Seed["daily_rewards"]["cells"].AsArray().Count || c.A.CardOpened.Contains(day))
				throw new GameError("object_not_found", "That reward cannot be opened");
			return day;
		}

		static JsonObject OpenDailyReward(Call c)
		{
			int day = Day(c);
			if (day != c.S.DailyRewardDay(c.A))
				throw new GameError("object_not_found", "Only today's reward can be opened");
			OpenDay(c, day);
			return c.S.Inventory(c.A);
		}

		static JsonObject PurchaseDailyRewardMissedDay(Call c)
		{
			int day = Day(c);
			if (day >= c.S.DailyRewardDay(c.A))
				throw new GameError("object_not_found", "That day was not missed");
			c.S.Pay(c.A, "hard_coins", State.I(c.S.Seed["daily_rewards"], "recover_price"));
			OpenDay(c, day);
			return c.S.Inventory(c.A);
		}

		static JsonObject PurchaseDailyRewardMultiply(Call c)
		{
			if (c.Int("reward_card_id") != CardId(c.A))
				throw new GameError("object_not_found", "That reward card is over");
			JsonArray prices = c.S.Seed["daily_rewards"]["multiply_prices"].AsArray();
			if (c.A.CardMultiplier > prices.Count)
				throw new GameError("purchase_not_available", "The multiplier is at its maximum");
			c.S.Pay(c.A, "hard_coins", (int)prices[c.A.CardMultiplier - 1].Num());
			c.A.CardMultiplier++;
			// Boxes opened before receive their contents once more, up to the new multiplier (as the client says).
			foreach (int day in c.A.CardOpened) {
				JsonNode cell = c.S.Seed["daily_rewards"]["cells"][day - 1];
				c.S.Grant(c.A, State.S(cell, "item"), State.I(cell, "amount", 1));
			}
			return c.S.Inventory(c.A);
		}

		static JsonObject GetDailyMissions(Call c)
		{
			State s = c.S;
			s.ResetMissionsIfNewDay(c.A);
			return new JsonObject {
				["missions"] = State.Table(new[] { "id", "name", "description", "rewards", "count", "required", "claimed", "frame", "icon" },
					State.Arr(s.Seed["daily_missions"]).Select(m => new JsonArray(State.I(m, "id"), State.S(m, "name"), State.S(m, "description"),
						State.S(m, "rewards"), Math.Min(State.I(m, "required"), c.A.MissionCounters.GetValueOrDefault(State.S(m, "counter"))),
						State.I(m, "required"), c.A.MissionsClaimed.Contains(State.I(m, "id")), State.S(m, "frame"), State.S(m, "icon"))))
			};
		}

		static JsonObject ClaimDailyMission(Call c)
		{
			State s = c.S;
			s.ResetMissionsIfNewDay(c.A);
			int id = c.Int("mission_id");
			JsonNode m = State.Arr(s.Seed["daily_missions"]).FirstOrDefault(x => State.I(x, "id") == id);
			if (m == null)
				throw new GameError("object_not_found", "Mission not found");
			if (c.A.MissionsClaimed.Contains(id))
				throw new GameError("already_claimed", "The mission was already claimed");
			if (c.A.MissionCounters.GetValueOrDefault(State.S(m, "counter")) < State.I(m, "required"))
				throw new GameError("mission_not_completed", "The mission is not completed yet");
			foreach (string prize in State.S(m, "rewards").Split(','))
				s.Grant(c.A, prize);
			c.A.MissionsClaimed.Add(id);
			return new JsonObject { ["inventory"] = s.Inventory(c.A) };
		}

		#endregion
	}
}
