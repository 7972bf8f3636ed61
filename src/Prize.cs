/*
 * Parses reward strings of the form kind/value:count into a typed prize and writes them back out.
 * The constructor splits on ':' and then '/'. It resolves runes, dice and creatures through their
 * static lookup tables and item subtypes through Item.GetTypeByCode. For currency, xp and energy
 * it multiplies the amount into count. Input that cannot be resolved is logged.
 */
using System;

using UnityEngine;

public class Prize
{	
	public enum Type
	{
		RUNE,
		DICE,
		SOFT_COINS,
		PAL_COINS,
		HARD_COINS,
		PVP_COINS,
		COLISEUM_COINS,
		ZOMON,
		POTION,
		DUST,
		BALL,
		CHEST,
		VESSEL,
		KEY,
		STAIRS,
		HEART,
		BOMB,
		CORPSE,
		DOOR,
		EXIT,
		XP,
		ENERGY,
		NONE
	}

	public Type type;
	/// <summary>
	/// Set only for POTION, DUST and BALL prizes.
	/// </summary>
	public Item.Type subtype;
	public Rune rune;
	public Dice dice;
	public Creature creature;
	public int count;
	public int id;
	public bool isNew;

	public Prize()
	{
		type = Type.NONE;
	}
	
	/// <summary>
	/// Missing parts default to count 1 and id 0. A part that fails to parse becomes 0, because
	/// int.TryParse writes 0 on failure.
	/// </summary>
	public Prize(string value)
	{
		string[] pairCount = value.Split(':');
		string[] pair = pairCount[0].Split('/');
		int pairId = 0;
		count = 1;
		
		if (pairCount.Length > 1)
		{
			int.TryParse(pairCount[1], out count);
		}
		
		if (pair.Length > 1)
		{
			int.TryParse(pair[1], out pairId);
		}

		type = Type.NONE;

		switch (pair[0])
		{
		case "rune":
			if (Rune.byId.TryGetValue(pairId, out rune))
				type = Type.RUNE;
			else
				Debug.LogError("Invalid prize " + value + ": rune " + pairId + " not found");
			break;
		case "dice":
			// Dice are looked up by the raw text after the slash, not by the parsed number.
			if (Dice.byCode.TryGetValue(pair[1], out dice))
				type = Type.DICE;
			else
				Debug.LogError("Invalid prize " + value + ": dice " + pair[1] + " not found");
			break;
		case "zomon":
			// Type is set even when the creature is unknown, so id is kept while creature stays
			// null.
			type = Type.ZOMON;
			id = pairId;
			if (!Creature.byId.TryGetValue(pairId, out creature))
				Debug.LogError("Invalid item " + value + ": zomon " + id + " does not exist");
			break;
		case "potion":
			type = Type.POTION;
			// Accepts the full code or the code without its kind letter, so "potion/PSF" and
			// "potion/SF" both give POTION_SF; dust and ball below work the same way.
			subtype = Item.GetTypeByCode(pair[1]);
			if (subtype == Item.Type.UNKNOWN)
				subtype = Item.GetTypeByCode("P" + pair[1]);
			if (subtype == Item.Type.UNKNOWN)
				Debug.LogError("Invalid item " + value + ": item " + pair[1] + " does not exist");
			break;
		case "dust":
			type = Type.DUST;
			subtype = Item.GetTypeByCode(pair[1]);
			if (subtype == Item.Type.UNKNOWN)
				subtype = Item.GetTypeByCode("D" + pair[1]);
			if (subtype == Item.Type.UNKNOWN)
				Debug.LogError("Invalid item " + value + ": item " + pair[1] + " does not exist");
			break;
		case "ball":
			type = Type.BALL;
			subtype = Item.GetTypeByCode(pair[1]);
			if (subtype == Item.Type.UNKNOWN)
				subtype = Item.GetTypeByCode("B" + pair[1]);
			if (subtype == Item.Type.UNKNOWN)
				Debug.LogError("Invalid item " + value + ": item " + pair[1] + " does not exist");
			break;
		// For amounts, the number after the slash is the size and the count is a multiplier:
		// "soft_coins/100:3" gives count 300, and "soft_coins/100" gives 100.
		case "soft_coins":
			type = Type.SOFT_COINS;
			count *= pairId;
			break;
		case "xp":
			type = Type.XP;
			count *= pairId;
			break;
		case "energy":
			type = Type.ENERGY;
			count *= pairId;
			break;
		case "pal_coins":
			type = Type.PAL_COINS;
			count *= pairId;
			break;
		case "hard_coins":
			type = Type.HARD_COINS;
			count *= pairId;
			break;
		case "pvp_coins":
			type = Type.PVP_COINS;
			count *= pairId;
			break;
		case "coliseum_coins":
			type = Type.COLISEUM_COINS;
			count *= pairId;
			break;
		case "item":
			if (pair.Length > 1)
			{
				switch (pair[1])
				{
					case "chest": type = Type.CHEST; break;
					case "vessel": type = Type.VESSEL; break;
					case "key": type = Type.KEY; break;
					case "stairs": type = Type.STAIRS; break;
				case "door": type = Type.DOOR; break;
				case "heart": type = Type.HEART; break;
					case "bomb": type = Type.BOMB; break;
				case "exit": type = Type.EXIT; break;
				case "corpse": type = Type.CORPSE; break;
					default:
						Debug.LogError("Invalid item " + value);
					break;
				}
			}
			else
				Debug.LogError("Item missing type " + value);
			break;
		default:
			Debug.LogError("Invalid prize " + pair[0] + " (" + value + ")");
			break;
		}
	}

	/// <summary>
	/// Throws KeyNotFoundException if no item with the subtype's code has been loaded into
	/// Item.byCode.
	/// </summary>
	public Item item { get { return Item.byCode[Item.GetCodeByType(subtype)]; } }

	/// <summary>
	/// Amount kinds write count, so a parsed "soft_coins/100:3" comes back as "soft_coins/300";
	/// other kinds drop the count. Potions, balls and dust write their full code, which the
	/// constructor's first lookup accepts.
	/// </summary>
	public override string ToString()
	{
		switch (type)
		{
		case Type.RUNE: return "rune/" + rune.id;
		case Type.DICE: return "dice/" + dice.code;
		case Type.SOFT_COINS: return "soft_coins/" + count;
		case Type.PAL_COINS: return "pal_coins/" + count;
		case Type.HARD_COINS: return "hard_coins/" + count;
		case Type.PVP_COINS: return "pvp_coins/" + count;
		case Type.COLISEUM_COINS: return "coliseum_coins/" + count;
		case Type.CHEST: return "item/chest";
		case Type.VESSEL: return "item/vessel";
		case Type.KEY: return "item/key";
		case Type.STAIRS: return "item/stairs";
		case Type.DOOR: return "item/door";
		case Type.POTION: return "potion/" + Item.GetCodeByType(subtype);
		case Type.BALL: return "ball/" + Item.GetCodeByType(subtype);
		case Type.DUST: return "dust/" + Item.GetCodeByType(subtype);
		case Type.HEART: return "item/heart";
		case Type.BOMB: return "item/bomb";
		case Type.EXIT: return "item/exit";
		case Type.CORPSE: return "item/corpse";
		case Type.ZOMON: return "zomon/" + id;
		case Type.XP: return "xp/" + count;
		case Type.ENERGY: return "energy/" + count;
		case Type.NONE:
		default:
			Debug.LogError("Serialization of invalid prize");
			return string.Empty;
		}
	}
}
