/*
 * Buys a goodie by code with a count, optionally sending a special-shop item id, a new user name,
 * a rune or the current dungeon position. On success it applies inventory and special-shop data
 * from the reply and logs the spend to Facebook when the goodie is known. It then either fetches
 * user goodies and shows the Midas-hand dialog, or shows a plain confirmation if one was asked
 * for, and finally runs the callback. On error it shows a failure dialog and returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class PurchaseGoodie : Message {
	public delegate void Callback();

	private Goodie goodie;
	private int count;

	public bool showConfirmationDialog; 
	public Callback callback;

	/// <summary>
	/// Looks the goodie up by code in Goodie.List; if a code repeats, the last match wins. An
	/// unknown code is still sent, leaving goodie null so Success skips the Facebook log. This form
	/// never sets showConfirmationDialog, so it stays false.
	/// </summary>
	public PurchaseGoodie (string code, int count = 1) {
		foreach (Goodie goodie in Goodie.List) {
			if (goodie.code == code) {
				this.goodie = goodie;
			}
		}

		if (this.goodie == null) {
			Debug.LogWarning("Attempt to purchase unknown goodie code '" + code + "'");
		} else if (this.goodie.specialShopItemId > -1) {
			parameters["special_shop_item_id"] = this.goodie.specialShopItemId;
		}

		name = "purchase_goodie";
		parameters["code"] = code;
		parameters["count"] = count;
		this.count = count;

		blockGUI = true;
	}

	/// <summary>
	/// Goodie must not be null, since its code and specialShopItemId are read directly; a
	/// specialShopItemId below zero sends no special-shop id.
	/// </summary>
	public PurchaseGoodie(Goodie goodie, bool showConfirmationDialog = true, Callback callback = null, int count = 1) {
		this.showConfirmationDialog = showConfirmationDialog;

		this.goodie = goodie;
		this.callback = callback;

		name = "purchase_goodie";
		parameters["code"] = goodie.code;
		parameters["count"] = count;
		this.count = count;

		if (this.goodie.specialShopItemId > -1) {
			parameters["special_shop_item_id"] = goodie.specialShopItemId;
		}

		blockGUI = true;
	}

	/// <summary>
	/// Same parameters as the previous constructor, but it never shows a confirmation and does not
	/// set blockGUI.
	/// </summary>
	public PurchaseGoodie(Goodie goodie, Callback callback, int count = 1) {
		this.goodie = goodie;
		this.callback = callback;

		name = "purchase_goodie";
		parameters["code"] = goodie.code;
		parameters["count"] = count;
		this.count = count;

		if (this.goodie.specialShopItemId > -1) {
			parameters["special_shop_item_id"] = goodie.specialShopItemId;
		}

		this.showConfirmationDialog = false;
	}

	/// <summary>
	/// Goes through the callback-only constructor, so no confirmation is shown, and forces the
	/// count to 1 whatever the default would be.
	/// </summary>
	public static PurchaseGoodie NameChange(string newName, Callback callback) {
		Goodie goodie = Goodie.ForUIPopupAsDictionaryByCode["name_change"];
		PurchaseGoodie purchase = new PurchaseGoodie(goodie, callback);
		purchase.parameters["new_user_name"] = newName;
		purchase.parameters["count"] = 1;
		purchase.count = 1;
		return purchase;
	}

	/// <summary>
	/// Uses the constructor that shows a confirmation and adds the rune id; count is already set
	/// there, so the repeated assignments only restate it.
	/// </summary>
	public static PurchaseGoodie RunePurchase(Rune rune, Callback callback, int count = 1) {
		Goodie goodie = Goodie.RuneGoodie;
		PurchaseGoodie purchase = new PurchaseGoodie(goodie, true, callback, count);
		purchase.parameters["rune"] = rune.id;
		purchase.parameters["count"] = count;
		purchase.count = count;
		return purchase;
	}

	/// <summary>
	/// Call this before sending when the purchase happens inside a dungeon; it copies the position
	/// from the shared Dungeon.Info.
	/// </summary>
	public void AddDungeonParameters() {
		parameters["dungeon"] = Dungeon.Info.dungeonId;
		parameters["level"] = Dungeon.Info.level;
		parameters["board_number"] = Dungeon.Info.currentBoard;
	}

	protected override bool Error(string error, WWW query)
	{
		// The purchase_not_available code is replaced by readable text; any other error text is
		// shown as it is.
		if (error == "purchase_not_available") {
			error = "Try again later please.";
		}
		Zomon.Popup.ShowErrorDialog("Purchase failed!", error);
		return true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
		GetInventory.UpdateInventoryFromMessage(results, true);

		if (FB.IsInitialized && goodie != null) {
			Dictionary<string, object> parameters = new Dictionary<string, object>(); 
			parameters["code"] = goodie.code;
			parameters["name"] = goodie.name;
			parameters["currency"] = goodie.currency.ToString();
			// Amount and price are multiplied by count, e.g. price 50 with count 3 logs 150
			// credits, while the debug line prints the unit price.
			parameters["amount"] = goodie.amount * count;
			FB.AppEvents.LogEvent("fb_mobile_spent_credits", (float)(goodie.price * count), parameters);
			Debug.Log("[FB] Spent " + goodie.price + " credits in " + goodie.code + " " + goodie.name);
		}

		GetSpecialShop.UpdateSpecialShopFromMessage(results);

		// Midas-hand values are parsed from their string form into ints. The dialog is attached to
		// the refresh request's MessageSent event and takes the place of the plain confirmation.
		if (results.ContainsKey("midas_hands")) {
			List<object> list = results["midas_hands"] as List<object>;
			int[] hands = list.ConvertAll(n => int.Parse(n.ToString())).ToArray();
			GetUserSpecificGoodies request = new GetUserSpecificGoodies();
			request.MessageSent += delegate {
				Zomon.Popup.ShowMidasHandDialog(goodie, hands);
			};
			request.Send();
		} else if (showConfirmationDialog) {
			Zomon.Popup.ShowMessageDialog("Purchase completed", "The purchase has been completed successfully.");
		}

		// The callback runs on every success, whether or not a dialog was shown.
		if (callback != null) { 
			callback();
		}

		// A null goodie is only reported here, after the inventory has been updated and the
		// callback has run.
		if (goodie == null) {
			Debug.LogError("Purchased unknwon goodie");
		}

	}
}
