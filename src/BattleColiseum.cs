/*
 * Builds the "battle_coliseum" request, optionally tied to a team slot. On success it fills the
 * shared Dungeon.Info battle state through the BattleMessage helpers, then starts the coliseum
 * battle. The recharge constructor replays the last request, so the team constructor must have run
 * first.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class BattleColiseum : BattleMessage {
  // The coliseum battle was matchmade from a given team
	public BattleColiseum (int? teamIndex) {
		name = "battle_coliseum";
    if (teamIndex != null) {
      // Slots are sent one-based, so team index 0 goes out as slot 1; a null index leaves
      // team_slot unset.
      parameters["team_slot"] = teamIndex + 1;
    }
    blockGUI = true;
    lastBattle = this;
}
  
  public BattleColiseum (bool rechargeHealth) {
    name = lastBattle.name;
    // This assigns the previous request's dictionary itself, not a copy, so recharge_health is
    // written into that shared dictionary.
    parameters = lastBattle.parameters;
    parameters["recharge_health"] = rechargeHealth;
    if (rechargeHealth) Zomon.BattleScene.restartingBattle = true;
  }
  
  new static BattleColiseum lastBattle = null;
  protected override void Success (Dictionary<string, object> results, WWW query) {
    if (!CheckRequiredParameters (results)) return;
    ParseCommonBattleData (results);
    
    Dungeon.Info.battleBlock = null;
    Dungeon.Info.battleIsBoss = false;
    Dungeon.Info.battlePrize = null;
    
    Dungeon.Info.battleType = DungeonInfo.BattleType.COLISEUM;

    CheckPlayerWinConditions (results);
    
    Zomon.Instance.ColiseumBattleStarted ();
  }
}
