/*
 * Requests the full player inventory and applies it to Player state. The static helpers are
 * public, so other responses carrying the same keys can apply partial updates.
 * UpdateInventoryFromMessage works in a fixed order: creature instances, then runes (which link to
 * creature instances), dice, items, and finally teams (which check dice codes against the dice
 * inventory). Each section is optional. The static Pending flag is true from construction until
 * success or error.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GetInventory : Message
{
	public GetInventory() {
		name = "get_inventory";
		// Pending is set when the message is built, not when it is sent.
		Pending = true;
	}

	public static bool Pending = false;

	/// <summary>
	/// Pending is cleared before the failure is reported as a connection error.
	/// </summary>
	protected override bool Error(string error, WWW query) {
		Pending = false;
		Zomon.Instance.ConnectionError("Internal error getting player inventory");
        return true; // Do not show a popup
    }

	/// <summary>
	/// Each entry carries a 1-based slot, a leader, a members list and dice. Entries that lack
	/// required fields, name a slot out of range, or have a members value that is not a list are
	/// logged and skipped, leaving that team untouched.
	/// </summary>
	public static void ParseTeams(List<object> teams)
	{
		for (int i = 0; i < teams.Count; i++)
		{
		    Dictionary<string, object> teamData = teams[i] as Dictionary<string, object>;
		    if (teamData == null || !teamData.ContainsKey("members") || !teamData.ContainsKey("slot") || !teamData.ContainsKey("leader"))
		    {
		        Debug.LogError("Inventory team " + i + " data does not contain the expected fields!");
		        continue;
		    }

		    // Find team in player
		    int t = (int)((long)teamData["slot"]) - 1;
		    // Slot 1 maps to Player.Teams[0]; e.g. slot 3 becomes index 2, while slot 0 gives -1
		    // and is rejected.
		    if (t < 0 || t >= Player.Teams.Length)
		    {
		        Debug.LogError("Inventory team " + i + "'s slot " + t + " is out of range (" + Player.Teams.Length + " teams in Player)");
		        continue;
		    }

		    List<object> members = teamData["members"] as List<object>;
		    if (members  == null)
		    {
		        Debug.LogError("Inventory team " + i + " data contains an invalid members list");
		        continue;
		    }

            // A team that does not exist yet is created on demand.
            if (Player.Teams[t] == null)
            {
                Player.Teams[t] = new Team();
            }

            // members[0] holds the leader, and a null leader is stored as 0.
            if (teamData["leader"] == null)
            {
                Player.Teams[t].members[0] = 0;
            }
            else
            {
                Player.Teams[t].members[0] = (int)((long)teamData["leader"]);
            }

            // Init team with empty dice
            Player.Teams[t].dice = new string[5];

            // Dice fill at most five slots. Entries that are not strings stay null, and a code not
            // found in DiceInventory is logged and its slot left null. An empty string passes the
            // check and is stored as it is.
            if (teamData["dice"] != null)
            {
                List<object> teamDice = teamData["dice"] as List<object>;
                for (int d = 0; d < teamDice.Count && d < Player.Teams[t].dice.Length; d++)
                {
                    // Empty slots can be null
                    if (teamDice[d] is string)
                    {
                        string diceCode = teamDice[d] as string;
                        if (!String.IsNullOrEmpty(diceCode) && ! Player.DiceInventory.ContainsKey(diceCode))
                        {
                            Debug.LogError ("Team " + t + " has unknown dice " + diceCode + " assigned at slot " + d);
                            continue;
                        }
                        Player.Teams[t].dice[d] = diceCode;
                    }
                }
            }

		    // Members fill slots 1 to 3 after the leader; a fourth member is logged, and it and
		    // any later ones are dropped. Slots beyond the members received keep their old values;
		    // e.g. with two members, slots 1 and 2 are written and slot 3 is unchanged.
		    int agent = 1; // slot 0 is leader
		    for (int j = 0; j < members.Count; j++)
		    {
		        if (agent > 3)
		        {
                    Debug.LogError("Inventory team " + i + " data contains too many members");
		            break;
		        }

		        if (members[j] == null)
		        {
                    Player.Teams[t].members[agent++] = 0;
		        }
		        else
		        {
                    Player.Teams[t].members[agent++] = (int)((long)members[j]);
		        }
		    }
		}
	}

    /// <summary>
    /// With recreateInventory true, the creature and rune dictionaries are replaced; with false,
    /// entries are merged by id into the existing ones. The flag also sets strictInventory, which
    /// rejects a dice or item code repeated within one response; without it, the later entry wins.
    /// </summary>
    public static void UpdateInventoryFromMessage(Dictionary<string, object> results, bool recreateInventory = true)
    {
        bool strictInventory = recreateInventory;

        bool hadZomonInventory = false;
        bool hadRuneInventory = false;
        bool hadDiceInventory = false;
        bool hadItemInventory = false;
        if (results.ContainsKey("zomon_instances"))
        {
            Dictionary<string, object> zomonInstances = results["zomon_instances"] as Dictionary<string, object>;

            List<object> rows = zomonInstances["rows"] as List<object>;
            List<object> fields = zomonInstances["fields"] as List<object>;

            List<string> fieldNames = fields.ConvertAll<string>(
            delegate(object i)
            {
                return i.ToString();
            }
            );
            List<CreatureInstance> creatureInstances = BuildObjects<CreatureInstance>(fieldNames, rows);
            // Replace all inventory
            if (recreateInventory)
            {
                Player.Inventory = new Dictionary<Int64, CreatureInstance>();
            }
            // Only instances whose zomonId is a known creature are stored; the rest are logged and
            // dropped.
            foreach (CreatureInstance t in creatureInstances)
            {
                if (Creature.byId.ContainsKey(t.zomonId))
                {
                    Player.Inventory[t.id] = t;
                }
                else
                {
                    Debug.LogError("Creature instance " + t.id + " has invalid zomon Id " + t.zomonId);
                }
            }
            hadZomonInventory = true;
        }
        if (results.ContainsKey("rune_instances"))
        {
            Dictionary<string, object> runeInstances = results["rune_instances"] as Dictionary<string, object>;

            List<object> rows = runeInstances["rows"] as List<object>;
            List<object> fields = runeInstances["fields"] as List<object>;

            List<string> fieldNames = fields.ConvertAll<string>(
                delegate(object i)
                {
                    return i.ToString();
                }
            );
            List<RuneInstance> runeInstances2 = BuildObjects<RuneInstance>(fieldNames, rows);
            // Replace all inventory
            if (recreateInventory)
            {
                Player.RuneInventory = new Dictionary<Int64, RuneInstance>();
            }

            foreach (RuneInstance r in runeInstances2)
            {
                // Resolve referenced RuneInstance
                if (!Rune.byId.ContainsKey(r.runeId))
                {
                    Debug.LogError("Rune instance " + r.id + " has invalid rune Id " + r.runeId);
                    continue;
                }
                // A rune tied to a creature instance (nonzero id) must find it in
                // Player.Inventory, which is why creatures are processed first; otherwise the rune
                // is dropped. TryGetValue also fills r.creatureInstance.
                if (r.zomonInstanceId != 0 && !Player.Inventory.TryGetValue(r.zomonInstanceId, out r.creatureInstance))
                {
                    Debug.LogError("Rune instance " + r.id + " has invalid zomon instance Id " + r.zomonInstanceId);
                    continue;
                }

                Player.RuneInventory[r.id] = r;
            }
            hadRuneInventory = true;
        }

        if (results.ContainsKey("dice_inventory"))
        {
            Dictionary<string, object> diceInstances = results["dice_inventory"] as Dictionary<string, object>;
            
            List<object> rows = diceInstances["rows"] as List<object>;
            List<object> fields = diceInstances["fields"] as List<object>;
            
            List<string> fieldNames = fields.ConvertAll<string>(
                delegate(object i)
                {
                    return i.ToString();
                }
                );
            List<DiceInstance> diceInstances2 = BuildObjects<DiceInstance>(fieldNames, rows);
            // Always recreate dice inventory
            Player.DiceInventory = new Dictionary<string, DiceInstance>();

            foreach (DiceInstance di in diceInstances2)
            {
                // Resolve referenced Dice
                if (!Dice.byCode.TryGetValue(di.diceCode, out di.dice))
                {
                    Debug.LogError("Dice instance has invalid dice code " + di.diceCode);
                    continue;
                }

                // Avoid duplicates
                if (Player.DiceInventory.ContainsKey(di.diceCode) && strictInventory)
                {
                    Debug.LogError("Dice " + di.diceCode + " is duplicated in player inventory");
                    continue;
                }
                Player.DiceInventory[di.diceCode] = di;
            }
            hadDiceInventory = true;
        }


        if (results.ContainsKey("item_inventory"))
        {
            Dictionary<string, object> itemInstances = results["item_inventory"] as Dictionary<string, object>;
            
            List<object> rows = itemInstances["rows"] as List<object>;
            List<object> fields = itemInstances["fields"] as List<object>;
            
            List<string> fieldNames = fields.ConvertAll<string>(
                delegate(object i)
                {
                    return i.ToString();
                }
                );
            List<ItemInstance> itemInstances2 = BuildObjects<ItemInstance>(fieldNames, rows);
            // Always recreate item inventory
            Player.ItemInventory = new Dictionary<string, ItemInstance>();

            foreach (ItemInstance ii in itemInstances2)
            {
                // Resolve referenced Item
                if (!Item.byCode.TryGetValue(ii.itemCode, out ii.item))
                {
                    Debug.LogError("Item instance has invalid item code " + ii.itemCode);
                    continue;
                }
                
                // Avoid duplicates
                if (Player.ItemInventory.ContainsKey(ii.itemCode) && strictInventory)
                {
                    Debug.LogError("Item " + ii.itemCode + " is duplicated in player inventory");
                    continue;
                }
                Player.ItemInventory[ii.itemCode] = ii;
            }
            hadItemInventory = true;
        }

        // Replicate player teams if they have changed
        if (results.ContainsKey("teams"))
        {
            // Teams are parsed last because ParseTeams checks dice codes against the current dice
            // inventory, which is rebuilt above when present. A teams value that is not a list is
            // ignored.
            List<object> teams = results["teams"] as List<object>;
            if (teams != null)
            {
                ParseTeams(teams);
            }
        }

        // Call updated methods
        if (hadZomonInventory)
        {
            // When creatures were present, only PlayerInventoryUpdated is sent, and the item, rune
            // and dice notices are skipped even if those sections changed. A response carrying
            // only teams sends no notification.
            Zomon.Instance.PlayerInventoryUpdated();
        }
        else
        {
            if (hadItemInventory)
            {
                Zomon.Instance.PlayerItemInventoryUpdated();
            }
            if (hadRuneInventory)
            {
                Zomon.Instance.PlayerRuneInventoryUpdated();
            }
            if (hadDiceInventory)
            {
                Zomon.Instance.PlayerDiceInventoryUpdated();
            }
        }
    }

    /// <summary>
    /// The full call recreates the creature and rune inventories instead of merging.
    /// </summary>
    protected override void Success(Dictionary<string, object> results, WWW query) {
		Pending = false;
	    
        UpdateInventoryFromMessage(results);
	}
}
