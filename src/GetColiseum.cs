/*
 * Fetches the coliseum state, optionally asking the server to restart it, and turns its countdowns
 * in seconds into local dates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GetColiseum : Message
{
	public GetColiseum(bool restart = false)
		: base()
	{
		this.name = "get_coliseum";
		if (restart)
		{
			this.parameters ["restart"] = restart;
		}
		blockGUI = true;
	}
	
	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{	
		Coliseum.Instance = (Coliseum)(BuildObject<Coliseum>(results));
		// A freeRestartIn of 3600 gives a date one hour after the reply arrives.
		Coliseum.Instance.freeRestartDate = DateTime.Now.AddSeconds (Coliseum.Instance.freeRestartIn);
		Player.coliseumShopResetDate = DateTime.Now.AddSeconds (Coliseum.Instance.coliseumShopResetIn);
		Player.coliseumShopExpired = (Coliseum.Instance.coliseumShopResetIn <= 0);
		Zomon.ColiseumScreen.GetColiseumReceived ();

		// The date is stored in PlayerPrefs only when the energy-refill notification setting is on
		// and a free restart has been used; otherwise any stored date is removed.
		if (Settings.localNotificationEnergyRefill && Coliseum.Instance.freeRestartsUsed > 0)
		{
			PlayerPrefs.SetString("coliseum-notification-date", Coliseum.Instance.freeRestartDate.ToString("O"));	// ISO 8601
		}
		else
		{
			PlayerPrefs.DeleteKey("coliseum-notification-date");
		}
	}
}
