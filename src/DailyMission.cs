
/// <summary>
/// Data for one daily mission: progress count, required target, claimed flag, rewards and display
/// assets.
/// </summary>
public class DailyMission
{
	public int id;
	public string name;
	public string description;
	public string rewards;
	public int count;
	public int required;
	public bool claimed;
	public string frame;
	public string icon;
}
