/*
 * Asks to block or unblock the conversation with a counterpart id. It replaces the shared
 * IMConversation.instance with the returned conversation, or sets it to null when none comes back.
 */
using System.Collections.Generic;
using UnityEngine;

public class BlockIMConversation : Message {
  public BlockIMConversation (int counterpart, bool block = true) {
		name = "block_im_conversation";
    blockGUI = true;

    parameters["counterpart"] = counterpart;
    parameters["block"] = block;
  }
  
  protected override void Success (Dictionary<string, object> results, WWW query) {
    if (results.ContainsKey ("conversation")) {
      Dictionary<string, object> converstation = results["conversation"] as Dictionary<string, object>;
      IMConversation.instance = BuildObject <IMConversation> (converstation);
    } else {
      IMConversation.instance = null;
    }
  }
}
