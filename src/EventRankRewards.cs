/*
 * Lists the rewards granted for event leaderboard rank ranges, each Entry spanning positions from
 * firstPosition to lastPosition.
 */
using System.Collections.Generic;

public class EventRankRewards
{
	public class Entry
	{
		public int firstPosition;
		public int lastPosition;
		public int hardCoins;
		public int softCoins;
		public Prize[] rewards;
		public string description;
	}

	public static List<Entry> List = new List<Entry>();
}
