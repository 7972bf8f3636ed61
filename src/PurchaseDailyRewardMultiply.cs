/*
 * Requests multiplying a daily reward card by id with the GUI blocked, and applies the inventory
 * data from the reply on success.
 */
using System.Collections.Generic;
using UnityEngine;

public class PurchaseDailyRewardMultiply : Message {
	public PurchaseDailyRewardMultiply(int id){
		name = "purchase_daily_reward_multiply";
		parameters["reward_card_id"] = id;
		blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		GetInventory.UpdateInventoryFromMessage(results);
	}
}
