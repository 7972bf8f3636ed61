/*
 * Deletes, and optionally blocks, a conversation by its counterpart id. On success it removes it
 * from the shared list, clears the open instance and asks for the list to refresh.
 */
using System.Collections.Generic;
using UnityEngine;

public class DeleteIMConversation : Message {
  IMConversation conversation;
  public DeleteIMConversation (IMConversation conversation, bool block = false) {
    this.conversation = conversation;
    
		name = "delete_im_conversation";
    blockGUI = true;

    parameters["counterpart"] = conversation.id;
    parameters["block"] = block;
  }
  
  protected override void Success (Dictionary<string,object> results, WWW query) {
    IMConversation.list.Remove (conversation);
    IMConversation.instance = null;
    Zomon.Instance.IMConversationsNeedsUpdate ();
  }
}
