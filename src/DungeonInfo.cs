/*
 * Carries the server's state for the dungeon run in progress: board progress, loot, rewards and
 * the current battle's dice, rolls and teams. Its helpers turn stored zomon ids into Creature
 * objects through Creature.byId, logging an error rather than throwing when an id is unknown.
 * FillTeamHealth writes server-sent health values into the player team's creature stats. Prizes
 * parses loot on first read and caches the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonInfo
{
	#region Fields from API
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

	public enum BattleType
	{
		NONE,
		SOLO,
		PVP,
		COLISEUM,
		EVENT
	}

	public int dungeonId;
	public int energy;
	public int boards;
	public int[] zomonIds;
	public int bossZomonId;
	public int[] bossZomonIds;
	public int semiBossZomonId;
	public int[] revealedZomonIds;
	public string[] loot;
	public string name;
	public Type firstType;
	public Type secondType;
	public string description;
	public int? completionLevel;
	public int? previousCompletionLevel;
	public int? level;
	public int xp;
	public int bonusXP;
	public int bonusSoftCoins;
	public int bonusPalCoins;
	public bool bossWasCaptured;
	public bool semiBossWasCaptured;
	public int lastCapturedZomonId;
	public int currentBoard;
	public User helper;
	public int collectedCoins;
	public int collectedPalCoins;
	public int collectedEventCoins;
	public int collectedEventPoints;
	public bool battleActive;
	public BattleType battleType;
	public DungeonBoard.Block battleBlock;
	public bool battleWon;
	public bool battleIsBoss;
	public bool battleIsSemiBoss;
	public Prize battlePrize;
	public bool battleCoinToss;
	public bool battleCoinTossWinner;
	public int battleEventId;
	public bool battleIsEventBoss;
	public int enemyDiceCount;
	public int playerDiceCount;
	public int playerRevivalCount;
	public SourceZomon playerRevivalSource;
	public int enemyRevivalCount;
	public SourceZomon enemyRevivalSource;
	public Dice[] dice;
	public Dice.Type[] roll;
	public bool[] critical;
	public int[] evade;
	public int[] rollSkillBars;
	public int[] targets;
	public BattleTeam playerTeamAfterAttack;
	public BattleTeam enemyTeamAfterRoll;
	/// <summary>
	/// Sized for five slots, the same count FillTeamHealth walks over playerTeam.
	/// </summary>
	public bool[] playerActivableSkill = new bool[5];
	public bool[] playerActivableSkillAfterAttack = new bool[5];
	public bool[] enemyActivableSkill = new bool[5];
	public bool[] enemyActivableSkillAfterAttack = new bool[5];
	public List<Prize> collectedPrizes = new List<Prize>();
	public BattleTeam playerTeam = new BattleTeam("PLAYER");
	public BattleTeam enemyTeam = new BattleTeam("ENEMY");
	#endregion

	/// <summary>
	/// Keys of d are zomon ids as strings and values must be boxed longs, as the (int)(long)
	/// unboxing requires; a value of another boxed type throws InvalidCastException. Every slot
	/// whose zomonId matches takes the health, so repeated copies of one zomon all update. Example:
	/// {"42": 17L} sets currentHealth to 17 on each slot holding zomon 42.
	/// </summary>
	public void FillTeamHealth(Dictionary<string, object> d)
	{
		if (playerTeam == null) {
			return;
		}
		foreach(KeyValuePair<string, object> kv in d) {
			int id;
			if (int.TryParse(kv.Key, out id)) {
				bool idFound = false;
				for (int i = 0; i < 5; i++)
				{
					BattleTeam.CreatureStats s = playerTeam.GetCreatureStats(i);
					if (s != null && s.creature != null && s.zomonId == id)
					{
						s.currentHealth = (int)(long)kv.Value;
						idFound = true;
					}
				}
				// An id that matches no slot logs the team contents as "name-idN" entries so the
				// server and client teams can be compared, then continues with the next key.
				if (!idFound)
				{
					string clientZomons = "";
					for (int i = 0; i < 5; i++)
					{
						BattleTeam.CreatureStats s = playerTeam.GetCreatureStats(i);
						if (s != null && s.creature != null)
						{
							clientZomons += s.creature.name + "-id" + s.zomonId + " ";
						}
					}
					Debug.LogError("Unable to fill health: Zomon id " + id + " not in team: " + clientZomons);
				}
			} else {
				Debug.LogError("Invalid zomon id: " + kv.Key);
			}
		}
	}

	/// <summary>
	/// Falls back to 1 when bossZomonIds is null or empty, covering the single bossZomonId layout;
	/// for example, [5, 9] gives 2.
	/// </summary>
	public int BossCount() {
		if(bossZomonIds != null && bossZomonIds.Length > 0) {
			return bossZomonIds.Length;
		} else {
			return 1;
		}
	}

	public List<Creature> Bosses {
		get {
			// Ids missing from Creature.byId are skipped, so the list can be shorter than
			// BossCount() or even empty.
			List<Creature> creatures = new List<Creature>(BossCount());
			for(int i = 0; i < BossCount(); i++) {
				Creature c = Boss(i);
				if(c != null) {
					creatures.Add(c);
				}
			}
			return creatures;
		}
	}

	public Creature Boss(int index = 0) {
		Creature boss = null;
		// The array takes precedence; bossZomonId is consulted only for index 0 when the array is
		// null or empty, and a zero there yields null.
		if(bossZomonIds != null && bossZomonIds.Length > index) {
			Creature.byId.TryGetValue(bossZomonIds[index], out boss);
		} else if(index == 0 && bossZomonId != 0) {
			// Support for older servers
			Creature.byId.TryGetValue(bossZomonId, out boss);
		}
		return boss;
	}

	public Creature SemiBoss {
		get {
			Creature creature = null;
			// An id of 0 means no semi-boss and returns null silently; a nonzero unknown id also
			// returns null but logs an error.
			Creature.byId.TryGetValue(semiBossZomonId, out creature);
			if(creature == null && semiBossZomonId != 0) {
				Debug.LogError("Invalid dungeon info: Semiboss creature " + bossZomonId +
				               " in revealed zomons list has unknown id " + semiBossZomonId);
			}
			return creature;
		}
	}

	public List<Creature> RevealedCreatures {
		get {
			// Requires revealedZomonIds to be set; unknown ids are logged and left out of the
			// result.
			List<Creature> creatures = new List<Creature>(revealedZomonIds.Length);
			foreach (int z in revealedZomonIds) {
				Creature creature = null;
				if(Creature.byId.TryGetValue(z, out creature)) {
					creatures.Add(creature);
				} else {
					Debug.LogError("Invalid dungeon info: Creature " + z + " in revealed zomons list has unknown id " + z);
				}
			}
			return creatures;
		}
	}

  private List<Prize> m_prizes;
	public List<Prize> Prizes {
		get {
			// Built from loot only on first read, which needs loot to be non-null. Later changes
			// to loot are not reflected unless the setter replaces m_prizes or resets it to null.
			if (m_prizes == null) {
        m_prizes = new List<Prize>();
				foreach (string s in loot) {
					Prize p = new Prize(s);
					m_prizes.Add(p);
				}
			}
			return m_prizes;
		}
    set { m_prizes = value; }
	}
}
