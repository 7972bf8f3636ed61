/*
 * Applies the server's answer to the enemy's dice roll. The enemy dice, per-die results, targets,
 * critical flags and player evade values go into Dungeon.Info. Then each battle_status step is
 * routed, and finally the battle scene is told the enemy dice were rolled. Any exception while
 * reading the answer, including a missing required key, is caught at the end, logged, and reported
 * as a generic connection error.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RollDiceEnemy : BattleMessage {
    public RollDiceEnemy() {
        this.blockGUI = true;
        this.name = "roll_dice_enemy";
    }

    /// <summary>
    /// Errors whose text begins with "50" or "40" (for example "503 ..." or "404 ...") are not
    /// passed to ConnectionError. Any other text, such as one not starting with a digit, is
    /// reported.
    /// </summary>
    protected override bool Error(string error, WWW query) {
        if ((!error.StartsWith("50")) && (!error.StartsWith("40")))
            Zomon.Instance.ConnectionError(error);
        return true;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        try {
            // enemy_dice is a list of die codes, and its length becomes the authoritative enemy
            // dice count.
            if (!results.ContainsKey("enemy_dice"))
                throw new Exception("Invalid roll_dice_enemy message: it contains no enemy dice");

            List<object> roll = results["enemy_dice"] as List<object>;
            if (roll.Count != Dungeon.Info.enemyDiceCount) {
                Dungeon.Info.enemyDiceCount = roll.Count;
            }
            // Each code is resolved through Dice.byCode, so dice keeps the same order and length
            // as the enemy_dice list.
            Dungeon.Info.dice = roll.ConvertAll<Dice>(n => Dice.byCode[n as string]).ToArray();

            // This key is indexed without a ContainsKey check, so if it is absent a
            // KeyNotFoundException goes to the catch below. Only a present value that is not a
            // list skips the assignment.
            if ((results["player_activable_skill"] as List<object>) != null) {
                Dungeon.Info.playerActivableSkillAfterAttack = (results["player_activable_skill"] as List<object>).ConvertAll<bool>(n => (bool)n).ToArray();
            }
            if ((results["enemy_activable_skill"] as List<object>) != null) {
                Dungeon.Info.enemyActivableSkillAfterAttack = (results["enemy_activable_skill"] as List<object>).ConvertAll<bool>(n => (bool)n).ToArray();
            }

            if (!results.ContainsKey("enemy_dice_roll"))
                throw new Exception("Invalid roll_dice_enemy message: it contains no enemy dice roll");

            List<object> enemyDiceRoll = results["enemy_dice_roll"] as List<object>;
            // Each die needs exactly one result. For example, 3 dice with 2 results throws "Roll
            // has results for 2 dice, 3 expected".
            if (enemyDiceRoll.Count != roll.Count)
                throw new Exception("Roll has results for " + enemyDiceRoll.Count + " dice, " + roll.Count + " expected");
            Dungeon.Info.roll = enemyDiceRoll.ConvertAll<Dice.Type>(n => Dice.GetTypeByCode(n as string)).ToArray();

            if (!results.ContainsKey("enemy_targets"))
                throw new Exception("Invalid roll_dice_enemy message: it contains no enemy target list");
            // Deserialized JSON integers arrive boxed as long, which is why every target goes
            // through a (long) cast before narrowing to int.
            Dungeon.Info.targets = (results["enemy_targets"] as List<object>).ConvertAll<int>(n => (int)(long)n).ToArray();

            if (!results.ContainsKey("enemy_critical"))
                throw new Exception("Invalid roll_dice_enemy message: it contains no enemy critical hit list");
            List<object> critical = results["enemy_critical"] as List<object>;
            Dungeon.Info.critical = critical.ConvertAll<bool>(n => (bool)n).ToArray();

            if (!results.ContainsKey("player_evade"))
                throw new Exception("Invalid roll_dice_enemy message: it contains no player evade list");
            List<object> evade = results["player_evade"] as List<object>;
            // Two encodings are accepted, chosen by the first element's type: booleans become 31
            // for true and 0 for false, and otherwise each value is read as an integer. An empty
            // list throws at evade[0] and ends in the catch.
            if (evade[0] is bool)
                Dungeon.Info.evade = evade.ConvertAll<int>(n => ((bool)n) ? 31 : 0).ToArray();
            else
                Dungeon.Info.evade = evade.ConvertAll<int>(n => (int)(long)n).ToArray();

            this.CheckPlayerWinConditions(results);

            if (results.ContainsKey("battle_status")) {
                // This records whether an ATTACK step has already been seen. Steps before it reach
                // UseSkillReceived with true as the third argument, and steps after it with false.
                bool attackBattleStatusReceived = false;
                List<object> list = results["battle_status"] as List<object>;
                foreach (object entry in list) {
                    BattleStatus bs = BuildObject<BattleStatus>(entry as Dictionary<string, object>);

                    bool playerIsSource = false;
                    // The source is looked up only for steps that carry skill info and are not
                    // deactivations. Otherwise playerIsSource stays false.
                    if (bs.skillInfo != null && bs.stepType != BattleStatus.StepType.DEACTIVATION)
                        playerIsSource = SourceZomonIndexer.IsPlayer(bs.skillInfo.sourceZomon);

                    switch (bs.stepType) {
                        case BattleStatus.StepType.ATTACK:
                            attackBattleStatusReceived = true;
                            if (bs.playerTeam != null)
                                Dungeon.Info.playerTeamAfterAttack = bs.playerTeam;
                            if (bs.enemyTeam != null) {
                                // currentTeam is taken before CopyStatsFrom overwrites the enemy
                                // team, and its currentSkillBar supplies the pre-attack values
                                // restored below.
                                BattleTeam currentTeam = new BattleTeam(Dungeon.Info.enemyTeam);
                                Dungeon.Info.enemyTeam.CopyStatsFrom(bs.enemyTeam);

                                // Update figures skill bars
                                Dungeon.Info.rollSkillBars = new int[5];
                                // For each of the 5 slots, the post-attack skillBar is saved in
                                // rollSkillBars[i] and the creature goes back to its pre-attack
                                // bar. Empty slots keep 0.
                                for (int i = 0; i < 5; ++i) {
                                    BattleTeam.CreatureStats enemyZomon = Dungeon.Info.enemyTeam[i];
                                    if (enemyZomon != null) {
                                        Dungeon.Info.rollSkillBars[i] = enemyZomon.skillBar;
                                        enemyZomon.skillBar = currentTeam.currentSkillBar[i];
                                    }
                                }
                            }
                            // FX attached to an ATTACK step are not applied, only logged.
                            if (bs.skillInfo != null && bs.skillInfo.fx != null && bs.skillInfo.fx.Length > 0)
                                Debug.LogError("Received FX during attack battle_status. Those FX should be received only after or before!");
                            break;

                        case BattleStatus.StepType.SKILL:
                        case BattleStatus.StepType.INITIAL:
                        case BattleStatus.StepType.DEACTIVATION:
                            // Skill, initial and deactivation steps are forwarded in list order,
                            // each flagged by whether it came before the ATTACK step.
                            Zomon.BattleScene.UseSkillReceived(bs, playerIsSource, !attackBattleStatusReceived);
                            break;
                    }
                }
            }

            // This is reached only if every required key parsed without throwing.
            Zomon.BattleScene.EnemyDiceRolled();
        } catch (Exception e) {
            Debug.LogError(e.ToString());
            Zomon.Instance.ConnectionError("Connection error");
        }
    }
}
