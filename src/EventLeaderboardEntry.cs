/// <summary>
/// One row of an event leaderboard: a player's rank, id, name, score and inventory.
/// </summary>
public class EventLeaderboardEntry
{
	public int rank;
	public long userId;
	public string userName;
	public int score;
	public User.Inventory inventory;
}
