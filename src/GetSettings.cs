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
			long num = (long)results["notification_instant_messages"];
			Settings.remoteNotificationInstantMessages = (num == 1L);
		}
		if (results.ContainsKey("notification_ally_request"))
		{
			long num2 = (long)results["notification_ally_request"];
			Settings.remoteNotificationAllyRequest = (num2 == 1L);
		}
		if (results.ContainsKey("notification_special_events"))
		{
			long num3 = (long)results["notification_special_events"];
			Settings.remoteNotificationSpecialEvents = (num3 == 1L);
		}
		Zomon.Popup.ShowSettings();
	}
}
