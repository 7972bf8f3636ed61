/// <summary>
/// Plain data record for a map icon: title, button handler and verb, icon, anchoring and position.
/// </summary>
public class MapIcon
{
	public int id;
	public string title;
	public string buttonHandler;
	public string buttonVerb;
	public string icon;
	public string iconFolder;
	public string anchoring;
	public int x;
	public int y;
}
