/*
 * Tells the server a mailbox message was read and, on success, sets read on the first local
 * message with that id. On any error that message is removed from Player.MailboxMessages, the
 * mailbox screen is refreshed, and Error returns true.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ReadMailboxMessage : Message {
	int msgId;

	public ReadMailboxMessage(int msgId) {
		name = "read_mailbox_message";
		parameters["id"] = msgId;
		this.msgId = msgId;
	}

	protected override bool Error(string error, WWW query)
	{
		// SingleOrDefault throws if two local messages share the id, and gives null if none has
		// it.
		MailboxMessage toDelete = Player.MailboxMessages.SingleOrDefault(msg => msg.id == msgId);
		if (toDelete != null) {
			Player.MailboxMessages.Remove(toDelete);
			Zomon.MailboxScreen.UpdateContents(true);
		}
		return true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
		foreach (MailboxMessage msg in Player.MailboxMessages) {
			if (msg.id == msgId) {
				msg.read = true;
				break;
			}
		}
	}
}
