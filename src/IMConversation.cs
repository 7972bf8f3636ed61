using System;
using System.Collections.Generic;
using UnityEngine;

public class IMConversation : IEquatable<IMConversation>
{
	#region API fields
	public int id;
	public string name;
	public bool unread;
	public bool blocked;
	public DateTime updatedAt;
	public List<IMMessage> messages = new List<IMMessage>();
	#endregion

	#region Statics
	// This is the open conversation UI, if not null means that user is in the UI
	public static IMConversation instance = null;
	public static List<IMConversation> list = new List<IMConversation>();
	#endregion

	private void AppendMessage(IMMessage msg)
	{
		messages.Add(msg);
		if (Player.IMMaxMessagesPerConversation > 0 && messages.Count > Player.IMMaxMessagesPerConversation) {
			messages.RemoveRange(0, messages.Count - Player.IMMaxMessagesPerConversation);
		}
	}

	public static void UpdateConversationListWithConversation(IMConversation updatedConversation)
	{
		int index = IMConversation.list.FindIndex(delegate(IMConversation match)
			{ return match.id == updatedConversation.id; });
		if (index != -1) {
			IMConversation.list[index] = updatedConversation;
		}
	}

	public static void MessageReceivedFromPushNotification(IMMessage msg, string senderName) {
		if (msg.IsValid) {
			IMConversation conversation;
			int index = list.FindIndex(delegate(IMConversation match) { return match.id == msg.sender; });						
			if (index == -1) {
				conversation = new IMConversation();
				conversation.id = msg.sender;
				conversation.name = (senderName == null) ? "UNKNOWN" : senderName;
			} else {
				conversation = list[index];
			}
			conversation.unread = !msg.IsFromMe;
			conversation.updatedAt = msg.date;
			if (instance != null) {
				if (msg.IsFromMe || (msg.sender != 0 && msg.sender == instance.id)) {
					conversation.messages = instance.messages;
					conversation.AppendMessage(msg);									
					instance = conversation;					
					instance.unread = false;					
					Zomon.IMMessagesScreen.AppendedIMMsg(msg);
				}
			} else {
				conversation.AppendMessage(msg);
			}
			if (conversation.unread) {
				Player.SetFlagActive(Player.Flag.ALERT_IM);
			}
			Zomon.Instance.IMConversationsNeedsUpdate();            
		} else {
			Debug.LogWarning(String.Format("Invalid IM message {0} received from sender {1}", msg.id, msg.sender));
		}
	}

	public static void MessageSentByPlayer(IMMessage msg)
	{
		instance.updatedAt = msg.date;
		instance.unread = false;
		instance.AppendMessage(msg);
		Zomon.Instance.IMConversationsNeedsUpdate();
		Zomon.IMMessagesScreen.AppendedIMMsg(msg);
	}

	#region IEquatable implementation
	public bool Equals(IMConversation other) {
		if (object.ReferenceEquals(null, other)) return false;
		return this.id.Equals(other.id);
	}

	public override bool Equals(object obj) {
		return Equals(obj as IMConversation);
	}

	public override int GetHashCode() {
		return -1521134295 * this.id;
	}

	public override string ToString() {
		return String.Format("[IMConversation] to user {0}", this.id);
	}

	public static bool operator ==(IMConversation leftOperand, IMConversation rightOperand) {
		if (object.ReferenceEquals(null, leftOperand)) return object.ReferenceEquals(null, rightOperand);
		return leftOperand.Equals(rightOperand);
	}

	public static bool operator !=(IMConversation leftOperand, IMConversation rightOperand) {
		return !(leftOperand == rightOperand);
	}
	#endregion
}
