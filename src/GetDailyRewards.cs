/*
 * Fetches the daily reward card and the reward list, stores each in the static DailyReward fields
 * when present, and then notifies the game.
 */
using System.Collections.Generic;

public class GetDailyRewards : Message
{
	public GetDailyRewards ()
		: base()
	{
		this.name = "get_daily_rewards";
		blockGUI = true;
	}

	/// <summary>
	/// Expects a table with "fields" naming the columns and "rows" holding the values, which are
	/// built into reward cells.
	/// </summary>
	private List<DailyReward.RewardCell> ParseRewardsList (object o)
	{
		Dictionary<string, object> result = o as Dictionary<string, object>;
		List<object> rows = result ["rows"] as List<object>;
		List<object> keys = result ["fields"] as List<object>;
		List<string> keysList = keys.ConvertAll<string> ((object i) => {
			return i.ToString ();
		});
		return (List<DailyReward.RewardCell>)BuildObjects<DailyReward.RewardCell> (keysList, rows);
	}

	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		if (results.ContainsKey ("reward_card"))
		{
			Dictionary<string, object> result = results ["reward_card"] as Dictionary<string, object>;
			DailyReward.Instance = (DailyReward)(BuildObject<DailyReward> (result));
		}
		// Each part is optional, so a missing one leaves the earlier stored value in place, and
		// DailyRewardsReceived is called either way.
		if (results.ContainsKey ("rewards"))
		{
			DailyReward.List = ParseRewardsList (results ["rewards"]);
		}
		Zomon.Instance.DailyRewardsReceived();
	}
}
