/*
 * Shares the current dungeon's battle event boss, then hides the popup and opens the quests
 * screen.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShareEventBoss : Message {
    public ShareEventBoss() {
        this.name = "share_event_boss";
        this.parameters["dungeon"] = Dungeon.Info.dungeonId;
        this.parameters["event_id"] = Dungeon.Info.battleEventId;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        Zomon.Popup.Hide();
        Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
    }
}
