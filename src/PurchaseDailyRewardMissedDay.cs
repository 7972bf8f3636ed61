/*
 * Requests buying a missed day of a daily reward card, sending the card id and day with the GUI
 * blocked, and applies the returned inventory data on success.
 */
using System.Collections.Generic;
using UnityEngine;

public class PurchaseDailyRewardMissedDay : Message {
	public PurchaseDailyRewardMissedDay(int id, int day){
		name = "purchase_daily_reward_missed_day";
		parameters["reward_card_id"] = id;
		parameters["day"] = day;
		blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		GetInventory.UpdateInventoryFromMessage(results);
	}
}
