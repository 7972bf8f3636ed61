/*
 * Fetches the daily missions, builds them from the reply's field/row table and hands them to the
 * callback given at construction.
 */
using System;
using System.Collections.Generic;

public class GetDailyMissions : Message
{
	System.Action<List<DailyMission>> callback;

	public GetDailyMissions (System.Action<List<DailyMission>> callback)
		: base()
	{
		this.callback = callback;
		this.name = "get_daily_missions";
		blockGUI = true;
	}

	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		if (results.ContainsKey ("missions"))
		{
			Dictionary<string, object> result = results ["missions"] as Dictionary<string, object>;
			List<object> rows = result ["rows"] as List<object>;
			List<object> keys = result ["fields"] as List<object>;
			List<string> keysList = keys.ConvertAll<string> ((object i) => {
				return i.ToString ();
			});
			callback (BuildObjects<DailyMission> (keysList, rows));
		}
		else
		{
			// The callback is not called when the reply has no missions.
			UnityEngine.Debug.LogError ("Message results contain no missions");
		}
	}
}
