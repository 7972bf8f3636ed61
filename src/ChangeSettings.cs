/*
 * Sends the three remote notification toggles from Settings as 1 or 0. On success it only notifies
 * the game that settings changed, since the response is not read.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChangeSettings : Message {
  public ChangeSettings () {
		name = "change_settings";
    parameters["notification_instant_messages"] = Settings.remoteNotificationInstantMessages ? 1 : 0;
    parameters["notification_ally_request"] = Settings.remoteNotificationAllyRequest ? 1 : 0;
    parameters["notification_special_events"] = Settings.remoteNotificationSpecialEvents ? 1 : 0;
  }
  
	protected override void Success (Dictionary<string,object> results, WWW query) {
    Zomon.Instance.SettingsChanged ();
	}
}
