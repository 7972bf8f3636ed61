/*
 * Starts a battle assault on one dungeon. On insufficient energy it shows the not-enough-energy
 * popup with a callback that sends a fresh assault for the same dungeon; other errors return
 * false. On success it copies xp, earned prizes and pal coins into the shared Dungeon.Info, may
 * reload the dungeon list, then applies inventory changes and checks for a level-up.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class AssaultDungeon : BattleMessage
{
    private Dungeon dungeon;

    public AssaultDungeon(Dungeon dungeon)
    {
        this.dungeon = dungeon;
        name = "assault_dungeon";
        parameters["dungeon"] = dungeon.id;
    }

    protected override bool Error(string error, WWW query)
    {
        switch (error) {
            case "insufficient_energy":
                Zomon.Popup.NotEnoughEnergy(delegate {
                    new AssaultDungeon(dungeon).Send();
                });
                return true;
            default:
                return false;
        }
    }

    protected override void Success(Dictionary<string, object> results, WWW query)
    {
        Zomon.Popup.Hide();

        if (results.ContainsKey("xp")) {
            Dungeon.Info.xp = (int)(long)results["xp"];
        }

        if (results.ContainsKey("earned_items")) {
            var stringItems = results["earned_items"] as List<object>;
            // When earned_items is missing or not a list, the prize, coin and completion fields
            // keep their old values and DungeonAssaultSucceded is not called.
            if (stringItems != null) {
                var items = stringItems.ConvertAll(o => new Prize(o as string));

                // we do this because normally the item managers sets the totals atributes
                Dungeon.Info.collectedCoins = 0;
                // Each entry is parsed into a Prize from its string, and collected coins are
                // summed over SOFT_COINS prizes only; soft coin prizes of 10 and 5 give 15.
                foreach (var item in items) {
                    if (item.type == Prize.Type.SOFT_COINS) {
                        Dungeon.Info.collectedCoins += item.count;
                    }
                }

                Dungeon.Info.Prizes = items;

                Dungeon.Info.collectedPalCoins = 0;
                // Both completion levels get the dungeon's current score, so they compare equal.
                Dungeon.Info.completionLevel = dungeon.playerScore;
                Dungeon.Info.previousCompletionLevel = dungeon.playerScore;

                if (results.ContainsKey("pal_coins")) {
                    Dungeon.Info.collectedPalCoins = (int)(long)results["pal_coins"];
                }
                Zomon.Instance.DungeonAssaultSucceded();
            }
        }
        // over simplification but fine for now, with more events maybe this needs to go in a different class
        if (results.ContainsKey("dungeons_updated")) {
            var message = new GetDungeons();
            message.doNotUpdatePlayerData = true;
            message.Send();
        }
        GetInventory.UpdateInventoryFromMessage(results);
        CheckPlayerLevelUp(results);
    }
}
