/*
 * Requests the current event, stores it in Dungeon.Event and notifies the game.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GetEventInfo : Message
{
	public GetEventInfo()
	{
		name = "get_event_info";
	}

    protected override bool Error(string error, WWW query)
    {
        // Only errors whose text starts with 404 are reported as handled, with just a warning
        // logged; any other error returns false.
        if (error.StartsWith("404")) 
        {
            Debug.LogWarning("GetEventInfo message not supported (old server version?)");
            return true;
        }    
        return false;
    }

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		Dungeon.Event = BuildObject<EventInfo>(results);

		Zomon.Instance.EventInfoUpdated();
	}
}
