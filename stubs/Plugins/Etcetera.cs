// Stand-in for the Prime31 Etcetera plugin's local notifications (EtceteraAndroid). Nothing is shown:
// scheduled notifications are kept in a list (ScheduledNotifications), and cancelAllNotifications
// empties it; each schedule and cancel is logged.
using System.Collections.Generic;
using UnityEngine;

public static class EtceteraAndroid {
	public record Notification(int SecondsFromNow, string Title, string Subtitle, string TickerText, string ExtraData, int RequestCode);

	public static readonly List<Notification> ScheduledNotifications = new List<Notification>();

	public static void scheduleNotification(int secondsFromNow, string title, string subtitle, string tickerText, string extraData, int requestCode) {
		ScheduledNotifications.Add(new Notification(secondsFromNow, title, subtitle, tickerText, extraData, requestCode));
		Debug.Log("[Local notification] scheduled #" + requestCode + " in " + secondsFromNow + " s: " + title + " / " + subtitle);
	}

	public static void cancelAllNotifications() {
		ScheduledNotifications.Clear();
		Debug.Log("[Local notification] all cancelled");
	}
}
