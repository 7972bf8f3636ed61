/*
 * Sends which daily reward card and day to open, with the GUI blocked, and applies the inventory
 * data from the reply on success.
 */
using System.Collections.Generic;
using UnityEngine;

public class OpenDailyReward : Message {
	public OpenDailyReward(int id, int day){
		name = "open_daily_reward";
		parameters["reward_card_id"] = id;
		parameters["day"] = day;
		blockGUI = true;
	}

    protected override void Success(Dictionary<string, object> results, WWW query)
    {
		GetInventory.UpdateInventoryFromMessage(results);
    }
}
