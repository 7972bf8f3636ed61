/*
 * Claims one gift, or every gift when given null. On success it removes that gift or clears
 * Gift.List, then refreshes the inventory from the response. On error the gift view is refreshed
 * after a dialog.
 */
using System.Collections.Generic;
using UnityEngine;

public class ClaimGift : Message {
  bool individual;
  Gift gift;
  
  // Claiming a single prize
  public ClaimGift (Gift gift) {
    name = "claim_gift";
    this.gift = gift;
    // A null gift sends no gift parameter, and Success then treats the claim as covering the whole
    // list.
    if (gift == null) {
      individual = false;
    } else {
      individual = true;
      parameters["gift"] = gift.giftId;
    }
	}
	
	protected override bool Error (string error, WWW query) {
    Zomon.Popup.ShowMessageDialog ("Request refused", error, null);
    Zomon.Instance.GiftsUpdated ();
		return false;
	}

	protected override void Success (Dictionary<string,object> results, WWW query) {
    if (individual) {
      Gift.List.Remove (gift);
    } else {
      Gift.List.Clear ();
    }
    
    Zomon.Instance.GiftsUpdated ();
    
		GetInventory.UpdateInventoryFromMessage (results, false);
	}
}
