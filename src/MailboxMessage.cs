/*
 * Plain data record for one mailbox message, with reward strings and read state.
 */
using System;

public class MailboxMessage
{
	public int id;
	public string sender;
	public string title;
	public string body;
	public string[] rewards;
	public DateTime sentAt;
	public bool read;
}
