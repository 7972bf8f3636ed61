/*
 * Describes a creature species and its type matchups, with a static byId table the rest of the
 * code uses to resolve creature ids. A matchup is a damage multiplier where 32 is neutral. It is
 * built from the pairwise StrongAgainst and WeakAgainst rules applied over both creatures' first
 * and second types.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Creature
{
	public static Dictionary<int, Creature> byId = new Dictionary<int, Creature>();

	public int id;
	public string name;
	public Type firstType;
	/// <summary>
	/// NONE marks a single-type creature and never counts as strong or weak in either rule.
	/// </summary>
	public Type secondType = Type.NONE;
	public Rarity rarity;
	public string skillName;
	public string skillDescription;
	public string skillShortDescription;
	public string leaderSkillName;
	public string leaderSkillDescription;
	public string icon;
	public string model;
	public string bundle;
	public bool flip;
	public int baseHealth;
	public int baseAttack;
	public int baseDefense;
	public int baseEvade;
	public int baseCritical;
	public int teamCost;

	public int maxEvolve = 2;
	/// <summary>
	/// Indexed by a CreatureInstance's evolution to get the count needed for its next evolution.
	/// </summary>
	public int[] zomonsToEvolve = new[] { 5, 10, 15, 20, 25 };

	/// <summary>
	/// Starts at 32, halves once per weak pairing and doubles once per strong pairing across the
	/// four type combinations, so the result ranges from 2 to 512. A pure Fire attacker against
	/// pure Earth gets 64, pure Water against pure Darkness gets 64, and one weak plus one strong
	/// pairing cancel back to 32.
	/// </summary>
	public int GetDamageMultiplierAgainst(Creature rival)
	{
		int result = 32;
		if (WeakAgainst(this.firstType, rival.firstType))
		{
			result = result >> 1;
		}
		if (WeakAgainst(this.secondType, rival.firstType))
		{
			result = result >> 1;
		}
		if (WeakAgainst(this.firstType, rival.secondType))
		{
			result = result >> 1;
		}
		if (WeakAgainst(this.secondType, rival.secondType))
		{
			result = result >> 1;
		}
		if (StrongAgainst(this.firstType, rival.firstType))
		{
			result = result << 1;
		}
		if (StrongAgainst(this.firstType, rival.secondType))
		{
			result = result << 1;
		}
		if (StrongAgainst(this.secondType, rival.firstType))
		{
			result = result << 1;
		}
		if (StrongAgainst(this.secondType, rival.secondType))
		{
			result = result << 1;
		}
		return result;
	}

	public bool StrongAgainst(Creature rival)
	{
		return this.GetDamageMultiplierAgainst(rival) > 32;
	}

	public bool WeakAgainst(Creature rival)
	{
		return this.GetDamageMultiplierAgainst(rival) < 32;
	}

	/// <summary>
	/// Darkness is strong against every other real type, and every other real type is strong
	/// against Darkness; Darkness against Darkness is neutral.
	/// </summary>
	public static bool StrongAgainst(Type t1, Type t2)
	{
		return (t1 == Type.EARTH && t2 == Type.AIR
			|| t1 == Type.FIRE && t2 == Type.EARTH
			|| t1 == Type.AIR && t2 == Type.WATER
			|| t1 == Type.WATER && t2 == Type.FIRE
			|| (t1 != Type.DARKNESS && t1 != Type.NONE && t2 == Type.DARKNESS)
			|| (t1 == Type.DARKNESS && t2 != Type.DARKNESS && t2 != Type.NONE));
	}

	/// <summary>
	/// None of these rules involves Darkness or NONE.
	/// </summary>
	public static bool WeakAgainst(Type t1, Type t2)
	{
		return (t1 == Type.AIR && t2 == Type.EARTH
			|| t1 == Type.EARTH && t2 == Type.FIRE
			|| t1 == Type.WATER && t2 == Type.AIR
			|| t1 == Type.FIRE && t2 == Type.WATER);
	}

	[SerializeAs(new[] { "C", "UC", "R", "L", "SL" })]
	public enum Rarity
	{
		COMMON,
		UNCOMMON,
		RARE,
		LEGENDARY,
		SLEGENDARY
	};

	[SerializeAsSingleLetter]
	public enum Type
	{
		WATER,
		AIR,
		FIRE,
		EARTH,
		DARKNESS,
		NONE
	};

	/// <summary>
	/// Rarer creatures get smaller weights, from 5 for common down to 1 for S-legendary.
	/// </summary>
	public int RarityWeight
	{
		get
		{
			switch (this.rarity)
			{
				case Rarity.COMMON:
					return 5;

				case Rarity.UNCOMMON:
					return 4;

				case Rarity.RARE:
					return 3;

				case Rarity.LEGENDARY:
					return 2;

				case Rarity.SLEGENDARY:
					return 1;
			}
			return 0;
		}
	}

	public string RarityName
	{
		get
		{
			switch (this.rarity)
			{
				case Rarity.COMMON:
					return "Common";

				case Rarity.UNCOMMON:
					return "Uncommon";

				case Rarity.RARE:
					return "Rare";

				case Rarity.LEGENDARY:
					return "Legendary";

				case Rarity.SLEGENDARY:
					return "S-Legendary";
			}
			return "Common";
		}
	}

	public static string TypeName(Type type)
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

			case Type.NONE:
				return "None";
		}
		return "Fire";
	}

	public string FirstTypeName
	{
		get
		{
			return TypeName(firstType);
		}
	}

	public string SecondTypeName
	{
		get
		{
			return TypeName(secondType);
		}
	}

	public static List<Creature> List
	{
		get
		{
			return new List<Creature>(byId.Values);
		}
		// Rebuilds byId from the list, where a later creature with a repeated id replaces the
		// earlier one; the getter returns a new list holding the same creature objects.
		set
		{
			byId = new Dictionary<int, Creature>();
			foreach (Creature creature in value)
			{
				byId[creature.id] = creature;
			}
		}
	}
}
