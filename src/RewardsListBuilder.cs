/*
 * Static Update rebuilds a container's children from a prize list, one entry per prize. Coins, XP
 * and energy go through AddAmount as an icon and a formatted amount. Zomons appear as a name label
 * or a creature icon, depending on Options. Potion, dust, ball, dice and rune prizes get the prize
 * prefab filled by PrizeIconBuilder with their count. Every static member reads prefabs and
 * sprites from sharedInstance, so an instance must be constructed before any call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fills a row with one entry per prize: coins as icon and amount, items, dice and runes as their icon with the count,
/// zomons as their name or, with the options, as their icon.
/// </summary>
public class RewardsListBuilder : MonoBehaviour {

	/// <summary>
	/// Only ZOMON prizes use this. NONE shows the name as text. SHOW_ZOMON_ICON shows the creature
	/// icon with its Count child hidden. SHOW_ZOMON_ICON_X also shows the count.
	/// </summary>
	public enum Options {
		NONE,
		SHOW_ZOMON_ICON,
		SHOW_ZOMON_ICON_X,
	}

	/// <summary>
	/// Set by the constructor. The most recently constructed instance is the one all static calls
	/// use.
	/// </summary>
	private static RewardsListBuilder sharedInstance;

	public Sprite spriteSoftCoins;
	public Sprite spriteHardCoins;
	public Sprite spritePalCoins;
	public Sprite spritePvpCoins;
	public Sprite spriteColiseumCoins;
	public Sprite spriteEventCoins;
	public Sprite spriteXP;
	public Sprite spriteEnergy;

	[Tooltip("Entry with an Icon image and an Amount text")]
	public GameObject rewardPrefab;
	[Tooltip("Item, dice and rune icon")]
	public GameObject prizePrefab;
	[Tooltip("Zomon icon")]
	public GameObject creaturePrefab;

	public RewardsListBuilder() {
		sharedInstance = this;
	}

	/// <summary>
	/// Any currency outside the six listed falls back to the soft coin sprite.
	/// </summary>
	public static Sprite CoinSprite(Goodie.GoodieCurrency currency) {
		switch (currency) {
		case Goodie.GoodieCurrency.HARD_COINS:
			return sharedInstance.spriteHardCoins;
		case Goodie.GoodieCurrency.PAL_COINS:
			return sharedInstance.spritePalCoins;
		case Goodie.GoodieCurrency.SOFT_COINS:
			return sharedInstance.spriteSoftCoins;
		case Goodie.GoodieCurrency.PVP_COINS:
			return sharedInstance.spritePvpCoins;
		case Goodie.GoodieCurrency.COLISEUM_COINS:
			return sharedInstance.spriteColiseumCoins;
		case Goodie.GoodieCurrency.EVENT_COINS:
			return sharedInstance.spriteEventCoins;
		}
		return sharedInstance.spriteSoftCoins;
	}

	public static void Update(Transform container, List<Prize> prizes) {
		Update(container, prizes, Color.white, Options.NONE);
	}

	public static void Update(Transform container, List<Prize> prizes, Color textColor) {
		Update(container, prizes, textColor, Options.NONE);
	}

	public static void Update(Transform container, List<Prize> prizes, Color textColor, Options options) {
		// Unity's Destroy is deferred to the end of the frame, so childCount stays fixed during
		// this loop and every old child is removed. Until then, the new entries are appended after
		// them.
		for (int i = 0; i < container.childCount; i++) {
			Destroy(container.GetChild(i).gameObject);
		}

		// A null list leaves the container emptied rather than untouched.
		if (prizes == null) {
			return;
		}

		foreach (Prize prize in prizes) {
			GameObject entry;
			switch (prize.type) {
			case Prize.Type.SOFT_COINS:
				entry = AddAmount(container, CoinSprite(Goodie.GoodieCurrency.SOFT_COINS), prize.count, textColor);
				break;
			case Prize.Type.HARD_COINS:
				entry = AddAmount(container, CoinSprite(Goodie.GoodieCurrency.HARD_COINS), prize.count, textColor);
				break;
			case Prize.Type.PAL_COINS:
				entry = AddAmount(container, CoinSprite(Goodie.GoodieCurrency.PAL_COINS), prize.count, textColor);
				break;
			case Prize.Type.PVP_COINS:
				entry = AddAmount(container, CoinSprite(Goodie.GoodieCurrency.PVP_COINS), prize.count, textColor);
				break;
			case Prize.Type.COLISEUM_COINS:
				entry = AddAmount(container, CoinSprite(Goodie.GoodieCurrency.COLISEUM_COINS), prize.count, textColor);
				break;
			case Prize.Type.XP:
				entry = AddAmount(container, sharedInstance.spriteXP, prize.count, textColor);
				break;
			case Prize.Type.ENERGY:
				entry = AddAmount(container, sharedInstance.spriteEnergy, prize.count, textColor);
				break;
			case Prize.Type.ZOMON:
				if (options == Options.NONE) {
					entry = Add(container, sharedInstance.rewardPrefab);
					entry.transform.Find("Icon").gameObject.SetActive(false);
					var label = entry.transform.Find("Amount").GetComponent<Text>();
					// A prize with no creature shows the plain label "Zomon".
					label.text = prize.creature != null ? prize.creature.name : "Zomon";
					label.color = textColor;
				} else {
					entry = Add(container, sharedInstance.creaturePrefab);
					CreatureIconBuilder.Update(entry, prize.creature);
					var count = entry.transform.Find("Count");
					count.gameObject.SetActive(options == Options.SHOW_ZOMON_ICON_X);
					if (options == Options.SHOW_ZOMON_ICON_X) {
						// The n0 format adds group separators and no decimals. For example, a
						// count of 1500 reads "x1,500" under an English culture.
						count.Find("Count").GetComponent<Text>().text = string.Format("x{0:n0}", prize.count);
					}
				}
				break;
			case Prize.Type.POTION:
			case Prize.Type.DUST:
			case Prize.Type.BALL:
			case Prize.Type.DICE:
			case Prize.Type.RUNE:
				entry = Add(container, sharedInstance.prizePrefab);
				PrizeIconBuilder.Update(entry, prize, true);
				break;
			// Unlisted types, including event coins, only log a warning and add no entry.
			default:
				Debug.LogWarning("Prize " + prize + " cannot be shown in a rewards list");
				break;
			}
		}
	}

	static GameObject AddAmount(Transform container, Sprite icon, int amount, Color textColor) {
		var entry = Add(container, sharedInstance.rewardPrefab);
		var image = entry.transform.Find("Icon").GetComponent<Image>();
		// Icon is activated explicitly so the sprite shows even if the prefab's Icon starts
		// inactive.
		image.gameObject.SetActive(true);
		image.sprite = icon;
		var label = entry.transform.Find("Amount").GetComponent<Text>();
		label.text = string.Format("{0:n0}", amount);
		label.color = textColor;
		return entry;
	}

	static GameObject Add(Transform container, GameObject prefab) {
		var entry = Instantiate(prefab) as GameObject;
		// Passing false keeps the prefab's local position, rotation and scale under the container.
		// SetActive then turns on a prefab saved as inactive.
		entry.transform.SetParent(container, false);
		entry.SetActive(true);
		return entry;
	}
}
