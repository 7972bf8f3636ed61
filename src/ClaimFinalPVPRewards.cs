using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Claims the final PVP rewards, closes the popup, shows the PVP screen and requests a fresh
/// inventory instead of reading the response.
/// </summary>
public class ClaimFinalPVPRewards : Message {
  public ClaimFinalPVPRewards () {
    name = "claim_final_pvp_rewards";
    blockGUI = true;
  }

	protected override void Success (Dictionary<string, object> results, WWW query) {
    Zomon.Popup.Hide ();
    Zomon.Instance.ShowScreen (Zomon.Screen.PVP);
    new GetInventory ().Send ();
	}
}
