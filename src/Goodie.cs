/*
 * Models a shop offer and sorts the server's offers into static collections. setData rebuilds
 * List, the shop, pvp, coliseum, popup and special collections, and the rune offer, skipping
 * offers whose maxClientVersion is below the running client's API version.
 * RemoveAllUserSpecificGoodies and AddUserSpecificGoodies then swap the player's own offers in and
 * out on top of that base. Instance helpers classify an offer by its code or item prefix, check it
 * against Player state before purchase, and format its price and the count the player already
 * owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Goodie
{
	#region BEGIN Fields
	[SerializeAs("hard_coins", "pal_coins", "soft_coins", "pvp_coins", "coliseum_coins", "event_coins")]
	public enum GoodieCurrency
	{
		HARD_COINS,
		PAL_COINS,
		SOFT_COINS,
		PVP_COINS,
		COLISEUM_COINS,
		EVENT_COINS,
	}

	public string code;
	public string item;
	public string name;
	public string description;
	public string banner;
	public int price;
	public GoodieCurrency currency;
	public int amount;
	public string[] shops;
	public int position;
	public bool userSpecific;
	public int maxClientVersion;
	public bool showDisabled;
	#endregion END Fields from API master/src/recorded/103/dropship/shop.json
	#region BEGIN Fields from API master/src/recorded/103/dropship/special-shop-items.json
	public int specialShopItemId = -1;
	#endregion END Fields from API master/src/recorded/103/dropship/special-shop-items.json

	public Goodie() {}
	/// <summary>
	/// Copies only code, item, name, description, banner, price, currency, amount and shops.
	/// position, userSpecific, maxClientVersion, showDisabled and specialShopItemId keep their
	/// defaults, and the shops array is shared, not duplicated.
	/// </summary>
	public Goodie(Goodie c) {
		this.code = c.code;
		this.item = c.item;
		this.name = c.name;
		this.description = c.description;
		this.banner = c.banner;
		this.price = c.price;
		this.currency = c.currency;
		this.amount = c.amount;
		this.shops = c.shops;
	}

	public static List<Goodie> List = new List<Goodie>();

	public bool isBall() {
		// A "_ball_refill" code also ends with "_refill", so such an offer counts as both a ball
		// and a refill.
		return code.EndsWith("_ball") || code.EndsWith("_ball_refill");
	}

	public bool isMidasHand() {
		return code == "midas_hand";
	}

	public bool isDie() {
		return code.StartsWith("dice_type_");
	}

	public bool isRefill() {
		return code.EndsWith("_refill");
	}

	public bool IsCreature() {
		return (item != null && item.StartsWith("zomon/"));
	}

	public bool IsRune() {
		return (item != null && item.StartsWith("rune/"));
	}

	public bool IsItem() {
		return (item != null && (item.StartsWith("potion/") || item.StartsWith("dust/")));
	}

	/// <summary>
	/// Returns what follows the first slash: "zomon/12" gives "12" and "potion/a/b" gives "a/b"; an
	/// item with no slash gives null.
	/// </summary>
	public string ItemIdOrAmount() {
		if (item == null) {
			return null;
		} else {
			int index = item.IndexOf("/");
			return index > -1 ? item.Substring(index+1) : null;
		}
	}

	/// <summary>
	/// Each dice-slot offer is buyable only at the slot count just before it; for example,
	/// dice_slot_2 needs exactly 3 slots. The inventory tiers need room for 4 or 40 more zomons
	/// under the cap: with MaxZomons 96 and a cap of 100, tier 1 passes (100 &lt;= 100) and tier 2
	/// does not.
	/// </summary>
	public bool canAcquire(string ui) {
		if (this.code == "dice_slot_1") {
			return Player.TeamDiceSlots == 2;
		} else if (this.code == "dice_slot_2") {
			return Player.TeamDiceSlots == 3;
		} else if (this.code == "dice_slot_3") {
			return Player.TeamDiceSlots == 4;
		} else if (this.code == "extend_inventory_tier_1") {
			return Player.MaxZomons + 4 <= GameVar.Instance.maxInventoryZomons;
		} else if (this.code == "extend_inventory_tier_2") {
			return Player.MaxZomons + 40 <= GameVar.Instance.maxInventoryZomons;
		}
		
		return true;
	}

	/// <summary>
	/// A null code disables the button, and energy_refill is enabled only while energy is below its
	/// maximum.
	/// </summary>
	public bool purchaseButtonEnabled() {
		if(this.code == "energy_refill") {
			return Player.Energy < Player.EnergyMax;
		} else if(this.code == null) {
			return false;
		} else {
			return true;
		}
	}

	public static string HumanCoin(int price, GoodieCurrency currency) {
		switch(currency) {
		case GoodieCurrency.HARD_COINS:
			// Only hard coins have a singular form, so price affects the label only for that
			// currency.
			return price == 1 ? "Jewel" : "Jewels";
		case GoodieCurrency.SOFT_COINS:
			return "Gold";
		case GoodieCurrency.PAL_COINS:
			return "Pal Coins";
		case GoodieCurrency.PVP_COINS:
			return "League Coins";
		case GoodieCurrency.COLISEUM_COINS:
			return "Coliseum Coins";
		case GoodieCurrency.EVENT_COINS:
			return "Event Coins";
		default:
			return "???";
		}
	}
	public string humanCoin() {
		return HumanCoin(this.price, this.currency);
  }

  public static string FormatPrice(int price, GoodieCurrency currency = GoodieCurrency.HARD_COINS) {
    // Produces the currency's serialized form, a slash, then the price.
    return string.Format("{0}/{1}", Message.Serialize<GoodieCurrency>(currency), price);
  }

  public string formattedPrice {
    get { return FormatPrice(price, currency); }
  }

  static Goodie runeGoodie = null;
  /// <summary>
  /// setData sets this to the last offer listed for "rune_shop", or null if there is none;
  /// AddUserSpecificGoodies leaves it unchanged.
  /// </summary>
  public static Goodie RuneGoodie {
    get { return runeGoodie; }
  }

	static public List<Goodie> ForUIShopAsList = new List<Goodie>();
	static public Dictionary<string, Goodie> ForUIPopupAsDictionaryByCode = new Dictionary<string, Goodie>();
	static public List<Goodie> ForUIPvpShopAsList = new List<Goodie>();
	static public List<Goodie> ForUIColiseumShopAsList = new List<Goodie>();
	static public Dictionary<string, Goodie> ForUISpecialShopAsDictionaryByCode = new Dictionary<string, Goodie>();
	static public List<Goodie> ForUIBlackMarketShopAsList = new List<Goodie>();

	/// <summary>
	/// Uses an exact, case-sensitive match against the shops array; a null array means the offer
	/// appears in no shop.
	/// </summary>
	public bool appearsInShopUI(string shopUI) {
		return shops != null &&
			(Array.IndexOf<string>(shops, shopUI) != -1);
	}

	public static void setData(List<Goodie> goodies) {
		// Clearing before refilling keeps a repeated call from duplicating entries.
		List.Clear();
		ForUIShopAsList.Clear();
		ForUIPvpShopAsList.Clear();
		ForUIColiseumShopAsList.Clear();
		ForUIPopupAsDictionaryByCode.Clear();
		ForUISpecialShopAsDictionaryByCode.Clear();
        runeGoodie = null;
		
		foreach (Goodie c in goodies) {
			// A maxClientVersion of 0 or less means no limit; otherwise, for example, max 5 with
			// API version 6 is skipped.
			if(c.maxClientVersion > 0 && Message.ClientAPIVersion > c.maxClientVersion) {
				continue;
			}

			List.Add(c);
			if (c.appearsInShopUI("shop")) {
				ForUIShopAsList.Add(c);
			}
			if (c.appearsInShopUI("pvp_shop")) {
				ForUIPvpShopAsList.Add(c);
			}
			if (c.appearsInShopUI("coliseum_shop")) {
				ForUIColiseumShopAsList.Add(c);
			}
			if (c.appearsInShopUI("popup")) {
				// Dictionary.Add throws if two offers in the same dictionary share a code.
				ForUIPopupAsDictionaryByCode.Add(c.code, c);
			}
			if (c.appearsInShopUI("special_shop")) {
				ForUISpecialShopAsDictionaryByCode.Add(c.code, c);
			}
            if (c.appearsInShopUI("rune_shop")) {
                runeGoodie = c;
            }
		}
	}

	public static void RemoveAllUserSpecificGoodies() {
		// The lists are filtered in place, but the dictionaries are rebuilt as new objects, so a
		// reference held to an old dictionary still contains the removed entries.
		List.RemoveAll(n => n.userSpecific);
		ForUIShopAsList.RemoveAll(n => n.userSpecific);
		ForUIPvpShopAsList.RemoveAll(n => n.userSpecific);
		ForUIColiseumShopAsList.RemoveAll(n => n.userSpecific);
		ForUIPopupAsDictionaryByCode = ForUIPopupAsDictionaryByCode.Where(n => !n.Value.userSpecific).ToDictionary(x => x.Key, v => v.Value);
		ForUISpecialShopAsDictionaryByCode = ForUISpecialShopAsDictionaryByCode.Where(n => !n.Value.userSpecific).ToDictionary(x => x.Key, v => v.Value);
	}

	public static void AddUserSpecificGoodies(List<Goodie> goodies) {
		foreach (Goodie c in goodies) {
			// Marks each added offer so RemoveAllUserSpecificGoodies can strip it later; unlike
			// setData, no version check or rune_shop handling happens here.
			c.userSpecific = true;
			Goodie.List.Add(c);
			if (c.appearsInShopUI("shop")) {
				Goodie.ForUIShopAsList.Add(c);
			}
			if (c.appearsInShopUI("pvp_shop")) {
				Goodie.ForUIPvpShopAsList.Add(c);
			}
			if (c.appearsInShopUI("coliseum_shop")) {
				Goodie.ForUIColiseumShopAsList.Add(c);
			}
			if (c.appearsInShopUI("popup")) {
				Goodie.ForUIPopupAsDictionaryByCode.Add(c.code, c);
			}
			if (c.appearsInShopUI("special_shop")) {
				Goodie.ForUISpecialShopAsDictionaryByCode.Add(c.code, c);
			}
		}
		// Only the main shop list is re-sorted by position after the merge; List.Sort is not
		// stable, so offers with equal positions can change order.
		Goodie.ForUIShopAsList.Sort(delegate(Goodie a, Goodie b) {
			return a.position.CompareTo(b.position);
		});
	}

	/// <summary>
	/// Returns the count the player owns, as text. Fixed ball codes map to ball item types; for
	/// other codes, item's prefix selects creature, rune, potion or dust counting. A null code,
	/// null item, unparseable id or unknown prefix gives null.
	/// </summary>
	public string GetUsage() {
		switch (this.code) {
		case "midas_hand":
			return this.description;
		case "master_ball":
		case "special_shop_pack_ball_M":
			int mBallCount = Player.ItemCount(Item.Type.BALL_M);
			return mBallCount.ToString();
		case "air_ball":
			int aBallCount = Player.ItemCount(Item.Type.BALL_A);
			return aBallCount.ToString();
		case "earth_ball":
			int eBallCount = Player.ItemCount(Item.Type.BALL_E);
			return eBallCount.ToString();
		case "fire_ball":
			int fBallCount = Player.ItemCount(Item.Type.BALL_F);
			return fBallCount.ToString();
		case "water_ball":
			int wBallCount = Player.ItemCount(Item.Type.BALL_W);
			return wBallCount.ToString();
    case "darkness_ball":
      int dBallCount = Player.ItemCount(Item.Type.BALL_D);
      return dBallCount.ToString();
		case null:
			return null;
		default:
			if (this.item == null) {
				return null;
			}
			if (this.item.StartsWith("zomon/")) {
				string zomonIdStr = this.item.Substring(6);
				int zomonId;
				if (int.TryParse(zomonIdStr, out zomonId)) {
					return Player.CreatureCount(zomonId).ToString();
				} else {
					return null;
				}
			} else if (this.item.StartsWith("rune/")) {
				string runeIdStr = this.item.Substring(5);
				int runeId;
				if (int.TryParse(runeIdStr, out runeId)) {
					int runeCount = Player.RuneCount(runeId);
					if (runeCount > 0) {
						int engravedRuneCount = Player.EngravedRuneCount(runeId);
						if (engravedRuneCount > 0) {
							// Example: 3 runes with 1 engraved gives "3 (1 engraved)"; with none
							// engraved, the result is just "3".
							return String.Format("{0} ({1} engraved)", runeCount, engravedRuneCount);
						}
					}
					return runeCount.ToString();
				} else {
					return null;
				}				
			} else if (this.item.StartsWith("potion/")) {
				string itemCodeStr = this.item.Substring(7);
				return Player.ItemCount(Item.GetTypeByCode(itemCodeStr)).ToString();
			} else if (this.item.StartsWith("dust/")) {
				string itemCodeStr = this.item.Substring(5);
				return Player.ItemCount(Item.GetTypeByCode(itemCodeStr)).ToString();
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// Only the five elemental types are mapped, and the lookup goes through the popup dictionary,
	/// so a ball offer not listed there gives null.
	/// </summary>
	public static Goodie GetByBallTypeFor(Creature.Type type) {
		string itemCode = null;
		switch (type) {
		case Creature.Type.AIR:
			itemCode = "air_ball";
			break;
		case Creature.Type.DARKNESS:
			itemCode = "darkness_ball";
			break;
		case Creature.Type.EARTH:
			itemCode = "earth_ball";
			break;
		case Creature.Type.FIRE:
			itemCode = "fire_ball";
			break;
		case Creature.Type.WATER:
			itemCode = "water_ball";
			break;
		}
		Goodie g;
		Goodie.ForUIPopupAsDictionaryByCode.TryGetValue(itemCode, out g);
		return g;
	}
}
