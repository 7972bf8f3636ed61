/*
 * Requests one page of the event leaderboard for a tab, either as a plain tab request or for an
 * explicit position range. The built entries and a total count go to the event leaderboard screen,
 * along with the tab the request was made for.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public class GetEventLeaderboard : Message
{
	private bool scrollToOwner;
	private EventLeaderboardScreen.Tab tab;

    public GetEventLeaderboard(EventLeaderboardScreen.Tab tab, bool scrollToOwner)
    {
        this.scrollToOwner = scrollToOwner;

        name = "get_event_leaderboard";

        SetTabParameter(tab);

        // Dungeon.Event must be set before construction; it is null whenever the last dungeon list
        // or event response carried no event.
        parameters["event_id"] = Dungeon.Event.id;
	}

    /// <summary>
    /// Range form used for paging: the from and to positions are sent as given, and the screen is
    /// never asked to scroll to the owner.
    /// </summary>
    public GetEventLeaderboard(EventLeaderboardScreen.Tab tab, int from, int to)
    {
        this.scrollToOwner = false;

        name = "get_event_leaderboard";

        SetTabParameter(tab);

        parameters["event_id"] = Dungeon.Event.id;

        parameters["initial_position"] = from;
        parameters["final_position"] = to;
	}

	private void SetTabParameter(EventLeaderboardScreen.Tab tab)
	{
		// A tab outside these three cases sends no tab parameter, but it is still stored and
		// passed back to the screen.
		switch (tab)
		{
			case EventLeaderboardScreen.Tab.MY_RANK:
				parameters["tab"] = "my";
				break;
			case EventLeaderboardScreen.Tab.TOP_RANKS:
				parameters["tab"] = "top";
				break;
			case EventLeaderboardScreen.Tab.FRIENDS:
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

        List<EventLeaderboardEntry> entries = BuildObjects<EventLeaderboardEntry>(fieldNames, rows);

        // The minimum and maximum ranks are computed only for the log line, because entries need
        // not arrive sorted; e.g. ranks 12, 10 and 11 log as 10-12.
        if (entries.Count > 0)
        {
            int firstRank = entries[0].rank;
            int lastRank = entries[0].rank;
            foreach (EventLeaderboardEntry entry in entries)
            {
                if (entry.rank < firstRank)
                {
                    firstRank = entry.rank;
                }
                if (entry.rank > lastRank)
                {
                    lastRank = entry.rank;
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

		Zomon.EventLeaderboardsScreen.DataReceived(tab, entries, globalEntries, scrollToOwner);
	}
}
