/*
 * Connects the game's StoreProduct list to Google Play billing. Start registers the billing event
 * handlers and initializes billing with the public key. Once billing is supported and the product
 * list is filled, an inventory query copies titles and prices onto each StoreProduct and resends
 * purchases that have no stored confirmation key. A purchase reports to the single remembered
 * handler: failures report directly, and successes go through PurchaseGooglePlay and come back via
 * PurchaseCompleted.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class ZomonIAP: MonoBehaviour {
	/// <summary>
	/// Keyed by StoreProduct.product and rebuilt from scratch on every inventory result.
	/// </summary>
	private Dictionary<string, GoogleSkuInfo> products = new Dictionary<string, GoogleSkuInfo>();
	private float updateInterval = 5;
	public string androidPublicKey;
	[HideInInspector] public bool billingSupported = true;
	
	public static ZomonIAP Instance;
	
	private IPurchaseHandler purchaseHandler;
	
	/// <summary>
	/// The handler is stored before the support check, so later billing events and
	/// PurchaseCompleted report to the most recent caller.
	/// </summary>
	public void initiatePurchase(StoreProduct sp, int amount, IPurchaseHandler purchaseHandler) {
		this.purchaseHandler = purchaseHandler;
		if (!billingSupported) {
			purchaseHandler.purchaseProcessedWithResult("failed", "Sorry, store purchases are not supported at this time!");
			return;
		}
		GoogleIAB.purchaseProduct(sp.googlePlayId);
		if (purchaseHandler != null) purchaseHandler.purchaseInitiated();
	}
	
	void Start() {
		Instance = this;
		
		StartAndroid();
	}

	void Update() {
		elapsed += Time.deltaTime;
		// Subtracting rather than resetting keeps the leftover time, so with the 5 second interval
		// a frame that reaches 5.2 s carries 0.2 s toward the next check.
		if (elapsed > updateInterval) {
			elapsed -= updateInterval;
			
			StoreProduct.checkUpdateProductData();
		}
	}

	private float elapsed;
	
	void OnEnable() {
		elapsed = 0;
	}
	
	void OnDisable() {
		
	}

	void StartAndroid() {
		Debug.Log("[ZomonIAP] Initializing");
		
		GoogleIABManager.billingSupportedEvent += GoogleIABManager_billingSupportedEvent;
		GoogleIABManager.billingNotSupportedEvent += GoogleIABManager_billingNotSupportedEvent;
		GoogleIABManager.queryInventorySucceededEvent += GoogleIABManager_queryInventorySucceededEvent;
		GoogleIABManager.purchaseFailedEvent += GoogleIABManager_purchaseFailedEvent;
		GoogleIABManager.purchaseSucceededEvent += GoogleIABManager_purchaseSucceededEvent;
		
		GoogleIAB.init(androidPublicKey);
	}

	void GoogleIABManager_billingSupportedEvent() {
		Debug.Log("[ZomonIAP] Billing supported");
		// If the product list is already loaded, the query runs now; otherwise it waits for
		// StoreProductsListReceived.
		if (StoreProduct.List.Count > 0) StoreProductsListReceived();
	}

	void GoogleIABManager_billingNotSupportedEvent(string message) {
		Debug.Log("[ZomonIAP] Billing not supported: " + message);
		billingSupported = false;
	}

	void GoogleIABManager_purchaseSucceededEvent(GooglePurchase purchase) {
		Debug.Log("[ZomonIAP] Purchase succeeded: order ID "+purchase.orderId+"\nToken: "+purchase.purchaseToken);
		
		new PurchaseGooglePlay(purchase).Send();
	}

	void GoogleIABManager_purchaseFailedEvent(string message, int arg2) {
		Debug.Log("[ZomonIAP] Purchase failed: "+message+"\nError code: "+arg2);
		
		purchaseHandler.purchaseProcessedWithResult("failed", message);
	}

	void GoogleIABManager_queryInventorySucceededEvent( List<GooglePurchase> purchases, List<GoogleSkuInfo> skuInfos)
	{
		products = new Dictionary<string, GoogleSkuInfo>();
		foreach(StoreProduct sp in StoreProduct.List) {
			foreach(GoogleSkuInfo sku in skuInfos) {
				// A product without a Google Play ID is matched by its App Store ID instead.
				if(sku.productId == (sp.googlePlayId??sp.appstoreId)) {
					products[sp.product] = sku;
					// Strips bracketed, quoted and parenthesized text, so "Gold Pack (My Game)"
					// becomes "Gold Pack ".
					sp.displayTitle = Regex.Replace(sku.title, "(\\[.*\\])|(\".*\")|('.*')|(\\(.*\\))", string.Empty);
					sp.displayPrice = sku.price;
					// Micros to currency units: 990000 becomes 0.99.
					sp.price = sku.priceAmountMicros / 1000000F;
					sp.currencyCode = sku.priceCurrencyCode;
					Debug.Log("[ZomonIAP] Product "+sp.product+" received: "+sku.productId+" - "+sku.title+" ("+sku.price+")\n" +
						sku.description);
				}
			}
		}
		
		foreach(GooglePurchase p in purchases) {
			// A purchase whose signature already has a "pap-" key counts as confirmed and is not
			// sent again.
			if(PlayerPrefs.HasKey("pap-"+p.signature)) continue;
			Debug.Log("[ZomonIAP] Sending purchase confirmation for product "+p.productId+" - "+p.purchaseState+" at "+p.purchaseTime);
			new PurchaseGooglePlay(p).Send();
		}

		Debug.Log("[ZomonIAP] Inventory query finished, "+skuInfos.Count+" SKUs received, "+products.Count+" recognized");
	}
	
	public static void PurchaseCompleted(string result, string error = null) {
		Debug.Log("[ZomonIAP] Purchase completed with result: " + result);
		
		// Clearing the handler means each purchase reports its result only once.
		if(Instance.purchaseHandler != null) {
			Instance.purchaseHandler.purchaseProcessedWithResult(result, error);
			Instance.purchaseHandler = null;
		}
	}
	
	public void StoreProductsListReceived() {
		// Uses the same ID fallback as the matching step, so the returned SKUs line up with the
		// list.
		string[] skus = StoreProduct.List.ConvertAll(p => (p.googlePlayId??p.appstoreId)).ToArray();
		Debug.Log("[ZomonIAP] Performing inventory query: "+String.Join(", ", skus));
		GoogleIAB.queryInventory(skus);
	}
}
