/*
 * Holds the player's coliseum progress: current level and its state, restart pricing and timers,
 * the player's battle team and dice, and each level's enemy lineup. ColiseumPlayerTeam rebuilds a
 * team as CreatureInstance objects. It does this either by looking up a Team's member ids in the
 * player's inventory or by building instances from a BattleTeam's per-slot arrays.
 */
using System;
using UnityEngine;

public class Coliseum
{
	public static Coliseum Instance;

	[SerializeAsSingleLetter]
	public enum LevelState
	{
		UNKNOWN,
		READY,
		BATTLE,
		WIN,
		LOSS
	}

	public class ColiseumLevel
	{
		public int number;
		public ColiseumEnemyCreature[] enemyTeam;
	}

	public int currentLevel;
	public LevelState levelState;
	public int freeRestartsUsed;
	public int restartPrice;
	public int freeRestartIn;
	public int coliseumShopResetIn;
	public DateTime freeRestartDate;
	public BattleTeam playerTeam;
	public string[] playerDice;

	public ColiseumLevel[] levels;

	public class ColiseumPlayerTeam
	{
		public CreatureInstance[] members = new CreatureInstance[4];
		public string[] dice = new string[5];

		/// <summary>
		/// Members whose ids are not found in Player.Inventory stay null.
		/// </summary>
		public ColiseumPlayerTeam(Team team)
		{
			for (int i = 0; i < team.members.Length; i++)
			{
				CreatureInstance creature;
				if (Player.Inventory.TryGetValue(team.members[i], out creature))
				{
					this.members[i] = creature;
				}
			}
			for (int i = 0; i < team.dice.Length; i++)
			{
				this.dice[i] = team.dice[i];
			}
		}

		/// <summary>
		/// Builds detached CreatureInstance objects with id 0 for every nonzero slot; skillBar
		/// takes the slot's maxSkillBar and health takes its maxHealth. Because id is 0, the
		/// EngravedRunes getter never matches inventory runes, so a creature only has the runes set
		/// here.
		/// </summary>
		public ColiseumPlayerTeam(BattleTeam team, string[] dice)
		{
			for (int i = 0; i < team.zomons.Length; i++)
			{
				if (team.zomons[i] != 0)
				{
					CreatureInstance creature = new CreatureInstance();
					creature.id = 0;
					creature.zomonId = team.zomons[i];
					creature.level = team.levels[i];
					creature.levelLimit = team.levelLimits[i];
					creature.teamCost = team.teamCosts[i];
					creature.evolution = team.evolutions[i];
					creature.health = team.maxHealth[i];
					creature.currentHealth = team.currentHealth[i];
					creature.attack = team.attack[i];
					creature.defense = team.defense[i];
					creature.critical = team.critical[i];
					creature.evade = team.evade[i];
					creature.skillBar = team.maxSkillBar[i];
					creature.teamCost = team.teamCosts[i];
					this.members[i] = creature;

					if (team.engravedRunes[i] != null)
					{
						var runes = team.engravedRunes[i];
						creature.EngravedRunes = new RuneInstance[runes.Length];
						for (int j = 0; j < runes.Length; j++)
						{
							var runeId = runes[j];
							var rune = new RuneInstance();
							rune.id = 0;
							rune.runeId = runeId;
							creature.EngravedRunes[j] = rune;
						}
					}
				}
			}
			for (int i = 0; i < dice.Length; i++)
			{
				this.dice[i] = dice[i];
			}
		}
	}

	public Coliseum()
	{
	}

	public class ColiseumEnemyCreature
	{
		public int zomonId;
		public int level;
		public int evolution;
	}
}
