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
			if (!this.parameters.ContainsKey(key))
			{
				this.parameters[key] = 0;
			}
		}
	}

	protected override void Success(Dictionary<string, object> tables, WWW query)
	{
		foreach (string text in tables.Keys)
		{
			Dictionary<string, object> dictionary = tables[text] as Dictionary<string, object>;
			int version = (int)((long)dictionary["version"]);
			List<object> list = dictionary["rows"] as List<object>;
			List<object> list2 = dictionary["fields"] as List<object>;
			bool flag = true;
			if (list == null || list2 == null)
			{
				Debug.LogError("Missing fields/rows information in table " + text);
			}
			else
			{
				int row = 1;
				foreach (List<object> list3 in list)
				{
					if (list3 == null)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Malformed row information in table ",
							text,
							" at row ",
							row
						}));
						flag = false;
					}
					else if (list3.Count != list2.Count)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Malformed rows information in table ",
							text,
							": expected ",
							list2.Count,
							" fields, got ",
							list3.Count
						}));
						flag = false;
					}
					row++;
				}
				if (flag)
				{
					List<string> fieldNames = list2.ConvertAll<string>((object i) => i.ToString());
					Zomon.StaticTableReceived(text, version, fieldNames, list);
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
