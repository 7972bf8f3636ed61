/// <summary>
/// Plain data record for one leaderboard row: rank, user, score and inventory.
/// </summary>
public class LeaderboardEntry
{
	public int rankLegend;
	public long userId;
	public string userName;
	public int score;
	public User.Inventory inventory;
}
