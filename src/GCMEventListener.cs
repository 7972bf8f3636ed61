/*
 * Connects Prime31's Google Cloud Messaging events to the game for as long as the component is
 * enabled. Incoming notifications are logged key by key and then handed to the game's
 * remote-notification handling. A successful registration stores the ID in a field and in
 * PlayerPrefs, then sends it to the server. Failures and unregistration are only logged.
 */
using UnityEngine;
using System.Collections.Generic;
using Prime31;

public class GCMEventListener : MonoBehaviour
{
	/// <summary>
	/// Set only when a registration succeeds.
	/// </summary>
	[HideInInspector] public string registrationId;

	#region Event listeners

	/// <summary>
	/// Subscribing here and unsubscribing in OnDisable keeps handlers from piling up over repeated
	/// enables, and from firing on a disabled component.
	/// </summary>
	void OnEnable()
	{
		Debug.Log("[Cloud Messaging] Adding event handlers");
		GoogleCloudMessagingManager.notificationReceivedEvent += notificationReceivedEvent;
		GoogleCloudMessagingManager.registrationSucceededEvent += registrationSucceededEvent;
		GoogleCloudMessagingManager.unregistrationFailedEvent += unregistrationFailedEvent;
		GoogleCloudMessagingManager.registrationFailedEvent += registrationFailedEvent;
		GoogleCloudMessagingManager.unregistrationSucceededEvent += unregistrationSucceededEvent;
	}
	
	void OnDisable()
	{
		Debug.Log("[Cloud Messaging] Removing event handlers");
		GoogleCloudMessagingManager.notificationReceivedEvent -= notificationReceivedEvent;
		GoogleCloudMessagingManager.registrationSucceededEvent -= registrationSucceededEvent;
		GoogleCloudMessagingManager.unregistrationFailedEvent -= unregistrationFailedEvent;
		GoogleCloudMessagingManager.registrationFailedEvent -= registrationFailedEvent;
		GoogleCloudMessagingManager.unregistrationSucceededEvent -= unregistrationSucceededEvent;
	}

	void notificationReceivedEvent(Dictionary<string, object> notification)
	{
		foreach (var kv in notification)
			Debug.Log("[Cloud Messaging] Notification received: " + kv.Key + "=" + (kv.Value == null ? "(null)" : kv.Value.ToString()));
		Utils.logObject(notification);
		Zomon.Instance.ProcessRemoteNotification(notification);
	}

	void registrationSucceededEvent(string aRegistrationId)
	{
		Debug.Log("[Cloud Messaging] Registration succeeded with ID " + aRegistrationId);
		registrationId = aRegistrationId;
		
		// Saving the ID to PlayerPrefs keeps it across sessions.
		PlayerPrefs.SetString("GCMRegistrationId", aRegistrationId);
		
		new RegisterDevice(aRegistrationId).Send();
	}
	
	void unregistrationFailedEvent(string error)
	{
		Debug.Log("[Cloud Messaging] Unregistration failed with error " + error);
	}
	
	void registrationFailedEvent(string error)
	{
		Debug.Log("[Cloud Messaging] Registration failed with error: " + error);
	}
	
	void unregistrationSucceededEvent()
	{
		Debug.Log("[Cloud Messaging] Unregistration succeeded");
	}
	#endregion
}
