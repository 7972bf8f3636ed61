/*
 * Builds a scrollable list of pending gifts grouped under section titles, and lets the player
 * claim one gift or all of them. UpdateContents clears and refills the contents transform from
 * Gift.GetDictionaryBySectionTitle, unless GetGifts.inProcess is set, in which case only the
 * spinner is shown. Each gift cell is filled by ItemName, UpdateBanner and UpdateAmount, which all
 * parse the same "kind/value" item string. contentsByUID maps each row's uid to its cell so later
 * partial updates can find existing cells. After each fill, LateUpdate runs HideObjectsOutOfView
 * once to deactivate rows outside the visible scroll window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GiftsScreen : MonoBehaviour {
	public Transform contents;
	public GameObject itemPrefab;
	public GameObject sectionTitlePrefab;
	public GameObject claimAllButton;
	public GameObject rotatingIcon;
	public Sprite spriteJewel;
	public Sprite spriteGold;
	public Sprite spritePVPCoin;
	public Sprite spriteColiseumCoin;
	/// <summary>
	/// Set after each fill so the next LateUpdate culls off-screen rows once, rather than on every
	/// frame.
	/// </summary>
	bool contentsDirty;
	
	/// <summary>
	/// Amount text colours picked per currency in UpdateAmount; every other kind keeps beige.
	/// </summary>
	Color goldColor = new Color(248/255f, 229/255f, 67/255f);
	Color beigeColor = new Color(246/255f, 228/255f, 190/255f);
	Color greenColor = new Color(112/255f, 223/255f, 42/255f);
	Color whiteColor = Color.white;
	
	/// <summary>
	/// Keys are uid strings whose "UID: sectionTitle-" and "UID: gift-" prefixes keep titles and
	/// gifts apart in one map; values are the prefab copies, whose parent is the layout wrapper
	/// row.
	/// </summary>
	Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();
	bool dirty = true;	// Init to true to ensure canvas contents built.
	/// <summary>
	/// Setting Dirty rebuilds at once only when AutoHide reports the screen visible; otherwise the
	/// flag stays set and forces a full rebuild on the next UpdateContents, such as the one in
	/// OnEnable.
	/// </summary>
	public bool Dirty { get{ return dirty;} set{ dirty=value; 
			if (GetComponent<AutoHide>().IsVisibleInHierarchy())
				UpdateContents();
		}
	}
	
	void Start() {
		// The templates are hidden so only the activated copies made from them appear in the list.
		itemPrefab.SetActive(false);
		sectionTitlePrefab.SetActive(false);
		Debug.Log("GiftsScreen Start");
	}
	
	void OnEnable() {
		Debug.Log("GiftsScreen OnEnable");
		claimAllButton.SetActive(true);
		UpdateContents();
	}
	
	public void DataUpdated() {
		UpdateContents();
	}
	
	// If rebuild is false, only update what's needed
	public void UpdateContents(bool rebuild=true) {
		// A pending dirty flag overrides a caller's rebuild=false, so the first fill after a
		// change is always complete.
		if (dirty) {
			rebuild = true;
			dirty = false;
		}
		int startMS = Environment.TickCount;
		if (rebuild) {
			// Indexing while destroying works because Unity defers Destroy, so childCount and the
			// indices don't shift during this loop.
			for (int i = 0; i < contents.childCount; i++) {
				Destroy(contents.GetChild(i).gameObject);
			}
			contentsByUID.Clear();
		}
		// While gifts are still being fetched nothing is built, so after a rebuild the list stays
		// empty with only the spinner until a later UpdateContents call.
		if (GetGifts.inProcess) {
			rotatingIcon.SetActive(true);
		} else {
			rotatingIcon.SetActive(false);
			updateGiftContents(rebuild);
			if (Environment.TickCount-startMS > 100) {
				Debug.Log("Gifts updated in "+(Environment.TickCount-startMS)+" ms");
			}
			contentsDirty = true;
		}
	}
	
	void updateGiftContents(bool rebuild) {
		List<Gift> gifts = new List<Gift>();
		// Each section with at least one gift gets a 120-high title row followed by one 250-high
		// row per gift; sections with no gifts add nothing.
		Dictionary<string, List<Gift>> dictBySection = Gift.GetDictionaryBySectionTitle();
		foreach (string sectionTitle in dictBySection.Keys) {
			gifts = dictBySection[sectionTitle];
			if (gifts.Count > 0) {
				Transform cell = null;
				Transform itemContent = null;
				string uid = "UID: sectionTitle-"+sectionTitle;
				if (contentsByUID.TryGetValue(uid, out cell)) {
					itemContent = cell.parent;
				}
				
				// Each row is an empty RectTransform wrapper whose LayoutElement sets the size the
				// parent layout reserves, with the prefab copy inside it; HideObjectsOutOfView
				// toggles only that inner copy, so the wrapper keeps its slot while hidden.
				GameObject go = new GameObject();
				go.SetActive(true);
				go.name = uid;
				itemContent = go.AddComponent<RectTransform>();
				itemContent.SetParent(contents, false);
				var c = go.AddComponent<LayoutElement>();
				c.preferredWidth = 1080;
				c.preferredHeight = 120;

				GameObject creature = (GameObject)Instantiate(sectionTitlePrefab);
				creature.SetActive(true);
				cell = creature.transform;
				cell.SetParent(itemContent, false);
				cell.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
				// The title text is set only if the prefab has a Banner/Text child.
				Transform label = cell.Find("Banner/Text");
				if (label != null) {
					label.GetComponent<Text>().text = sectionTitle;
				}
				contentsByUID[uid] = cell;
			}
			foreach (Gift gift in gifts) {
				// Only update the cell when:
				// 1) rebuild == true, or
				// 2) There was no prior cell.
				Transform cell = null;
				Transform itemContent = null;
				string uid = "UID: gift-"+gift.giftId;		// Create a unique id for this cell
				if (contentsByUID.TryGetValue(uid, out cell)) {
					itemContent = cell.parent;
				}

				if (rebuild || cell == null) {
					GameObject go = new GameObject();
					go.SetActive(true);
					go.name = uid;
					itemContent = go.AddComponent<RectTransform>();
					itemContent.SetParent(contents, false);
					var c = go.AddComponent<LayoutElement>();
					c.preferredWidth = 1080;
					c.preferredHeight = 250;

					GameObject creature = (GameObject)Instantiate(itemPrefab);
					creature.SetActive(true);
					cell = creature.transform;
					cell.SetParent(itemContent, false);
					cell.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
					cell.Find("Item Name").GetComponent<Text>().text = ItemName(gift.item);
					Button button = cell.Find("Claim Button").GetComponent<Button>();
					GameObject ricon = cell.Find("Rotating Icon").gameObject;
					// The listener gets this row's own button and spinner, so a tap changes only
					// that row.
					button.onClick.AddListener(() => UserTappedItem(gift, button, ricon));
					UpdateBanner(cell, gift.item, gift.amount);
					UpdateAmount(cell, gift.item, gift.amount);
					contentsByUID[uid] = cell;
				}
			}
		}
	}
	
	void UpdateBanner(Transform cell, string item, int amount) {
		// Item strings are "kind/value", where value is an id, an item code or, for coins, a unit
		// count; kinds are matched by prefix in this order, and those that read parts[1] throw an
		// IndexOutOfRangeException when there is no slash.
		string[] parts = item.Split('/');
		if (item.StartsWith("soft_coins")) {
			Image img = cell.Find("Item Banner").GetComponent<Image>();
			img.sprite = SpriteLibrary.GetSprite("goodies", "soft_coins");
		} else if (item.StartsWith("hard_coins")) {
			Image img = cell.Find("Item Banner").GetComponent<Image>();
			img.sprite = SpriteLibrary.GetSprite("store_products", "jewels_10");
		} else if (item.StartsWith("pvp_coins")) {
			Image img = cell.Find("Item Banner").GetComponent<Image>();
			img.sprite = SpriteLibrary.GetSprite("store_products", "pvp_coins");
		} else if (item.StartsWith("coliseum_coins")) {
			Image img = cell.Find("Item Banner").GetComponent<Image>();
			img.sprite = SpriteLibrary.GetSprite("store_products", "coliseum_coins");
		} else if (item.StartsWith("zomon")) {
    		// Creature, rune, dice, potion and dust kinds show their own slot and hide Item
    		// Banner; coin and ball kinds keep the banner and only swap its sprite.
    		CreatureIconBuilder.Update(cell.Find("Inventory Slot").gameObject, Creature.byId[int.Parse(parts[1])]);
			cell.Find("Inventory Slot").gameObject.SetActive(true);
			cell.Find("Item Banner").gameObject.SetActive(false);
		} else if (item.StartsWith("rune")) {
    		RuneIconBuilder.Update(cell.Find("Rune Slot").gameObject, Rune.byId[int.Parse(parts[1])], amount);
			cell.Find("Rune Slot").gameObject.SetActive(true);
			cell.Find("Item Banner").gameObject.SetActive(false);
		} else if (item.StartsWith("dice")) {
    		DiceIconBuilder.Update(cell.Find("Dice Slot").gameObject, Dice.byCode[parts[1]], amount);
			cell.Find("Dice Slot").gameObject.SetActive(true);
			cell.Find("Item Banner").gameObject.SetActive(false);
		} else if (item.StartsWith("ball")) {
			// Balls take their banner sprite from the "goodies" atlas, using the icon name of the
			// matching Item.
			_setBannerSpriteFor(cell, item, parts[1], "goodies");
		} else if (item.StartsWith("potion") || (item.StartsWith("dust"))) {
    		ItemIconBuilder.Update(cell.Find("Item Slot").gameObject, Item.byCode[parts[1]]);
			cell.Find("Item Slot").gameObject.SetActive(true);
			cell.Find("Item Banner").gameObject.SetActive(false);
		}
	}
	private void _setBannerSpriteFor(Transform cell, string item, string part, string atlas) {
        Image img;

        img  = cell.Find("Item Banner").GetComponent<Image>();
        img.sprite = SpriteLibrary.GetSprite(atlas, Item.byCode[part].icon);
    }
	
	// Format numbers to not be silly. Show as 1, 2, 3, ... 999,999, 1M, 2M, 3M...
	static string FormatNumber(int amount) {
		// Values above 999,999 round up to whole millions: 1,000,000 gives 1+999,999/1,000,000 =
		// 1, so "1M"; 1,000,001 gives 1+1 = 2, so "2M"; 2,500,000 gives "3M". Smaller values use
		// n0 digit grouping, so 12345 becomes "12,345".
		if (amount > 999999) {
			return string.Format("{0:n0}M", 1+(amount-1)/(1000*1000));
		} else {
			return string.Format("{0:n0}", amount);
		}
	}
    private void UpdateAmount(Transform cell, string item, int amount) {
        Color color = beigeColor;
        string[] parts;

        parts = item.Split('/');
        if (item.StartsWith("soft_coins")) {
            color = goldColor;
            // For coins the value after the slash is a per-unit count multiplied by the gift
            // amount, so "soft_coins/100" with amount 3 shows "300" next to the gold sprite.
            _updateGiftFor(cell, FormatNumber(int.Parse(parts[1]) * amount), spriteGold, true);
        } else if (item.StartsWith("hard_coins")) {
            color = greenColor;
            _updateGiftFor(cell, FormatNumber(int.Parse(parts[1])*amount), spriteJewel, true);
        } else if (item.StartsWith("pvp_coins")) {
            color = whiteColor;
            _updateGiftFor(cell, FormatNumber(int.Parse(parts[1])*amount), spritePVPCoin, true);
        } else if (item.StartsWith("coliseum_coins")) {
            color = whiteColor;
            _updateGiftFor(cell, FormatNumber(int.Parse(parts[1])*amount), spriteColiseumCoin, true);
        } else if (item.StartsWith("zomon")) {
			// These kinds pass no icon and change=false, which hides Item Icon; an amount of
			// exactly 1 picks the singular word.
			_updateGiftFor(cell, string.Format("x{0:n0} {1}", amount, amount==1 ? "Zomon" : "Zomons"), null, false);
        } else if (item.StartsWith("rune")) {
			_updateGiftFor(cell, string.Format("x{0:n0} {1}", amount, amount==1 ? "Rune" : "Runes"), null, false);
        } else if (item.StartsWith("dice")) {
			_updateGiftFor(cell, string.Format("x{0:n0} Dice", amount), null, false);
		} else if (item.StartsWith("ball")) {
            // Ball, potion and dust rows show the item's icon from the "items" atlas next to an
            // "x" count.
            _updateGiftFor(cell, string.Format("x{0:n0}",amount), SpriteLibrary.GetSprite("items", Item.byCode[parts[1]].icon), true);
		} else if (item.StartsWith("potion")) {
            _updateGiftFor(cell, string.Format("x{0:n0}", amount), SpriteLibrary.GetSprite("items", Item.byCode[parts[1]].icon), true);
		} else if (item.StartsWith("dust")) {
            _updateGiftFor(cell, string.Format("x{0:n0}", amount), SpriteLibrary.GetSprite("items", Item.byCode[parts[1]].icon), true);
        }
        // Colour and visibility are applied after every branch, so an unrecognised kind still gets
        // beige, visible amount text.
        cell.Find("Panel/Amount").GetComponent<Text>().color = color;
        cell.Find("Panel/Amount").gameObject.SetActive(true);
    }
    /// <summary>
    /// change decides whether the sprite is replaced; Item Icon is shown when change is true or a
    /// non-null icon was passed.
    /// </summary>
    private void _updateGiftFor(Transform cell, string amount, Sprite icon, bool change=false) {
        cell.Find("Panel/Amount").GetComponent<Text>().text = amount;
        if (change == true)
            cell.Find("Panel/Item Icon").GetComponent<Image>().sprite = icon;
        cell.Find("Panel/Item Icon").gameObject.SetActive(change == true || icon != null);
    }
	/// <summary>
	/// Unrecognised prefixes return "Unknown" instead of throwing.
	/// </summary>
	string ItemName(string item) {
		string[] parts = item.Split('/');
		if (item.StartsWith("soft_coins")) {
			return "Gold";
		} else if (item.StartsWith("hard_coins")) {
			return "Jewels";
		} else if (item.StartsWith("zomon")) {
			return Creature.byId[int.Parse(parts[1])].name;
		} else if (item.StartsWith("rune")) {
			return "Rune: "+Rune.byId[int.Parse(parts[1])].name;
		} else if (item.StartsWith("dice")) {
			return "Dice: "+Dice.byCode[parts[1]].name;
		} else if (item.StartsWith("ball")) {
			return Item.byCode[parts[1]].TypeName;
		} else if (item.StartsWith("potion")) {
			return Item.byCode[parts[1]].TypeName;
		} else if (item.StartsWith("dust")) {
			return Item.byCode[parts[1]].TypeName;
		} else if (item.StartsWith("pvp_coins")) {
			return "League Coins";
		} else if (item.StartsWith("coliseum_coins")) {
			return "Coliseum Coins";
		} else {
			return "Unknown";
		}
	}

	/// <summary>
	/// The claim button is hidden and the row's spinner shown before the gift is handed to
	/// Zomon.Instance.GiftChoosed.
	/// </summary>
	void UserTappedItem(Gift gift, Button button, GameObject rotatingIcon) {
		button.gameObject.SetActive(false);
		rotatingIcon.SetActive(true);
		Zomon.Instance.GiftChoosed(gift);
	}

	public void UserTappedClaimAll() {
		// Walks every stored cell, section titles included; a cell lacking either child is left
		// untouched.
		foreach (var item in contentsByUID.Values) {
			var button = item.Find("Claim Button");
			var icon = item.Find("Rotating Icon");
			if (button != null && icon != null) {
				button.gameObject.SetActive(false);
				icon.gameObject.SetActive(true);
			}
		}
		Zomon.Instance.GiftsClaimAll();
	}
	
	void LateUpdate() {
		if (contentsDirty) {
			contentsDirty = false;
			HideObjectsOutOfView();
		}
	}
	
	public void HideObjectsOutOfView() {
		Vector2 contentsPosition = contents.GetComponent<RectTransform>().anchoredPosition;
		float height = contents.parent.GetComponent<RectTransform>().rect.height;
		var layout = contents.GetComponent<VerticalLayoutGroup>();
		List<Transform> cells = new List<Transform>(contents.childCount);
		for (int i = 0; i < contents.childCount; i++) {
			cells.Add(contents.GetChild(i));
		}
		// Sorting by sibling index puts the rows in the order the vertical layout places them.
		cells.Sort((Transform a, Transform b) => a.GetSiblingIndex() - b.GetSiblingIndex());
		// Starts 30 units down for the first row; each row then adds its height plus the layout
		// spacing.
		float currentY = 30;
		int nameIndex = 0;
		foreach (var item in cells) {
			float cellHeight = item.GetComponent<RectTransform>().rect.height + layout.spacing;
			// Rows are renamed with their position, replacing the uid name given when they were
			// built.
			item.name = "Cell "+(nameIndex++)+": "+item.transform.GetSiblingIndex();
			if (!item.gameObject.activeSelf) {
				// Skip this one. We'll check later when it becomes active.
				continue;
			}
			// A row is visible when it overlaps the window from anchoredPosition.y to that plus
			// the parent's height. Example with 250-high rows, spacing 10, a 1000-high window and
			// a scroll of 500: the first row spans 30 to 290 and is hidden, the second spans 290
			// to 550 and is shown, and any row starting at 1500 or later is hidden.
			bool active = (currentY + cellHeight > contentsPosition.y && currentY < contentsPosition.y + height);
			currentY += cellHeight;
			// Only the prefab copy inside the wrapper is toggled, and only when its state has to
			// change.
			if (item.childCount > 0) {
				GameObject child = item.GetChild(0).gameObject;
				if (child.activeSelf != active) {
					child.SetActive(active);
				}
			}
		}
	}
}
