/*
 * Requests the ancient ruins dungeons, builds them from a table of field names and rows into
 * Dungeon.ListAncientRuins, then opens the ancient ruins dialog.
 */
using UnityEngine;
using System.Collections.Generic;

public class GetDungeonsAncientRuins : Message
{
	private int dungeonId;

	public GetDungeonsAncientRuins() {
		name = "get_dungeons_ancient_ruins";

		blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
        Dictionary<string, object> dungeons = results["dungeons"] as Dictionary<string, object>;
        List<object> rows = dungeons["rows"] as List<object>;
        List<object> fields = dungeons["fields"] as List<object>;
        
        // Field names become strings so that each row's values can be matched to them by position.
        List<string> fieldNames = fields.ConvertAll<string>(
        delegate (object i)
        {
          return i.ToString();
        });

        Dungeon.ListAncientRuins = BuildObjects<DungeonAncientRuin>(fieldNames, rows);

        Zomon.Popup.ShowAncientRuinsDialog();
    }
}
