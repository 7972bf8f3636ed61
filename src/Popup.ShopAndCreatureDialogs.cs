/*
 * Defines several nested popup dialogs that fill Unity UI objects found by child path. They cover
 * a quantity purchase with a slider, audio and notification settings, a loading placeholder that
 * fetches a remote dialog and then swaps to it, a jewel shop listing store products for in-app
 * purchase, a creature stat sheet, a rune engraving confirmation, and the setup for a capture
 * dialog. Show fills the transform and caches any controls it needs; Update, where present, reads
 * controls back into state; button handlers send messages and hide the popup once the send
 * completes. BuyMultipleDialog and ConfirmEngraveDialog keep the shown transform in a field so
 * their button handlers can swap the buttons for a spinner.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Popup : PopupController {

	private partial class BuyMultipleDialog : Dialog {

		/// <summary>
		/// Picks the rune or creature panel, selects the currency icon and balance, and derives the
		/// largest affordable quantity. It then resets the slider and caches the transform for
		/// RightButtonPressed.
		/// </summary>
		public override void Show(Transform dialog) {
			//This logic is no longer within Goodie because rune goodies are special + you no longer buy them from API

			if (rune != null || goodie.IsRune()) {
				// A rune passed in by the caller is kept; otherwise it is resolved from the
				// goodie's item id. Either way, Update and RightButtonPressed later treat a
				// non-null rune as the rune case.
				if (rune == null) {
					//Find rune by item ID
					rune = Rune.byId[System.Convert.ToInt32(goodie.ItemIdOrAmount())];
				}

				dialog.Find("Rune").gameObject.SetActive(true);
				dialog.Find("Creature").gameObject.SetActive(false);

				RuneIconBuilder.Update(dialog.Find("Rune").gameObject, rune);

				dialog.Find("Rune/Stat 1").GetComponent<Text>().text = rune.GetPrimaryStatString();
				dialog.Find("Rune/Stat 2").GetComponent<Text>().text = rune.GetSecondaryStatString();

				dialog.Find("Rune/Label").GetComponent<Text>().text = rune.name;

			} else if (goodie.IsCreature()) {

				//Find creature by item ID
				Creature creature = Creature.byId[System.Convert.ToInt32(goodie.ItemIdOrAmount())];

				dialog.Find("Rune").gameObject.SetActive(false);
				dialog.Find("Creature").gameObject.SetActive(true);

				//Get outta dodge sign type
				dialog.Find("Creature/Count/F").gameObject.SetActive(creature.firstType == Creature.Type.FIRE);
				dialog.Find("Creature/Count/E").gameObject.SetActive(creature.firstType == Creature.Type.EARTH);
				dialog.Find("Creature/Count/W").gameObject.SetActive(creature.firstType == Creature.Type.WATER);
				dialog.Find("Creature/Count/A").gameObject.SetActive(creature.firstType == Creature.Type.AIR);
				dialog.Find("Creature/Count/D").gameObject.SetActive(creature.firstType == Creature.Type.DARKNESS);
				// Starts at 1 to match the slider's zero position, which Update maps to a count of
				// 1.
				dialog.Find("Creature/Count/Label").GetComponent<Text>().text = "1";

				dialog.Find("Creature/Label").GetComponent<Text>().text = creature.name;

				//Show icon
				CreatureIconBuilder.Update(dialog.Find("Creature").gameObject, creature);
			} else {
				// Only logs; execution continues, so max and the price label are still filled in
				// for the unsupported goodie.
				Debug.LogError("Unsupported goodie " + goodie.code + " for multiple item purchase!");
			}

			// Stays 0 for any currency outside the three cases, which makes max 0.
			int value = 0;

			switch (goodie.currency) {
				case Goodie.GoodieCurrency.HARD_COINS:
					dialog.Find("Buttons/2/Jewels").gameObject.SetActive(true);
					dialog.Find("Buttons/2/PvpCoins").gameObject.SetActive(false);
					dialog.Find("Buttons/2/PvpCoinsSilver").gameObject.SetActive(false);
					value = Player.HardCoins;
					break;
				case Goodie.GoodieCurrency.PVP_COINS:
					dialog.Find("Buttons/2/Jewels").gameObject.SetActive(false);
					dialog.Find("Buttons/2/PvpCoins").gameObject.SetActive(true);
					dialog.Find("Buttons/2/PvpCoinsSilver").gameObject.SetActive(false);
					value = Player.PVPCoins;
					break;
				case Goodie.GoodieCurrency.COLISEUM_COINS:
					dialog.Find("Buttons/2/Jewels").gameObject.SetActive(false);
					dialog.Find("Buttons/2/PvpCoins").gameObject.SetActive(false);
					dialog.Find("Buttons/2/PvpCoinsSilver").gameObject.SetActive(true);
					value = Player.ColiseumCoins;
					break;
			}

			// Integer division rounds down, e.g. 2,500 jewels at price 300 gives 8. The result is
			// capped at 999. A price of zero makes this line throw.
			max = value / goodie.price;
			if (max > 999) {
				max = 999;
			}

			dialog.Find("Max").GetComponent<Text>().text = string.Format("{0:n0}", max);

			dialog.Find("Buttons/2/Text").GetComponent<Text>().text = string.Format("{0:n0}", goodie.price);

			dialog.Find("Buttons/1").gameObject.SetActive(true);
			dialog.Find("Buttons/2").gameObject.SetActive(true);
			dialog.Find("Buttons/Rotating Icon").gameObject.SetActive(false);

			slider = dialog.Find("Slider").GetComponent<Slider>();
			// Reset on every Show so a reopened dialog starts again at a count of 1.
			slider.normalizedValue = 0f;

			this.dialog = dialog;
		}

		public override void Update(Transform dialog) {

			// Maps the slider onto 1..max. With max 8, 0 gives 1, 0.5 gives 5, and 1.0 gives 9,
			// which is clamped back to 8. With max 0 the count is clamped to 0.
			count = (int) (slider.normalizedValue * max) + 1;
			if (count > max) {
				count = max;
			}

			// A non-null rune means Show activated the rune panel, so its count label is the one
			// to update.
			if (rune != null) {
				dialog.Find("Rune/Count").GetComponent<Text>().text = count.ToString();
			} else {
				dialog.Find("Creature/Count/Label").GetComponent<Text>().text = count.ToString();
			}

			// Shows the running total, e.g. price 300 with count 5 shows 1,500.
			dialog.Find("Buttons/2/Text").GetComponent<Text>().text = string.Format("{0:n0}", goodie.price * count);

		}

		/// <summary>
		/// Hides both buttons and shows the spinner while the purchase message is in flight.
		/// </summary>
		public override bool RightButtonPressed() {
			dialog.Find("Buttons/1").gameObject.SetActive(false);
			dialog.Find("Buttons/2").gameObject.SetActive(false);
			dialog.Find("Buttons/Rotating Icon").gameObject.SetActive(true);

			PurchaseGoodie p;

			// Reference comparison with the shared rune goodie; when it matches, the purchase is
			// built from the chosen rune rather than the goodie.
			if (goodie == Goodie.RuneGoodie) {
				//Uses rune goodie but buys multiple runes
				p = PurchaseGoodie.RunePurchase(rune, null, count);
			} else {
				p = new PurchaseGoodie(goodie, null, count);
			}

			p.showConfirmationDialog = true;
			// Once the purchase message is sent, the popup is hidden and then the optional caller
			// callback runs.
			p.MessageSent += () => {
				Zomon.Popup.Hide();
				if (callback != null) {
					callback();
				}
			};
			p.Send();

			return true;
		}
	}

	private class SettingsDialog : Dialog {

		public SettingsDialog() {
			width = 950f;
			height = 1350f;
			objectName = "Settings";
		}

		/// <summary>
		/// Seeds the volume sliders from the stored settings so Update sees no change until the
		/// user moves them.
		/// </summary>
		public override void Show(Transform dialog) {
			dialog.Find("Layout/Volume Group/Sliders/Slider Music").GetComponent<Slider>().value = Settings.volumeMusic;
			dialog.Find("Layout/Volume Group/Sliders/Slider FX").GetComponent<Slider>().value = Settings.volumeFX;
		}

		/// <summary>
		/// Battle music plays while the dialog is open so the music slider can be heard; WasClosed
		/// switches back to menu music.
		/// </summary>
		public override void DidAppear (Transform dialog) {
			base.DidAppear(dialog);
			Zomon.AudioPlayer.PlayMusic(AudioPlayer.Music.BATTLE);
			dialog.Find("Layout/Notifications Group/Toggles/Toggle Button 1").GetComponent<ToggleButton>().on = Settings.localNotificationEnergyRefill;
			dialog.Find("Layout/Notifications Group/Toggles/Toggle Button 2").GetComponent<ToggleButton>().on = Settings.localNotificationPvPEnergyRefill;
			dialog.Find("Layout/Notifications Group/Toggles/Toggle Button 3").GetComponent<ToggleButton>().on = Settings.remoteNotificationInstantMessages;
			dialog.Find("Layout/Notifications Group/Toggles/Toggle Button 4").GetComponent<ToggleButton>().on = Settings.remoteNotificationAllyRequest;
			dialog.Find("Layout/Notifications Group/Toggles/Toggle Button 5").GetComponent<ToggleButton>().on = Settings.remoteNotificationSpecialEvents;
		}

		/// <summary>
		/// Reads both sliders back and writes a setting only when its value differs, so the
		/// Settings setters run only on real changes.
		/// </summary>
		public override void Update(Transform dialog) {
			float music = (float) dialog.Find("Layout/Volume Group/Sliders/Slider Music").GetComponent<Slider>().value;
			float fx = (float) dialog.Find("Layout/Volume Group/Sliders/Slider FX").GetComponent<Slider>().value;

			if (music != Settings.volumeMusic) {
				Settings.volumeMusic = music;
			}

			if (fx != Settings.volumeFX) {
				Settings.volumeFX = fx;

				// Plays a sample only when no effect is already playing, so dragging the slider
				// does not stack sounds. Integer Random.Range excludes its upper bound, so the
				// suffix is 1 to 3, naming Bull01 through Bull03.
				if (Zomon.AudioPlayer.PlayingFXCount() == 0) {
					Zomon.AudioPlayer.PlayBundleFX("Bull0" + Random.Range(1, 4), "zomons/pack-0");
				}
			}

		}

		public override bool ExtraButtonPressed() {
			// Opens the credits screen and returns false.
			Zomon.Instance.ShowScreen(Zomon.Screen.CREDITS);
			return false;
		}

		public override void WasClosed () {
			base.WasClosed();
			Zomon.AudioPlayer.PlayMusic(AudioPlayer.Music.MAIN_MENU);
		}

	}


	/// <summary>
	/// Stands in for a dialog whose data must be fetched. Show marks the load as shown, DidAppear
	/// starts the fetch, and targetDialogFetched replaces this dialog with the target.
	/// </summary>
	private class LoadPendingDialog : Dialog {

		public RemotelyFetchedDialog targetDialog;

		public Message.MessageSentHandler fetched;

		private RemotelyFetched remotelyFetched;

		public LoadPendingDialog (RemotelyFetchedDialog targetDialog, RemotelyFetched remotelyFetched) {
			objectName = remotelyFetched.loadingPopupObjectName;
			this.remotelyFetched = remotelyFetched;
			this.targetDialog = targetDialog;

			// Bound once in the constructor, so this field holds the same delegate instance for
			// the dialog's whole lifetime.
			fetched = targetDialogFetched;
		}

		public override void Show(Transform dialog) {
			remotelyFetched.loadShown = true;
			var textTransform = dialog.Find("Text");
			// Both the Text child and the loading text are optional; if either is missing, the
			// prefab's own text stays.
			if (textTransform != null && remotelyFetched.loadingText != null) {
				textTransform.GetComponent<Text>().text = remotelyFetched.loadingText;
			}
		}

		public override void DidAppear(Transform dialog) {
			base.DidAppear(dialog);
			Debug.Log("Reached DidAppear LoadPendingDialog");
			// The fetch starts only after this placeholder has fully appeared, so the swap in
			// targetDialogFetched cannot run before it.
			targetDialog.Fetch(this);
		}

		private void targetDialogFetched() {
			// The target is shown from the Hide callback, so it opens only after the placeholder
			// has gone.
			Zomon.Popup.Hide(() => {
				Zomon.Popup.ShowDialog(targetDialog);
			});
		}

	}

	private class JewelsShopDialog : Dialog, IPurchaseHandler {

		public Transform contents;
		public GameObject prefab;

		private System.Action purchaseCompletedHandler;
		private System.Action dismissHandler;
		/// <summary>
		/// Starts true so the first UpdateContents rebuilds even though Show passes false.
		/// </summary>
		private bool dirty = true;
		/// <summary>
		/// Maps "UID:" plus the store id to the product copy, letting a non-rebuild pass reuse
		/// existing entries.
		/// </summary>
		private Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();

		//StoreProductUID -> Remaining Time (ms)
		private static Dictionary<string, int> rt;

		/// <summary>
		/// The optional completion handler runs after a successful purchase. The optional dismiss
		/// handler is also added to the close event and passed on whenever the shop is reopened.
		/// </summary>
		public JewelsShopDialog(System.Action purchaseCompletedHandler = null, System.Action dismissHandler = null) {
			objectName = "JewelsShop";
			width = 900;
			height = 1550;

			this.purchaseCompletedHandler = purchaseCompletedHandler;
			this.dismissHandler = dismissHandler;

			if (dismissHandler != null) {
				close += dismissHandler;
			}
		}


		public override void Show(Transform dialog) {
			// The in-scene Product child is a template. It is deactivated and only its
			// instantiated copies are shown.
			prefab = dialog.Find("Product").gameObject;
			prefab.SetActive(false);

			contents = dialog.Find("Container");
			UpdateContents(false);
		}

		/// <summary>
		/// A rebuild destroys every child and clears the UID map. Otherwise, products already built
		/// are only reactivated and new ones are appended.
		/// </summary>
		public void UpdateContents(bool rebuild = true) {

			//Forces the dialog to rebuild if we were still waiting for data.
			if (dirty) {
				rebuild = true;
				dirty = false;
			}

			// TickCount is in milliseconds. The duration is logged only when it exceeds 100 ms.
			int start = System.Environment.TickCount;

			//Destroy all contents before rebuilding
			if (rebuild) {
				//Destroy everything
				int childCount = contents.childCount;
				// Unity's Destroy is deferred to the end of the frame, so the child count captured
				// above and the GetChild indices stay valid through the loop.
				for (int childIndex = 0; childIndex < childCount; childIndex++) {
					Destroy(contents.GetChild(childIndex).gameObject);
				}

				//Invalidate
				contentsByUID.Clear();
			}


			updateStoreProductContents(rebuild);

			int spent = System.Environment.TickCount - start;
			if (spent > 100) {
				Debug.Log("Shop updated in " + spent + " ms");
			}

		}

		private void updateStoreProductContents(bool rebuild) {
			foreach (StoreProduct current in StoreProduct.List) {

				//Create local copy
				StoreProduct storeProduct = current;


				Transform prefabCopy = null;
				Transform prefabCopyParent = null;
				// Falls back to the App Store id when there is no Google Play id. Products with
				// neither id share the key "UID:" and overwrite one another in the map.
				string uid = "UID:" + (current.googlePlayId ?? current.appstoreId);

				//Was this product already generated?
				if (contentsByUID.TryGetValue(uid, out prefabCopy)) {
					prefabCopyParent = prefabCopy.parent;
				}

				bool shouldShow = true;

				// Reused entries only have their wrapper activated; their title, price and enabled
				// flag are not refreshed here.
				if (!rebuild && prefabCopy != null) {
					//Update activation - show!
					if (prefabCopyParent.gameObject.activeSelf != shouldShow) {
						prefabCopyParent.gameObject.SetActive(shouldShow);
					}
				} else {
					//Build!
					var prefabCopyParentGameObject = new GameObject();
					prefabCopyParentGameObject.SetActive(shouldShow);
					prefabCopyParentGameObject.name = uid;
					prefabCopyParent = prefabCopyParentGameObject.AddComponent<RectTransform>();
					prefabCopyParent.SetParent(contents, false);

					var prefabCopyGameObject = Instantiate(prefab);
					prefabCopyGameObject.SetActive(true);
					prefabCopy = prefabCopyGameObject.transform;

					prefabCopy.SetParent(prefabCopyParent, false);
					prefabCopy.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

					prefabCopy.Find("Product Name").GetComponent<Text>().text = string.IsNullOrEmpty(current.displayTitle) ? "DEVICE REQUIRED!" : current.displayTitle;

					//Button text (price)
					var button = prefabCopy.Find("Purchase Button");

					// An empty display price disables the product, so a click shows the
					// device-required error instead of starting a purchase.
					if (string.IsNullOrEmpty(current.displayPrice)) {
						storeProduct.enabled = false;
						button.Find("Text").GetComponent<Text>().text = "???";
					} else {
						storeProduct.enabled = true;
						button.Find("Text").GetComponent<Text>().text = current.displayPrice;
					}
					// Only the jewels category gets the jewel icon, the amount and a click
					// listener; other categories get no purchase action.
					switch (current.category) {
						case "jewels":
							prefabCopy.Find("Jewel").gameObject.SetActive(true);
							prefabCopy.Find("Amount").GetComponent<Text>().text = string.Format("{0:n0}", current.amount);
							Button btb = button.GetComponent<Button>();
							// The lambda captures the per-iteration local, so each button buys its
							// own product.
							btb.onClick.AddListener(() => UserClickedStoreProduct(storeProduct));
							break;

						default:
							prefabCopy.Find("Jewel").gameObject.SetActive(false);
							break;
					}

					Image banner = prefabCopy.Find("Product Banner").GetComponent<Image>();
					banner.sprite = SpriteLibrary.GetSprite("store_products", current.banner);
					// A missing banner is logged but the entry is still registered.
					if (banner.sprite == null) {
						Debug.LogError("StoreProduct banner store_products/" + current.banner + " (" + current.product + ") not found");
					}

					contentsByUID[uid] = prefabCopy;
				}
			}
		}


		/// <summary>
		/// Starts a purchase only if purchases are allowed and the product has a price. Each error
		/// dialog reopens the shop with the same handlers when dismissed.
		/// </summary>
		void UserClickedStoreProduct(StoreProduct storeProduct) {
			//Prompts the user with the system's purchase dialog (Google Play / App Store)
			if (StoreProduct.purchasesEnabled()) {
				if (storeProduct.enabled) {
					ZomonIAP.Instance.initiatePurchase(storeProduct, 1, this);
				} else {
					Zomon.Popup.ShowErrorDialog("Device required!", 
		            	"InApp purchases require a device",
					() =>  { Zomon.Popup.ShowJewelsShopDialog (purchaseCompletedHandler, dismissHandler); }
					);

				}
			} else {
				
				Zomon.Popup.ShowErrorDialog("Purchase not allowed",
		            "You are not allowed to authorize payments.",
					() =>  { Zomon.Popup.ShowJewelsShopDialog (purchaseCompletedHandler, dismissHandler); }
					);
			}
		}

		//IPurchaseHandler Implementation

		public void purchaseInitiated() {
			// The GUI stays locked while the store flow runs and is unlocked on cancellation or on
			// any processed result.
			Zomon.Instance.loadingOverlay.LockGUI(null, true);
		}

		public void purchaseCancelled() {
			Zomon.Instance.loadingOverlay.UnlockGUI();
		}

		/// <summary>
		/// Unlocks the GUI first, then maps the result string. Success hides the popup before
		/// calling the completion handler. Failed, retry, error and discard-pending show an error
		/// and then call the completion handler. Error-store reopens the shop. Any other result
		/// only unlocks the GUI.
		/// </summary>
		public void purchaseProcessedWithResult(string result, string error) {
			Zomon.Instance.loadingOverlay.UnlockGUI();
			// A null store error is replaced with a generic retry message.
			string errorMessage = error ?? "Try again later please.";


			switch (result) {
				case  "success":
					Zomon.Popup.Hide(this.purchaseCompletedHandler);
					break;

				case "failed":
					//User canceled the purchase or something.
					Zomon.Popup.ShowErrorDialog("Purchase failed (E-1)", errorMessage,
					                            this.purchaseCompletedHandler);
					break;

				case "retry":
					Zomon.Popup.ShowErrorDialog("Purchase failed (E-2)", "Please restart the game to finish your purchase.",
					                            this.purchaseCompletedHandler);
					break;

				case "discard-pending":
				case "error":
					//Something went wrong
					Zomon.Popup.ShowErrorDialog("Purchase failed (E-3)", errorMessage,
					                            this.purchaseCompletedHandler);
					break;

				case "error-store":
					Zomon.Popup.ShowErrorDialog("Purchase failed (E-4)", errorMessage,
					                            () =>  { Zomon.Popup.ShowJewelsShopDialog(purchaseCompletedHandler, dismissHandler); });

					break;
				default:
					break;
			}
		}
	}

	private class CreatureDialog : Dialog {


		public CreatureInstance instance;

		public int teamIndex;
		public int teamSlotIndex;

		public bool showButtons;

		/// <summary>
		/// Without a team slot, the action buttons are hidden and the dialog is shorter (1274 vs
		/// 1400).
		/// </summary>
		public CreatureDialog(CreatureInstance instance) {
			this.instance = instance;
			objectName = "Creature";
			height = 1274f;
			showButtons = false;
		}

		public CreatureDialog(int teamIndex, int teamSlotIndex, CreatureInstance instance) {
			this.teamIndex = teamIndex;
			this.teamSlotIndex = teamSlotIndex;
			this.instance = instance;
			objectName = "Creature";
			height = 1400f;
			showButtons = true;
		}

		public override void Show(Transform dialog) {
			Debug.Log("Showing creature dialog for creature instance " + instance.id + ": " + instance);
			dialog.Find("Buttons").gameObject.SetActive(showButtons);

			dialog.Find("Title").GetComponent<Text>().text = instance.Creature.name;
			dialog.Find("Info/Team Cost").GetComponent<Text>().text = string.Format("{0:n0}", instance.teamCost);
			dialog.Find("Info/Health").GetComponent<Text>().text = string.Format("{0:n0}", instance.health);
			dialog.Find("Info/Attack").GetComponent<Text>().text = string.Format("{0:n0}", instance.attack);
			dialog.Find("Info/Defense").GetComponent<Text>().text = string.Format("{0:n0}", instance.defense);
			dialog.Find("Info/Evade").GetComponent<Text>().text = string.Format("{0:n0}", instance.evade);
			dialog.Find("Info/Critical").GetComponent<Text>().text = string.Format("{0:n0}", instance.critical);

			dialog.Find("Info/Skill/Name").GetComponent<Text>().text = "Action Skill: " + instance.Creature.skillName;
			dialog.Find("Info/Skill/Scroller/Description").GetComponent<Text>().text = instance.Creature.skillDescription;
			dialog.Find("Info/Leader Skill/Name").GetComponent<Text>().text = "Leader Skill: " + instance.Creature.leaderSkillName;
			dialog.Find("Info/Leader Skill/Scroller/Description").GetComponent<Text>().text = instance.Creature.leaderSkillDescription;

			// Element icons are copied from sibling images named by the first letter of the type
			// name, e.g. FIRE reads "Info/Elements/F". The second icon is hidden when the creature
			// has no second type.
			if (instance.Creature.secondType == Creature.Type.NONE) {
				dialog.Find("Info/Elements/2").gameObject.SetActive(false);
			}
			else {
				dialog.Find("Info/Elements/2").gameObject.SetActive(true);
				dialog.Find("Info/Elements/2").GetComponent<UnityEngine.UI.Image>().sprite =
					dialog.Find("Info/Elements/" + instance.Creature.secondType.ToString().Substring(0, 1)).GetComponent<Image>().sprite;
			}
		    
			dialog.Find("Info/Elements/1").GetComponent<UnityEngine.UI.Image>().sprite =
				dialog.Find("Info/Elements/" + instance.Creature.firstType.ToString().Substring(0, 1)).GetComponent<Image>().sprite;

			// The bar is full unless the level is below the limit. Then progress is spent over
			// (spent + next price), e.g. 300 spent and 700 to go gives 0.3.
			float progress = 1f;

			//Zomon is already Leveled up to the max currently allowed
			if (instance.levelLimit > instance.level) {
				progress = (float) instance.currentLevelExpended / 
					(float) (instance.nextLevelPrice + instance.currentLevelExpended);
			}

			string levelLabelText = string.Format("{0:n0}/{1:n0}", instance.currentLevelExpended, instance.nextLevelPrice + instance.currentLevelExpended);

			// The label switches only when the level equals the limit exactly; a level above the
			// limit still shows the experience numbers.
			if (instance.level == instance.levelLimit) {
				levelLabelText = "Max level reached";
			}

			dialog.Find("Info/Level/Label").GetComponent<Text>().text = levelLabelText;
			dialog.Find("Info/Elements/Level").GetComponent<Text>().text = "Lv." + instance.level;
			// Clips the fill mask to the bar width times progress, e.g. a 600-wide bar at 0.3
			// becomes 180.
			dialog.Find("Info/Level/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dialog.Find("Info/Level").GetComponent<RectTransform>().sizeDelta.x * progress);

			// Slot i fills the "Rune i+1" icon; empty slots pass null to the icon builder.
			for (int runeIndex = 0; runeIndex < instance.EngravedRunes.Length; runeIndex++) {
				RuneInstance runeInstance = instance.EngravedRunes[runeIndex];
				GameObject icon = dialog.Find("Info/Rune " + (runeIndex + 1)).gameObject;
				RuneIconBuilder.Update(icon, runeInstance != null ? runeInstance.rune : null);
			}

			CreatureIconBuilder.Update(dialog.Find("Icon").gameObject, instance);
		}

		public override bool ExtraButtonPressed() {
			// Opens the full creature viewer for this instance and returns false.
			Zomon.Instance.ShowCreatureViewer(instance);
			return false;
		}
	}

	public class ConfirmEngraveDialog : Dialog {

		public CreatureInstance creatureInstance;
		public RuneInstance runeInstance;
		public int runeSlotIndex;

		public ConfirmEngraveDialog(CreatureInstance creatureInstance, RuneInstance runeInstance, int runeSlotIndex) {
			this.creatureInstance = creatureInstance;
			this.runeInstance = runeInstance;
			this.runeSlotIndex = runeSlotIndex;
			objectName = "ConfirmEngrave";
			height = 1168f;
			width = 850f;
		}

		private Transform dialog;

		public override void Show(Transform dialog) {
			
			this.dialog = dialog;
			// runeSlotIndex is 1-based, so slot 1 reads EngravedRunes[0].
			RuneInstance equippedInstance = creatureInstance.EngravedRunes[runeSlotIndex - 1];

			dialog.Find("Rotating Icon").gameObject.SetActive(false);
			dialog.Find("Bottom").gameObject.SetActive(true);

			// With no rune in the slot, the old-rune icon and arrow are hidden and the new rune is
			// centred at x 0. Otherwise the new rune moves right to x 167 beside the old one.
			if (equippedInstance == null) {
				Debug.Log("Creature " + creatureInstance + " has no rune at slot " + runeSlotIndex);
					dialog.Find("Bottom/Text").GetComponent<Text>().text = "Engraved runes can be replaced anytime before the Zomon evolves";
					dialog.Find("Arrow").gameObject.SetActive(false);
					dialog.Find("Rune 1").gameObject.SetActive(false);
					dialog.Find("Rune 2").GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -418f);
				} else {
					dialog.Find("Bottom/Text").GetComponent<Text>().text = "Do you want to replace the\npreviously engraved rune?";
					dialog.Find("Arrow").gameObject.SetActive(true);
					dialog.Find("Rune 1").gameObject.SetActive(true);
					dialog.Find("Rune 2").GetComponent<RectTransform>().anchoredPosition = new Vector2(167f, -418f);

					RuneIconBuilder.Update(
						dialog.Find("Rune 1").gameObject,
						equippedInstance.rune
					);

					dialog.Find("Rune 1/Stat L 1").GetComponent<Text>().text = equippedInstance.rune.GetPrimaryStatString();
					dialog.Find("Rune 1/Stat L 2").GetComponent<Text>().text = equippedInstance.rune.GetSecondaryStatString();

					dialog.Find("Rune 1/Label").GetComponent<Text>().text = equippedInstance.rune.name;
				}

			RuneIconBuilder.Update(
				dialog.Find("Rune 2").gameObject,
				runeInstance.rune
			);

			dialog.Find("Rune 2/Stat L 1").GetComponent<Text>().text = runeInstance.rune.GetPrimaryStatString();
			dialog.Find("Rune 2/Stat L 2").GetComponent<Text>().text = runeInstance.rune.GetSecondaryStatString();

			dialog.Find("Rune 2/Label").GetComponent<Text>().text = runeInstance.rune.name;

			// Uses the shorter 1099 height only when the new rune has no secondary stat and there
			// is either no equipped rune or it also lacks one; every other case keeps 1168.
			if (string.IsNullOrEmpty(dialog.Find("Rune 2/Stat L 2").GetComponent<Text>().text)) {
				if (equippedInstance == null || string.IsNullOrEmpty(dialog.Find("Rune 1/Stat L 2").GetComponent<Text>().text)) {
					height = 1099f;
				} else {
					height = 1168f;
				}
			} else {
				height = 1168f;
			}

			dialog.Find("Title").GetComponent<Text>().text = string.Format("Engrave {0}?", runeInstance.rune.name);
		}

		public override bool RightButtonPressed() {
			// Sends the engrave request, then swaps the bottom text for the spinner until the
			// dialog is closed.
			new Engrave(creatureInstance, runeInstance, runeSlotIndex).Send();
			dialog.Find("Rotating Icon").gameObject.SetActive(true);
			dialog.Find("Bottom").gameObject.SetActive(false);
			return true;
		}

	}

	public partial class CaptureDialog : Dialog {

		private static int MaxBallValue = 99;
		/// <summary>
		/// An opaque grey at about 0.39 per channel, with alpha 220/255, roughly 0.86.
		/// </summary>
		private static Color InactiveBallColor = new Color(
			(float) 99/255,
			(float) 99/255,
			(float) 99/255,
			(float) 220/255
		);

		public Creature creature;
		public int typeCount;
		public int masterCount;

		/// <summary>
		/// Fixed 920 by 850 size; the type and master counts are plain public fields with no
		/// defaults set here.
		/// </summary>
		public CaptureDialog(Creature creature) {
			this.creature = creature;
			width = 920f;
			height = 850f;
			objectName = "Capture";
		}

	}

}
