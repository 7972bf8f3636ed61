/*
 * Holds one rune definition from the server plus a static table of all definitions keyed by id.
 * The element type maps to a creature type, a display name and a color. Two stat codes,
 * primaryStat and secondaryStat, pick which of five stats is shown as label, value or both.
 * Assigning List rebuilds the table, and reading it returns a fresh copy of the values.
 */
using UnityEngine;
using System.Collections.Generic;

public class Rune 
{
    [SerializeAsSingleLetter]
    public enum Type 
    {
        WATER,
        AIR,
        FIRE,
        EARTH,
        DARKNESS,
    }

    // data coming from message
    public int id;
    public int parentRuneId;
    public string name;
    public string family;
    public Rune.Type type;
    public string icon;
    public int health;
    public int attack;
    public int defense;
    public int critical;
    public int evade;
    /// <summary>
    /// Stat codes are 1 HP, 2 attack, 3 defense, 4 critical and 5 evade. Primary defaults to 1
    /// (HP); secondary defaults to 0, which matches no code, so its texts stay empty until it is
    /// set.
    /// </summary>
    public int primaryStat = 1;
    public int secondaryStat;
    public int evolution;
    public int maxEvolve;
    public int evolutionPrice;
    public int runesToEvolve = 4;
    public int sellPrice;
    public bool visibleInShop;

    /// <summary>
    /// Shared lookup filled through List; RuneInstance reads it to resolve its runeId.
    /// </summary>
    public static Dictionary<int, Rune> byId = new Dictionary<int, Rune>();

    public string TypeName {
        get {
            return GetTypeName(type);
        }
    }

    /// <summary>
    /// Each element maps to the creature type of the same name; values outside the enum give NONE.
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

    public static string GetTypeName(Rune.Type type)
    {
        switch (type)
        {
            case Type.WATER:
                return "Water";

            case Type.AIR:
                return "Air";

            case Type.FIRE:
                return "Fire";

            case Type.EARTH:
                return "Earth";

            case Type.DARKNESS:
                return "Darkness";
        }

        // Values outside the enum get the name "Fire", while CreatureTypeFor gives NONE and
        // GetColor gives white.
        return "Fire";
    }

    public Color GetColor()
    {
        switch (type)
        {
            case Type.WATER:
                return new Color(0.102f, 0.627f, 0.952f);
            case Type.AIR:
                return new Color(0.953f, 0.803f, 0.013f);
            case Type.FIRE:
                return new Color(0.827f, 0.117f, 0f);
            case Type.EARTH:
                return new Color(0.597f, 0.403f, 0.18f);
            case Type.DARKNESS:
                return new Color(0.482f, 0.2f, 0.352f);
        }
        return Color.white;
    }

    /// <summary>
    /// Builds "&lt;abbrev&gt; &lt;value&gt;" with the current culture's group separators: code 2
    /// with attack 1500 gives "Atk 1,500" in an English culture. Unknown codes give an empty
    /// string.
    /// </summary>
    private string GetStatString(int statCode)
    {
        switch (statCode)
        {
            case 1:
                return "HP " + string.Format("{0:n0}", health);
            case 2:
                return "Atk " + string.Format("{0:n0}", attack);
            case 3:
                return "Def " + string.Format("{0:n0}", defense);
            case 4:
                return "Cri " + string.Format("{0:n0}", critical);
            case 5:
                return "Eva " + string.Format("{0:n0}", evade);
            default:
                return string.Empty;
        }
    }

    private string GetStatValue(int statCode)
    {
        switch (statCode)
        {
            case 1:
                return string.Format("{0:n0}", health);
            case 2:
                return string.Format("{0:n0}", attack);
            case 3:
                return string.Format("{0:n0}", defense);
            case 4:
                return string.Format("{0:n0}", critical);
            case 5:
                return string.Format("{0:n0}", evade);
            default:
                return string.Empty;
        }
    }

    private string GetStatName(int statCode)
    {
        switch (statCode)
        {
            case 1:
                return "HP";
            case 2:
                return "Atk";
            case 3:
                return "Def";
            case 4:
                return "Cri";
            case 5:
                return "Eva";
            default:
                return string.Empty;
        }
    }

    public string GetPrimaryStatString()
    {
        return GetStatString(primaryStat);
    }

    public string GetPrimaryStatName()
    {
        return GetStatName(primaryStat);
    }

    public string GetPrimaryStatValue()
    {
        return GetStatValue(primaryStat);
    } 

    public string GetSecondaryStatString()
    {
        return GetStatString(secondaryStat);
    }

    public string GetSecondaryStatName()
    {
        return GetStatName(secondaryStat);
    }

    public string GetSecondaryStatValue()
    {
        return GetStatValue(secondaryStat);
    }

    public static List<Rune> List {
        get {
            // Each read builds a new list, so changing it leaves byId alone; the order follows
            // dictionary enumeration and is not specified.
            return new List<Rune>(byId.Values);
        }
        set {
            // Assignment swaps in a new dictionary, and an item whose id repeats overwrites the
            // earlier one.
            byId = new Dictionary<int, Rune>();
            foreach (Rune item in value) {
                byId[item.id] = item;
            }
        }
    }
}
