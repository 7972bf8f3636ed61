/*
 * Requests a server dice roll in battle and copies the reply into the shared Dungeon.Info: dice,
 * activable-skill flags, rolled faces, five skill bar values, critical flags and enemy evade
 * values. Any battle_status steps are then passed to the battle scene before it is told the roll
 * is done. Everything runs in one try block, so a missing key, a bad cast or a failed count check
 * logs the exception and reports a connection error; fields already copied stay as set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RollDice : Message {
	public RollDice() {
		blockGUI = true;
		name = "roll_dice";
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
		try {
		// Dice
		List<object> dice = results["player_dice"] as List<object>;
		// The dice count in Dungeon.Info follows the length of the server's list.
		if (dice.Count != Dungeon.Info.playerDiceCount) {
			Dungeon.Info.playerDiceCount = dice.Count;
		}
		Dungeon.Info.dice = dice.ConvertAll<Dice>(n => Dice.byCode[n as string]).ToArray();

		// Dice activables
		List<object> activables = results["player_activable_skill"] as List<object>;
		// Only a value that is not a list leaves the previous flags; a missing key throws like the
		// other dictionary lookups.
		if (activables != null) {
			Dungeon.Info.playerActivableSkill = activables.ConvertAll<bool>(n => (bool)n).ToArray();
		}

		// Roll
		List<object> roll = results["player_dice_roll"] as List<object>;
		// There must be one rolled face per die, e.g. three dice need exactly three faces.
		if (roll.Count != dice.Count) {
			throw new Exception("Roll has results for " + roll.Count + " dice, " + dice.Count + " expected");
		}
		Dungeon.Info.roll = roll.ConvertAll<Dice.Type>(n => Dice.GetTypeByCode(n as string)).ToArray();

		// Skill bars
		List<object> skillBars = results["player_current_skill_bar"] as List<object>;
		// Exactly five skill bar values are required; they arrive boxed as long and are unboxed
		// before narrowing to int.
		if (skillBars.Count != 5) {
			throw new Exception(skillBars.Count + " received, 5 expected");
		}
		Dungeon.Info.rollSkillBars = skillBars.ConvertAll<int>(n => (int)(long)n).ToArray();

		// Critical
		List<object> crit = results["player_critical"] as List<object>;
		Dungeon.Info.critical = crit.ConvertAll<bool>(n => (bool)n).ToArray();

		// Evade
		List<object> evade = results["enemy_evade"] as List<object>;
		// The format is judged by the first element alone: booleans map true to 31 and false to 0,
		// e.g. [true,false] gives [31,0], while numbers are unboxed from long. An empty list
		// throws here.
		if (evade[0] is bool) {
			Dungeon.Info.evade = evade.ConvertAll<int>(n => (bool)n?31:0).ToArray();
		} else {
			Dungeon.Info.evade = evade.ConvertAll<int>(n => (int)(long)n).ToArray();
		}

		Debug.Log("Server roll received, expected results: " + string.Join(",", roll.ConvertAll<string>(n => n.ToString()).ToArray()) + "\nCritical list: " +
			          string.Join(",", crit.ConvertAll<string>(n => n.ToString()).ToArray()) + "\nEvade list: " +
			          string.Join(",", evade.ConvertAll<string>(n => n.ToString()).ToArray()));

		if (results.ContainsKey("battle_status")) {
			// showFirst never changes, so every ATTACK or SKILL step passes true as the last
			// argument.
			bool showFirst = false;

			List<object> status = results["battle_status"] as List<object>;
			foreach (var item in status) {
				BattleStatus stat = BuildObject<BattleStatus>(item as Dictionary<string, object>);
				// ATTACK, SKILL and INITIAL steps are logged as unexpected but still run; step
				// types with no case here are skipped.
				switch (stat.stepType) {
				case BattleStatus.StepType.ATTACK:
				case BattleStatus.StepType.SKILL:
					Debug.LogError("Unexpected skill received during player dice roll phase: " + stat.stepType);
					bool isSkillOwnerTheOpponent = false;
					if (stat.skillInfo != null) {
						// The flag stays false when the step carries no skill info.
						isSkillOwnerTheOpponent = SourceZomonIndexer.IsPlayer(stat.skillInfo.sourceZomon);
					}
					Zomon.BattleScene.UseSkillReceived(stat, isSkillOwnerTheOpponent, !showFirst);
					break;
				case BattleStatus.StepType.INITIAL:
					Debug.LogError("Unexpected skill received during player dice roll phase: " + stat.stepType);
					Zomon.BattleScene.RunSkills(stat);
					break;
				case BattleStatus.StepType.DEACTIVATION:
					Zomon.BattleScene.RunSkills(stat);
					break;
				}
			}
		}

		// Reached only if every step above succeeded.
		Zomon.BattleScene.PlayerDiceRolled();
		} catch (Exception e) {
			Debug.LogError(e.ToString());
			Zomon.Instance.ConnectionError("Connection error");
		}
	}
}
