/*
 * Changes one slot of a stored team by resending the whole team: leader and three members, built
 * from a copy of the current team with the chosen slot replaced. The local team is updated only
 * after success, then the popup closes and the inventory screen is left.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChangeTeam : Message {
  int teamIndex;
  int slot;
  long instanceId;
  
  public ChangeTeam (int teamIndex, int slot, long instanceId) {
    this.teamIndex = teamIndex;
    this.slot = slot;
    this.instanceId = instanceId;
    
    Team team = new Team (Player.Teams [teamIndex]);
    
    // The leader slot sends the new id as given; otherwise an empty leader (id 0) goes out as
    // null.
    if (slot == 0) { 
      parameters["leader"] = instanceId;
    } else if (team.members [0] == 0) {
      parameters["leader"] = null;
    } else {
      parameters["leader"] = team.members [0];
    }
    
    // Member slots 1 to 3: an id of 0 in the chosen slot clears it, and empty existing slots go
    // out as null. For example, slot 2 with id 0 sends member2 as null.
    for (int i = 1; i <= 3 ; i ++) {
      if (slot == i && instanceId == 0) {
        parameters["member" + i] = null;
      } else if (slot == i) {
        parameters["member" + i] = instanceId;
      } else if (team.members [i] != 0) {
        parameters["member" + i] = team.members [i];
      } else {
        parameters["member" + i] = null;
      }
    }
    
    name = "change_team";
    parameters["slot"] = teamIndex + 1;
	}
  
	protected override void Success (Dictionary<string,object> results, WWW query) {
    Player.Teams [teamIndex].members [slot] = instanceId;
    Zomon.Popup.Hide ();
    if (Zomon.CurrentScreen == Zomon.Screen.INVENTORY) Zomon.Instance.Back ();
  }
}
