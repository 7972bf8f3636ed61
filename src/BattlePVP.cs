/*
 * Requests a PVP battle against a known user with a chosen team slot. On success it fills the
 * shared Dungeon.Info battle state through the BattleMessage helpers, then starts the PVP battle.
 */
using System.Collections.Generic;
using UnityEngine;

public class BattlePVP : BattleMessage {
 // The PVP battle was requested to a known user
	public BattlePVP (User foe, int teamIndex) {
		name = "battle_pvp";
		parameters["opponent_user_id"] = foe.userId;
		parameters["team_slot"] = teamIndex + 1;
    blockGUI = true;
	}
  
  public override void Send () {
    // The snapshot is taken before base.Send, so the battle scene keeps the rank, legend rank and
    // stars from before this battle's result.
    Zomon.BattleScene.SetPreviousPlayerPVPStats (Player.PVPRank, Player.PVPLegendRank, Player.PVPRankStars);
    base.Send ();
  }
  
	protected override void Success (Dictionary<string, object> results, WWW query) {
    if (!CheckRequiredParameters (results)) return;
    ParseCommonBattleData (results);
    
    Dungeon.Info.battleBlock = null;
    Dungeon.Info.battleIsBoss = false;
    Dungeon.Info.battlePrize = null;
    
    Dungeon.Info.battleType = DungeonInfo.BattleType.PVP;

    CheckPlayerWinConditions (results);
    
    Zomon.Instance.PVPBattleStarted ();
	}
}
