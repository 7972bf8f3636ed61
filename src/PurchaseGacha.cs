/*
 * Buys a pack from a gacha machine and applies what the server sends back. The constructor keeps
 * the machine and pack so that Success can log the spend to Facebook. Success then merges any
 * returned event, winners and machines into shared static state, drops a removed machine, and
 * turns returned item codes into prizes flagged as new or not. It finishes by requesting a fresh
 * inventory, handing the machine, pack and prizes to the gacha screen, and hiding the popup. On
 * error it logs the error, refreshes the machine dialog and returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PurchaseGacha : Message {
	private Machine machine;
	private MachinePack pack;

	public PurchaseGacha(Machine machine, MachinePack pack) {
		this.machine = machine;
		this.pack = pack;

		blockGUI = true;
		name = "purchase_gacha";
		parameters["machine"] = machine.id;
		parameters["pack"] = pack.id;
	}

	protected override bool Error(string error, WWW query)
	{
		Debug.LogError(error);
		Zomon.Popup.UpdateMachineDialog();
		return true;
	}


	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (FB.IsInitialized) {
			Dictionary<string, object> parameters = new Dictionary<string, object>(); 
			// The event code offsets the machine id by 10000, e.g. machine 5 gives 10005.
			parameters["code"] = 10000 + machine.id;
			parameters["name"] = machine.name;
			parameters["pack"] = pack.hint;
			parameters["currency"] = pack.currency.ToString();
			FB.AppEvents.LogEvent("fb_mobile_spent_credits", (float)pack.price, parameters);
			Debug.Log("[FB] Spent " + pack.price + " credits in " + (1000+machine.id) + " " + machine.name);
		}

		if (results.ContainsKey("event")) {
			Dungeon.Event = BuildObject<EventInfo>(results["event"] as Dictionary<string, object>);
			Zomon.Instance.EventInfoUpdated();
		}

		List<Prize> items = new List<Prize>();
		if (results.ContainsKey("winners")) {
			List<Machine.Winner> winners = BuildObjects<Machine.Winner>(results["winners"] as List<object>);
			foreach (Machine.Winner winner in winners) {
				Machine.WinnerList.Add(winner);
			}
		}

		// Each returned machine replaces the entry with the same id in Machine.List, or is
		// appended if no entry matches. If it is the machine being bought from, the kept machine
		// is swapped for the fresh object, and the kept pack becomes whichever of pack1 or pack2
		// has the same id.
		if (results.ContainsKey("machines")) {
			List<Machine> machines = BuildObjects<Machine>(results["machines"] as List<object>);
			foreach (Machine machine in machines) {
				bool found = false;
				for (int i = 0; i < Machine.List.Count; i++) {
					if (Machine.List[i].id == machine.id) {
						Machine.List[i] = machine;
						found = true;
						break;
					}
				}
				if (this.machine.id == machine.id) {
					this.machine = machine;
					if (this.pack.id == machine.pack1.id) {
						this.pack = machine.pack1;
					}
					if (machine.pack2 != null && this.pack.id == machine.pack2.id) {
						this.pack = machine.pack2;
					}
				}
				if (!found) {
					Machine.List.Add(machine);
				}
			}
		}
		if (results.ContainsKey("remove_machine_id")) {
			// The id arrives boxed as a long, so it is unboxed to long before narrowing; casting
			// the boxed value straight to int would throw.
			int removeMachineId = (int)(long)results["remove_machine_id"];
			Machine.List.RemoveAll(n => n.id == removeMachineId);

			Zomon.GachaScreen.MachineListUpdated();
		}

		if (results.ContainsKey("items")) {
			List<object> list = results["items"] as List<object>;
			if (list != null) {
				items = list.ConvertAll(o => new Prize(o as string));
				// Only creature prizes are checked. Owned creatures get isNew false on every copy.
				// For an unowned creature only the first copy gets isNew true; e.g. two prizes of
				// an unowned creature 7 mark the first, and the second is skipped because 7 is
				// already in processed.
				HashSet<int> processed = new HashSet<int>();
				foreach (Prize prize in items) {
					if (prize.type != Prize.Type.ZOMON) continue;
					if (processed.Contains(prize.creature.id))	continue;

					prize.isNew = true;
					foreach (KeyValuePair<long, CreatureInstance> inventoryItem in Player.Inventory) {
						if (inventoryItem.Value.zomonId == prize.creature.id) {
							prize.isNew = false;
							break;
						}
					}
					if (prize.isNew) {
						processed.Add(prize.creature.id);
					}
				}
			}
		}
		new GetInventory().Send();

		// Machine and pack here are the refreshed objects if a matching machine came back in the
		// reply.
		Zomon.GachaScreen.PurchaseSucceeded(machine, pack, items);
		Zomon.Popup.Hide();
	}
}
