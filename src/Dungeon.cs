/*
 * Holds one map dungeon as received from the API, plus per-player completion and helper data. It
 * also keeps static state shared across the dungeon in progress: the dungeon and ancient-ruin
 * lists, boards, helpers, event status and the active DungeonInfo. Current resolves Info.dungeonId
 * against List by building a fresh id lookup on each read, so List must be filled before Current
 * can return anything but null.
 */
using System;
using System.Collections.Generic;

public class Dungeon
{
	[SerializeAs("??", "normal", "special", "special-event", "ancient-ruins", "training", "event")]
	public enum Section
	{
		UNKNOWN,
		NORMAL,
		SPECIAL,
		SPECIAL_EVENT,
		ANCIENT_RUINS,
		TRAINING,
		EVENT
	}

	#region Fields from API
	public int id;
	public string name;
	public string icon;
	public float x;
	public float y;
	public int bossZomonId;
	public int sequenceNumber;
	public Section section;
	public bool locked;
	#endregion

	#region Fields from Info - Dungeon completion status
	public int playerScore { get; set; }

	// User helper info
	public string friendName { get; set; }
	public int friendId { get; set; }
	public int friendZomonId { get; set; }
	public bool friendIsACorpse { get; set; }
	#endregion

	public override string ToString()
	{
		return "Dungeon #" + id + " (" + name + ", " + section + ") at " + x + ", " + y;
	}

	public Dungeon Copy()
	{
		// MemberwiseClone is shallow: value fields are copied, while reference fields such as name
		// and icon point to the same objects as the original.
		return (Dungeon) MemberwiseClone();
	}

	#region Static data
	// Event status
	public static EventInfo Event = null;
	public static DateTime EventExpiration = new DateTime();

	public static DungeonInfo Info = new DungeonInfo();

	public static List<Board> Boards = new List<Board>();
	public static List<User> Helpers = new List<User>();

	public static Dictionary<int, Dungeon> GetDictionaryById()
	{
		Dictionary<int, Dungeon> dungeonsById = new Dictionary<int, Dungeon>();
		foreach (Dungeon dungeon in Dungeon.List) {
			// Uses indexer assignment rather than Add, so a repeated id does not throw; the later
			// dungeon in List wins.
			dungeonsById[dungeon.id] = dungeon;
		}
		return dungeonsById;
	}

	public static Dungeon Current {
		get {
			Dungeon dungeon = null;
			// An id with no match in List leaves dungeon null instead of throwing.
			Dungeon.GetDictionaryById().TryGetValue(Info.dungeonId, out dungeon);
			return dungeon;
		}
	}

	public static List<Dungeon> List = new List<Dungeon>();
	public static List<DungeonAncientRuin> ListAncientRuins = new List<DungeonAncientRuin>();
	#endregion
}
