/*
 * Represents one owned creature with its stats, level and evolution progress. Its species is
 * resolved on first use from Creature.byId, and its engraved runes from the player's rune
 * inventory. GainXp advances the level and the xp still needed using the ZomonXp table.
 */
using System;
using UnityEngine;

public class CreatureInstance
{
	public long id;
	public int zomonId;
	public int level;
	public int levelLimit;
	public int teamCost;
	public int health;
	public int attack;
	public int defense;
	public int critical;
	public int evade;
	public int sellPrice;
	public int skillBar;
	public int nextLevelPrice;
	public int maxLevelPrice;
	public int currentLevelExpended;
	public DateTime createdAt;
	public DateTime updatedAt;
	public int evolution;
	public int evolutionZomonCount;
	public int nextEvolutionPrice;
	public int currentHealth = -1;

	public CreatureInstance()
	{
	}

	public override string ToString()
	{
		return String.Format("{0} level {1} [HP{2} ATK{3} DEF{4} CRI{5} EVA{6}] ", Creature.byId.ContainsKey(this.zomonId) ? Creature.byId[this.zomonId].name : "[Invalid zomon " + this.zomonId + "]", this.level, this.health, this.attack, this.defense, this.critical, this.evade);
	}

	public CreatureInstance Copy()
	{
		// Shallow copy: the cached Creature and the engraved rune array are shared with the
		// original.
		return (CreatureInstance) MemberwiseClone();
	}

	/// <summary>
	/// nextLevelPrice is the xp still needed for the next level. Example: at level 3 with limit 10
	/// and nextLevelPrice 50, gaining 70 spends 50 and levels to 4. It then loads the next price
	/// from ZomonXp.byLevel[5] and spends the remaining 20 against it. Xp left over at the level
	/// limit is dropped.
	/// </summary>
	public void GainXp(int xp)
	{
		var xpAmount = xp;
		while (xpAmount > 0 && level < levelLimit)
		{
			var levelAmount = Mathf.Min(nextLevelPrice, xpAmount);
			currentLevelExpended += levelAmount;
			nextLevelPrice -= levelAmount;
			xpAmount -= levelAmount;
			if (xpAmount > 0 || nextLevelPrice == 0)
			{
				level++;
				currentLevelExpended = 0;
				if (level == levelLimit)
				{
					xpAmount = 0;
					nextLevelPrice = 0;
				}
				else
				{
					var xpForLevel = ZomonXp.byLevel [level + 1];
					nextLevelPrice = xpForLevel.xp;
				}
			}
		}
	}

	private Creature m_creature;
	public Creature Creature
	{
		get
		{
			// A failed lookup leaves the field null and is retried on the next read; once
			// resolved, a changed zomonId is not picked up.
			if (m_creature == null)
			{
				Creature.byId.TryGetValue(zomonId, out m_creature);
			}
			return m_creature;
		}
	}

	public int requiredEvolutionZomonCount
	{
		get
		{
			if (Creature == null || Creature.zomonsToEvolve.Length <= evolution)
			{
				return 0;
			}
			return Creature.zomonsToEvolve [evolution];
		}
	}

	private RuneInstance[] m_engravedRunes;
	public RuneInstance[] EngravedRunes
	{
		get
		{
			if (m_engravedRunes == null)
			{
				m_engravedRunes = new RuneInstance[ 4 ];
				foreach (var runeInstance in Player.RuneInventory.Values)
				{
					if ((runeInstance.zomonInstanceId == id) && (id != 0))
					{
						// zomonSlot is 1-based and must be 1 to 4; an id of 0 never matches here.
						m_engravedRunes [ runeInstance.zomonSlot - 1 ] = runeInstance;
					}
				}
			}
			return m_engravedRunes;
		}
		set
		{
			m_engravedRunes = value;
		}
	}

	public void CheckEngravedRunes(User.Inventory inventory)
	{
		m_engravedRunes = new RuneInstance[ 4 ];
		foreach (var runeInstance in inventory.RuneInstances)
		{
			if (runeInstance.zomonInstanceId == id)
			{
				m_engravedRunes[ runeInstance.zomonSlot - 1 ] = runeInstance;
			}
		}
	}

	/// <summary>
	/// True only when every slot holds a rune whose data exists and has reached maxEvolve; an empty
	/// slot gives false.
	/// </summary>
	public bool AreAllRunesSuper()
	{
		bool anyMatches = true;
		foreach (var rune in EngravedRunes)
		{
			Rune runeData = null;
			if ((rune != null)
				&& (runeData = rune.rune) != null
				&& (runeData.evolution == runeData.maxEvolve)
			)
			{
				continue;
			}
			anyMatches = false;
			break;
		}
		return anyMatches;
	}
}
