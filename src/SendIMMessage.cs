/*
 * Sends an instant message to a recipient id. When the reply holds exactly one message, that
 * message is added to the conversation as sent by the player.
 */
using System.Collections.Generic;
using UnityEngine;

public class SendIMMessage : Message {
    public SendIMMessage(string content, int recipient) {
        this.name = "send_im_message";
        this.blockGUI = true;
        this.parameters["content"] = content;
        this.parameters["recipient"] = recipient;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        List<IMMessage> messages = GetIMMessages.FindIMMessagesFromMessage(results);
        if (messages.Count == 1)
            IMConversation.MessageSentByPlayer(messages[0]);
    }
}
