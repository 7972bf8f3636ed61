/*
 * Asks the server to use a player figure's skill, optionally on a target. Then it routes each
 * returned battle_status step to the battle scene, always with the player as source.
 * Activable-skill flags and win conditions are updated before the steps are handled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UseSkill : BattleMessage {
    public UseSkill(int playerFigureIndex, int targetFigureIndex) {
        this.name = "use_skill";
        this.parameters["source"] = playerFigureIndex;
        // A target of -1 means no target, so no target parameter is sent.
        if (targetFigureIndex != -1)
            this.parameters["target"] = targetFigureIndex;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        // The key is indexed directly, so if it is absent a KeyNotFoundException is thrown. A null
        // or empty list logs an error and returns before any state changes.
        List<object> list = results["battle_status"] as List<object>;
        if (list == null || list.Count == 0) {
            Debug.LogError("Invalid skill usage: no battle_status received!");
            return;
        }
        if (results.ContainsKey("player_activable_skill")) {
            List<object> l = results["player_activable_skill"] as List<object>;
            if (l != null) {
                Dungeon.Info.playerActivableSkill = l.ConvertAll<bool>(n => (bool)n).ToArray();
            }
        }
        this.CheckPlayerWinConditions(results);
        foreach (object entry in list) {
            BattleStatus bs = BuildObject<BattleStatus>(entry as Dictionary<string, object>);

            switch (bs.stepType) {
                case BattleStatus.StepType.SKILL:
                    // Active skills go through UseSkillReceived, and any other SKILL step,
                    // including one without skill info, goes through UseSkillSucceeded.
                    if (bs.skillInfo != null && bs.skillInfo.type == SkillType.ACTIVE) {
                        Zomon.BattleScene.UseSkillReceived(bs, true, false);
                    }
                    else {
                        Zomon.BattleScene.UseSkillSucceeded(bs);
                    }
                    break;

                case BattleStatus.StepType.DEACTIVATION:
                    Zomon.BattleScene.UseSkillReceived(bs, true, false);
                    break;

                // Unexpected step types are logged but still forwarded, so the scene receives
                // every step.
                default:
                    Debug.LogError("Strange use_skill response: received battle status " + bs.stepType);
                    Zomon.BattleScene.UseSkillReceived(bs, true, false);
                    break;
            }
        }
    }
}
