/*
 * Defines item kinds by short code strings and derives everything else from the code. The type
 * comes from an exact match on the code, the element from its last letter, and potion experience
 * from its tier. A static dictionary keyed by code holds the loaded item definitions, and the List
 * setter replaces it as a whole. ItemInstance pairs one definition with a held count.
 */
using System;
using System.Collections.Generic;

public class Item
{
	/// <summary>
	/// The strings line up with the members in declaration order, one serialized name per category.
	/// </summary>
	[SerializeAs("??", "ball", "potion", "dust")]
	public enum Category : int
	{
		UNKNOWN,
		BALL,
		POTION,
		DUST
	}
	
	/// <summary>
	/// One string per member in declaration order, from UNKNOWN through DUST_D, while COUNT has
	/// none; GetTypeByCode maps the same code strings back to members.
	/// </summary>
	[SerializeAs("??", "BB", "BM", "BA", "BF", "BE", "BW", "BD",
		"PM", "PSM", "PSSM", "PA", "PSA", "PSSA", "PE", "PSE", "PSSE", "PF", "PSF", "PSSF", "PW", "PSW", "PSSW", "PD", "PSD", "PSSD",
		"DM", "DA", "DE", "DF", "DW", "DD")]
	public enum Type : int
	{
		UNKNOWN,
		BALL_B,
		BALL_M,
		BALL_A,
		BALL_F,
		BALL_E,
		BALL_W,
		BALL_D,
		POTION_M,
		POTION_SM,
		POTION_SSM,
		POTION_A,
		POTION_SA,
		POTION_SSA,
		POTION_E,
		POTION_SE,
		POTION_SSE,
		POTION_F,
		POTION_SF,
		POTION_SSF,
		POTION_W,
		POTION_SW,
		POTION_SSW,
		POTION_D,
		POTION_SD,
		POTION_SSD,
		DUST_M,
		DUST_A,
		DUST_E,
		DUST_F,
		DUST_W,
		DUST_D,
		COUNT
	}
	
	public enum ElementType : int
	{
		AIR,
		EARTH,
		FIRE,
		WATER,
		DARKNESS,
		NONE
	}
	
	/// <summary>
	/// Keyed by Item.code; the List setter replaces this dictionary with a new one rather than
	/// clearing it.
	/// </summary>
	public static Dictionary<string, Item> byCode = new Dictionary<string, Item>();
	
	public string name;
	public Category category;
	public string code;
	public string icon;
	public int position;

	/// <summary>
	/// Recomputed from code on every read, so changing code changes both type and elementType.
	/// </summary>
	public Type type { get { return GetTypeByCode(code); } }
	public string TypeName { get { return name; } }

	public ElementType elementType { get { return GetElementTypeByCode(code); } }
	public string ElementTypeName { get { return GetElementTypeName(elementType); } }

	/// <summary>
	/// Compares member names as text, not numeric values, so FIRE matches a creature type whose
	/// name is FIRE.
	/// </summary>
	public static bool ElementTypeMatches(ElementType type, Creature.Type creatureType)
	{
		return creatureType.ToString() == type.ToString();
	}

	/// <summary>
	/// Maps a creature element to the ball of the same element; any other creature type gives
	/// UNKNOWN.
	/// </summary>
	public static Type BallTypeFor(Creature.Type type)
	{
		switch (type)
		{
		case Creature.Type.AIR: return Type.BALL_A;
		case Creature.Type.DARKNESS: return Type.BALL_D;
		case Creature.Type.EARTH: return Type.BALL_E;
		case Creature.Type.FIRE: return Type.BALL_F;
		case Creature.Type.WATER: return Type.BALL_W;
		default: return Type.UNKNOWN;
		}
	}

	public int PotionXp()
	{
		return PotionXp(type);
	}

	public override string ToString ()
	{
		return string.Format("{0}/{1}", Message.Serialize(category), Message.Serialize(type));
	}

	/// <summary>
	/// The tier is the number of S letters in the code: none uses potionTier0Xp, one uses
	/// potionTier1Xp, two uses potionTier2Xp. Balls, dust and UNKNOWN give 0.
	/// </summary>
	public static int PotionXp(Type type)
	{
		switch (type)
		{
			case Type.POTION_M:
			case Type.POTION_A:
			case Type.POTION_E:
			case Type.POTION_F:
			case Type.POTION_W:
			case Type.POTION_D:
				return GameVar.Instance.potionTier0Xp;
			case Type.POTION_SM:
			case Type.POTION_SA:
			case Type.POTION_SE:
			case Type.POTION_SF:
			case Type.POTION_SW:
			case Type.POTION_SD:
				return GameVar.Instance.potionTier1Xp;
			case Type.POTION_SSM:
			case Type.POTION_SSA:
			case Type.POTION_SSE:
			case Type.POTION_SSF:
			case Type.POTION_SSW:
			case Type.POTION_SSD:
				return GameVar.Instance.potionTier2Xp;
		}
		return 0;
	}

	/// <summary>
	/// Exact, case-sensitive match, with null falling to default. A partial code such as "SF" gives
	/// UNKNOWN, which Prize relies on before retrying with a kind prefix.
	/// </summary>
	public static Type GetTypeByCode(string code)
	{
		switch (code)
		{
		case "BB": return Type.BALL_B;
		case "BM": return Type.BALL_M;
		case "BA": return Type.BALL_A;
		case "BF": return Type.BALL_F;
		case "BE": return Type.BALL_E;
		case "BW": return Type.BALL_W;
		case "BD": return Type.BALL_D;
		case "PM": return Type.POTION_M;
		case "PSM": return Type.POTION_SM;
		case "PSSM": return Type.POTION_SSM;
		case "PA": return Type.POTION_A;
		case "PSA": return Type.POTION_SA;
		case "PSSA": return Type.POTION_SSA;
		case "PF": return Type.POTION_F;
		case "PSF": return Type.POTION_SF;
		case "PSSF": return Type.POTION_SSF;
		case "PE": return Type.POTION_E;
		case "PSE": return Type.POTION_SE;
		case "PSSE": return Type.POTION_SSE;
		case "PW": return Type.POTION_W;
		case "PSW": return Type.POTION_SW;
		case "PSSW": return Type.POTION_SSW;
		case "PD": return Type.POTION_D;
		case "PSD": return Type.POTION_SD;
		case "PSSD": return Type.POTION_SSD;
		case "DM": return Type.DUST_M;
		case "DA": return Type.DUST_A;
		case "DE": return Type.DUST_E;
		case "DF": return Type.DUST_F;
		case "DW": return Type.DUST_W;
		case "DD": return Type.DUST_D;
		default: return Type.UNKNOWN;
		}
	}

	public static string GetCodeByType(Type type)
	{
		return Message.Serialize(type);
	}

	public static string GetElementTypeName(ElementType elementType)
	{
		switch (elementType)
		{
		case ElementType.AIR: return "Air";
		case ElementType.EARTH: return "Earth";
		case ElementType.FIRE: return "Fire";
		case ElementType.WATER: return "Water";
		case ElementType.DARKNESS: return "Darkness";
		default: return "Unknown";
		}
	}

	/// <summary>
	/// Reads only the last character, so "PSSF" gives FIRE while "BB" and codes ending in M give
	/// NONE; code must be non-empty, since Substring(-1) throws.
	/// </summary>
	public static ElementType GetElementTypeByCode(string code)
	{
		switch (code.Substring(code.Length - 1))
		{
		case "A": return ElementType.AIR;
		case "E": return ElementType.EARTH;
		case "F": return ElementType.FIRE;
		case "W": return ElementType.WATER;
		case "D": return ElementType.DARKNESS;
		default: return ElementType.NONE;
		}
	}

	/// <summary>
	/// The getter copies the values into a new list on each call, so changing that list leaves
	/// byCode untouched. The setter builds a fresh dictionary, and items that share a code keep
	/// only the last one.
	/// </summary>
	public static List<Item> List
	{
		get
		{
			List<Item> res = new List<Item>(byCode.Values);
			return res;
		}
		set
		{
			byCode = new Dictionary<string, Item>();
			foreach (Item li in value)
			{
				byCode[li.code] = li;
			}
		}
	}
}

public class ItemInstance
{
	public string itemCode;
	public int count;
	public Item item;

	public ItemInstance() {}

	/// <summary>
	/// item must be non-null; itemCode is copied at construction and does not follow later changes
	/// to item.code.
	/// </summary>
	public ItemInstance(Item item, int count)
	{
		this.count = count;
		this.item = item;
		this.itemCode = item.code;
	}
}
