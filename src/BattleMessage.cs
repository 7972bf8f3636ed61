/*
 * Shared base for battle requests. Its helpers check a battle response, copy the common battle
 * state into Dungeon.Info and read the win results. Subclasses call CheckRequiredParameters, then
 * ParseCommonBattleData, then CheckPlayerWinConditions, which also queues a level-up dialog
 * through CheckPlayerLevelUp. Numbers arrive boxed as long and are cast through long before int,
 * because unboxing straight to int would throw.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BattleMessage : Message {
  public BattleMessage () {
  }

  /// <summary>
  /// Compares the current level with Player.PreviousLevel. When they differ, it queues a dialog
  /// whose energy, team cost and ally rewards are the gains over the previous level's maximums, and
  /// it returns true. For example, max energy 30 against 25 gives 5, and missing coin keys give 0.
  /// </summary>
  protected bool CheckPlayerLevelUp (Dictionary<string, object> results) {
    if (Player.Level != Player.PreviousLevel) {
      int softCoins = 0;
      int hardCoins = 0;
      if (results.ContainsKey ("level_up_soft_coins")) 
        softCoins = (int)(long)results["level_up_soft_coins"];
      if (results.ContainsKey ("level_up_hard_coins")) 
        hardCoins = (int)(long)results["level_up_hard_coins"];

      Zomon.Popup.QueueLevelUpDialog (
        new Popup.LevelUpDialog.Rewards() {
          energy = Player.EnergyMax - Player.PreviousLevelEnergyMax,
          teamCost = Player.MaxTeamCost - Player.PreviousLevelMaxTeamCost,
          maxAllies = Player.MaxAllies - Player.PreviousLevelMaxAllies,
          softCoins = softCoins,
          hardCoins = hardCoins
        });
      return true;
    }
    return false;
  }
  
  /// <summary>
  /// Runs only when player_won is present. The prize, coins, points and XP are reset before
  /// reading, so a key missing from this response reads as 0 rather than an earlier battle's value.
  /// completion_level is not reset and keeps its old value when absent.
  /// </summary>
  protected void CheckPlayerWinConditions (Dictionary<string, object> results) {
    if (results.ContainsKey ("player_won")) {
      Dungeon.Info.battleWon = (bool)results["player_won"];
      Dungeon.Info.battlePrize = null;

      // A present but null earned_item leaves the prize null.
      if (results.ContainsKey ("earned_item") && results["earned_item"] != null) {
        Dungeon.Info.battlePrize = new Prize (results["earned_item"] as string);
      }

      if (Dungeon.Info.battleWon) {
        Debug.Log ("Battle won, prize is " + Dungeon.Info.battlePrize);
      }
      
      Dungeon.Info.collectedPalCoins = 0;
      Dungeon.Info.collectedEventCoins = 0;
      Dungeon.Info.collectedEventPoints = 0;
      Dungeon.Info.xp = 0;
      Dungeon.Info.bonusXP = 0;
      Dungeon.Info.bonusSoftCoins = 0;
      if (results.ContainsKey ("pal_coins")) 
        Dungeon.Info.collectedPalCoins = (int)(long)results["pal_coins"];
      if (results.ContainsKey ("xp")) 
        Dungeon.Info.xp = (int)(long)results["xp"];
      if (results.ContainsKey ("bonus_xp")) 
        Dungeon.Info.bonusXP = (int)(long)results["bonus_xp"];
      if (results.ContainsKey ("bonus_soft_coins")) 
        Dungeon.Info.bonusSoftCoins = (int)(long)results["bonus_soft_coins"];
      if (results.ContainsKey ("completion_level")) 
        Dungeon.Info.completionLevel = (int)(long)results["completion_level"];
      
      if (results.ContainsKey ("event_points")) 
        Dungeon.Info.collectedEventPoints = (int)(long)results["event_points"];
      if (results.ContainsKey ("event_coins")) 
        Dungeon.Info.collectedEventCoins = (int)(long)results["event_coins"];
         
      CheckPlayerLevelUp (results);
    }
  }
  
  /// <summary>
  /// Returns false after raising a connection error when enemy_dice_count, battle_status or an
  /// INITIAL step is missing. Missing coin toss fields are only logged and then filled with true,
  /// so parsing can go on.
  /// </summary>
  protected bool CheckRequiredParameters (Dictionary<string,object> results) {
    if (!results.ContainsKey ("enemy_dice_count")) {
      Debug.LogError ("Invalid battle: enemy dice count not received");
      Zomon.Instance.ConnectionError ("Invalid battle");
      return false;
    }
    if (!results.ContainsKey ("battle_status")) {
      Debug.LogError ("Invalid battle: battle_status count not received");
      Zomon.Instance.ConnectionError ("Invalid battle");
      return false;
    }
    bool battleStatusInitialFound = false;
    List<object> battleStatusList = results["battle_status"] as List<object>;
    // One INITIAL step anywhere in the list is enough; entries that build to null are ignored.
    foreach (object battle in battleStatusList) {
      BattleStatus battleStatus = BuildObject<BattleStatus> (battle as Dictionary<string, object>);
      if (battleStatus != null && battleStatus.stepType == BattleStatus.StepType.INITIAL) {
        battleStatusInitialFound = true;
      }
    }
    if (!battleStatusInitialFound) {
      Debug.LogError ("Invalid battle: battle_status count no INITIAL step");
      Zomon.Instance.ConnectionError ("Invalid battle");
      return false;
    }
    if (!results.ContainsKey ("player_starts")) {
      Debug.LogError ("Invalid battle: does not contain a player_starts boolean");
      results["player_starts"] = true;
    }
    // After the block above, player_starts always exists, so this only fires when coin_tossed is
    // missing. It then also forces player_starts to true, overriding a received false.
    if (!results.ContainsKey ("coin_tossed") || !results.ContainsKey ("player_starts")) {
      Debug.LogError ("Invalid battle: does not contain a coin_tossed/player_starts boolean pair");
      results["coin_tossed"] = true;
      results["player_starts"] = true;
    }
    
    return true;
  }
  
  /// <summary>
  /// Expects CheckRequiredParameters to have passed, since the dice counts and coin toss keys below
  /// are read without checks. Revival counts and sources are reset first, and a source is only read
  /// when its count is present.
  /// </summary>
  protected void ParseCommonBattleData (Dictionary<string, object> results) {
    Dungeon.Info.playerRevivalCount = 0;
    Dungeon.Info.playerRevivalSource = SourceZomon.NONE;
    Dungeon.Info.enemyRevivalCount = 0;
    Dungeon.Info.enemyRevivalSource = SourceZomon.NONE;
    if (results.ContainsKey ("player_revival_count")) {
      Dungeon.Info.playerRevivalCount = (int)(long)results["player_revival_count"];
      if (results.ContainsKey ("player_revival_source")) {
        Dungeon.Info.playerRevivalSource = (SourceZomon)(int)(long)results["player_revival_source"];
      }
    }
    if (results.ContainsKey ("enemy_revival_count")) {
      Dungeon.Info.enemyRevivalCount = (int)(long)results["enemy_revival_count"];
      if (results.ContainsKey ("enemy_revival_source")) {
        Dungeon.Info.enemyRevivalSource = (SourceZomon)SourceZomonIndexer.FromEnemy ((SourceZomon)(int)(long)results["enemy_revival_source"]);
      }
    }
    if (results.ContainsKey ("player_activable_skill")) {
      List<object> playerActivableSkill = results["player_activable_skill"] as List<object>;
      if (playerActivableSkill != null) {
        // Each entry is cast to bool. When the key is absent, the array from an earlier battle
        // stays in place.
        Dungeon.Info.playerActivableSkill = playerActivableSkill.ConvertAll (n => (bool)n).ToArray ();
      }
    }
    if (results.ContainsKey ("enemy_activable_skill")) {
      List<object> enemyActivableSkill = results["enemy_activable_skill"] as List<object>;
      if (enemyActivableSkill != null) {
        Dungeon.Info.enemyActivableSkill = enemyActivableSkill.ConvertAll (n => (bool)n).ToArray ();
      }
    }
    
    Dungeon.Info.enemyDiceCount = (int)(long)results["enemy_dice_count"];
    Dungeon.Info.playerDiceCount = (int)(long)results["player_dice_count"];
    
    Dungeon.Info.battleCoinToss = (bool)results["coin_tossed"];
    Dungeon.Info.battleCoinTossWinner = (bool)results["player_starts"];
    
    // Defaults to 0, and the event boss flag to false, so neither carries over from a previous
    // battle.
    if (results.ContainsKey ("event_id"))
      Dungeon.Info.battleEventId = (int)(long)results["event_id"];
    else 
      Dungeon.Info.battleEventId = 0;
    
    if (results.ContainsKey ("event_boss_battle"))
      Dungeon.Info.battleIsEventBoss = (bool)results["event_boss_battle"];
    else 
      Dungeon.Info.battleIsEventBoss = false;
    
    // Parse this before results["player_team"]
    if (results.ContainsKey ("battle_status")) {
      List<object> battleStatusList = results["battle_status"] as List<object>;
      // Steps apply in list order. An INITIAL step copies stats into the existing teams, while
      // SKILL and DEACTIVATION steps are replayed in the battle scene for the side that owns the
      // skill's source zomon.
      foreach (object battle in battleStatusList) {
        BattleStatus battleStatus = BuildObject<BattleStatus> (battle as Dictionary<string, object>);
        switch (battleStatus.stepType) {
        case BattleStatus.StepType.INITIAL:
            // Update each zomon HP
          if (battleStatus.playerTeam != null) 
            Dungeon.Info.playerTeam.CopyStatsFrom (battleStatus.playerTeam);
          if (battleStatus.enemyTeam != null) 
            Dungeon.Info.enemyTeam.CopyStatsFrom (battleStatus.enemyTeam);
          break;

        case BattleStatus.StepType.SKILL:
        case BattleStatus.StepType.DEACTIVATION:
          if (battleStatus.skillInfo != null) {
            Zomon.BattleScene.UseSkillReceived (battleStatus, SourceZomonIndexer.IsPlayer (battleStatus.skillInfo.sourceZomon), forceReplay: true);
          } else {
            Debug.LogWarning ("Received " + battleStatus.stepType + " battle_status block with no fx (?)");
          }
          break;
          
        default:
          Debug.LogWarning ("Received " + battleStatus.stepType + " battle_status (?)");
          break;
        }
      }
    }
  }
  
	/// <summary>
	/// Only battle_not_allowed shows a dialog and returns true; every other code returns false.
	/// </summary>
	protected override bool Error (string error, WWW query) {
    switch (error) {
    case "battle_not_allowed":
      Zomon.Popup.ShowErrorDialog ("Access denied!", "Sorry, you can't join the battle at this time!", null);
      return true;
      
    default:
      ;
      return false;
    }
	}
}
