/*
 * Requests the player's remote-notification settings with the GUI blocked, copies each flag found
 * in the reply into Settings, then opens the settings popup.
 */
using System.Collections.Generic;
using UnityEngine;

public class GetSettings : Message
{
	public GetSettings()
	{
		this.name = "get_settings";
		this.blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (results.ContainsKey("notification_instant_messages"))
		{
			// Flags arrive as integers: 1 turns the setting on and any other value turns it off,
			// while an absent key leaves it unchanged.
			Settings.remoteNotificationInstantMessages = ((long)results["notification_instant_messages"] == 1L);
		}
		if (results.ContainsKey("notification_ally_request"))
		{
			Settings.remoteNotificationAllyRequest = ((long)results["notification_ally_request"] == 1L);
		}
		if (results.ContainsKey("notification_special_events"))
		{
			Settings.remoteNotificationSpecialEvents = ((long)results["notification_special_events"] == 1L);
		}
		Zomon.Popup.ShowSettings();
	}
}
