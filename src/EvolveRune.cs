/*
 * Sends a charm request that evolves one or more rune instances by consuming sacrifice runes, and
 * checks the choice locally before anything goes out. The constructor validates targets and
 * sacrifices against Player.RuneInventory and records the outcome in validEvolve. Send contacts
 * the server only when that flag holds; otherwise it reports failure to the charm screen straight
 * away. Success writes returned runes back, removes consumed sacrifices, updates any creatures
 * included in the reply and then tells the charm screen the result. Error shows a dialog for known
 * error codes and always reports failure.
 */
using System;
using System.Linq;
using System.Collections.Generic;

public class EvolveRune : Message
{
	/// <summary>
	/// Kept for Success, which removes these runes from the inventory once the server accepts.
	/// </summary>
	RuneInstance[] sacrifices;
	bool validEvolve;

	public EvolveRune(List<RuneInstance> instances, List<RuneInstance> sacrifices)
		: base()
	{
		this.sacrifices = sacrifices.ToArray ();

		this.name = "evolve_rune";
		this.validEvolve = true;
		this.blockGUI = true;

		// Holds only targets found in the inventory, so duplicates collapse and missing targets
		// are left out.
		HashSet<long> instancesSet = new HashSet<long> ();
		
		foreach (RuneInstance instance in instances)
		{
			if (!Player.RuneInventory.ContainsKey (instance.id))
			{
				UnityEngine.Debug.LogError ("Player doesn't have target rune instance " + instance.id + " in his inventory!");
				this.validEvolve = false;
				continue;
			}
			instancesSet.Add (instance.id);
		}

		if (instancesSet.Count == 0)
		{
			UnityEngine.Debug.LogError ("Attempt to evolve an empty list of runes!");
			this.validEvolve = false;
		}

		List<long> sacrificesSet = new List<long> ();
		foreach (RuneInstance sacrifice in sacrifices)
		{
			if (instancesSet.Contains (sacrifice.id))
			{
				// During the tutorial, a sacrifice that is also a target is skipped silently and
				// does not invalidate the request.
				if (Tutorial.Active)
				{
					continue;
				}
				UnityEngine.Debug.LogError ("Attempt to sacrifice rune instance " + sacrifice.id + " upon itself!");
				this.validEvolve = false;
				continue;
			}
			else if (!Player.RuneInventory.ContainsKey (sacrifice.id))
			{
				UnityEngine.Debug.LogError ("Player doesn't have sacrifice rune instance " + sacrifice.id + " in his inventory!");
				this.validEvolve = false;
				continue;
			}
			sacrificesSet.Add (sacrifice.id);
		}

		// Logged only when nothing else failed, so one bad request is not reported twice; during
		// the tutorial an evolve with no sacrifices is allowed.
		if (sacrificesSet.Count == 0 && this.validEvolve && !Tutorial.Active)
		{
			UnityEngine.Debug.LogError ("Attempt to evolve rune instances " + string.Join (", ", instances.ConvertAll (n => n.id.ToString ()).ToArray ()) + " with no sacrifices!");
			this.validEvolve = false;
		}

		// Ids are sent comma-separated, so targets 5 and 9 become "5,9". All targets are sent,
		// including any missing from the inventory, but only the sacrifices that passed the checks
		// are sent.
		this.parameters ["rune_instances"] = string.Join (",", instances.ConvertAll (s => s.id.ToString ()).ToArray ());
		this.parameters ["used_rune_instances"] = string.Join (",", sacrificesSet.ConvertAll (s => s.ToString ()).ToArray ());
	}

	public override void Send ()
	{
		if (validEvolve)
		{
			base.Send ();
		}
		else
		{
			Zomon.CharmScreen.CharmFailed();
		}
	}

	protected override bool Error (string error, UnityEngine.WWW query)
	{
		// Codes not listed show no dialog but still fall through to the failure call.
		switch(error)
		{
		case "insufficient_runes":
			Zomon.Popup.ShowErrorDialog("Charm not allowed",
			                            "Sorry, but you don't seem to have enough runes in your inventory!", null);
			break;
		case "rune_instance_not_found":
		case "rune_instance_engraved":
		case "rune_instance_different_type":
		case "engrave_not_allowed":
			Zomon.Popup.ShowErrorDialog("Charm not allowed",
			                            "Sorry, but your rune inventory has changed! Please try again.", null);
			break;
		}
		Zomon.CharmScreen.CharmFailed ();
		return true;
	}

	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		CharmScreen screen = Zomon.CharmScreen;
		
		List<RuneInstance> instances = null;
		
		try
		{
			Dictionary<string, object> instancesResults = results ["rune_instances"] as Dictionary<string, object>;
			List<object> instancesRows = instancesResults ["rows"] as List<object>;
			List<object> instancesKeys = instancesResults ["fields"] as List<object>;
			List<string> instancesKeysList = instancesKeys.ConvertAll<string> ((object i) =>
				{
					return i.ToString();
				});
			
			instances = BuildObjects<RuneInstance> (instancesKeysList, instancesRows);
			foreach (RuneInstance instance in instances)
			{
				if (Rune.byId.ContainsKey (instance.runeId))
				{
					Player.RuneInventory[instance.id] = instance;
				}
				else
				{
					UnityEngine.Debug.LogError ("Rune instance " + instance.id + " has invalid Rune Id " + instance.runeId);
				}
			}
			
			// A sacrifice that also appears in the reply was kept by the server, so it must not be
			// removed.
			foreach (RuneInstance instance in this.sacrifices)
			{
				if (instances.Exists (r => r.id == instance.id))
				{
					continue;
				}
				if (!Player.RuneInventory.ContainsKey (instance.id))
				{
					UnityEngine.Debug.LogWarning ("Rune instance " + instance.id + " was sacrificed in an evolve, but is no longer at player inventory");
				}
				else
				{
					Player.RuneInventory.Remove (instance.id);
				}
			}
			
			// Creatures in the reply are only updated, never added: ids with no known creature or
			// not in the inventory are logged and skipped.
			if (results.ContainsKey ("zomon_instances"))
			{
				Dictionary<string, object> zomonResults = results ["zomon_instances"] as Dictionary<string, object>;
				List<object> zomonRows = zomonResults ["rows"] as List<object>;
				List<object> zomonKeys = zomonResults ["fields"] as List<object>;
				List<string> zomonKeysList = zomonKeys.ConvertAll<string> ((object i) =>
					{
						return i.ToString();
					});
				
				List<CreatureInstance> zomonInstances = BuildObjects<CreatureInstance> (zomonKeysList, zomonRows);
				
				foreach (CreatureInstance instance in zomonInstances)
				{
					if (instance.Creature == null)
					{
						UnityEngine.Debug.LogError("Zomon " + instance.id +" does not exist (zomon Id " + instance.zomonId + ")");
						continue;
					}
					if (!Player.Inventory.ContainsKey (instance.id))
					{
						UnityEngine.Debug.LogError("Zomon " + instance.id +" (" + instance.Creature.name + ") not in player inventory");
						continue;
					}
					Player.Inventory [instance.id] = instance;
				}
				
				Zomon.Instance.PlayerInventoryUpdated ();
			}
			
			Zomon.Instance.PlayerRuneInventoryUpdated();
		}
		catch (System.Exception e)
		{
			UnityEngine.Debug.LogError ("Evolve response doesn't have the expected fields\n" + e.ToString ());
		}
		
		// instances is null only when parsing threw; otherwise the first returned rune and the
		// count go to the screen.
		if (instances == null)
		{
			screen.CharmFailed();
		}
		else
		{			
			screen.CharmSucceeded (instances[0], instances.Count);
		}
	}
}
