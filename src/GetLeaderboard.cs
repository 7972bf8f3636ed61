/*
 * Requests one page of the PVP leaderboard for a tab, either as a plain tab request or for an
 * explicit position range. The built entries and a total count go to the PVP leaderboards screen,
 * along with the tab the request was made for.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public class GetLeaderboard : Message
{
	private bool scrollToOwner;
	private PVPLeaderboardsScreen.Tab tab;
	
	public GetLeaderboard(PVPLeaderboardsScreen.Tab tab, bool scrollToOwner)
	{
		this.scrollToOwner = scrollToOwner;

		name = "get_leaderboard";

		SetTabParameter(tab);
	}

    /// <summary>
    /// Range form used for paging: the from and to positions are sent as given, and the screen is
    /// never asked to scroll to the owner.
    /// </summary>
    public GetLeaderboard(PVPLeaderboardsScreen.Tab tab, int from, int to)
    {
        this.scrollToOwner = false;

        name = "get_leaderboard";

        SetTabParameter(tab);

        parameters["initial_position"] = from;
        parameters["final_position"] = to;
	}

	private void SetTabParameter(PVPLeaderboardsScreen.Tab tab)
	{
		// A tab outside these three cases sends no tab parameter, but it is still stored and
		// passed back to the screen.
		switch (tab)
		{
			case PVPLeaderboardsScreen.Tab.MY_RANK:
				parameters["tab"] = "my";
				break;
			case PVPLeaderboardsScreen.Tab.TOP_RANKS:
				parameters["tab"] = "top";
				break;
			case PVPLeaderboardsScreen.Tab.FRIENDS:
				parameters["tab"] = "allies";
				break;
		}

		this.tab = tab;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
        if (!results.ContainsKey("leaderboard_entries"))
        {
            Debug.LogError("Invalid leaderboards response: contains no entries!");
            return;
        }

        Dictionary<string, object> leaderboard = results["leaderboard_entries"] as Dictionary<string, object>;

        List<object> rows = leaderboard["rows"] as List<object>;
        List<object> fields = leaderboard["fields"] as List<object>;
        
        List<string> fieldNames = fields.ConvertAll<string>(
        delegate(object i)
        {
          return i.ToString();
        }
        );

        List<LeaderboardEntry> entries = BuildObjects<LeaderboardEntry>(fieldNames, rows);

        // The rank span in the log uses rankLegend, taking the minimum and maximum because entries
        // need not arrive sorted; e.g. 7, 5 and 6 log as 5-7.
        if (entries.Count > 0)
        {
            int firstRank = entries[0].rankLegend;
            int lastRank = entries[0].rankLegend;
            foreach (LeaderboardEntry entry in entries)
            {
                if (entry.rankLegend < firstRank)
                {
                    firstRank = entry.rankLegend;
                }
                if (entry.rankLegend > lastRank)
                {
                    lastRank = entry.rankLegend;
                }
            }
		    Debug.Log(entries.Count + " leaderboard entries: " + firstRank + "-" + lastRank);
        }

        // The total defaults to the number of entries received. If total_entries is present but
        // unparseable, TryParse leaves 0, not the count.
        int globalEntries = entries.Count;
        if (results.ContainsKey("total_entries"))
        {
            Int32.TryParse(results["total_entries"].ToString(), out globalEntries);
        }

		Zomon.PVPLeaderboardsScreen.DataReceived(tab, entries, globalEntries, scrollToOwner);
	}

}
