/*
 * Syncs static data tables with the server. The request sends the local version of each static
 * table, plus version 0 for any known table with no local copy. The reply maps each table name to
 * a version, field names and rows. A table whose rows all match its field count goes to
 * Zomon.StaticTableReceived, and a table with any bad row is logged and dropped whole.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GetTables : Message
{
	public GetTables()
	{
		this.name = "get_tables";
		for (int i = 0; i < Zomon.GetStaticTableCount(); i++)
		{
			string staticTableName = Zomon.GetStaticTableName(i);
			this.parameters[staticTableName] = Zomon.GetStaticTableVersion(i);
		}
		foreach (string key in GetTables.knownTables)
		{
			// Tables already set from local data keep their real version; only known tables
			// missing locally fall back to 0.
			if (!this.parameters.ContainsKey(key))
			{
				this.parameters[key] = 0;
			}
		}
	}

	protected override void Success(Dictionary<string, object> tables, WWW query)
	{
		foreach (string tableName in tables.Keys)
		{
			Dictionary<string, object> dictionary = tables[tableName] as Dictionary<string, object>;
			// Every table in the reply must carry a numeric "version", which is read as a long and
			// then narrowed to int.
			int version = (int)((long)dictionary["version"]);
			List<object> rows = dictionary["rows"] as List<object>;
			List<object> fields = dictionary["fields"] as List<object>;
			bool wellFormed = true;
			if (rows == null || fields == null)
			{
				Debug.LogError("Missing fields/rows information in table " + tableName);
			}
			else
			{
				// Row numbers in the log start at 1, and checking goes on after a bad row so every
				// fault in the table is logged.
				int row = 1;
				foreach (List<object> values in rows)
				{
					if (values == null)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Malformed row information in table ",
							tableName,
							" at row ",
							row
						}));
						wellFormed = false;
					}
					else if (values.Count != fields.Count)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Malformed rows information in table ",
							tableName,
							": expected ",
							fields.Count,
							" fields, got ",
							values.Count
						}));
						wellFormed = false;
					}
					row++;
				}
				if (wellFormed)
				{
					List<string> fieldNames = fields.ConvertAll<string>((object i) => i.ToString());
					Zomon.StaticTableReceived(tableName, version, fieldNames, rows);
				}
			}
		}
	}

	private static string[] knownTables = new string[]
	{
		"dungeons",
		"game_variables",
		"game_strings",
		"zomons",
		"dice",
		"runes",
		"store_products",
		"help_texts",
		"goodies",
		"items",
		"pvp_legend_daily",
		"pvp_ladder_daily",
		"pvp_legend_final",
		"pvp_ladder_final",
		"zomons_xp",
		"vip",
		"event_prizes"
	};
}
