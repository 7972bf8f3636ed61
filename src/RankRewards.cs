/*
 * Reward tables by rank band. Each entry covers rankInitial through rankFinal inclusive, as
 * Player.GetDailyRewards matches them. Static lists hold the daily and final tables for both
 * legend and ladder, plus event entries.
 */
using System.Collections.Generic;

public class RankRewards
{
	public class Entry
	{
		public int rankInitial;
		public int rankFinal;
		public int rankIcon;
		public string rankTitle;
		public string rewardDescription;
		public int pvpCoins;
		public int hardCoins;
		public int softCoins;
		public Prize[] otherRewards;
	}

	public static List<RankRewards.Entry> legendDaily = new List<RankRewards.Entry>();
	public static List<RankRewards.Entry> legendFinal = new List<RankRewards.Entry>();
	public static List<RankRewards.Entry> ladderDaily = new List<RankRewards.Entry>();
	public static List<RankRewards.Entry> ladderFinal = new List<RankRewards.Entry>();
	public static List<RankRewards.Entry> events = new List<RankRewards.Entry>();
}
