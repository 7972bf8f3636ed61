/*
 * Asks for help after a death in the current dungeon and level, optionally listing claimed prizes.
 * On success it closes the popup and returns to the quests screen.
 */
using System.Collections.Generic;

public class AskHelpAfterDeath : Message
{
    public AskHelpAfterDeath(IEnumerable<Prize> prizes)
    {
        name = "ask_help_afterdeath";
        parameters["dungeon"] = Dungeon.Info.dungeonId;
        parameters["level"] = Dungeon.Info.level;

        if (prizes != null) {
            // count up the items in the list
            var stringPrizes = new List<Prize>(prizes).ConvertAll(prop => prop.ToString());
            var itemCounts = new Dictionary<string, int>();
            foreach (string prop in stringPrizes) {
                if (itemCounts.ContainsKey(prop)) {
                    itemCounts[prop]++;
                }
                else {
                    itemCounts[prop] = 1;
                }
            }
            var finalList = new List<string>();
            foreach (KeyValuePair<string, int> item in itemCounts) {
                finalList.Add(item.Key + ":" + item.Value);
            }
            // Prizes are grouped by their string form and sent as comma-joined "text:count" pairs;
            // three prizes printing as A and one printing as B give the pairs A:3 and B:1. A null
            // list leaves the parameter out, and an empty list sends an empty string.
            parameters["claimed_items"] = string.Join(",", finalList.ToArray());
        }
    }

    protected override void Success(Dictionary<string, object> results, UnityEngine.WWW query)
    {
        Zomon.Popup.Hide();
        Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS);
    }
}
