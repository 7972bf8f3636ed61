/*
 * Fetches the users who can help in a dungeon and stores them in Dungeon.Helpers, which
 * EnterDungeon later checks against. Each helper's inventory should hold exactly one creature,
 * whose engraved runes are then checked against that inventory.
 */
using System.Collections.Generic;

public class GetDungeonHelpers : Message
{
	public GetDungeonHelpers() : base()
	{
		this.name = "get_dungeon_helpers";
	}

	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		if (results.ContainsKey ("dungeon_helpers"))
		{
			Dictionary<string, object> result = results ["dungeon_helpers"] as Dictionary<string, object>;
			List<object> rows = result ["rows"] as List<object>;
			List<object> keys = result ["fields"] as List<object>;
			List<string> keysList = keys.ConvertAll<string> ((object i) =>
				{
					return i.ToString();
				});
			// Replaces the whole list, so helpers from an earlier fetch are dropped.
			Dungeon.Helpers = (List<User>)(BuildObjects<User> (keysList, rows));

			foreach (User helper in Dungeon.Helpers)
			{
				// Helpers with zero creatures or several creatures are logged but stay in the
				// list.
				if (helper.inventory.CreatureInstances.Count != 1)
				{
					UnityEngine.Debug.LogError ("User " + helper.userName + 
				                            " (id " + helper.userId + ") has incorrect inventory with " +
				                            helper.inventory.CreatureInstances.Count + " creatures and " +
				                            helper.inventory.RuneInstances.Count + " runes");
				}
				else
				{
					CreatureInstance zomon = helper.inventory.CreatureInstances[0];
					zomon.CheckEngravedRunes (helper.inventory);
				}
			}
			
			UnityEngine.Debug.Log("Dungeon helpers list received from server (" + Dungeon.Helpers.Count + " helpers)");
			
			// An empty list is still stored, but the game is not notified.
			if(Dungeon.Helpers.Count > 0)
			{
				Zomon.Instance.DungeonHelpersListReceived ();
			}
			else
			{
				UnityEngine.Debug.LogError ("Empty dungeon helpers list received");
			}
		}
	}
}
