/*
 * Loads the special shop and rebuilds the UI list of its goodies. Each shop item is matched to a
 * template goodie by its code. A copy of that template then gets the prize's count, its creature
 * or rune name, the item text, the disabled state and the item id. The static method lets other
 * replies that carry "special_shop" run the same update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GetSpecialShop : Message
{
	public GetSpecialShop()
	{
		this.name = "get_special_shop";
		this.blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		GetSpecialShop.UpdateSpecialShopFromMessage(results);
	}

	public static void UpdateSpecialShopFromMessage(Dictionary<string, object> results)
	{
		if (results.ContainsKey("special_shop"))
		{
			Dictionary<string, object> dictionary = results["special_shop"] as Dictionary<string, object>;
			Player.SpecialShop = Message.BuildObject<SpecialShop>(dictionary);
			Player.SpecialShop.RefreshTime();
			// The list is cleared before refilling so earlier items don't linger; an item whose
			// goodie code has no template is left out.
			Goodie.ForUIBlackMarketShopAsList.Clear();
			foreach (SpecialShop.ItemData itemData in Player.SpecialShop.items)
			{
				Prize prize = new Prize(itemData.item);
				Goodie goodie;
				if (Goodie.ForUISpecialShopAsDictionaryByCode.TryGetValue(itemData.goodie, out goodie))
				{
					Goodie goodie2 = new Goodie(goodie);
					goodie2.amount = prize.count;
					if (prize.type == Prize.Type.ZOMON && prize.creature != null)
					{
						goodie2.name = prize.creature.name;
					}
					else if (prize.type == Prize.Type.RUNE && prize.rune != null)
					{
						goodie2.name = prize.rune.name;
					}
					goodie2.item = prize.ToString();
					goodie2.showDisabled = !itemData.enabled;
					goodie2.specialShopItemId = itemData.id;
					Goodie.ForUIBlackMarketShopAsList.Add(goodie2);
				}
			}
		}
	}
}
