/*
 * Describes a dice kind by its code, whose last letter selects its element, plus face counts per
 * element and for misses, with a static byCode table. Helpers convert between dice and creature
 * types and give display names for types and rarities.
 */
using System;
using System.Collections.Generic;

public class Dice
{
	public static Dictionary<string, Dice> byCode = new Dictionary<string, Dice>();

	[SerializeAsSingleLetter]
	public enum Type
	{
		FIRE,
		AIR,
		WATER,
		EARTH,
		DARKNESS,
		MISS,
		UNKNOWN
	}

	public string code;
	public string name;
	public string icon;
	public int rarity;
	public int facesFire;
	public int facesAir;
	public int facesWater;
	public int facesEarth;
	public int facesDarkness;
	public int facesMiss;

	/// <summary>
	/// Compares enum names rather than values because the two enums order their members
	/// differently: FIRE is 0 here, while WATER is 0 in Creature.Type. MISS and UNKNOWN never
	/// match.
	/// </summary>
	public static bool TypeMatches(Type type, Creature.Type creatureType)
	{
		return creatureType.ToString() == type.ToString();
	}

	/// <summary>
	/// MISS and UNKNOWN map to NONE.
	/// </summary>
	public static Creature.Type CreatureTypeFor(Type type)
	{
		switch (type)
		{
			case Type.WATER:
				return Creature.Type.WATER;
			case Type.EARTH:
				return Creature.Type.EARTH;
			case Type.FIRE:
				return Creature.Type.FIRE;
			case Type.DARKNESS:
				return Creature.Type.DARKNESS;
			case Type.AIR:
				return Creature.Type.AIR;
		}

		return Creature.Type.NONE;
	}

    public Type type
    {
        get
        {
            return GetTypeByCode(code);
        }
    }

    /// <summary>
    /// Reads the same last letter as type, but M yields Unknown here while type gives MISS.
    /// </summary>
    public string TypeName
    {
        get
        {
            return GetTypeName(code.Substring(code.Length - 1));
        }
    }

    public string Rarityname
    {
        get
        {
            return GetRarityName(rarity);
        }
    }

    /// <summary>
    /// Any rarity outside 0 to 3 prints as Special.
    /// </summary>
    public static string GetRarityName(int rarity)
    {
        switch (rarity)
        {
            case 0:
                return "Common";
            case 1:
                return "Uncommon";
            case 2:
                return "Rare";
            case 3:
                return "Legendary";
            default:
                return "Special";
        }
    }

    public static string GetTypeName(string type)
    {
        switch (type)
        {
            case "W":
                return "Water";
            case "A":
                return "Air";
            case "F":
                return "Fire";
            case "E":
                return "Earth";
            case "D":
                return "Darkness";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Needs a non-empty code, since only its final character is read.
    /// </summary>
    public static Type GetTypeByCode(string type)
    {
        switch (type.Substring(type.Length - 1))
        {
            case "W":
                return Type.WATER;
            case "A":
                return Type.AIR;
            case "F":
                return Type.FIRE;
            case "E":
                return Type.EARTH;
            case "D":
                return Type.DARKNESS;
            case "M":
                return Type.MISS;
        }
        return Type.UNKNOWN;
    }

	public static List<Dice> List
	{
		get
		{
			return new List<Dice>(Dice.byCode.Values);
		}
		// Rebuilds byCode, where a repeated code keeps the last dice.
		set
		{
			Dice.byCode = new Dictionary<string, Dice>();
			foreach (Dice dice in value)
			{
				Dice.byCode[dice.code] = dice;
			}
		}
	}
}
