// Stand-in for the game's server: a game's server is not rebuilt, this plain stand-in lets the
// client's code run. Account endpoints: static tables, inventory, tutorial, settings, names,
// Facebook linking, device registration and the editor-only debug panel (god_mode).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	static class AccountEndpoints
	{
		public static void Register(Dictionary<string, Func<Call, JsonObject>> e)
		{
			e["get_tables"] = GetTables;
			e["get_inventory"] = c => c.S.Inventory(c.A);
			e["finish_tutorial"] = c => { c.A.InTutorial = false; return new JsonObject(); };
			e["register_device"] = c => { c.A.DeviceToken = c.Str("device_token"); return new JsonObject(); };
			e["get_settings"] = GetSettings;
			e["change_settings"] = ChangeSettings;
			e["check_name"] = CheckName;
			e["link_facebook_account"] = LinkFacebookAccount;
			e["sync_facebook_friends"] = c => {
				c.A.FacebookFriendIds = (c.Str("friends") ?? "").Split(',').Where(x => x.Length > 0).ToList();
				return new JsonObject();
			};
			e["god_mode"] = GodMode;
		}

		/// <summary>Every table whose version differs from the one the client sent.</summary>
		static JsonObject GetTables(Call c)
		{
			JsonObject answer = new JsonObject();
			foreach (var table in c.S.Seed["tables"].AsObject()) {
				int version = State.I(table.Value, "version");
				if (c.Has(table.Key) && c.Str(table.Key) == version.ToString())
					continue;
				answer[table.Key] = table.Value.DeepClone();
			}
			return answer;
		}

		// Settings.Remote bits: 2 ally requests, 4 special events, 8 instant messages
		static readonly string[] settingKeys = { "notification_ally_request", "notification_special_events", "notification_instant_messages" };
		static readonly int[] settingBits = { 2, 4, 8 };

		static JsonObject GetSettings(Call c)
		{
			JsonObject answer = new JsonObject();
			for (int i = 0; i < settingKeys.Length; i++)
				answer[settingKeys[i]] = (c.A.Settings & settingBits[i]) != 0 ? 1 : 0;
			return answer;
		}

		static JsonObject ChangeSettings(Call c)
		{
			for (int i = 0; i < settingKeys.Length; i++) {
				if (!c.Has(settingKeys[i]))
					continue;
				if (c.Int(settingKeys[i]) == 1)
					c.A.Settings |= settingBits[i];
				else
					c.A.Settings &= ~settingBits[i];
			}
			return new JsonObject();
		}

		public static bool ValidName(State s, string name)
		{
			int min = State.I(s.Rules, "name_min_length", 3);
			int max = State.I(s.Rules, "name_max_length", 16);
			return name != null && name.Trim() == name && name.Length >= min && name.Length <= max
				&& name.All(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '_' || ch == '-');
		}

		public static bool NameAvailable(State s, Account a, string name)
		{
			return !s.Accounts.Any(o => o != a && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		static JsonObject CheckName(Call c)
		{
			string name = c.Str("user_name");
			bool valid = ValidName(c.S, name);
			JsonObject answer = new JsonObject { ["valid"] = valid };
			if (valid)
				answer["available"] = NameAvailable(c.S, c.A, name);
			return answer;
		}

		static JsonObject AccountInfo(State s, Account a)
		{
			return new JsonObject {
				["user_id"] = a.Id, ["user_name"] = a.Name, ["user_level"] = a.Level, ["inventory"] = s.UserInventory(a)
			};
		}

		/// <summary>
		/// Binds the Facebook token to this account. When another account already holds it, the
		/// two accounts are answered (conflict) until the client picks one with selected_user.
		/// </summary>
		static JsonObject LinkFacebookAccount(Call c)
		{
			string token = c.Str("fb_access_token");
			if (string.IsNullOrEmpty(token))
				throw new GameError("invalid_parameter", "Missing fb_access_token");
			Account other = c.S.Accounts.FirstOrDefault(a => a != c.A && a.FacebookToken == token);
			if (other == null) {
				c.A.FacebookToken = token;
				return new JsonObject();
			}
			if (!c.Has("selected_user")) {
				string[] fields = { "user_id", "user_name", "user_level", "inventory" };
				JsonArray rows = new JsonArray();
				foreach (Account a in new[] { c.A, other }) {
					JsonObject info = AccountInfo(c.S, a);
					rows.Add(new JsonArray(fields.Select(f => info[f].DeepClone()).ToArray()));
				}
				return new JsonObject { ["accounts"] = new JsonObject { ["fields"] = State.Array(fields), ["rows"] = rows } };
			}
			int selected = c.Int("selected_user");
			if (selected == c.A.Id) {
				other.FacebookToken = null;
				c.A.FacebookToken = token;
			} else if (selected == other.Id) {
				// The session goes on as the chosen account: its token now signs in the other one.
				other.Tokens.AddRange(c.A.Tokens);
				c.A.Tokens.Clear();
				c.A = other;
			} else {
				throw new GameError("user_not_found", "The selected account is not one of the linked accounts");
			}
			return new JsonObject();
		}

		/// <summary>The debug panel: adds coins, creatures, dice, runes; sets the level; finds a user's token.</summary>
		static JsonObject GodMode(Call c)
		{
			State s = c.S;
			Account a = c.A;
			if (c.Has("soft_coins")) a.Soft += c.Int("soft_coins");
			if (c.Has("hard_coins")) a.Hard += c.Int("hard_coins");
			if (c.Has("pal_coins")) a.Pal += c.Int("pal_coins");
			if (c.Has("pvp_coins")) a.PvpCoins += c.Int("pvp_coins");
			if (c.Has("coliseum_coins")) a.ColiseumCoins += c.Int("coliseum_coins");
			if (c.Has("zomons"))
				for (int i = 0; i < c.Int("zomons"); i++)
					foreach (JsonObject creature in s.Rows("zomons"))
						s.AddZomon(a, State.I(creature, "id"));
			if (c.Has("dice"))
				foreach (JsonObject die in s.Rows("dice"))
					a.Dice[State.S(die, "code")] = a.Dice.GetValueOrDefault(State.S(die, "code")) + 1;
			for (int evolution = 0; evolution < 4; evolution++)
				if (c.Has("runes_" + evolution))
					for (int i = 0; i < c.Int("runes_" + evolution); i++)
						foreach (JsonObject rune in s.Rows("runes").Where(r => State.I(r, "evolution") == evolution))
							s.AddRune(a, State.I(rune, "id"));
			if (c.Has("skill_bar_full")) a.SkillBarFull = c.Bool("skill_bar_full");
			if (c.Has("player_level")) {
				a.Level = Math.Max(1, c.Int("player_level"));
				a.Xp = 0;
			}
			if (c.Has("leader_zomon")) {
				Zmn leader;
				if (a.Zomons.TryGetValue(a.Teams[0].Leader, out leader)) {
					leader.Level = s.LevelLimit(leader);
					leader.Expended = 0;
				}
			}
			if (c.Has("user_id")) {
				Account user = s.ById(c.Int("user_id"));
				return new JsonObject { ["access_token"] = user == null || user.IsBot ? "" : s.NewToken(user) };
			}
			return new JsonObject();
		}
	}
}
