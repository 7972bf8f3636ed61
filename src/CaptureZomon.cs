/*
 * Asks to capture a zomon with a given ball type and reports the outcome to the battle scene. The
 * response may carry new creature instances as a fields-and-rows table, which are added to
 * Player.Inventory. It may also carry an item inventory, which replaces the local one. Any error
 * counts as a final failure with no retry.
 */
using System.Collections.Generic;
using UnityEngine;

public class CaptureZomon : Message {
  public CaptureZomon (Item.Type ballType) {
    name = "capture_zomon";
    parameters["ball"] = Serialize (ballType);
    blockGUI = true;
  }
  
	protected override bool Error (string error, WWW query) {
    Debug.LogError ("Error capturing zomon: " + error);
    
    Zomon.BattleScene.CaptureFailed (canRetry: false);
		return true;
	}
  
  protected override void Success (Dictionary<string,object> results, WWW query) {
    CreatureInstance captured = null;
    bool success = false;
    bool canRecapture = false;
    
    if (results.ContainsKey ("can_reattempt")) {
      canRecapture = (bool)results["can_reattempt"];
    }
    
    if (results.ContainsKey ("zomon_instances")) {
      Dictionary<string, object> creaturesData = results["zomon_instances"] as Dictionary<string, object>;
      // Each row is a list of values matched against the field names to build one instance.
      List<object> creaturesRows = creaturesData["rows"] as List<object>; 
      List<object> creaturesFields = creaturesData["fields"] as List<object>;
      List<string> creaturesFieldsString = creaturesFields.ConvertAll<string> (i => i.ToString ());
      List<CreatureInstance> creatures = BuildObjects<CreatureInstance> (creaturesFieldsString, creaturesRows);
      
      // Creatures with no known definition, or whose id is already owned, are skipped. If several
      // remain, all are added but only the last is reported as captured.
      foreach (CreatureInstance creature in creatures) {
        if (creature.Creature == null) { 
          Debug.LogError ("Captured zomon " + creature.id + " does not exist (zomon Id " + creature.zomonId + ")"); 
          continue;
        } else if (Player.Inventory.ContainsKey (creature.id)) { 
          Debug.LogError ("Captured zomon " + creature.id + " (" + creature.Creature.name + ") was already in player inventory"); 
          continue;
        } else {
          Player.Inventory [creature.id] = creature;
          if (captured != null) Debug.LogError ("Capture Zomon message returns more than one creature");
          captured = creature;
        }
      }
      if (captured == null) {
        Debug.LogError ("Capture Zomon message returns no valid creature");
      } else {
        success = true;
      }
      
      // Raised whenever a zomon_instances block arrives, even if nothing valid was added.
      Zomon.Instance.PlayerInventoryUpdated ();
    }
    
    if (results.ContainsKey ("item_inventory")) {
      Dictionary<string,object> parmeters = new Dictionary<string, object>();
      parmeters.Add ("item_inventory", results["item_inventory"]);
      GetInventory.UpdateInventoryFromMessage (parmeters, recreateInventory: true);
    }
    
    // Without a valid creature, can_reattempt decides the retry, defaulting to false when absent.
    if (success) {
      Zomon.BattleScene.CaptureSucceeded (captured);
    } else {
      Zomon.BattleScene.CaptureFailed (canRecapture);
    }
  }
}
