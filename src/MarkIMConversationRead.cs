/*
 * Marks one instant-message conversation as read without blocking the GUI. The copy in
 * IMConversation.list is then replaced with the server's updated version, and so is the open
 * instance when it is the same conversation.
 */
using System.Collections.Generic;
using UnityEngine;

public class MarkIMConversationRead : Message
{
	private IMConversation conversation;

	public MarkIMConversationRead(IMConversation conversation)
	{
		this.conversation = conversation;
		this.name = "mark_im_conversation_read";
		this.blockGUI = false;
		this.parameters["counterpart"] = conversation.id;
	}

	protected override bool Error(string error, WWW query)
	{
		// Only "user_not_found" and "object_not_found" return true.
		return error == "user_not_found" || error == "object_not_found";
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (results.ContainsKey("conversation"))
		{
			int index = IMConversation.list.FindIndex((IMConversation match) => match.id == this.conversation.id);
			// A conversation that is no longer in the list is not added back.
			if (index != -1)
			{
				Dictionary<string, object> item = results["conversation"] as Dictionary<string, object>;
				IMConversation item2 = Message.BuildObject<IMConversation>(item);
				IMConversation.list[index] = item2;
				if (IMConversation.instance != null && IMConversation.instance.id == this.conversation.id)
				{
					IMConversation.instance = item2;
				}
				Zomon.Instance.IMConversationsNeedsUpdate();
			}
		}
		else
		{
			// A reply without "conversation" clears the open instance, whichever conversation it
			// shows.
			IMConversation.instance = null;
		}
	}
}
