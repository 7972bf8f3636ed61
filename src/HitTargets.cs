/*
 * Reports the player's attack to the server. It sends enemy and player healths, computed with the
 * revival counts, and the chosen targets, each as a comma-separated list. The code replays the
 * reply's battle steps, checks win conditions and updates the activable-skill flags. It then tells
 * the battle scene the targets were acknowledged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitTargets : BattleMessage
{
	public HitTargets() : base()
	{
		this.name = "hit_targets";
		// For example, healths 120, 0 and 45 are sent as "120,0,45".
		this.parameters["enemy_health"] = string.Join(",", Array.ConvertAll<int, string>(Dungeon.Info.enemyTeam.GetHealths(Dungeon.Info.enemyRevivalCount), (int n) => n.ToString()));
		this.parameters["player_health"] = string.Join(",", Array.ConvertAll<int, string>(Dungeon.Info.playerTeam.GetHealths(Dungeon.Info.playerRevivalCount), (int n) => n.ToString()));
		this.parameters["player_targets"] = string.Join(",", Array.ConvertAll<int, string>(Zomon.BattleScene.GetTargets(), (int n) => n.ToString()));
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (results.ContainsKey("battle_status"))
		{
			List<object> list = results["battle_status"] as List<object>;
			foreach (object obj in list)
			{
				BattleStatus battleStatus = Message.BuildObject<BattleStatus>(obj as Dictionary<string, object>);
				switch (battleStatus.stepType)
				{
				// Attack steps are ignored here. Skill and initial steps are logged as unexpected
				// but still run, and deactivation steps run normally.
				case BattleStatus.StepType.ATTACK:
					break;
				case BattleStatus.StepType.SKILL:
				case BattleStatus.StepType.INITIAL:
					Debug.LogError("Unexpected skill received during player attack phase: " + battleStatus.stepType);
					Zomon.BattleScene.RunSkills(battleStatus);
					break;
				case BattleStatus.StepType.DEACTIVATION:
					Zomon.BattleScene.RunSkills(battleStatus);
					break;
				}
			}
		}
		this.CheckPlayerWinConditions(results);
		if (results.ContainsKey("player_activable_skill"))
		{
			List<object> nullables = results["player_activable_skill"] as List<object>;
			// A null list leaves the earlier activable-skill flags in place.
			if (nullables != null)
			{
				Dungeon.Info.playerActivableSkill = nullables.ConvertAll<bool>((object n) => (bool)n).ToArray();
			}
		}
		Debug.Log("Enemy team in hit targets: " + Dungeon.Info.enemyTeam.ToString());
		Zomon.BattleScene.PlayerTargetsAcknowledged();
	}
}
