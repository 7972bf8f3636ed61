/*
 * Sends the "battle_event" request for an event boss fight and, on success, marks the shared
 * Dungeon.Info state as a boss event battle before starting it. The fight-and-team constructor
 * records itself as lastBattle. The recharge constructor copies that fight and its team slot, so
 * it relies on an earlier request. Both constructors log an error and stop when the fight's expiry
 * time has already passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BattleEventBoss : BattleMessage {
  private EventBossFight fight;
  
  public BattleEventBoss (bool rechargeHealth) {
    fight = lastBattle.fight;
    
    name = "battle_event";
    parameters["fight_id"] = fight.id;
    parameters["team_slot"] = lastBattle.parameters["team_slot"];
    parameters["recharge_health"] = rechargeHealth;
    
    // Here the expiry check comes after the parameters are filled, so an expired fight still
    // leaves a complete request and only the restart flag is skipped.
    if (fight.expiresIn < DateTime.Now) {
      Debug.LogError ("Attempt to battle an expired boss fight!");
      return;
    }
    
    if (rechargeHealth) Zomon.BattleScene.restartingBattle = true;
  }
	
	public BattleEventBoss (EventBossFight fight, int selectedTeamIndex) {
    // Here the check comes first, so an expired fight leaves name, parameters and lastBattle
    // untouched.
    if (fight.expiresIn < DateTime.Now) {
      Debug.LogError ("Attempt to battle an expired boss fight!");
      return;
    }
    this.fight = fight;

    name = "battle_event";
    parameters["fight_id"] = fight.id;
    // One-based slot: team index 2 is sent as 3.
    parameters["team_slot"] = selectedTeamIndex + 1;
    
    blockGUI = true;
    lastBattle = this;
	}
  
  new static BattleEventBoss lastBattle = null;
  public static EventBossFight LastBossFight () {
    return lastBattle.fight;
  }
  
  protected override bool Error (string error, WWW query) {
    // Compensate to the UI having changed the target boss fight and not being able to recover it...
    Zomon.TeamEditorScreen.SetTargetBossFight (fight);

    // Every branch returns true, so every error code, known or not, ends with this class's own
    // dialog.
    switch (error) {
    case "recharge_not_allowed":
      Zomon.Popup.NotEnoughEnergy (null);
      break;

    case "battle_not_allowed":
      Zomon.Popup.ShowMessageDialog ("Battle not allowed", "Sorry, but the boss seems to be busy fighting with an ally!", null);
      break;
      
    default:
      Zomon.Popup.ShowMessageDialogWithPriority ("Request failed", error, null);
      break;
    }
    
		return true;
	}
	
	protected override void Success (Dictionary<string, object> results, WWW query) {
    if (!CheckRequiredParameters (results)) return;
    ParseCommonBattleData (results);
    
    Dungeon.Info.battleIsBoss = true;
    Dungeon.Info.battleIsSemiBoss = false;
    // The prize is cleared before CheckPlayerWinConditions, which may set it again from
    // earned_item.
    Dungeon.Info.battlePrize = null;
    
    Dungeon.Info.battleType = DungeonInfo.BattleType.EVENT;
    
    CheckPlayerWinConditions (results);
    
    Zomon.Instance.EventBattleStarted ();
	}
}
