/*
 * Asks for an alliance with another player, identified either by user id or by a code. The
 * optional callback runs on both success and error, before the outcome dialog opens. After either
 * outcome the user list screen refreshes.
 */
using System.Collections.Generic;
using UnityEngine;

public class SendAllyRequest : Message {
    SendAllyRequest.OnResponse callback = null;

    public delegate void OnResponse();

    public SendAllyRequest(User user, OnResponse callback = null) {
        // If the user is already an ally, the constructor logs and returns early, leaving name,
        // parameters and callback unset.
        if (Player.Allies.Find(u => u.userId == user.userId) != null) {
            Debug.LogError("Attempt to add user " + user.userName + " (id " + user.userId + ") as ally, but he already is!");
            return;
        }
        this.callback = callback;
        this.name = "send_ally_request";
        this.parameters["user"] = user.userId;
    }

    public SendAllyRequest(string code, OnResponse callback = null) {
        this.callback = callback;
        this.name = "send_ally_request";
        this.parameters["code"] = code;
    }

    /// <summary>
    /// Known error codes get specific dialogs, and any other error text is shown as is under
    /// "Request refused".
    /// </summary>
    protected override bool Error(string error, WWW query) {
        if (callback != null)
            callback();
        switch (error) {
            case "user_not_found":
                Zomon.Popup.ShowMessageDialogWithPriority("Invalid code", "That doesn't look like an existing code! Try another one.", null);
                break;
            case "already_ally":
                Zomon.Popup.ShowMessageDialogWithPriority("Already an ally", "The owner of this code is already your ally! Try another code.", null);
                break;
            case "ally_request_not_allowed":
                Zomon.Popup.ShowMessageDialogWithPriority("Alliance pending", "You already have a request waiting for your friend's approval.", null);
                break;
            case "max_allies_exceeded":
                Zomon.Popup.ShowMessageDialogWithPriority("Max allies reached", "Increase your player level to extend the limit.", null);
                break;
            default:
                Zomon.Popup.ShowMessageDialogWithPriority("Request refused", error, null);
                break;
        }
        Zomon.UserListScreen.UpdateContents();
        return true;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        if (callback != null)
            callback();
        Zomon.Popup.ShowMessageDialogWithPriority("Alliance requested", "Your request has been sent and is waiting for your friend's approval.", null);
        Zomon.UserListScreen.UpdateContents();
    }
}
