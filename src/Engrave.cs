/*
 * Sends an engrave request that attaches a rune to a slot on a creature, then merges the server's
 * reply into the player's stored inventories. The constructor keeps both instances and fills the
 * request parameters. Success rebuilds creature rows, and rune rows when present, from field/row
 * tables and overwrites the matching Player.Inventory and Player.RuneInventory entries. It then
 * moves the engrave screen to its success or failure state, while Error only reports failure to
 * that screen.
 */
using System;
using System.Collections.Generic;

public class Engrave : Message
{
	/// <summary>
	/// Kept so Success can compare the returned creature and the used rune against what was sent.
	/// </summary>
	private CreatureInstance creatureInstance;
	private RuneInstance runeInstance;


	public Engrave (CreatureInstance creatureInstance, RuneInstance runeInstance, int runeSlotIndex)
		: base()
	{
		this.creatureInstance = creatureInstance;
		this.runeInstance = runeInstance;

		this.name = "engrave";
		this.parameters ["rune_instance"] = runeInstance.id;
		this.parameters ["zomon_instance"] = creatureInstance.id;
		// The slot index is passed through as given, with no offset applied.
		this.parameters ["zomon_slot"] = runeSlotIndex;
	}

	protected override bool Error (string error, UnityEngine.WWW query)
	{
		Zomon.EngraveScreen.CreatureEngraveFailed ();
		return true;
	}

	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		EngraveScreen screen = Zomon.EngraveScreen;

		List<CreatureInstance> instances = null;

		try
		{
			// The reply holds a table in which "fields" lists column names and "rows" holds the
			// values, which BuildObjects maps into typed instances; any missing key or wrong type
			// throws and lands in the catch below.
			Dictionary<string, object> instancesResults = results ["zomon_instances"] as Dictionary<string, object>;
			List<object> instancesRows = instancesResults ["rows"] as List<object>;
			List<object> instancesKeys = instancesResults ["fields"] as List<object>;

			List<string> instancesKeysList = instancesKeys.ConvertAll<string> ((object i) =>
				{
					return i.ToString ();
				});
			
			instances = BuildObjects<CreatureInstance> (instancesKeysList, instancesRows);

			foreach (CreatureInstance instance in instances)
			{
				// A mismatched id is only logged, and the returned instance is still stored.
				if (instance.id != creatureInstance.id)
				{
					UnityEngine.Debug.LogWarning ("Expected creature " + creatureInstance.id + " returned in engrave, got " + instance.id + " instead");
				}

				if (Creature.byId.ContainsKey (instance.zomonId))
				{
					// The entry is written even when the id is missing from the inventory, so an
					// unknown creature is added rather than dropped.
					if (!Player.Inventory.ContainsKey (instance.id))
					{
						UnityEngine.Debug.LogError ("Engraved creature " + instance.id + " is not in player inventory\n" + instance);
					}
					else
					{
						UnityEngine.Debug.Log ("Creature " + instance.id + " updated\n" + Player.Inventory[instance.id] + " => " + instance);
					}
					Player.Inventory [instance.id] = instance;
				}
				else
				{
					UnityEngine.Debug.LogError ("Creature instance " + instance.id + " has invalid zomon Id " + instance.zomonId);
				}
			}
			
			if (results.ContainsKey ("rune_instances"))
			{
				Dictionary<string, object> runeResults = results["rune_instances"] as Dictionary<string, object>;
				List<object> runeRows = runeResults["rows"] as List<object>;
				List<object> runeKeys = runeResults["fields"] as List<object>;
				List<string> runeKeysList = runeKeys.ConvertAll<string> ((object i) =>
					{
						return i.ToString();
					});
				
				List<RuneInstance> runes = BuildObjects<RuneInstance> (runeKeysList, runeRows);
				
				foreach (RuneInstance rune in runes)
				{
					Player.RuneInventory[rune.id] = rune;
				}
			}

			// An empty creature list counts as a failed engrave even though nothing threw;
			// otherwise only the first returned creature is reported to the screen.
			if(instances.Count>0)
			{
				if (!Player.RuneInventory.ContainsKey (runeInstance.id))
				{
					UnityEngine.Debug.LogWarning ("Rune " + runeInstance.id + " was used in an engrave, but is no longer at player inventory");
				}

				Zomon.Instance.PlayerRuneInventoryUpdated ();
				
				Zomon.Popup.Hide ();
				// The popup closes and the game steps back from the rune inventory screen before
				// the engrave screen hears of the result.
				if (Zomon.CurrentScreen == Zomon.Screen.RUNE_INVENTORY)
				{
					Zomon.Instance.Back ();
				}

				screen.CreatureEngraved (instances[0]);
			}
			else
			{
				screen.CreatureEngraveFailed();
			}
		}
		catch (System.Exception e)
		{
			UnityEngine.Debug.LogError ("Evolve response doesn't have the expected fields\n" + e.ToString ());
			screen.CreatureEngraveFailed ();
		}

		// Runs whether parsing succeeded or failed, so listeners refresh in both cases.
		Zomon.Instance.PlayerInventoryUpdated ();
	}
}
