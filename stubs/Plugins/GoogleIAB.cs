// Stand-in for the Prime31 Google In-App Billing plugin (GoogleIAB, GoogleIABManager, GooglePurchase,
// GoogleSkuInfo; global namespace). There is no store on this machine, so it answers unpaid: billing
// reports itself supported, the inventory holds no purchases and lists the asked SKUs with no title
// or price of their own (title = the SKU, price text empty, 0 micros), and every purchase fails.
// A purchase failure arrives on the next frame, as the store's answer would, after the caller has
// finished the call that started it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GooglePurchase {
	public string productId;
	public string orderId;
	public string purchaseToken;
	public int purchaseState;
	public long purchaseTime;
	public string signature;
	public string originalJson;
}

public class GoogleSkuInfo {
	public string productId;
	public string title;
	public string description;
	public string price;
	public long priceAmountMicros;
	public string priceCurrencyCode;
}

public static class GoogleIABManager {
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string, int> purchaseFailedEvent;

	internal static void RaiseBillingSupported() {
		if (billingSupportedEvent != null) billingSupportedEvent();
	}

	internal static void RaiseQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skuInfos) {
		if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skuInfos);
	}

	internal static void RaisePurchaseFailed(string message, int response) {
		if (purchaseFailedEvent != null) purchaseFailedEvent(message, response);
	}
}

public static class GoogleIAB {
	// Google Play's response code for "billing unavailable".
	const int BillingUnavailable = 3;

	public static void init(string publicKey) {
		GoogleIABManager.RaiseBillingSupported();
	}

	public static void queryInventory(string[] skus) {
		List<GoogleSkuInfo> skuInfos = new List<GoogleSkuInfo>();
		foreach (string sku in skus) {
			skuInfos.Add(new GoogleSkuInfo { productId = sku, title = sku, description = "", price = "", priceAmountMicros = 0, priceCurrencyCode = "" });
		}
		GoogleIABManager.RaiseQueryInventorySucceeded(new List<GooglePurchase>(), skuInfos);
	}

	public static void purchaseProduct(string sku) {
		GoogleIABAnswers.Later(() => GoogleIABManager.RaisePurchaseFailed("No store on this machine: " + sku + " can't be bought", BillingUnavailable));
	}

	// Nothing is ever bought here, so there is nothing to consume.
	public static void consumeProduct(string sku) {
	}
}

// Runs the store's later answers in the next frame's Update.
internal class GoogleIABAnswers : MonoBehaviour {
	static GoogleIABAnswers instance;
	readonly List<Action> pending = new List<Action>();

	internal static void Later(Action answer) {
		if (instance == null) {
			GameObject holder = new GameObject("GoogleIABAnswers");
			DontDestroyOnLoad(holder);
			instance = holder.AddComponent<GoogleIABAnswers>();
		}
		instance.pending.Add(answer);
	}

	void Update() {
		Action[] due = pending.ToArray();
		pending.Clear();
		foreach (Action answer in due) {
			answer();
		}
	}
}
