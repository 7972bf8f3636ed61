using System;
using System.Collections.Generic;
using UnityEngine;

public class GetPVPOpponents : Message
{
	public GetPVPOpponents(bool refresh = false)
	{
		this.name = "get_pvp_opponents";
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
			List<object> list = dictionary["rows"] as List<object>;
			List<object> list2 = dictionary["fields"] as List<object>;
			List<string> fieldNames = list2.ConvertAll<string>((object i) => i.ToString());
			Player.Opponents = Message.BuildObjects<User>(fieldNames, list);
			foreach (User user in Player.Opponents)
			{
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
				int num = (int)((long)results["pvp_shop_reset_in"]);
				Player.pvpShopResetDate = DateTime.Now.AddSeconds((double)num);
				Player.pvpShopExpired = (num <= 0);
			}
			Zomon.PVPScreen.OpponentsListReceived();
		}
	}
}
