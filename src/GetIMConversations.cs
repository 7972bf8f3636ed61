/*
 * Requests the player's message conversations and rebuilds IMConversation.list from the returned
 * table. It also updates the per-conversation message limit when one is given, then notifies the
 * game.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GetIMConversations : Message
{
	public GetIMConversations(){
		name = "get_im_conversations";

		blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
        // Update number of conversations
        
        if (results.ContainsKey("im_conversations"))
        {
            // Field names are turned into strings so that row values can be matched to them by
            // position.
            Dictionary<string, object> imConversations = results["im_conversations"] as Dictionary<string, object>;
            
            List<object> rows = imConversations["rows"] as List<object>;
            List<object> fields = imConversations["fields"] as List<object>;
            
            List<string> fieldNames = fields.ConvertAll<string>(
            delegate (object i)
            {
              return i.ToString();
            });
            IMConversation.list = BuildObjects<IMConversation>(fieldNames, rows);
        }

        if (results.ContainsKey("max_messages_per_conversation"))
        {
            // Convert.ToInt32 accepts either the boxed number or its string form, unlike the
            // direct long unboxing used in the other messages.
            Player.IMMaxMessagesPerConversation = Convert.ToInt32(results["max_messages_per_conversation"]);
        }
        Zomon.Instance.IMConversationsUpdated();
	}
}
