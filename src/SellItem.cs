/*
 * Sells creature or rune instances by sending their ids as one comma-joined parameter. On failure
 * it shows an error dialog. On success it refetches the inventory, plays the sell sound, clears
 * both inventory selections and hides the popup.
 */
using System.Collections.Generic;
using UnityEngine;

public class SellItem : Message {
    public SellItem(List<CreatureInstance> instance) {
        this.blockGUI = true;
        this.name = "sell_item";
        // The ids are joined in list order, so instances with ids 4, 9 and 12 give "4,9,12". An
        // empty list gives an empty string.
        this.parameters["zomon_instances"] = string.Join(",", instance.ConvertAll<string>(n => n.id.ToString()).ToArray());
    }

    public SellItem(List<RuneInstance> instances) {
        this.blockGUI = true;
        this.name = "sell_item";
        this.parameters["rune_instances"] = string.Join(",", instances.ConvertAll<string>(n => n.id.ToString()).ToArray());
    }

    protected override bool Error(string error, WWW query) {
        Zomon.Popup.ShowErrorDialog("Transaction failed", "Sorry, one or more of the items cannot be sold!", null);
        return true;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        Message m = new GetInventory();
        m.blockGUI = true;
        m.Send();
        Zomon.AudioPlayer.PlayFX("Sell");
        Zomon.RuneInventoryScreen.SelectNone();
        Zomon.InventoryScreen.SelectNone();
        Zomon.Popup.Hide();
    }
}
