/*
 * Requests a special shop refill with the GUI blocked and applies the special-shop data from the
 * reply on success.
 */
using System.Collections.Generic;
using UnityEngine;

public class PurchaseSpecialShopRefill : Message {
	public PurchaseSpecialShopRefill () {
		name = "purchase_special_shop_refill";
		blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		GetSpecialShop.UpdateSpecialShopFromMessage(results);
	}
}
