/*
 * Represents a gift in the player's list and groups the static List by title for display.
 */
using System.Collections.Generic;

public class Gift
{
	public long giftId;
	public string item;
	public int amount;
	public string title;

	public Gift() {}
	public Gift(Gift g) {
		this.giftId = g.giftId;
		this.item = g.item;
		this.amount = g.amount;
		this.title = g.title;
	}

	public static List<Gift> List = new List<Gift>();

	/// <summary>
	/// Builds a fresh map on each call, and gifts keep their List order within each title. A null
	/// title throws from ContainsKey.
	/// </summary>
	public static Dictionary<string, List<Gift>> GetDictionaryBySectionTitle() {
		Dictionary<string, List<Gift>> giftsByTitle = new Dictionary<string, List<Gift>>();
		foreach (Gift v in Gift.List) {
			if (!giftsByTitle.ContainsKey(v.title)) {
				giftsByTitle.Add(v.title, new List<Gift>());
			}
			giftsByTitle[v.title].Add(v);
		}
		return giftsByTitle;
	}
}
