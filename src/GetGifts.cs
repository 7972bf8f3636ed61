/*
 * Requests the player's gifts, rebuilds Gift.List from the returned table and notifies the game.
 * The static inProcess flag is true from Send until success or error.
 */
using UnityEngine;
using System.Collections.Generic;

public class GetGifts : Message
{
	public GetGifts()
	{
		name = "get_gifts";
	}

    public static bool inProcess = false;

    public override void Send()
    {
        inProcess = true;
        base.Send();
    }

    /// <summary>
    /// Values in each row line up with field names by position.
    /// </summary>
    private List<Gift> ParseGiftList(object o)
    {
        Dictionary<string, object> gifts = o as Dictionary<string, object>;

        List<object> rows = gifts["rows"] as List<object>;
        List<object> fields = gifts["fields"] as List<object>;

        List<string> fieldNames = fields.ConvertAll<string>(
            delegate(object i)
            {
                return i.ToString();
            }
        );

        return BuildObjects<Gift>(fieldNames, rows);
    }

    protected override bool Error(string error, WWW query)
    {
        inProcess = false;
        return base.Error(error, query);
    }

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		inProcess = false;
		// If gifts is missing, the old list is kept, yet GiftsReceived is still called.
		if (results.ContainsKey("gifts"))
		{
			Gift.List = ParseGiftList(results["gifts"]);
		}

		Zomon.Instance.GiftsReceived();
	}
}
