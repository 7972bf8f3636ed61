/*
 * Requests the final PVP rewards and shows them in a popup together with the player's ranks.
 */
using UnityEngine;
using System.Collections.Generic;

public class GetFinalPVPRewards : Message
{
	public GetFinalPVPRewards()
	{
		name = "get_final_pvp_rewards";

		blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (!results.ContainsKey("rewards"))
		{
			Debug.LogError("Invalid PVP rewards response: no rewards list");
			return;
		}

        // The response must contain a list here; each reward entry becomes a Prize built from its
        // text form.
        List<Prize> rewardsList = (results["rewards"] as List<object>).ConvertAll<Prize>(delegate(object n) { return new Prize(n.ToString()); });
        // Each rank stays 0 when its key is missing; present values must be boxed longs.
        int finalRank = 0;
        int legendRank = 0;
        int starsRank = 0;
        if (results.ContainsKey("rank")) 
        {
            finalRank = (int)((long) results["rank"]);
        }
        if (results.ContainsKey("rank_legend")) 
        {
            legendRank = (int)((long) results["rank_legend"]);
        }
        if (results.ContainsKey("rank_stars")) 
        {
            starsRank = (int)((long) results["rank_stars"]);
        }


        // Show final rewards popup
        Zomon.Popup.ShowPVPRewardsDialog(rewardsList,finalRank, legendRank, starsRank);
	}
}
