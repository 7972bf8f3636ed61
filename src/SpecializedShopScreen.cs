/*
 * Shows one of three shops (coliseum, PvP, black market) as a grid of purchasable goodies, with a
 * title bar that holds a coin balance and a countdown to the shop's reset or expiry. Setting type
 * picks the goodie list and marks the screen dirty. OnEnable configures the title bar and calls
 * UpdateContents, which builds one cell per acquirable goodie or reuses cached cells. LateUpdate
 * then culls rows outside the scroll viewport over two frames. Update ticks the countdowns once
 * per second and raises each expiry dialog once. Clicks go through UserClickedGoodie, which checks
 * expiry and balance before handing the goodie to Zomon.Instance.ShopGoodieChoosed.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpecializedShopScreen : MonoBehaviour
{
	/// <summary>
	/// NONE is only the starting value; the setter assigns no goodie list for it, so UpdateContents
	/// needs a real type to have been set at least once.
	/// </summary>
	public enum Type
	{
		NONE,
		COLISEUM,
		PVP,
		BLACK_MARKET
	};

	public Transform contents;
	public GameObject prefab;
	public GameObject runePopup;
	public Color disabledColor = Color.red;

	public RectTransform titleBar;
	RectTransform coinBalance;
	RectTransform titleBlackMarket;
	UnityEngine.UI.Text blackMarketText;
	UnityEngine.UI.Text blackMarketTime;
	UnityEngine.UI.Button blackMarketButton;
	UnityEngine.UI.Text blackMarketButtonCost;
	RectTransform titleShopPanel;
	UnityEngine.UI.Text shopPanelText;
	UnityEngine.UI.Text shopPanelTime;

	Type m_Type = Type.NONE;
	/// <summary>
	/// Each assignment to a real type fetches that shop's list again, but only a change of type
	/// marks the screen dirty; assigning NONE keeps the previous list.
	/// </summary>
	public Type type {
		get { return m_Type; }
		set {
			var oldType = m_Type;
			m_Type = value;
			switch (m_Type) {
				case Type.COLISEUM:
					goodies = Goodie.ForUIColiseumShopAsList;
					break;
				case Type.PVP:
					goodies = Goodie.ForUIPvpShopAsList;
					break;
				case Type.BLACK_MARKET:
					goodies = Goodie.ForUIBlackMarketShopAsList;
					break;

			}

			if (m_Type != oldType) {
				Dirty = true;
			}
		}
	}
	/// <summary>
	/// Keys are the uid strings built in UpdateContents; values are the instantiated product
	/// transforms, whose parent is the wrapper cell in the grid.
	/// </summary>
	Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform> ();
	/// <summary>
	/// Starts true so the first UpdateContents always does a full rebuild.
	/// </summary>
	bool dirty = true;
	public bool Dirty {
		get { return dirty; }
		set {
			// A false-to-true change while the screen is visible rebuilds at once, and
			// UpdateContents clears the flag itself. Otherwise the value is only stored, so the
			// next UpdateContents, for example from OnEnable, picks it up.
			if (!dirty && value && GetComponent<AutoHide> ().IsVisibleInHierarchy ()) {
				UpdateContents ();
			} else {
				dirty = value;
			}
		}
	}

	/// <summary>
	/// Set just before handing a goodie to the purchase flow; purchaseCompleted reads it and clears
	/// it.
	/// </summary>
	Goodie goodieBeingPurchased = null;
	List<Goodie> goodies;

	float timeSinceLastUpdate = 0;
	/// <summary>
	/// contentsDirty marks the frame after UpdateContents; secondDirtyFrame carries the LateUpdate
	/// sequence into the following frame.
	/// </summary>
	bool contentsDirty = false;
	bool secondDirtyFrame = false;

	/// <summary>
	/// Title bar children are found by fixed path names, so renaming one in the hierarchy makes its
	/// Find return null and GetComponent throw.
	/// </summary>
	void Awake ()
	{
		coinBalance = titleBar.Find ("Coins").GetComponent<RectTransform> ();
		titleBlackMarket = titleBar.Find ("Black Market Panel").GetComponent<RectTransform> ();
		blackMarketText = titleBlackMarket.Find ("Text").GetComponent<UnityEngine.UI.Text> ();
		blackMarketTime = titleBlackMarket.Find ("Time").GetComponent<UnityEngine.UI.Text> ();
		blackMarketButton = titleBlackMarket.Find ("Button").GetComponent<UnityEngine.UI.Button> ();
		blackMarketButtonCost = titleBlackMarket.Find ("Button/Cost").GetComponent<UnityEngine.UI.Text> ();
		blackMarketButton.onClick.AddListener (() => {
			RefillBlackMarketPressed ();
		});

		titleShopPanel = titleBar.Find ("Shop Panel").GetComponent<RectTransform> ();
		shopPanelText = titleShopPanel.Find ("Text").GetComponent<UnityEngine.UI.Text> ();
		shopPanelTime = titleShopPanel.Find ("Time").GetComponent<UnityEngine.UI.Text> ();

		prefab.SetActive (false);
	}

	/// <summary>
	/// The coin balance is hidden first and shown only for coliseum and PvP. NONE leaves both
	/// panels as they were. type must already be set, since both the switch and UpdateContents
	/// depend on it.
	/// </summary>
	void OnEnable ()
	{
		Player.OnBalanceUpdated += HandleOnBalanceUpdated;
		coinBalance.gameObject.SetActive (false);

		switch (type) {
			case Type.COLISEUM:
					coinBalance.Find("Icon").gameObject.GetComponent<UnityEngine.UI.Image>().sprite = RewardsListBuilder.CoinSprite(Goodie.GoodieCurrency.COLISEUM_COINS);
					coinBalance.Find("Label").gameObject.GetComponent<UnityEngine.UI.Text>().text = string.Format("{0:n0}", Player.ColiseumCoins);
					coinBalance.gameObject.SetActive(true);

					titleBlackMarket.gameObject.SetActive(false);
					titleShopPanel.gameObject.SetActive(true);
					break;
			case Type.PVP:
					coinBalance.Find("Icon").gameObject.GetComponent<UnityEngine.UI.Image>().sprite = RewardsListBuilder.CoinSprite(Goodie.GoodieCurrency.PVP_COINS);
					coinBalance.Find("Label").gameObject.GetComponent<UnityEngine.UI.Text>().text = string.Format("{0:n0}", Player.PVPCoins);
					coinBalance.gameObject.SetActive(true);

					titleBlackMarket.gameObject.SetActive(false);
					titleShopPanel.gameObject.SetActive(true);
					break;
			case Type.BLACK_MARKET:
					titleBlackMarket.gameObject.SetActive(true);
					titleShopPanel.gameObject.SetActive(false);
					break;
		}

		UpdateContents ();
	}

	void OnDisable ()
	{
		// Mirrors the subscription in OnEnable, so a disabled screen no longer gets balance
		// events.
		Player.OnBalanceUpdated -= HandleOnBalanceUpdated;

		HideRuneInfo ();
	}

	/// <summary>
	/// Writes newAmount for either shop currency while the balance label is shown; any other
	/// currency leaves the label unchanged.
	/// </summary>
	void HandleOnBalanceUpdated (Goodie.GoodieCurrency currency, int newAmount)
	{
		if (coinBalance.gameObject.activeSelf) {
			if (currency == Goodie.GoodieCurrency.COLISEUM_COINS || currency == Goodie.GoodieCurrency.PVP_COINS) {
				coinBalance.Find ("Label").gameObject.GetComponent<UnityEngine.UI.Text> ().text = string.Format ("{0:n0}", newAmount);
			}
		}
	}

	void Update ()
	{
		timeSinceLastUpdate += Time.deltaTime;
		// Subtracting the whole seconds keeps the fraction. A total of 1.3 s leaves 0.3, and a 2.7
		// s hitch still gives one tick and leaves 0.7.
		if (timeSinceLastUpdate > 1) {
			UpdateBlackMarketTime ();
			UpdateColiseumShopTime ();
			UpdatePvpShopTime ();
			timeSinceLastUpdate -= Mathf.Floor (timeSinceLastUpdate);
		}
	}

	/// <summary>
	/// With rebuild false, cached cells are reused and only the "You have" text is refreshed. A
	/// pending dirty flag forces a full rebuild either way.
	/// </summary>
	public void UpdateContents (bool rebuild = true)
	{
		Debug.Log ("SpecializedShopScreen UpdateContents (rebuild=" + rebuild + ")");

		if (dirty) {
			rebuild = true;
			dirty = false;
		}

		int start = System.Environment.TickCount;

		if (rebuild) {
			Debug.Log ("Destroying Specialized shop contents (" + contents.childCount + ")");
			// Destroy takes effect at the end of the frame, so childCount and the indices stay
			// stable while this loop runs.
			for (int childIndex = 0; childIndex < contents.childCount; childIndex++) {
				if (contents.GetChild (childIndex).gameObject.name != runePopup.name) {
					Debug.Log ("Destroying " + contents.GetChild (childIndex).name);
					Destroy (contents.GetChild (childIndex).gameObject);
				}
			}
			contentsByUID.Clear ();
			// Hidden on rebuild because the cell it was placed next to is being destroyed.
			runePopup.gameObject.SetActive (false);
		}

		if (type == Type.BLACK_MARKET) {
			UpdateBlackMarketLabels ();
		}
		if (type == Type.COLISEUM) {
			UpdateColiseumShopLabels ();
		}
		if (type == Type.PVP) {
			UpdatePvpShopLabels ();
		}

		foreach (var cont in goodies) {

			// A skipped goodie gets no new cell, but on a non-rebuild pass any cell already cached
			// for it stays in the grid.
			if (!cont.canAcquire ("store")) {
				continue;
			}

			Goodie goodie = cont; // value used on closure

			Transform productTransform = null;
			Transform rootTransform = null;

			// For example code "x1" and name "Gem" give "UID:x1: Gem". Two goodies with the same
			// code and name share a key, and the later one replaces the map entry.
			string uid = "UID:" + goodie.code + ": " + goodie.name;
			if (contentsByUID.TryGetValue (uid, out productTransform)) {
				rootTransform = productTransform.parent;
			}
			GameObject container;
			// The cast makes this Unity's null check, so a cached transform that has since been
			// destroyed also counts as missing and is rebuilt.
			if (rebuild || (productTransform as Object) == null) {

				// The always-active wrapper keeps the cell's grid slot while HideObjectsOutOfView
				// turns the product inside it on or off.
				rootTransform = new GameObject ().AddComponent<RectTransform> ();
				rootTransform.gameObject.SetActive (true);
				rootTransform.name = uid;
				rootTransform.SetParent (contents, false);

				container = Instantiate (prefab);
				// The product starts inactive; HideObjectsOutOfView activates only the ones in
				// visible rows.
				container.SetActive (false);
				productTransform = container.transform;

				productTransform.SetParent (rootTransform, false);
				productTransform.GetComponent<RectTransform> ().anchoredPosition = Vector2.zero;

				productTransform.Find ("Product Name").GetComponent<UnityEngine.UI.Text> ().text = goodie.name;
				var amount = productTransform.Find ("Amount").GetComponent<UnityEngine.UI.Text> ();
				amount.text = string.Format ("x{0:n0}", goodie.amount);

				var button = productTransform.Find ("Purchase Button");
				button.Find ("Cost").GetComponent<UnityEngine.UI.Text> ().text = string.Format ("{0:n0}", goodie.price);
				var butt = button.gameObject.GetComponent<UnityEngine.UI.Button> ();
				butt.onClick.AddListener (delegate {
					UserClickedGoodie (goodie);
				});

				var coin = button.Find ("Coin").gameObject;
				coin.SetActive (true);
				// Coliseum and PvP coins get the red background, hard coins the green one. Any
				// other currency hides the coin icon and leaves both backgrounds as in the prefab.
				switch (goodie.currency) {
					case (Goodie.GoodieCurrency.COLISEUM_COINS):
						coin.GetComponent<UnityEngine.UI.Image>().sprite = RewardsListBuilder.CoinSprite(Goodie.GoodieCurrency.COLISEUM_COINS);
						button.Find ("Bg Red").gameObject.SetActive (true);
						button.Find ("Bg Green").gameObject.SetActive (false);
						break;
					case (Goodie.GoodieCurrency.PVP_COINS):
						coin.GetComponent<UnityEngine.UI.Image>().sprite = RewardsListBuilder.CoinSprite(Goodie.GoodieCurrency.PVP_COINS);
						button.Find ("Bg Red").gameObject.SetActive (true);
						button.Find ("Bg Green").gameObject.SetActive (false);
						break;
					case (Goodie.GoodieCurrency.HARD_COINS):
						coin.GetComponent<UnityEngine.UI.Image>().sprite = RewardsListBuilder.CoinSprite(Goodie.GoodieCurrency.HARD_COINS);
						button.Find ("Bg Red").gameObject.SetActive (false);
						button.Find ("Bg Green").gameObject.SetActive (true);
						break;
					default:
						coin.SetActive (false);
						break;
				}

				var banner = productTransform.Find ("Product Banner");
				var creatureSlot = productTransform.Find ("Creature Slot");
				var runeSlot = productTransform.Find ("Rune Slot");
				var itemSlot = productTransform.Find ("Item Slot");
				// One slot is shown per goodie kind: creature, rune, item, or a banner image. A
				// lookup miss leaves that kind's slot in its prefab state.
				if (goodie.IsCreature ()) {
					banner.gameObject.SetActive (false);
					runeSlot.gameObject.SetActive (false);
					itemSlot.gameObject.SetActive (false);
					var creatureIdString = goodie.ItemIdOrAmount ();
					if (creatureIdString != null) {
						// Convert.ToInt32 throws FormatException if the id string is not numeric.
						var creatureId = System.Convert.ToInt32 (creatureIdString);
						Creature creature;
						if (Creature.byId.TryGetValue (creatureId, out creature)) {
							creatureSlot.gameObject.SetActive (true);
							CreatureIconBuilder.Update (creatureSlot.gameObject, creature);
							var holdButton = creatureSlot.GetComponent<HoldButton> ();
							if (holdButton != null) {
								// A long press on the icon opens the creature viewer.
								holdButton.onHold += () => {
									Zomon.Instance.ShowCreatureViewer (creature, false);
								};
							}
						}
					}
				} else if (goodie.IsRune ()) {
					banner.gameObject.SetActive (false);
					creatureSlot.gameObject.SetActive (false);
					itemSlot.gameObject.SetActive (false);
					var runeIdString = goodie.ItemIdOrAmount ();
					if (runeIdString != null) {
						var runeId = System.Convert.ToInt32 (runeIdString);
						Rune rune;
						if (Rune.byId.TryGetValue (runeId, out rune)) {
							runeSlot.gameObject.SetActive (true);
							RuneIconBuilder.UpdateWithNoCount (runeSlot.gameObject, rune);
							// Captures the wrapper so the popup can be placed from the wrapper's
							// sibling index.
							var rootRef = rootTransform;
							runeSlot.GetComponent<UnityEngine.UI.Button>().onClick.AddListener (() => {
								ShowRuneInfo (rootRef, rune);
							});
						}
					}
				} else if (goodie.IsItem ()) {
					banner.gameObject.SetActive (false);
					creatureSlot.gameObject.SetActive (false);
					runeSlot.gameObject.SetActive (false);
					var itemCode = goodie.ItemIdOrAmount ();
					Item item;
					if (Item.byCode.TryGetValue (itemCode, out item)) {
						itemSlot.gameObject.SetActive (true);
						ItemIconBuilder.Update (itemSlot.gameObject, item);
					}
				} else {
					banner.gameObject.SetActive (true);
					creatureSlot.gameObject.SetActive (false);
					runeSlot.gameObject.SetActive (false);
					itemSlot.gameObject.SetActive (false);
					var bannerImage = productTransform.Find ("Product Banner").GetComponent<UnityEngine.UI.Image> ();
					// If the banner is missing or its sprite is not found, an error is logged and
					// the prefab's image stays.
					if (goodie.banner != null) {
						bannerImage.sprite = SpriteLibrary.GetSprite ("goodies", goodie.banner);
						if (bannerImage.sprite == null) {
							Debug.LogError ("Goodie banner goodies/" + goodie.banner + " (" + goodie.name + ") not found");
						}
					} else {
						Debug.LogError ("Don't know how to show " + goodie.code + " (" + goodie.name + ")");
					}
				}

				// Passing true also reaches inactive children. Clearing each transition stops
				// selection tinting from overriding disabledColor, which is then applied to every
				// Image.
				if (goodie.showDisabled) {
					button.GetComponent<UnityEngine.UI.Button> ().interactable = false;
					var selectables = productTransform.gameObject.GetComponentsInChildren<UnityEngine.UI.Selectable> (true);
					foreach (var selectable in selectables) {
						selectable.interactable = false;
						selectable.transition = UnityEngine.UI.Selectable.Transition.None;
					}

					var graphics = productTransform.gameObject.GetComponentsInChildren<UnityEngine.UI.Image> (true);
					foreach (var graphic in graphics) {
						graphic.color = disabledColor;
					}
				}

				// The product transform is stored, not the wrapper; the wrapper is found again
				// through parent.
				contentsByUID [uid] = productTransform;
			}

			// Runs on every call, cached or not, so owned counts stay current after a purchase.
			var youHave = goodie.GetUsage ();
			if (youHave != null) {
				productTransform.Find ("You have").gameObject.SetActive (true);
				productTransform.Find ("You have/Text").GetComponent<UnityEngine.UI.Text> ().text = string.Format ("you have {0}", youHave);
			} else {
				productTransform.Find ("You have").gameObject.SetActive (false);
			}
		}

		if (System.Environment.TickCount - start > 100) {
			Debug.Log ("SpecializedShopScreen updated in " + (System.Environment.TickCount - start) + " ms");
		}

		// Keeps the popup drawn above every cell, including cells added in this pass.
		runePopup.transform.SetAsLastSibling ();
		// Makes LateUpdate run the culling pass once layout has been applied.
		contentsDirty = true;
	}

	void UpdateBlackMarketLabels ()
	{
		if (Player.SpecialShop.refreshWhenItemsExpire) {
			blackMarketText.text = "Shop updates in:";
		} else {
			blackMarketText.text = "Market closes in:";
		}

		// The refill button's state comes only from the server flag; the balance check happens
		// when it is pressed.
		blackMarketButton.interactable = Player.SpecialShop.refillEnabled;
		blackMarketButtonCost.text = string.Format ("{0} Refill", Player.SpecialShop.refillPrice);

		UpdateBlackMarketTime ();
	}

	/// <summary>
	/// TimeSpan.Hours drops whole days, so 26 h 5 min 3 s shows as "2:05:03". Once the time is
	/// past, the display stays at 0:00:00. The shopExpired flag lives on Player, so the dialog
	/// appears once and not on every later tick.
	/// </summary>
	void UpdateBlackMarketTime ()
	{
		if (type != Type.BLACK_MARKET) {
			return;
		}
		var remaining = Player.SpecialShop.itemsExpireTime - System.DateTime.Now;
		var hours = remaining.Hours;
		var minutes = remaining.Minutes;
		var seconds = remaining.Seconds;
		if (remaining.TotalSeconds < 0) {
			hours = minutes = seconds = 0;
			if (!Player.SpecialShop.shopExpired) {
				Player.SpecialShop.shopExpired = true;
				ShowBlackMarketExpiredDialog ();
			}
		}
		blackMarketTime.text = string.Format ("{0:D1}:{1:D2}:{2:D2}", hours, minutes, seconds);
	}

	void UpdateColiseumShopLabels ()
	{
		shopPanelText.text = "Shop updates in:";

		UpdateColiseumShopTime ();
	}

	void UpdatePvpShopLabels ()
	{
		// Same label text as the coliseum shop; only the timer source differs.
		shopPanelText.text = "Shop updates in:";

		UpdatePvpShopTime ();
	}

	/// <summary>
	/// Follows the black market countdown, using the coliseum reset date and expiry flag.
	/// </summary>
	void UpdateColiseumShopTime ()
	{
		if (type != Type.COLISEUM) {
			return;
		}
		var remaining = Player.coliseumShopResetDate - System.DateTime.Now;
		var hours = remaining.Hours;
		var minutes = remaining.Minutes;
		var seconds = remaining.Seconds;
		if (remaining.TotalSeconds < 0) {
			hours = minutes = seconds = 0;
			if (!Player.coliseumShopExpired) {
				Player.coliseumShopExpired = true;
				ShowColiseumShopExpiredDialog ();
			}
		}
		shopPanelTime.text = string.Format ("{0:D1}:{1:D2}:{2:D2}", hours, minutes, seconds);
	}

	/// <summary>
	/// Follows the black market countdown, using the PvP reset date and expiry flag.
	/// </summary>
	void UpdatePvpShopTime ()
	{
		if (type != Type.PVP) {
			return;
		}
		var remaining = Player.pvpShopResetDate - System.DateTime.Now;
		var hours = remaining.Hours;
		var minutes = remaining.Minutes;
		var seconds = remaining.Seconds;
		if (remaining.TotalSeconds < 0) {
			hours = minutes = seconds = 0;
			if (!Player.pvpShopExpired) {
				Player.pvpShopExpired = true;
				ShowPvpShopExpiredDialog ();
			}
		}
		shopPanelTime.text = string.Format ("{0:D1}:{1:D2}:{2:D2}", hours, minutes, seconds);
	}

	void RefillBlackMarket ()
	{
		Message message = new PurchaseSpecialShopRefill ();
		message.MessageFailed += delegate(string error) {
			// "action_not_allowed" becomes a closed-market message; every other error code gets
			// the generic retry text.
			switch (error) {
				case "action_not_allowed":
					error = "Black Market is closed";
					break;
				default:
					error = "Try again later please";
					break;
			}
			Zomon.Popup.ShowMessageDialog ("Error", error);
			return true;
		};
		// On success, Dirty rebuilds at once if the screen is visible, so refilled stock appears
		// in place.
		message.MessageSent += delegate {
			Dirty = true;
			UpdateBlackMarketLabels ();
		};
		message.Send ();
	}

	/// <summary>
	/// Fetches the black market again and redraws it the same way a refill does.
	/// </summary>
	void ReloadBlackMarket ()
	{
		Message message = new GetSpecialShop ();
		message.MessageSent += delegate {
			Dirty = true;
			UpdateBlackMarketLabels ();
		};
		message.Send ();
	}

	/// <summary>
	/// The dialog depends on refreshWhenItemsExpire: either reload the market or leave for the
	/// ZOMONS screen. Either action runs only after the popup has finished hiding.
	/// </summary>
	void ShowBlackMarketExpiredDialog ()
	{
		if (Player.SpecialShop.refreshWhenItemsExpire) {
			Popup.MessageDialog dialog = new Popup.MessageDialog ("Black Market updated", "There are new items available in Black Market, refresh to see what's new.", "Refresh", null, null);
			dialog.left += () => {
				Zomon.Popup.Hide (delegate {
					ReloadBlackMarket ();
				});
			};
			Zomon.Popup.ShowDialog (dialog, true);
		} else {
			Popup.MessageDialog dialog = new Popup.MessageDialog ("Black Market is closed", "Keep playing until Black Market reappears.", "Exit", null, null);
			dialog.left += () => {
				Zomon.Popup.Hide (delegate {
					Zomon.Instance.ShowScreen (Zomon.Screen.ZOMONS, null);
				});
			};
			Zomon.Popup.ShowDialog (dialog, true);
		}
	}

	void ShowColiseumShopExpiredDialog ()
	{
		Popup.MessageDialog dialog = new Popup.MessageDialog ("Coliseum shop is being updated", "Come back later to find new contents.", "Exit", null, null);
		dialog.left += () => {
			Zomon.Popup.Hide (delegate {
				Zomon.Instance.ShowScreen (Zomon.Screen.ZOMONS, null);
			});
		};
		Zomon.Popup.ShowDialog (dialog, true);
	}

	void ShowPvpShopExpiredDialog ()
	{
		Popup.MessageDialog dialog = new Popup.MessageDialog ("League shop is being updated", "Come back later to find new contents.", "Exit", null, null);
		dialog.left += () => {
			Zomon.Popup.Hide (delegate {
				Zomon.Instance.ShowScreen (Zomon.Screen.ZOMONS, null);
			});
		};
		Zomon.Popup.ShowDialog (dialog, true);
	}

	void RefillBlackMarketPressed ()
	{
		if (Player.SpecialShop.shopExpired) {
			ShowBlackMarketExpiredDialog ();
			return;
		}

		var cost = Player.SpecialShop.refillPrice;
		// For example, a cost of 50 with 30 hard coins passes a shortfall of 20 to the popup.
		if (Player.HardCoins >= cost) {
			string message = string.Format ("Refills stock of sold out items in the Black Market.\n\nRefill for {0:n0} {1}?", cost, Goodie.HumanCoin (cost, Goodie.GoodieCurrency.HARD_COINS));
			Zomon.Popup.ShowConfirmDialog ("Refill Black Market", message, RefillBlackMarket, null, "Yes");
		} else {
			Zomon.Popup.NotEnoughHardCoins (cost - Player.HardCoins);
		}
	}

	/// <summary>
	/// The current shop's expiry check comes first, so an expired shop never reaches purchase.
	/// "name_change" skips every price check. The remaining checks test only the goodie's own
	/// currency, and only hard coins report the shortfall.
	/// </summary>
	void UserClickedGoodie (Goodie goodie)
	{
		if (type == Type.BLACK_MARKET && Player.SpecialShop.shopExpired) {
			ShowBlackMarketExpiredDialog ();
			return;
		}
		if (type == Type.COLISEUM && Player.coliseumShopExpired) {
			ShowColiseumShopExpiredDialog ();
			return;
		}
		if (type == Type.PVP && Player.pvpShopExpired) {
			ShowPvpShopExpiredDialog ();
			return;
		}
		HideRuneInfo ();
		if (goodie.code.Equals ("name_change")) {
			Zomon.Popup.ShowChangeNameDialog ();
		} else if (goodie.currency == Goodie.GoodieCurrency.HARD_COINS && Player.HardCoins < goodie.price) {
			Zomon.Popup.NotEnoughHardCoins (goodie.price - Player.HardCoins);
		} else if (goodie.currency == Goodie.GoodieCurrency.SOFT_COINS && Player.SoftCoins < goodie.price) {
			Zomon.Popup.NotEnoughSoftCoins ();
		} else if (goodie.currency == Goodie.GoodieCurrency.PVP_COINS && Player.PVPCoins < goodie.price) {
			Zomon.Popup.NotEnoughPVPCoins ();
		} else if (goodie.currency == Goodie.GoodieCurrency.COLISEUM_COINS && Player.ColiseumCoins < goodie.price) {
			Zomon.Popup.NotEnoughColiseumCoins ();
		} else {
			goodieBeingPurchased = goodie;
			Zomon.Instance.ShopGoodieChoosed (goodie, purchaseCompleted);
		}
	}

	void purchaseCompleted ()
	{
		// Reads goodieBeingPurchased, so this callback expects a goodie to have been stored by
		// UserClickedGoodie.
		if (goodieBeingPurchased.specialShopItemId != -1) {
			// It is in a special shopping screen
			Dirty = true;
		}
		// Purchase can have changed inventory contents, player stats, anything...
		goodieBeingPurchased = null;
	}

	/// <summary>
	/// In the frame UpdateContents ran, cells are culled and the grid layout is then switched off.
	/// In the next frame the layout is switched on again and the cull repeats. Checking
	/// secondDirtyFrame before contentsDirty pushes the re-enable into the following frame.
	/// </summary>
	void LateUpdate ()
	{
		if (secondDirtyFrame) {
			contents.GetComponent<UnityEngine.UI.GridLayoutGroup> ().enabled = true;
			HideObjectsOutOfView ();
			secondDirtyFrame = false;
		}
		if (contentsDirty) {
			contentsDirty = false;
			HideObjectsOutOfView ();
			contents.GetComponent<UnityEngine.UI.GridLayoutGroup> ().enabled = false;
			secondDirtyFrame = true;
		}
	}

	/// <summary>
	/// Rows are inferred by counting active cells against constraintCount; layout padding is not
	/// included. With constraint 3 and cellSize.y 250 plus spacing 25, rowHeight is 275. The fourth
	/// active cell starts the row at offset 275, which is visible for content offset 0 and a
	/// viewport of 500, while the row at 550 is hidden.
	/// </summary>
	public void HideObjectsOutOfView ()
	{
		var contentOffset = contents.GetComponent<RectTransform> ().anchoredPosition;
		float viewportHeight = contents.parent.GetComponent<RectTransform> ().rect.height;
		var layout = contents.GetComponent<UnityEngine.UI.GridLayoutGroup> ();

		var children = new List<Transform> (contents.childCount);

		for (int i = 0; i < contents.childCount; i++) {
			// The popup is excluded by name, so its name must differ from every generated cell
			// name.
			if (contents.GetChild (i).name != runePopup.name) {
				children.Add (contents.GetChild (i));
			}
		}

		// Paranoid mode, sort them by index and no depend on the way transforms are returned
		children.Sort ((a, b) => a.GetSiblingIndex () - b.GetSiblingIndex ());

		int constraint = layout.constraintCount;
		var rowHeight = layout.cellSize.y + layout.spacing.y;

		int count = 0;
		float lastRowOffset = 0;

		int cellIndex = 0;
		foreach (var child in children) {
			// This overwrites the uid names given to the wrappers at creation; contentsByUID is
			// keyed separately and is unaffected.
			child.name = "Cell " + (cellIndex++) + ": " + child.transform.GetSiblingIndex ();

			// Inactive wrappers take no grid slot, so they are also left out of the row count.
			if (!child.gameObject.activeSelf) {
				continue;
			}
			// The child is in the next row
			if (count++ == constraint) {
				// Restarts at 1 because the current child is the first cell of the new row.
				count = 1;
				lastRowOffset += rowHeight;
			}

			// Rows are sorted, this row is top and bottom, if it is out of the viewport, no
			// child in this row will be visible
			var rowVisible = (lastRowOffset + rowHeight > contentOffset.y) && (lastRowOffset < contentOffset.y + viewportHeight);

			// We disable the object in the scroll rect
			if (child.childCount > 0) {
				// The product is the wrapper's first child. SetActive is called only when
				// visibility changes, so cells already in the right state are left alone.
				var productGameObject = child.GetChild (0).gameObject;
				if (productGameObject.activeSelf != rowVisible) {
					productGameObject.SetActive (rowVisible);
				}
			}
		}
	}

	/// <summary>
	/// Id of the rune whose stats the popup shows, or -1 when none is shown.
	/// </summary>
	int runePopupId = -1;

	void HideRuneInfo ()
	{
		runePopup.GetComponent<AutoHide> ().Hide ();
		runePopupId = -1;
	}

	void ShowRuneInfo (Transform parent, Rune rune)
	{
		runePopup.transform.SetAsLastSibling ();
		// For example, a wrapper at sibling index 2 gives 2 * -275 - 144 = -694; x is always 366.
		float offset = parent.GetSiblingIndex () * -275 - 144;
		Debug.Log ("Showing runePopup at offset " + offset);
		// Tapping the shown rune again hides the popup. Tapping another rune hides it and then
		// calls this method again from the hide callback, when the popup is no longer visible, to
		// show the new rune.
		if (runePopup.GetComponent<AutoHide> ().IsVisible ()) {
			if (runePopupId == rune.id) {
				HideRuneInfo ();
				return;
			} else {
				runePopup.GetComponent<AutoHide> ().Hide (delegate {
					ShowRuneInfo (parent, rune);
				});
			}
		} else {
			runePopupId = rune.id;
			runePopup.GetComponent<RectTransform> ().anchoredPosition = new Vector2 (366, offset);
			runePopup.SetActive (true);
			runePopup.transform.Find ("Stat1").GetComponent<UnityEngine.UI.Text> ().text = rune.GetPrimaryStatName ();
			runePopup.transform.Find ("Stat2").GetComponent<UnityEngine.UI.Text> ().text = rune.GetSecondaryStatName ();
			runePopup.transform.Find ("Value1").GetComponent<UnityEngine.UI.Text> ().text = rune.GetPrimaryStatValue ();
			runePopup.transform.Find ("Value2").GetComponent<UnityEngine.UI.Text> ().text = rune.GetSecondaryStatValue ();
			runePopup.GetComponent<AutoHide> ().Show ();
		}
	}
}
