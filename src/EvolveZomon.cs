/*
 * Sends an evolve request for a creature in one of two modes: feeding sacrifice creatures into it,
 * or performing the evolve itself, optionally as premium. The sacrifice constructor checks each
 * sacrifice against Player.Inventory and sets validEvolve, which Send reads to choose between
 * contacting the server and reporting failure at once. Success removes the sacrifices and stores
 * the returned creature, and in the full-evolve mode it also drops runes engraved on that
 * creature. The screen hears of success only when exactly one creature with the sent id comes
 * back.
 */
using System;
using System.Linq;
using System.Collections.Generic;

public class EvolveZomon : Message
{
	CreatureInstance instance;
	/// <summary>
	/// Stays null in the full-evolve mode, and Success uses that null to tell the two modes apart.
	/// </summary>
	CreatureInstance[] sacrifices;
	bool validEvolve;
	
	public EvolveZomon(CreatureInstance instance, List<CreatureInstance> sacrifices = null)
		: base()
	{
		this.instance = instance;
		
		this.name = "evolve_zomon";
		this.validEvolve = true;
		
		// Without a sacrifice list the request is a plain evolve marked by perform_evolve.
		if (sacrifices == null)
		{
			this.parameters ["perform_evolve"] = true;
		}
		else
		{
			this.sacrifices = sacrifices.ToArray ();
			
			List<long> sacrificeSet = new List<long> ();

			// A missing target is only logged and does not clear validEvolve.
			if (!Player.Inventory.ContainsKey (instance.id))
			{
				UnityEngine.Debug.LogError ("Player doesn't have target creature instance " + instance.id + " in his inventory!");
			}

			foreach (CreatureInstance sacrifice in sacrifices)
			{
				if (sacrifice.id == instance.id)
				{
					UnityEngine.Debug.LogError ("Attempt to sacrifice creature instance " + sacrifice.id + " upon itself!");
					this.validEvolve = false;
					continue;
				}
				else if (!Player.Inventory.ContainsKey (sacrifice.id))
				{
					UnityEngine.Debug.LogError ("Player doesn't have sacrifice creature instance " + sacrifice.id + " in his inventory!");
					this.validEvolve = false;
					continue;
				}
				sacrificeSet.Add (sacrifice.id);
			}
			
			// Not logged when an earlier sacrifice has already failed.
			if (sacrificeSet.Count == 0 && this.validEvolve)
			{
				UnityEngine.Debug.LogError ("Attempt to evolve creature instance " + instance.id + " with no sacrifices!");
				this.validEvolve = false;
			}

			// Sacrifices 12 and 40 are sent as "12,40"; rejected ones are left out.
			this.parameters ["used_zomon_instances"] = string.Join (",", sacrificeSet.ConvertAll(s => s.ToString()).ToArray ());
		}
		
		this.parameters ["zomon_instance"] = instance.id;
	}

	/// <summary>
	/// Always a full evolve, so sacrifices stays null and no local checks run.
	/// </summary>
	public EvolveZomon(CreatureInstance instance, bool premiumEvolve)
	{
		this.instance = instance;
		
		this.name = "evolve_zomon";
		this.validEvolve = true;

		this.parameters ["perform_evolve"] = true;
		this.parameters ["premium_evolve"] = premiumEvolve;
		this.parameters ["zomon_instance"] = instance.id;
	}

	public override void Send ()
	{
		if (validEvolve)
		{
			base.Send ();
		}
		else
		{
			Zomon.EvolveScreen.CreatureEvolveFailed();
		}
	}

	protected override bool Error (string error, UnityEngine.WWW query)
	{
		// Refetches the inventory before reporting failure to the evolve screen.
		new GetInventory ().Send();
		Zomon.EvolveScreen.CreatureEvolveFailed();
		return true;
	}
	
	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		EvolveScreen screen = Zomon.EvolveScreen;
		
		// Sacrifices are removed before the reply is parsed, so they leave the inventory even if
		// parsing fails later.
		if (this.sacrifices != null)
		{
			foreach (CreatureInstance instance in this.sacrifices)
			{
				if (!Player.Inventory.ContainsKey (instance.id))
				{
					UnityEngine.Debug.LogWarning ("Creature instance " + instance.id + " was sacrificed in an evolve, but is no longer at player inventory");
				}
				else
				{
					Player.RemoveCreatureInstance (instance.id);
				}
			}
		}
		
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
				
				if (this.sacrifices == null) // A full evolve drops the runes engraved on the creature
				{
					// Ids are collected first because removing entries while enumerating the
					// dictionary's Values would throw.
					List<long> runesToDelete = new List<long> ();
					foreach (RuneInstance rune in Player.RuneInventory.Values)
					{
						if (rune.zomonInstanceId == instance.id)
						{
							runesToDelete.Add (rune.id);
						}
					}
					foreach (long id in runesToDelete)
					{
						Player.RuneInventory.Remove (id);
					}
				}
			}
		}
		catch (System.Exception e)
		{
			UnityEngine.Debug.LogError ("Evolve response doesn't have the expected fields\n" + e.ToString ());
		}
		
		if (instances == null)
		{
			screen.CreatureEvolveFailed ();
		}
		else if (instances.Count != 1)
		{
			UnityEngine.Debug.Log ("WARNING: Evolve message returns " + instances.Count + " rows in response, should be 1");
			screen.CreatureEvolveFailed ();
		}
		else if (instances[0].id != this.instance.id)
		{
			UnityEngine.Debug.Log ("WARNING: Evolve message returns creature id " + instances[0].id + ", should be " + this.instance.id);
			screen.CreatureEvolveFailed ();
		}
		else
		{			
			if (this.sacrifices != null)
			{
				screen.CreaturesAdded (instances[0], this.sacrifices);
			}
			else
			{
				screen.CreatureEvolved (instances[0]);
			}
			
			Zomon.Popup.Hide();
			// After a success the popup closes and the game leaves the inventory screen if it is
			// showing.
			if (Zomon.CurrentScreen == Zomon.Screen.INVENTORY)
			{
				Zomon.Instance.Back();
			}
		}
		// Runs on success and on failure alike.
		Zomon.Instance.PlayerInventoryUpdated();
	}
}
