/*
 * Fetches PVP opponents and can ask the server to refresh the list. The reply's fields/rows table
 * becomes User objects, and each opponent's single creature has its engraved runes checked. The
 * code then records when the PVP shop resets and tells the PVP screen the list arrived. A reply
 * without "opponents" is treated as a connection error.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GetPVPOpponents : Message
{
	public GetPVPOpponents(bool refresh = false)
	{
		this.name = "get_pvp_opponents";
		// The flag is sent only when true, so a default call carries no "refresh" key.
		if (refresh)
		{
			this.parameters["refresh"] = refresh;
		}
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (!results.ContainsKey("opponents"))
		{
			Debug.LogError("get_pvp_opponents message returned no opponents!");
			Zomon.Instance.ConnectionError("Internal connection error");
		}
		else
		{
			Dictionary<string, object> dictionary = results["opponents"] as Dictionary<string, object>;
			List<object> rows = dictionary["rows"] as List<object>;
			List<object> fields = dictionary["fields"] as List<object>;
			List<string> fieldNames = fields.ConvertAll<string>((object i) => i.ToString());
			Player.Opponents = Message.BuildObjects<User>(fieldNames, rows);
			foreach (User user in Player.Opponents)
			{
				// Each opponent should hold exactly one creature; any other count is logged, and
				// that opponent's runes are not checked.
				if (user.inventory.CreatureInstances.Count != 1)
				{
					Debug.LogError(string.Concat(new object[]
					{
						"User ",
						user.userName,
						" (id ",
						user.userId,
						") has incorrect inventory with ",
						user.inventory.CreatureInstances.Count,
						" creatures and ",
						user.inventory.RuneInstances.Count,
						" runes"
					}));
				}
				else
				{
					CreatureInstance creatureInstance = user.inventory.CreatureInstances[0];
					creatureInstance.CheckEngravedRunes(user.inventory);
				}
			}
			if (results.ContainsKey("pvp_shop_reset_in"))
			{
				// The value arrives as a long: 3600 puts the reset date one hour from now, and
				// zero or a negative value marks the shop as expired.
				int resetIn = (int)((long)results["pvp_shop_reset_in"]);
				Player.pvpShopResetDate = DateTime.Now.AddSeconds(resetIn);
				Player.pvpShopExpired = (resetIn <= 0);
			}
			Zomon.PVPScreen.OpponentsListReceived();
		}
	}
}
