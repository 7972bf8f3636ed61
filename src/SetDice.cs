/*
 * Changes one dice slot of one team. The request carries all five dice slots: the changed one
 * takes the new code and the rest repeat the team's current dice. It also sends the 1-based team
 * slot.
 */
using System.Collections.Generic;
using UnityEngine;

public class SetDice : Message {
    int teamIndex;
    int diceSlotIndex;
    string diceCode;

    public SetDice(int teamIndex, int diceSlotIndex, string diceCode) {
        this.teamIndex = teamIndex;
        this.diceSlotIndex = diceSlotIndex;
        this.diceCode = diceCode;

        Team team = new Team(Player.Teams[teamIndex]);
        // Slots are numbered 1 to 5 while diceSlotIndex is 0-based, so for example diceSlotIndex 2
        // fills dice_slot3. Empty codes and missing team dice are sent as null.
        for (int i = 1; i <= 5; ++i) {
            if (diceSlotIndex == (i - 1)) {
                parameters["dice_slot" + i] = string.IsNullOrEmpty(diceCode) ? null : diceCode;
            }
            else if ((team.dice != null) && (team.dice.Length >= i) && !string.IsNullOrEmpty(team.dice[i - 1]))
                parameters["dice_slot" + i] = team.dice[i - 1];
            else
                parameters["dice_slot" + i] = null;
        }
        this.name = "set_dice";
        // The team slot is 1-based, so teamIndex 0 is sent as 1.
        this.parameters["slot"] = teamIndex + 1;
    }

    protected override void Success(Dictionary<string, object> results, WWW query) {
        if (results.ContainsKey("teams")) {
            List<object> teams = results["teams"] as List<object>;
            if (teams != null) {
                GetInventory.ParseTeams(teams);
            }
        }
        else {
            Debug.LogWarning("SetDice message didn't return the resulting team configuration");
            // Without a returned team list, the stored code is written straight into the local
            // team's dice array.
            Player.Teams[this.teamIndex].dice[this.diceSlotIndex] = this.diceCode;
        }
        Zomon.Instance.PlayerInventoryUpdated();

        // On success from the dice inventory screen, the client steps back one screen.
        if (Zomon.CurrentScreen == Zomon.Screen.DICE_INVENTORY)
            Zomon.Instance.Back();
    }
}
