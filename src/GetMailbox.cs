/*
 * Requests the mailbox with the GUI blocked, rebuilds Player.MailboxMessages from the reply's
 * field-name list and row table, then shows the mailbox screen.
 */
using System.Collections.Generic;
using UnityEngine;

public class GetMailbox : Message
{
	public GetMailbox()
	{
		this.name = "get_mailbox";
		this.blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (results.ContainsKey("mailbox_messages"))
		{
			Dictionary<string, object> dictionary = results["mailbox_messages"] as Dictionary<string, object>;
			List<object> rows = dictionary["rows"] as List<object>;
			List<object> fields = dictionary["fields"] as List<object>;
			List<string> fieldNames = fields.ConvertAll<string>((object i) => i.ToString());
			Player.MailboxMessages = Message.BuildObjects<MailboxMessage>(fieldNames, rows);
		}
		// The screen opens even when the reply lacks "mailbox_messages", and the earlier message
		// list then stays as it was.
		Zomon.Instance.ShowScreen(Zomon.Screen.MAILBOX, null);
	}
}
