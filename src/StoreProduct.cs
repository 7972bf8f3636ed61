/*
 * Describes store products, joining server fields with display data from the app store, and keeps
 * a shared product list. The product string has the form category/amount and is split on each
 * read. A static expiry time limits product data requests to one per two hours via
 * checkUpdateProductData; updateProductData always requests, and clearProductData makes the next
 * check fire.
 */
using System;
using System.Collections.Generic;

/*
 * Represents SKU information as defined
 * by the App Market.
 */
public class StoreProduct  {
	public static List<StoreProduct> List = new List<StoreProduct>();

	// data from server
	public string product;
	public string appstoreId;
	public string googlePlayId;
	public string banner;

	// data from app store
	public string displayTitle;
	public string displayPrice;
	public float  price;
	public string currencyCode;
	public bool enabled;

	public string category {
		get {
			// i.e: 'vip/3', 'jewels/100' category 'energy', 'free_captures'
			return product == null ? null : product.Split('/')[0];
		}
	}

	public string amount {
		get {
			// Reads index 1, so product must contain a slash; "jewels/100" yields "100".
			return product == null ? null : product.Split('/')[1];
		}
	}

	// check for update or use cached version
	private static DateTime productDataCacheExpires = DateTime.Now;
	private static TimeSpan productDataCacheExpirationDuration = new TimeSpan(2, 0, 0);

	public static bool purchasesEnabled() {
        return ZomonIAP.Instance.billingSupported;
	}

    public static void clearProductData()
    {
        productDataCacheExpires = DateTime.Now;
    }

	/// <summary>
	/// Returns true only when the expiry has passed, after moving it two hours ahead and requesting
	/// data. The expiry starts at type load, so an early check usually fires.
	/// </summary>
	public static bool checkUpdateProductData() {
		if (DateTime.Now > productDataCacheExpires) {
            UnityEngine.Debug.Log("Product Data cache expired at " + productDataCacheExpires);
			productDataCacheExpires = DateTime.Now + productDataCacheExpirationDuration;
			requestProductData();
			return true;
		}
		return false;
	}

	public static void updateProductData() {
		productDataCacheExpires = DateTime.Now + productDataCacheExpirationDuration;
		requestProductData();
	}
	
	public override string ToString() {
		return string.Format ("<StoreProduct>\n"+
		                      "ID: {0}\n" +
		                      "title: {1}\n" +
		                      "price: {2}\n" +
		                      "enabled: {3}",
		                      this.product,
		                      this.displayTitle,
		                      this.displayPrice,
		                      this.enabled);
	}

	static private void requestProductData() {
	}
}
