// Stand-in for the Prime31 Google Cloud Messaging (push) plugin: Prime31.GoogleCloudMessaging,
// Prime31.GoogleCloudMessagingManager, and Prime31.Utils (the plugins' shared helper that the push
// listener logs with). Nothing is pushed to this machine: register succeeds at once with an id made
// here, unRegister succeeds at once, and checkForNotifications finds nothing pending. The host
// delivers a notification as the push service would with DeliverNotification (an example command).
using System;
using System.Collections.Generic;
using MiniJSON;
using UnityEngine;

namespace Prime31 {
	public static class GoogleCloudMessagingManager {
		public static event Action<Dictionary<string, object>> notificationReceivedEvent;
		public static event Action<string> registrationSucceededEvent;
		public static event Action<string> registrationFailedEvent;
		public static event Action unregistrationSucceededEvent;
		public static event Action<string> unregistrationFailedEvent;

		internal static void RaiseRegistrationSucceeded(string registrationId) {
			if (registrationSucceededEvent != null) registrationSucceededEvent(registrationId);
		}

		internal static void RaiseUnregistrationSucceeded() {
			if (unregistrationSucceededEvent != null) unregistrationSucceededEvent();
		}

		/// <summary>Host-facing: a notification with these keys arrives as the push service delivers it.</summary>
		public static void DeliverNotification(Dictionary<string, object> notification) {
			if (notificationReceivedEvent != null) notificationReceivedEvent(notification);
		}
	}

	public static class GoogleCloudMessaging {
		public static void register(string senderId) {
			GoogleCloudMessagingManager.RaiseRegistrationSucceeded("local-" + Guid.NewGuid().ToString("N"));
		}

		public static void unRegister() {
			GoogleCloudMessagingManager.RaiseUnregistrationSucceeded();
		}

		// No notification is ever delivered here, so none is pending.
		public static void checkForNotifications() {
		}
	}

	public static class Utils {
		public static void logObject(object obj) {
			Debug.Log(Json.Serialize(obj));
		}
	}
}
