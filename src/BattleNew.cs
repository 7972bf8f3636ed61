/*
 * Keeps each battle side's five creature slots as parallel per-slot stat arrays, plus a cache of
 * CreatureStats objects that is built on first read. The cache resolves each slot's Creature from
 * the global Creature.byId table or, for older data, from the player's inventory. BattleStatus
 * pairs two such teams with the step type and skill info of one battle step. Teams are filled from
 * another team or from parsed JSON through CopyStatsFrom, which diffs and logs changed stats under
 * the team's debug name and then drops the cache so the next read rebuilds it. SetCreatureStats
 * goes the other way, writing an edited cache entry's combat stats back into the arrays.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// One snapshot of a battle step: both teams plus the kind of step that produced it.
/// </summary>
public class BattleStatus
{
	public BattleTeam playerTeam;
	public BattleTeam enemyTeam;
   
	public enum StepType
	{
		ATTACK,
		SKILL,
		INITIAL,
		DEACTIVATION
	}
	public StepType stepType;
	public SkillInfo skillInfo; // info on skill performed

	/// <summary>
	/// playerTeam and enemyTeam must be set for this to print; a null skillInfo prints as not
	/// present.
	/// </summary>
	public override string ToString()
	{
		return "BattleStatus block [" + stepType + "]: \nSkill info: " + (skillInfo == null ? "not present" : skillInfo.ToString()) + "\nPlayer team: " + playerTeam.ToString() + ", \nEnemy team: " + enemyTeam.ToString();
	}
}

/// <summary>
/// Slots 0 to 4 index every per-slot array; only slots 1 to 3 are counted by MinionCount and
/// MinionPosition.
/// </summary>
public class BattleTeam
{
	/// <summary>
	/// Label used in change logs. A null value skips the diff branches in CopyStatsFrom and
	/// SetCreatureStats, and UNASSIGNED marks a team built with the parameterless constructor.
	/// </summary>
	private string debugName;
	// All monsters and their attributes at every moment
	public long[] zomonInstances = new long[5];
	public int[] zomons = new int[5];
	public int[] attack = new int[5];
	public int[] defense = new int[5];
	public int[] critical = new int[5];
	public int[] evade = new int[5];
	public int[] currentHealth = new int[5];
	public int[] maxHealth = new int[5];
	public int[] currentSkillBar = new int[5];
	public int[] maxSkillBar = new int[5];
	public int[] evolutions = new int[5];
	public int[] levels = new int[5];
	public int[] levelLimits = new int[5];
	public int[] teamCosts = new int[5];
	/// <summary>
	/// Each slot's rune id array may be null; CopyStatsFrom leaves this array as it is, and
	/// ColiseumPlayerTeam turns it into RuneInstance objects.
	/// </summary>
	public int[][] engravedRunes = new int[5][];

	/// <summary>
	/// Has six entries, unlike the five-slot arrays; CopyDamageReductionFrom compares and copies
	/// all six.
	/// </summary>
	public int[] damageReduction = new int[6];
	/// <summary>
	/// Starts at 100 for every slot; it is copied per slot by CopyStatsFrom and carried into
	/// CreatureStats.damageMultiplier.
	/// </summary>
	public int[] damageMultiplier = new int[] { 100, 100, 100, 100, 100 };

	/// <summary>
	/// Null until first read and reset to null by CopyStatsFrom; entries stay null for slots
	/// without a resolvable creature. Writing the public arrays directly does not refresh a cache
	/// that is already built.
	/// </summary>
	private CreatureStats[] m_creatureStats;

	/// <summary>
	/// Object view of one slot: skillBar mirrors currentSkillBar and zomonId mirrors
	/// zomonInstances.
	/// </summary>
	public class CreatureStats
	{
		public Creature creature;
		public int attack;
		public int defense;
		public int evade;
		public int critical;
		public int currentHealth;
		public int maxHealth;
		public int skillBar;
		public int maxSkillBar;
		public int evolution;
		public int level;
		public int levelLimit;
		public int teamCost;
		public long zomonId;
		public int damageMultiplier;
	}

	public BattleTeam()
	{
		this.debugName = "UNASSIGNED";
	}

	public BattleTeam(string debugName)
	{
		this.debugName = debugName;
	}

	/// <summary>
	/// Builds a throwaway team from the JSON with Message.BuildObject, then copies its stats and
	/// damage reduction in. debugName is still null during the copy, so no change log is written;
	/// it is set last.
	/// </summary>
	public BattleTeam(string debugName, Dictionary<string, object> json)
	{
		BattleTeam teamFromJson = Message.BuildObject<BattleTeam>(json);
		this.CopyStatsFrom(teamFromJson);
		this.CopyDamageReductionFrom(teamFromJson);
		this.debugName = debugName;
	}

	/// <summary>
	/// A source still labelled UNASSIGNED triggers a warning and leaves this team's debugName null.
	/// </summary>
	public BattleTeam(BattleTeam b)
	{
		this.CopyStatsFrom(b);
		if (b.debugName == "UNASSIGNED")
		{
			Debug.LogWarning("A battle team in memory was replaced at some point by one straight from a JSON");
		}
		else
		{
			this.debugName = b.debugName;
		}
		this.damageReduction[5] = b.damageReduction[5];
	}

	/// <summary>
	/// Counts occupied slots 1 to 3 only, so slots 0 and 4 are never included; reading it builds
	/// the cache.
	/// </summary>
	public int MinionCount
	{
		get
		{
			int c = 0;
			for (int i = 0; i < 3; i++)
			{
				if (this[i + 1] != null)
				{
					c++;
				}
			}
			return c;
		}
	}

	/// <summary>
	/// Returns where the minion sits among the occupied slots 1 to 3, scaled 0 to 1. x counts the
	/// occupied slots before it, c counts all occupied ones, and the result is x / (c - 1). With
	/// all three occupied, minion 2 gives 1 / 2 = 0.5 and minion 3 gives 2 / 2 = 1; with one minion
	/// or none the result is 0.
	/// </summary>
	public float MinionPosition(int minion)
	{
		int c = 0;
		int x = 0;
		for (int i = 1; i <= 3; i++)
		{
			if (this[i] != null)
			{
				c++;
			}
			if (i < minion && this[i] != null)
			{
				x++;
			}
		}
		return c > 1 ? ((float)x / (c - 1)) : 0;
	}

	/// <summary>
	/// Reads go through the cache; writes go through SetCreatureStats, which also updates the
	/// arrays.
	/// </summary>
	public CreatureStats this[int index]
	{
		get { return GetCreatureStats(index); }
		set { SetCreatureStats(index, value); }
	}

	/// <summary>
	/// Forces the cache to be built and returns that same array, so callers share it and see null
	/// for empty slots.
	/// </summary>
	public CreatureStats[] Creatures
	{
		get
		{
			if (m_creatureStats == null)
			{
				GetCreatureStats(0);
			}
			return m_creatureStats;
		}
	}

	/// <summary>
	/// Builds the cache on the first call, then returns the cached entry; an index of 5 or more
	/// logs an error and returns null.
	/// </summary>
	public CreatureStats GetCreatureStats(int index)
	{
		if (m_creatureStats == null)
		{
			m_creatureStats = new CreatureStats[5];
			for (int i = 0; i < 5; i++)
			{
				CreatureStats stats = new CreatureStats();
				// Each length check lets an array shorter than five leave that stat at zero.
				if (attack.Length > i)
				{
					stats.attack = attack[i];
				}
				if (defense.Length > i)
				{
					stats.defense = defense[i];
				}
				if (critical.Length > i)
				{
					stats.critical = critical[i];
				}
				if (evade.Length > i)
				{
					stats.evade = evade[i];
				}
				if (currentHealth.Length > i)
				{
					stats.currentHealth = currentHealth[i];
				}
				if (maxHealth.Length > i)
				{
					stats.maxHealth = maxHealth[i];
				}
				if (currentSkillBar.Length > i)
				{
					stats.skillBar = currentSkillBar[i];
				}
				if (maxSkillBar.Length > i)
				{
					stats.maxSkillBar = maxSkillBar[i];
				}
				if (evolutions.Length > i)
				{
					stats.evolution = evolutions[i];
				}
				if (levels.Length > i)
				{
					stats.level = levels[i];
				}
				if (levelLimits.Length > i)
				{
					stats.levelLimit = levelLimits[i];
				}
				if (teamCosts.Length > i)
				{
					stats.teamCost = teamCosts[i];
				}
				if (damageMultiplier.Length > i)
				{
					stats.damageMultiplier = damageMultiplier[i];
				}
				// The preferred lookup is a positive zomons id resolved through Creature.byId. An
				// unknown id only logs an error, and the instance id below may still resolve the
				// slot.
				if (zomons.Length > i && zomons[i] > 0)
				{
					if (!Creature.byId.TryGetValue(zomons[i], out stats.creature))
					{
						Debug.LogError("Incorrect battle team: no zomon " + zomons[i] + " exists");
					}
				}
				if (zomonInstances.Length > i && zomonInstances[i] > 0)
				{
					stats.zomonId = zomonInstances[i];
					// The inventory lookup runs only when the zomons id left the creature
					// unresolved.
					if (stats.creature == null)
					{
						Debug.LogWarning("Battle team is using deprecated zomon instance ids instead of zomon id");
						CreatureInstance myCreature;
						if (Player.Inventory.TryGetValue(zomonInstances[i], out myCreature))
						{
							stats.creature = myCreature.Creature;
						}
					}
				}
				// Slots with no resolved creature stay null, which MinionCount, MinionPosition and
				// GetHealths treat as empty.
				if (stats.creature != null)
				{
					m_creatureStats[i] = stats;
				}
			}
		}
		if (m_creatureStats.Length > index)
		{
			return m_creatureStats[index];
		}
		else
		{
			Debug.LogError("Attempt to get creature out of range " + index);
			return null;
		}
	}

	/// <summary>
	/// Returns five health values, with -1 for empty slots. Dead creatures (health 0) are reported
	/// at maxHealth while pendingRevivals lasts, in slot order. For example, with healths 0, 40, 0
	/// in slots 0 to 2, maxHealth 100 and one revival, the result starts 100, 40, 0.
	/// </summary>
	public int[] GetHealths(int pendingRevivals = 0)
	{
		int[] healths = new int[] { -1, -1, -1, -1, -1 };
		for (int i = 0; i < 5; i++)
		{
			CreatureStats stats = this.GetCreatureStats(i);
			if (stats != null)
			{
				if (stats.currentHealth == 0 && pendingRevivals > 0)
				{
					healths[i] = stats.maxHealth;
					pendingRevivals--;
					continue;
				}
				healths[i] = stats.currentHealth;
			}
		}
		return healths;
	}

	/// <summary>
	/// Replaces the cached entry. Only when debugName is set does it compare the eight combat stats
	/// with the arrays, write changed ones back and log them. Level, evolution, cost, damage
	/// multiplier and creature id are not written back.
	/// </summary>
	public void SetCreatureStats(int index, CreatureStats team)
	{
		if (m_creatureStats == null)
		{
			GetCreatureStats(0);
		}
		m_creatureStats[index] = team;

		if (debugName != null)
		{
			List<string> result = new List<string>();

			if (attack[index] != team.attack)
			{
				result.Add("attack(" + attack[index] + " => " + team.attack + ")");
				attack[index] = team.attack;
			}

			if (defense[index] != team.defense)
			{
				result.Add("defense(" + defense[index] + " => " + team.defense + ")");
				defense[index] = team.defense;
			}

			if (evade[index] != team.evade)
			{
				result.Add("evade(" + evade[index] + " => " + team.evade + ")");
				evade[index] = team.evade;
			}

			if (critical[index] != team.critical)
			{
				result.Add("critical(" + critical[index] + " => " + team.critical + ")");
				critical[index] = team.critical;
			}

			if (currentHealth[index] != team.currentHealth)
			{
				result.Add("currentHealth(" + currentHealth[index] + " => " + team.currentHealth + ")");
				currentHealth[index] = team.currentHealth;
			}

			if (maxHealth[index] != team.maxHealth)
			{
				result.Add("maxHealth(" + maxHealth[index] + " => " + team.maxHealth + ")");
				maxHealth[index] = team.maxHealth;
			}

			if (currentSkillBar[index] != team.skillBar)
			{
				result.Add("currentSkillBar(" + currentSkillBar[index] + " => " + team.skillBar + ")");
				currentSkillBar[index] = team.skillBar;
			}

			if (maxSkillBar[index] != team.maxSkillBar)
			{
				result.Add("maxSkillBar(" + maxSkillBar[index] + " => " + team.maxSkillBar + ")");
				maxSkillBar[index] = team.maxSkillBar;
			}

			if (result.Count > 0)
			{
				Debug.Log("Team " + debugName + " figure " + index + " changed: " + string.Join(", ", result.ToArray()));
			}
		}
	}

	/// <summary>
	/// Lists only slots with a nonzero zomons id, reading the arrays rather than the cache.
	/// </summary>
	public override string ToString()
	{
		string result = debugName + " ";
		for (int i = 0; i < 5; i++)
		{
			if (zomons[i] == 0)
			{
				continue;
			}
			result += "[" + i + "] => ";
			result += string.Format("HP{0}/{1} ATK{2} DEF{3} SKI{4}/{5} CRI{6} EVA{7} ", currentHealth[i], maxHealth[i], attack[i], defense[i], currentSkillBar[i], maxSkillBar[i], critical[i], evade[i]);
		}
		return result;
	}

	/// <summary>
	/// Copies all five slots, each of which clears the cache, and then the damage reduction table.
	/// </summary>
	public void CopyStatsFrom(BattleTeam team)
	{
		for (int i = 0; i < 5; i++)
		{
			this.CopyStatsFrom(team, i);
		}
		this.CopyDamageReductionFrom(team);
	}

	/// <summary>
	/// Compares all six entries and copies and logs only those that differ.
	/// </summary>
	public void CopyDamageReductionFrom(BattleTeam team)
	{
		List<string> result = new List<string>();
		for (int i = 0; i < 6; i++)
		{
			if (damageReduction[i] != team.damageReduction[i])
			{
				result.Add("damageReduction(" + i + "): " + damageReduction[i] + " => " + team.damageReduction[i] + ")");
				damageReduction[i] = team.damageReduction[i];
			}
		}
		if (result.Count > 0)
		{
			Debug.Log("Team " + debugName + " changed: " + string.Join(", ", result.ToArray()));
		}
	}

	/// <summary>
	/// When debugName is set, diffs fourteen per-slot arrays against the source and logs what
	/// changed. The assignments after that branch copy the same fourteen arrays whether or not
	/// logging ran, while engravedRunes and zomonInstances are left as they are.
	/// </summary>
	public void CopyStatsFrom(BattleTeam team, int index)
	{
		if (debugName != null)
		{
			List<string> result = new List<string>();

			if (attack[index] != team.attack[index])
			{
				result.Add("attack(" + attack[index] + " => " + team.attack[index] + ")");
				attack[index] = team.attack[index];
			}

			if (defense[index] != team.defense[index])
			{
				result.Add("defense(" + defense[index] + " => " + team.defense[index] + ")");
				defense[index] = team.defense[index];
			}

			if (critical[index] != team.critical[index])
			{
				result.Add("critical(" + critical[index] + " => " + team.critical[index] + ")");
				critical[index] = team.critical[index];
			}

			if (evade[index] != team.evade[index])
			{
				result.Add("evade(" + evade[index] + " => " + team.evade[index] + ")");
				evade[index] = team.evade[index];
			}

			if (currentHealth[index] != team.currentHealth[index])
			{
				result.Add("currentHealth(" + currentHealth[index] + " => " + team.currentHealth[index] + ")");
				currentHealth[index] = team.currentHealth[index];
			}

			if (maxHealth[index] != team.maxHealth[index])
			{
				result.Add("maxHealth(" + maxHealth[index] + " => " + team.maxHealth[index] + ")");
				maxHealth[index] = team.maxHealth[index];
			}

			if (currentSkillBar[index] != team.currentSkillBar[index])
			{
				result.Add("currentSkillBar(" + currentSkillBar[index] + " => " + team.currentSkillBar[index] + ")");
				currentSkillBar[index] = team.currentSkillBar[index];
			}

			if (maxSkillBar[index] != team.maxSkillBar[index])
			{
				result.Add("maxSkillBar(" + maxSkillBar[index] + " => " + team.maxSkillBar[index] + ")");
				maxSkillBar[index] = team.maxSkillBar[index];
			}

			if (zomons[index] != team.zomons[index])
			{
				result.Add("zomon(" + zomons[index] + " => " + team.zomons[index] + ")");
				zomons[index] = team.zomons[index];
			}

			if (levels[index] != team.levels[index])
			{
				result.Add("level(" + levels[index] + " => " + team.levels[index] + ")");
				levels[index] = team.levels[index];
			}

			if (levelLimits[index] != team.levelLimits[index])
			{
				result.Add("levelLimit(" + levelLimits[index] + " => " + team.levelLimits[index] + ")");
				levelLimits[index] = team.levelLimits[index];
			}

			if (teamCosts[index] != team.teamCosts[index])
			{
				result.Add("teamCost(" + teamCosts[index] + " => " + team.teamCosts[index] + ")");
				teamCosts[index] = team.teamCosts[index];
			}

			if (evolutions[index] != team.evolutions[index])
			{
				result.Add("evolution(" + evolutions[index] + " => " + team.evolutions[index] + ")");
				evolutions[index] = team.evolutions[index];
			}

			if (damageMultiplier[index] != team.damageMultiplier[index])
			{
				result.Add("damageMultiplier(" + damageMultiplier[index] + " => " + team.damageMultiplier[index] + ")");
				damageMultiplier[index] = team.damageMultiplier[index];
			}

			if (result.Count > 0)
			{
				Debug.Log("Team " + debugName + " figure " + index + " changed: " + string.Join(", ", result.ToArray()));
			}
		}

		zomons[index] = team.zomons[index];
		attack[index] = team.attack[index];
		defense[index] = team.defense[index];
		critical[index] = team.critical[index];
		evade[index] = team.evade[index];
		currentHealth[index] = team.currentHealth[index];
		maxHealth[index] = team.maxHealth[index];
		currentSkillBar[index] = team.currentSkillBar[index];
		maxSkillBar[index] = team.maxSkillBar[index];
		evolutions[index] = team.evolutions[index];
		damageMultiplier[index] = team.damageMultiplier[index];
		levels[index] = team.levels[index];
		levelLimits[index] = team.levelLimits[index];
		teamCosts[index] = team.teamCosts[index];

		CopyDamageReductionFrom(team);

		// Dropping the cache makes the next read rebuild CreatureStats, including the Creature
		// lookup, from the copied arrays.
		m_creatureStats = null;
	}
}
