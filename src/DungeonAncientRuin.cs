/*
 * Describes an ancient-ruins dungeon entry and maps its nullable unlockedLevel to a difficulty
 * label for display.
 */
using System;

public class DungeonAncientRuin
{
	[SerializeAsSingleLetter]
	public enum Type
	{
		NONE,
		WATER,
		AIR,
		FIRE,
		EARTH,
		DARKNESS
	}

	public int id;
	public string name;
	public Type firstType;
	public int? unlockedLevel;

	public string difficulty {
		get { return DifficultyForUnlockedLevel(unlockedLevel); }
	}

	/// <summary>
	/// Levels 1 to 4 map to Easy, Medium, Hard and Legend; null or any other value, such as 0 or 5,
	/// falls through to "???".
	/// </summary>
	public static string DifficultyForUnlockedLevel(int? unlockedLevel)
	{
		if (unlockedLevel != null) {
			switch(unlockedLevel.Value) {
				case 1:
					return "Easy";
				case 2:
					return "Medium";
				case 3:
					return "Hard";
				case 4:
					return "Legend";
			}
		}
		return "???";
	}
}
