using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ConsumeItem : Message {
  CreatureInstance creatureInstance;
  ItemInstance itemInstance;
	public ConsumeItem (CreatureInstance creatureInstance, ItemInstance itemInstance, int amount) {
    this.creatureInstance = creatureInstance;
    this.itemInstance = itemInstance;

		name = "consume_item";
		parameters["item"] = itemInstance.item.ToString ();
		parameters["zomon_instance"] = creatureInstance.id;
    parameters["amount"] = amount;
	}
	
	protected override bool Error (string error, WWW query) {
		return false;
	}

	protected override void Success (Dictionary<string,object> results, WWW query) {
    if (itemInstance.item.category == Item.Category.DUST && creatureInstance != null) { 
      // In this case, we may have created a new Zomon... what a mess
      // Shit! We have to replace the Creature Viewer, but the Viewer has its own CreatureInstance
      HashSet<long> oldInventory = new HashSet<long> (Player.Inventory.Keys);
      
      GetInventory.UpdateInventoryFromMessage (results, false);
      
      // Find the new zomon and replace it
      foreach (long id in Player.Inventory.Keys) {
        if (!oldInventory.Contains (id)) {
          Zomon.Instance.ShowCreatureViewer (Player.Inventory [id], false, false);
          break;
        }
      }
    } else {
      GetInventory.UpdateInventoryFromMessage (results, false);
    }
	}
}
