/*
 * Requests the gacha machines, replaces Machine.List and, when present, the winner list, then
 * notifies the gacha screen.
 */
using UnityEngine;
using System.Collections.Generic;

public class GetGachas : Message
{
    public GetGachas()
	{
		name = "get_gachas";
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		Machine.List = BuildObjects<Machine>(results["machines"] as List<object>);

        // Without winners the previous winner list is kept.
        if (results.ContainsKey("winners"))
        {
            Machine.WinnerList = BuildObjects<Machine.Winner>(results["winners"] as List<object>);
        }

        Zomon.GachaScreen.MachineListReceived();
	}
}
