/*
 * Requests the coliseum chest and passes its contents to the coliseum screen, with each entry
 * turned into a Prize from its string form.
 */
using System.Collections.Generic;

public class GetColiseumChest : Message
{
	public GetColiseumChest()
	{
		this.name = "get_coliseum_chest";
		this.blockGUI = true;
	}

	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		// Without a contents list, the screen is never notified.
		if (!results.ContainsKey ("contents"))
		{
			UnityEngine.Debug.LogError("Invalid GetColiseum contents response: no contents list");
			return;
		}

		List<Prize> prizes = (results ["contents"] as List<object>).ConvertAll((object n) => new Prize(n.ToString()));

		Zomon.ColiseumScreen.GetColiseumChestReceived (prizes);
	}
}
