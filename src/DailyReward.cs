/*
 * Daily reward state: a shared Instance holding the day and prices, and a static List of cells
 * with item, amount and state.
 */
using System.Collections.Generic;

public class DailyReward
{
	public static DailyReward Instance = null;

	[SerializeAs(new[] { "?", "v", "x" })]
	public enum State
	{
		CLOSED,
		OPEN,
		MISSED
	}

	public class RewardCell
	{
		public string item;
		public int amount;
		public State state;
	}

	public int id;
	public int multiplier;
	public int multiplyPrice;
	public int recoverPrice;
	public int currentDay;
	public bool useVipMultiplier;

	public static List<RewardCell> List;
}
