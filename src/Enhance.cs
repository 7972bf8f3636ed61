/*
 * Sends an enhance request for one creature, either as a premium max-level enhance or with an
 * optional coin amount, and stores the returned creature data in Player.Inventory. Success counts
 * only when exactly one creature comes back with the id that was sent. Error refetches the whole
 * inventory and reports failure.
 */
using System;
using System.Collections.Generic;

public class Enhance : Message
{
	CreatureInstance instance;

	public Enhance (CreatureInstance instance, bool premium, int coins=0)
		: base()
	{
		this.name = "enhance";
		this.instance = instance;
		this.parameters.Add ("zomon_instance", instance.id);
		this.parameters.Add ("max_level", premium);
		// Coins are sent only when positive, so 0 or a negative amount leaves the parameter out.
		if(coins>0)
		{
			this.parameters.Add("coins", coins);
		}
	}
	
	protected override bool Error (string error, UnityEngine.WWW query)
	{
		// Requests a fresh inventory before telling the screen the enhance failed.
		new GetInventory ().Send ();
		Zomon.EnhanceScreen.CreatureEnhanceFailed();
		return true;
	}
	
	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		EnhanceScreen screen = Zomon.EnhanceScreen;

		List<CreatureInstance> instances = null;
		
		try
		{
			Dictionary<string, object> instancesResults = results ["zomon_instances"] as Dictionary<string, object>;
			List<object> instancesRows = instancesResults ["rows"] as List<object>;
			List<object> instancesKeys = instancesResults ["fields"] as List<object>;
			List<string> instancesKeysList = instancesKeys.ConvertAll<string> ((object i) =>
				{
					return i.ToString();
				});
			
			// Every valid returned row is written to the inventory before the count and id are
			// checked, so a reply that is then rejected can still change stored creatures.
			instances = BuildObjects<CreatureInstance> (instancesKeysList, instancesRows);
			foreach (CreatureInstance instance in instances)
			{
				if (Creature.byId.ContainsKey (instance.zomonId))
				{
					Player.Inventory[instance.id] = instance;
				}
				else
				{
					UnityEngine.Debug.LogError ("Creature instance " + instance.id + " has invalid zomon Id " + instance.zomonId);
				}
			}

			Zomon.Instance.PlayerInventoryUpdated();
		}
		catch (System.Exception e)
		{
			UnityEngine.Debug.LogError ("Enhance response doesn't have the expected fields\n" + e.ToString ());
		}

		// instances stays null only when parsing threw; a reply with two rows, or with a different
		// id, also ends in failure.
		if (instances == null)
		{
			screen.CreatureEnhanceFailed();
		}
		else if (instances.Count != 1)
		{
			UnityEngine.Debug.Log ("WARNING: Enhance message returns " + instances.Count + " rows in response, should be 1");
			screen.CreatureEnhanceFailed();
		}
		else if (instances[0].id != this.instance.id)
		{
			UnityEngine.Debug.Log ("WARNING: Enhance message returns creature id " + instances[0].id + ", should be " + this.instance.id);
			screen.CreatureEnhanceFailed();
		}
		else
		{			
			screen.CreatureEnhanced (instances[0]);
		}
	}
}
