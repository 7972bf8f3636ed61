/*
 * Requests the conversation with one counterpart and stores it, with its messages, as
 * IMConversation.instance. It merges that conversation into the list and opens the messages
 * screen. The static helper parses a messages table and is public for reuse by other responses.
 */
using UnityEngine;
using System.Collections.Generic;

public class GetIMMessages : Message
{
	public GetIMMessages(int counterpart){
		name = "get_im_messages";

		blockGUI = true;

        parameters["counterpart"] = counterpart;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
        if (results.ContainsKey("conversation"))
        {
            Dictionary<string, object> imConversation = results["conversation"] as Dictionary<string, object>;
            IMConversation.instance = BuildObject<IMConversation>(imConversation);
            // Messages are read from im_messages at the top level of the response, not from inside
            // conversation.
            IMConversation.instance.messages = FindIMMessagesFromMessage(results);
            IMConversation.UpdateConversationListWithConversation(IMConversation.instance);
        }
        else
        {
            // Without a conversation the instance is cleared, yet the messages screen still opens.
            IMConversation.instance = null;

        }

        Zomon.Instance.ShowScreen(Zomon.Screen.IM_MESSAGES, null);
	}

    

    public static List<IMMessage> FindIMMessagesFromMessage(Dictionary<string, object> results)
    {
        if (results.ContainsKey("im_messages"))
        {
            Dictionary<string, object> imMessages = results["im_messages"] as Dictionary<string, object>;
            
            List<object> rows = imMessages["rows"] as List<object>;
            List<object> fields = imMessages["fields"] as List<object>;
            
            List<string> fieldNames = fields.ConvertAll<string>(
                delegate(object i)
                {
                    return i.ToString();
                });
            return BuildObjects<IMMessage>(fieldNames, rows);
            
        }

        // A missing table gives an empty list rather than null, so callers can iterate without a
        // check.
        return new List<IMMessage>();
    }
}
