/*
 * Replaces the user-specific goodies with the server's list and refreshes the shop screen.
 */
using System.Collections.Generic;
using UnityEngine;

public class GetUserSpecificGoodies : Message
{
	public GetUserSpecificGoodies()
	{
		this.name = "get_user_specific_goodies";
	}

	protected override bool Error(string error, WWW query)
	{
		Debug.LogWarning("User specific goodies message not supported (old server version?)");
		// Every error, whatever its text, is logged as a warning and returns true.
		return true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		// The old goodies are removed before the "goodies" key is checked, so a reply without that
		// key leaves none and does not update the shop screen.
		Goodie.RemoveAllUserSpecificGoodies();
		if (results.ContainsKey("goodies"))
		{
			Dictionary<string, object> dictionary = results["goodies"] as Dictionary<string, object>;
			List<object> rows = dictionary["rows"] as List<object>;
			List<object> fields = dictionary["fields"] as List<object>;
			List<string> fieldNames = fields.ConvertAll<string>((object i) => i.ToString());
			List<Goodie> newGoodieList = Message.BuildObjects<Goodie>(fieldNames, rows);
			Goodie.AddUserSpecificGoodies(newGoodieList);
			Zomon.ShopScreen.UpdateContents(true);
		}
		else
		{
			Debug.LogError("User specific goodies message returns no 'goodies' field!");
		}
	}
}
