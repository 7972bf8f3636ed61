using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Claims a daily mission reward and applies any returned inventory. The popup is closed only when
/// a level-up dialog was queued. This reuses CheckPlayerLevelUp from BattleMessage, and errors show
/// a dialog but still return false.
/// </summary>
public class ClaimDailyMission : BattleMessage {
  public ClaimDailyMission (int missionId) {
    name = "claim_daily_mission";
    parameters["mission_id"] = missionId;
  }
  
  protected override bool Error (string error, WWW query) {
    Zomon.Popup.ShowMessageDialog ("Request refused", error, null);
    return false;
  }

  protected override void Success (Dictionary<string,object> results, WWW query) {
    if (results.ContainsKey ("inventory")) GetInventory.UpdateInventoryFromMessage (results ["inventory"] as Dictionary<string, object>, false);
    if (CheckPlayerLevelUp (results)) Zomon.Popup.Hide ();
  }
}
