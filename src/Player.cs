/*
 * Holds the player's client state as static members shared across the game: balances, levels, PVP
 * standing, inventories keyed by instance id or code, and a bitmask of alert flags. Two coin
 * balances raise OnBalanceUpdated only when their value changes. The VIPLevel property falls back
 * step by step when the current level is missing. Helper methods count inventory entries, derive
 * stars and sizes from a rank, build reward lists from rank tables, and drop a creature's runes
 * when the creature is removed.
 */
using System;
using System.Collections.Generic;

public class Player
{
	public static string Name = "Player";
	public static long ID = 0;
	public static string SearchCode = "000000";
	public static int Level = 1;
	public static int Energy = 100;
	public static int EnergyMax = 100;
	public static int NextLevelXP = 100;
	public static int XP = 0;
	public static int SoftCoins = 5000;
	public static int PalCoins = 0;
	public static int HardCoins = 0;
	public static int VIP = 0;
	public static int Alerts = 0;
	public static int Settings = 0;
	public static bool InTutorial = false;
	public static int MaxTeamCost = 100;
	public static int TeamDiceSlots = 2;
	public static int MaxAllies = 10;
	public static int MaxZomons = 50;
	public static int PVPRank = 0;
	public static int PVPLegendRank = 0;
	public static int PVPRankStars = 0;
	public static int PVPEnergy = 0;
	public static int PVPEnergyMax = 5;
	public static DateTime? Maintenance = null;
	public static int JewelsPurchased = 0;

	public static int IMMaxMessagesPerConversation = 50;
	public static List<MailboxMessage> MailboxMessages = new List<MailboxMessage>();

	/// <summary>
	/// Five team slots; GetFirstNonEquippedCreatureID reads members 0 to 3 of every slot, so all
	/// five must be non-null before it runs.
	/// </summary>
	public static Team[] Teams = new Team[5];
	public static Dictionary<int,int> DungeonScores = new Dictionary<int,int>();
	/// <summary>
	/// Keyed by creature instance id, the same value that RuneInstance.zomonInstanceId is compared
	/// against.
	/// </summary>
	public static Dictionary<long,CreatureInstance> Inventory = new Dictionary<long, CreatureInstance>();
	public static Dictionary<long,RuneInstance> RuneInventory = new Dictionary<long,RuneInstance>();
	public static Dictionary<string,DiceInstance> DiceInventory = new Dictionary<string, DiceInstance>();
	/// <summary>
	/// Keyed by the serialized item code, since ItemCount looks entries up with
	/// Message.Serialize(type).
	/// </summary>
	public static Dictionary<string, ItemInstance> ItemInventory = new Dictionary<string, ItemInstance>();
	public static List<User> Friends = new List<User>();
	public static List<User> Allies = new List<User>();
	public static List<User> AllyRequests = new List<User>();
	public static List<User> Opponents = new List<User>();
	public static SpecialShop SpecialShop = null;

	/// <summary>
	/// Together with the PreviousLevel* fields below, this is a snapshot written by
	/// StorePreviousLevelData, so earlier values can be compared with the current ones.
	/// </summary>
	public static int PreviousLevel = 0;

	public delegate void BalaceUpdate(Goodie.GoodieCurrency currency, int newAmount);
	public static event BalaceUpdate OnBalanceUpdated;

	public static string PVPSeasonName;
	public static string PVPSeasonType;
	public static DateTime PVPSeasonExpirationTime;
	public static DateTime PVPEnergyRefillTime;
	public static DateTime PVPEnergyFullRefillTime;

	/// <summary>
	/// Looks up the row for VIP. If it is missing, this logs an error and tries level 0, then the
	/// first listed row, then builds a hard-coded default row, so the getter never returns null.
	/// </summary>
	public static VIPLevel VIPLevel
	{
		get
		{
			VIPLevel result;
			if (VIPLevel.byLevel.TryGetValue(VIP, out result))
				return result;
			UnityEngine.Debug.LogError("Player VIP level " + VIP + " is not in table");
			if (VIPLevel.byLevel.TryGetValue(0, out result))
				return result;
			if (VIPLevel.List.Count > 0)
				return VIPLevel.List[0];
			UnityEngine.Debug.LogError("Player VIP level is empty");
			return new VIPLevel() { captureBallChance = 0.04f, pvpCooldown = 20, eventCooldown = 170, freeGachaCooldown = 1 * 24 * 60 };
		}
	}

	public static DateTime coliseumShopResetDate;
	public static DateTime pvpShopResetDate;

	public static bool coliseumShopExpired;
	public static bool pvpShopExpired;
	
	private static int pvpCoins;
	/// <summary>
	/// Assigning an equal value does nothing. A different value is stored before the event fires,
	/// so handlers that read PVPCoins already see the new amount.
	/// </summary>
	public static int PVPCoins
	{
		get
		{
			return pvpCoins;
		}
		set
		{
			if (pvpCoins != value)
			{
				pvpCoins = value;
				if (OnBalanceUpdated != null)
					OnBalanceUpdated(Goodie.GoodieCurrency.PVP_COINS, pvpCoins);
			}
		}
	}

	private static int coliseumCoins;
	/// <summary>
	/// Same rule as PVPCoins: the event fires only on a real change, after the new value is stored.
	/// </summary>
	public static int ColiseumCoins
	{
		get
		{
			return coliseumCoins;
		}
		set
		{
			if (coliseumCoins != value)
			{
				coliseumCoins = value;
				if (OnBalanceUpdated != null)
					OnBalanceUpdated(Goodie.GoodieCurrency.COLISEUM_COINS, coliseumCoins);
			}
		}
	}

	/// <summary>
	/// Each member is a separate bit of Alerts, so several can be active at once; for example,
	/// Alerts of 33 holds ALERT_GACHA_EVENT and ALERT_MAILBOX.
	/// </summary>
	public enum Flag
	{
		ALERT_GACHA_EVENT = (1 << 0),
		ALERT_DAILY_REWARDS = (1 << 1),
		ALERT_PVP_REWARDS = (1 << 2),
		ALERT_GIFTS = (1 << 3),
		ALERT_FRIEND_REQUESTS = (1 << 4),
		ALERT_MAILBOX = (1 << 5),
		ALERT_DAILY_MISSIONS = (1 << 6),
		ALERT_SPECIAL_SHOP = (1 << 7),
		FLAG_SHOW_MAILBOX = (1 << 8),
		ALERT_GACHA_PAL = (1 << 9),
		ALERT_GACHA_SPECIAL = (1 << 10),
		DISABLE_BUY_NEXT_EVOLUTION = (1 << 11),
		ALERT_IM = (1 << 12)
	}

	public static int PreviousLevelEnergyMax;
	public static int PreviousLevelMaxTeamCost;
	public static int PreviousLevelMaxAllies;

	/// <summary>
	/// Runes engraved on the creature are removed along with it. Their ids are gathered first
	/// because removing entries from RuneInventory while enumerating it throws. An unknown id
	/// leaves Inventory unchanged.
	/// </summary>
	public static void RemoveCreatureInstance(long id)
	{
		List<long> runesIdToRemove = null;
		
		foreach (RuneInstance rune in RuneInventory.Values)
		{
			if (rune.zomonInstanceId == id)
			{
				if (runesIdToRemove == null) runesIdToRemove = new List<long>();
				runesIdToRemove.Add(rune.id);
			}
		}
		
		if (runesIdToRemove != null)
		{
			foreach (long runeId in runesIdToRemove)
			{
				RuneInventory.Remove(runeId);
			}
		}
		
		if (Inventory.ContainsKey(id))
			Inventory.Remove(id);
	}

	public static int ItemCount(Item.Type type)
	{
		ItemInstance item;
		if (ItemInventory.TryGetValue(Message.Serialize(type), out item))
			return item.count;
		return 0;
	}

	/// <summary>
	/// Sums count over every instance with that code, so stacks of 3 and 2 give 5.
	/// </summary>
	public static int DiceCount(string code)
	{
		int count = 0;
		foreach (DiceInstance dice in DiceInventory.Values)
			if (dice.diceCode == code)
				count += dice.count;
		return count;
	}

	/// <summary>
	/// Each creature instance is one entry, so this counts entries rather than adding up a count
	/// field.
	/// </summary>
	public static int CreatureCount(int zomonId)
	{
		int count = 0;
		foreach (CreatureInstance creature in Inventory.Values)
			if (creature.zomonId == zomonId)
				++count;
		return count;
	}

	public static int RuneCount(long runeId)
	{
		int count = 0;
		foreach (RuneInstance rune in RuneInventory.Values)
			if (rune.runeId == runeId)
				++count;
		return count;
	}

	/// <summary>
	/// A rune counts as engraved when its zomonInstanceId is positive.
	/// </summary>
	public static int EngravedRuneCount(int runeId)
	{
		int count = 0;
		foreach (RuneInstance rune in RuneInventory.Values)
			if (rune.runeId == runeId && rune.zomonInstanceId > 0)
				++count;
		return count;
	}

	/// <summary>
	/// Ranks 1 to 3 give 6 stars, 4 to 7 give 5, 8 to 11 give 4, and 12 or more give 3; zero or
	/// negative ranks give 0.
	/// </summary>
	public static int StarsForRank(int rank)
	{
		if (rank >= 1 && rank <= 3) return 6;
		if (rank >= 4 && rank <= 7) return 5;
		if (rank >= 8 && rank <= 11) return 4;
		if (rank >= 12) return 3;
		return 0;
	}

	/// <summary>
	/// Uses the same bands as StarsForRank, shrinking in thirds. Any rank up to 3, including zero
	/// or negative, gives 1, and 12 or more gives 0.
	/// </summary>
	public static float SizeForRank(int rank)
	{
		if (rank <= 3) return 1f;
		if (rank >= 4 && rank <= 7) return 2f/3f;
		if (rank >= 8 && rank <= 11) return 1f/3f;
		return 0f;
	}

	/// <summary>
	/// A PVPRank of 0 selects the legend table, matched on PVPLegendRank; any other rank uses the
	/// ladder table. The first entry whose inclusive range holds the rank wins. If none matches,
	/// this logs an error and returns null.
	/// </summary>
	public static List<Prize> GetDailyRewards()
	{
		bool isInLeaderboard = (Player.PVPRank == 0);

		List<Prize> rewardsList = null;

		if (!isInLeaderboard)
		{
			foreach (RankRewards.Entry rr in RankRewards.ladderDaily)
			{
				if (rr.rankInitial <= Player.PVPRank && rr.rankFinal >= Player.PVPRank)
				{
					rewardsList = GetRewardsList(rr);
					break;
				}
			}
			if (rewardsList == null)
				UnityEngine.Debug.LogError("Rewards table contains no reward for rank " + Player.PVPRank);
		}
		else
		{
			foreach (RankRewards.Entry rr in RankRewards.legendDaily)
			{
				if (rr.rankInitial <= Player.PVPLegendRank && rr.rankFinal >= Player.PVPLegendRank)
				{
					rewardsList = GetRewardsList(rr);
					break;
				}
			}
			if (rewardsList == null)
				UnityEngine.Debug.LogError("Rewards table contains no reward for legend rank " + Player.PVPLegendRank);
		}

		return rewardsList;
	}
	
	/// <summary>
	/// Each coin prize is inserted at the front, so the final order is pvp, hard, soft, then the
	/// other rewards. For example, pvp 10 and soft 100 give pvp_coins/10, soft_coins/100, then the
	/// rest. Zero amounts are skipped, and the entry's own array is not modified.
	/// </summary>
	public static List<Prize> GetRewardsList(RankRewards.Entry entry)
	{
		List<Prize> list = (entry.otherRewards == null) ? new List<Prize>() : new List<Prize>(entry.otherRewards);

		if (entry.softCoins > 0)
			list.Insert(0, new Prize("soft_coins/" + entry.softCoins));
		if (entry.hardCoins > 0)
			list.Insert(0, new Prize("hard_coins/" + entry.hardCoins));
		if (entry.pvpCoins > 0)
			list.Insert(0, new Prize("pvp_coins/" + entry.pvpCoins));

		return list;
	}
	
	/// <summary>
	/// Same front-insertion scheme with no PVP coin prize: hard coins first, then soft, then the
	/// listed rewards.
	/// </summary>
	public static List<Prize> GetRewardsList(EventRankRewards.Entry entry)
	{
		List<Prize> list = (entry.rewards == null) ? new List<Prize>() : new List<Prize>(entry.rewards);

		if (entry.softCoins > 0)
			list.Insert(0, new Prize("soft_coins/" + entry.softCoins));
		if (entry.hardCoins > 0)
			list.Insert(0, new Prize("hard_coins/" + entry.hardCoins));

		return list;
	}

	public static void StorePreviousLevelData()
	{
		PreviousLevel = Level;
		PreviousLevelMaxAllies = MaxAllies;
		PreviousLevelEnergyMax = EnergyMax;
		PreviousLevelMaxTeamCost = MaxTeamCost;
	}

	/// <summary>
	/// True when any bit of the flag is set in Alerts; SetFlagActive below only sets bits and never
	/// clears them.
	/// </summary>
	public static bool IsFlagActive(Flag flag)
	{
		return ((Alerts & (int)flag) != 0);
	}

	public static void SetFlagActive(Flag flag)
	{
		Alerts = Alerts | (int)flag;
	}

	public static System.Boolean IsSettingActive(Settings.Remote setting)
	{
		return (Settings & (int)setting) != 0;
	}

	/// <summary>
	/// Returns the unequipped creature with the lowest teamCost, keeping the first one seen on
	/// ties. Returns -1 if the inventory is empty or every creature sits in a team.
	/// </summary>
	public static long GetFirstNonEquippedCreatureID()
	{
		CreatureInstance weakestCreature = null;
		foreach (CreatureInstance creature in Player.Inventory.Values)
		{
			bool equipped = false;
			for (int i = 0; i < 5; ++i)
			{
				for (int x = 0; x < 4; ++x)
				{
					if (Player.Teams[i].members[x] == creature.id)
					{
						equipped = true;
					}
				}
			}
			
			if (!equipped)
			{
				if (weakestCreature == null || weakestCreature.teamCost > creature.teamCost)
				{
					weakestCreature = creature;
				}
			}
		}
		
		return (weakestCreature == null ? -1 : weakestCreature.id);
	}
}
