/*
 * Shop state from the server; RefreshTime turns the relative itemsExpireIn seconds into an
 * absolute local expiry time, so it must run after itemsExpireIn is set.
 */
using System;
using System.Collections.Generic;

public class SpecialShop
{
    public class ItemData
    {
        public int id;
        public bool enabled;
        public string item;
        public string goodie;
    }

    public bool refreshWhenItemsExpire;
    public int refillPrice;
    public bool refillEnabled;
    public List<ItemData> items;
    public int itemsExpireIn;
    public DateTime itemsExpireTime;
    public bool shopExpired;

    public void RefreshTime()
    {
        itemsExpireTime = DateTime.Now.AddSeconds(itemsExpireIn);
    }
}
