/*
 * Answers one pending ally request by sending the user's id and the accept flag. On error it shows
 * a dialog picked by the error code and reloads the friend list. On success it updates the local
 * request and ally lists and refreshes the user list screen.
 */
using System;
using System.Collections.Generic;


public class AnswerAllyRequest : Message
{
    private User ally;
    private bool accepted;

    public AnswerAllyRequest(User ally, bool accepted)
    {
        this.ally = ally;
        this.accepted = accepted;
        name = "answer_ally_request";
        parameters["user"] = ally.userId;
        parameters["accepted"] = accepted;
    }

    protected override bool Error(string error, UnityEngine.WWW query)
    {
        switch (error) {
            case "ally_request_not_found":
                Zomon.Popup.ShowMessageDialogWithPriority("Invalid request", "This ally request is no longer valid! Try another one.", null);
            break;
            case "max_allies_exceeded_for_source_user":
                Zomon.Popup.ShowMessageDialogWithPriority("Invalid request", "The other player has reached its max allies limit.", null);
            break;
            case "max_allies_exceeded":
                Zomon.Popup.ShowMessageDialogWithPriority("Max allies reached", "Increase your player level to extend the limit.", null);
            break;

            default:
                Zomon.Popup.ShowMessageDialogWithPriority("Request refused", error, null);
                break;
        }
        // The reload runs after every error code, including unknown ones, whose raw code text is
        // shown as the dialog body.
        new GetFriendList().Send();
        return true;
    }

    protected override void Success(Dictionary<string, object> results, UnityEngine.WWW query)
    {
        // Requests are matched by userId, not by reference, so every request from this user is
        // removed; only an accepted user is retyped as ALLY and added.
        Player.AllyRequests.RemoveAll(n => n.userId == ally.userId);
        if (accepted) {
            ally.playerType = User.Type.ALLY;
            Player.Allies.Add(ally);
        }
        Zomon.UserListScreen.UpdateContents();
    }
}
