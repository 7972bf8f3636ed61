using UnityEngine;
using System;


/// <summary>
/// Settings related to the game
/// </summary>
public class Settings
{
    [Obsolete("This remote notification has been deprecated")]
    public static bool remoteNotificationHelpRequest;
    public static bool remoteNotificationAllyRequest;
    public static bool remoteNotificationSpecialEvents;
    public static bool remoteNotificationInstantMessages;

    /// <summary>
    /// These remote notification settings are stored on the server per user and used when selecting whether to send a notification of a specific type.
    /// </summary>
    public enum Remote
    {
        // Api Name of those settings from backoffice is
        // notification_joint_help_requests
        SETTING_NOTIFICATION_HELP_REQUEST = 1,
        // Api Name of those settings from backoffice is
        // notification_ally_requests
        SETTING_NOTIFICATION_ALLY_REQUEST = 2,
        // Api Name of those settings from backoffice is
        // notification_dungeon_events
        SETTING_NOTIFICATION_SPECIAL_EVENTS = 4,
        // Api Name of those settings from backoffice is
        // notification_instant_messages
        SETTING_NOTIFICATION_INSTANT_MESSAGES = 8,
    }

    public static float volumeMusic
    {
        get { return PlayerPrefs.GetFloat("setting.volumeMusic", 0.5f); }
        set {
            PlayerPrefs.SetFloat("setting.volumeMusic", value);
            Zomon.AudioPlayer.UpdateVolumes();
        }
    }

    public static float volumeFX
    {
        get { return PlayerPrefs.GetFloat("setting.volumeFX", 1.0f); }
        set { 
            PlayerPrefs.SetFloat("setting.volumeFX", value); 
            Zomon.AudioPlayer.UpdateVolumes();
        }
    }

    public static bool localNotificationEnergyRefill
    {
        get {
            int value = PlayerPrefs.GetInt("setting.localNotificationEnergyRefill", 1);
            return value == 0 ? false : true;
        }
        set {
            PlayerPrefs.SetInt("setting.localNotificationEnergyRefill", value ? 1 : 0);
        }
    }

    public static bool localNotificationPvPEnergyRefill
    {
        get {
            int value = PlayerPrefs.GetInt("setting.localNotificationPvPEnergyRefill", 1);
            return value == 0 ? false : true;
        }
        set {
            PlayerPrefs.SetInt("setting.localNotificationPvPEnergyRefill", value ? 1 : 0);
        }
    }

    public static void Save() {
        PlayerPrefs.Save();
    }
}
