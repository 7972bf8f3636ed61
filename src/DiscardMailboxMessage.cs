/*
 * Discards a mailbox message by id and applies the inventory in the response. Errors are always
 * marked handled. A dialog appears only when the message carried rewards and the server answers
 * object_not_found.
 */
using System.Collections.Generic;
using UnityEngine;

public class DiscardMailboxMessage : Message {
  private MailboxMessage msg;

  public DiscardMailboxMessage (MailboxMessage msg) {
    name = "discard_mailbox_message";
		parameters["id"] = msg.id;
    this.msg = msg;
	}
	
	protected override bool Error (string error, WWW query) {
    if (msg.rewards.Length > 0 && error == "object_not_found") {
      Zomon.Popup.ShowErrorDialog ("Message expired", "The items couldn't be claimed", null);
    }
		return true;
	}

	protected override void Success (Dictionary<string,object> results, WWW query) { 
    GetInventory.UpdateInventoryFromMessage (results, false);
	}
}
