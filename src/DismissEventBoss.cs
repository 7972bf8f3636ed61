/*
 * Dismisses an event boss fight. The whole response is parsed as an EventInfo that replaces
 * Dungeon.Event, then listeners are notified and the popup hidden.
 */
using System.Collections.Generic;
using UnityEngine;

public class DismissEventBoss : Message {
  public DismissEventBoss (EventBossFight fight) {	
    name = "dismiss_event_boss";
    parameters["fight_id"] = fight.id;
  }
  
  protected override void Success (Dictionary<string,object> results, WWW query) {
    Debug.Log ("Event boss dismissed successfully");
    Dungeon.Event = BuildObject<EventInfo> (results);
    Zomon.Instance.EventInfoUpdated ();
    Zomon.Popup.Hide ();
  }
}
