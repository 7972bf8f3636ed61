/*
 * Sends a Google Play purchase's original JSON and signature to the server and reports the outcome
 * to ZomonIAP. A result of already_processed or success consumes the product through GoogleIAB.
 * Success also logs the matching store product's price to Facebook, and shows a VIP level-up if
 * the player's VIP rose after the message was built. Errors, and replies without a result, are
 * reported as an error.
 */
using System.Collections.Generic;
using UnityEngine;

public class PurchaseGooglePlay : Message {
	private GooglePurchase purchase;
	private int VIP;
	
	public PurchaseGooglePlay (GooglePurchase purchase) {
		this.purchase = purchase;
		// Captures the VIP level at construction so Success can compare it with Player.VIP later.
		VIP = Player.VIP;
		            
		blockGUI = true;
		name = "purchase_google_play";
		parameters["purchase_data"] = purchase.originalJson;
		parameters["signature"] = purchase.signature;
	}
	
	protected override bool Error(string error, WWW query)
	{
		ZomonIAP.PurchaseCompleted("error", error);
		return true;
	}
	
	
	protected override void Success(Dictionary<string, object> results, WWW query) {
		if (results.ContainsKey("result")) {
            string result = results["result"] as string;
            ZomonIAP.PurchaseCompleted(result);
			if (result == "already_processed") {
				Debug.Log("[ZomonIAP] Purchase already processed, consuming product " + purchase.productId);
				GoogleIAB.consumeProduct(purchase.productId);
				// Stores the signature under a pap- prefix in PlayerPrefs; in this class only the
				// already_processed branch writes it.
				PlayerPrefs.SetString("pap-" + purchase.signature, "true");
			}
            if (result == "success") {
                Debug.Log("[ZomonIAP] Purchase succeeded, consuming product " + purchase.productId);
                GoogleIAB.consumeProduct(purchase.productId);

				if (FB.IsInitialized) {
					// The first store product whose Google Play id matches is logged; with no
					// match nothing is logged.
					foreach (StoreProduct product in StoreProduct.List) {
						if (product.googlePlayId == purchase.productId) {
							FB.AppEvents.LogPurchase(product.price, product.currencyCode);
							Debug.Log("[FB] Logged purchase: " + product.price + " " + product.currencyCode);
							break;
						}
					}
				}

				if (Player.VIP > VIP) {
					Zomon.Popup.ShowVIPLevelUp();
				}
            }
        } else {
            ZomonIAP.PurchaseCompleted("error", "Did not receive result!");
        }
	}
}
