/*
 * Sends the abandon_dungeon request; on success it closes the popup and returns to the quests
 * screen unless hidePopup is false, and stores a new dungeon event when the reply has one.
 */
using UnityEngine;
using System.Collections.Generic;

public class AbandonDungeon : Message
{
    private bool hidePopup;

    public AbandonDungeon(bool hidePopup = true)
    {
        this.hidePopup = hidePopup;
        name = "abandon_dungeon";
    }

    protected override void Success(Dictionary<string, object> results, WWW query)
    {
        if (hidePopup) {
            Zomon.Popup.Hide();
            Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
        }
        if (results.ContainsKey("event")) {
            Dungeon.Event = BuildObject<EventInfo>(results["event"] as Dictionary<string, object>);
            Zomon.Instance.EventInfoUpdated();
        }
    }
}
