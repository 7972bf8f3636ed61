/*
 * Sends the open-chest request with the GUI blocked; on success the popup is hidden, then the
 * coliseum screen is notified and a fresh inventory requested.
 */
using System.Collections.Generic;
using UnityEngine;

public class OpenColiseumChest : Message {
	public OpenColiseumChest(){
		name = "open_coliseum_chest";
		blockGUI = true;
	}
	
	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		Zomon.Popup.Hide(delegate {
			Zomon.ColiseumScreen.OpenColiseumChestReceived();
			new GetInventory().Send();
		});
	}
}
