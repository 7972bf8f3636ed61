/*
 * Popup dialogs for daily rewards, the daily multiplier confirmation, ancient ruins dungeon and
 * difficulty choice, coliseum chest rewards, gacha machines, dice slot purchase and selling. Each
 * dialog class sets its prefab objectName and size in its constructor, fills that prefab's
 * children by path in Show, may recompute its height every frame in Update, and reacts to its two
 * buttons in LeftButtonPressed and RightButtonPressed. Paid actions first compare the player's
 * balance with the price and route any shortfall to Zomon.Popup's not-enough dialogs. Otherwise
 * they send a Message subclass and update the UI from its MessageSent event, which fires only
 * after a successful answer.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public partial class Popup : PopupController
{
    private partial class DailyRewardsDialog : Dialog
    {
        /// <summary>
        /// Opens a confirmation for raising the daily rewards multiplier by one step; the purchase
        /// itself happens only from that confirmation's right button.
        /// </summary>
        public override bool LeftButtonPressed()
        {
            // A shortfall reopens the daily rewards list when the not-enough-jewels popup closes,
            // instead of leaving the player elsewhere.
            if (Player.HardCoins < DailyReward.Instance.multiplyPrice)
            {
                Zomon.Popup.NotEnoughHardCoins(DailyReward.Instance.multiplyPrice - Player.HardCoins, null, Zomon.Instance.ReopenDailyRewards);
                return false;
            }

            // For example, a current multiplier of x2 gives a title, description and data line
            // that all offer x3.
            int nextMultiplier = DailyReward.Instance.multiplier + 1;

            string title = string.Format("Daily rewards multiplier x{0}", nextMultiplier);
            int price = DailyReward.Instance.multiplyPrice;
            string description = string.Format("By purchasing this you'll be able to get x{0} rewards each day for this month.\nIn case you had previously opened boxes you'll also receive their contents up to reaching x{0}.", nextMultiplier);
            string data = string.Format("Current: x{0}   =>   Next: x{1}\n\nPurchase now?", DailyReward.Instance.multiplier, nextMultiplier);
            var confirmDialog = new ConfirmDailyRewardsMultiplierDialog(title, description, data);
            confirmDialog.label = "No";
            // The right button shows the jewel price and confirms; the left button reads "No".
            confirmDialog.label2 = Goodie.FormatPrice(price, Goodie.GoodieCurrency.HARD_COINS);
            // Closing the dialog and pressing "No" both return to the daily rewards list.
            confirmDialog.close += () => Zomon.Popup.Hide(Zomon.Instance.ReopenDailyRewards);
            confirmDialog.left += () => Zomon.Popup.Hide(Zomon.Instance.ReopenDailyRewards);
            // The confirmation is hidden first, and the purchase is sent from the hide callback.
            // The rewards list is shown again only after the server answers with success.
            confirmDialog.right += () => Zomon.Popup.Hide(() =>
                                            {
                var message = new PurchaseDailyRewardMultiply(DailyReward.Instance.id);
				message.MessageSent += () =>
				{
                    Zomon.Instance.ShowDailyRewards(false);
				};
                message.Send();
                                            });
            Zomon.Popup.ShowDialog(confirmDialog);
            return false;
        }

        void Multiply()
        {
            dialog.Find("Layout/Multiplier/Button").gameObject.SetActive(false);
            dialog.Find("Layout/Multiplier/Rotating Icon").gameObject.SetActive(true);

            PurchaseDailyRewardMultiply message = new PurchaseDailyRewardMultiply(DailyReward.Instance.id);
            message.MessageSent += () => Zomon.Popup.Hide(() => Zomon.Instance.ShowDailyRewards(false));
            message.Send();
        }

        /// <summary>
        /// Buys a missed day's reward for recoverPrice jewels after a yes/no confirmation;
        /// cancelling reopens the daily rewards list.
        /// </summary>
        void RecoverMissedPressed(int position)
        {
            if (Player.HardCoins < DailyReward.Instance.recoverPrice)
            {
                Zomon.Popup.NotEnoughHardCoins(DailyReward.Instance.recoverPrice - Player.HardCoins, null, Zomon.Instance.ReopenDailyRewards);  
                return;
            }
            string title = "Obtain missed reward";
            int Price = DailyReward.Instance.recoverPrice;
            string description = string.Format("Get it for {0:n0} {1}?", Price, Goodie.HumanCoin(Price, Goodie.GoodieCurrency.HARD_COINS));
            // Copies the position into a local so the confirm callback captures this value.
            int pos = position;
            Zomon.Popup.ShowConfirmDialog(title, description,
                () => {
                    // Positions count from 0 while the server's days count from 1, so position 4
                    // requests day 5.
                    int day = pos + 1;
                    Message message = new PurchaseDailyRewardMissedDay(DailyReward.Instance.id, day);
                    message.MessageSent += () => Zomon.Popup.Hide(() =>
                    {
                        // Marks the day open locally once the server accepts, then rebuilds the
                        // list with that state.
                        DailyReward.List[pos].state = DailyReward.State.OPEN;
                        Zomon.Instance.ReopenDailyRewards();
                    });
                    message.Send();
                },
                Zomon.Instance.ReopenDailyRewards,
                Goodie.FormatPrice(Price, Goodie.GoodieCurrency.HARD_COINS));
        }

		/// <summary>
		/// Opens the reward in cell R(position + 1): the cell shows a spinner and a dark overlay
		/// and loses its alert until the answer arrives.
		/// </summary>
		void OpenRewardPressed(int position)
		{
			// Cell names and server day numbers both start at 1, so position 0 is cell R1 and day
			// 1.
			int index = position + 1;

            // Update UI
            var cell = dialog.Find("Layout/Contents/R" + index);
			cell.Find("Rotating Icon").gameObject.SetActive(true);
			cell.Find("Bg dark").gameObject.SetActive(true);
            cell.Find("Alert").gameObject.SetActive(false);
			OpenDailyReward message = new OpenDailyReward(DailyReward.Instance.id, index);
            int pos = position;
			message.MessageSent += () =>
			{
                // After a successful open, currentDay is set to 0 and the slot is marked OPEN.
                // UpdateTip and FillRewardCell then redraw from that state.
                DailyReward.Instance.currentDay = 0;
				DailyReward.List[pos].state = DailyReward.State.OPEN;
                UpdateTip();
				FillRewardCell(cell.gameObject, pos);
			};
            message.Send();
		}
    }

    /// <summary>
    /// MessageDialog with its own prefab and an extra "Multiplier" text; the caller sets the button
    /// labels and handlers after construction.
    /// </summary>
    public class ConfirmDailyRewardsMultiplierDialog : MessageDialog
    {
        public string multiplier;

        public ConfirmDailyRewardsMultiplierDialog(string _title, string _description, string _multiplier)
            : base(_title, _description, null, null, null)
        {
            // Overwritting default values
            objectName = "ConfirmDailyRewardsMultiplier";
            width = 960f;
            height = 1015f;
            multiplier = _multiplier;
        }

        /// <summary>
        /// Runs the base MessageDialog fill first, then writes the current-to-next multiplier line
        /// into the prefab's extra text.
        /// </summary>
        public override void Show(Transform dialog)
        {
            base.Show(dialog);
            dialog.Find("Multiplier").GetComponent<Text>().text = multiplier;
        }
    }

    public class AncientRuinsDialog : Dialog
    {
        public AncientRuinsDialog()
        {
            // Overwritting default values
            objectName = "AncientRuins";
            width = 950f;
            height = 1300f;
        }

        /// <summary>
        /// One button pair per ancient ruin, found by the serialized first type. A ruin with no
        /// unlocked level shows its "Off" graphic instead of the button.
        /// </summary>
        public override void Show(Transform dialog)
        {
            foreach (DungeonAncientRuin dungeon in Dungeon.ListAncientRuins)
            {
                string type = Message.Serialize(dungeon.firstType);
                Transform button = dialog.Find("Buttons/" + type + "/Button");
                Transform lockedButton = dialog.Find("Buttons/" + type + "/Off");

                if (dungeon.unlockedLevel == null)
                {
                    button.gameObject.SetActive(false);
                    lockedButton.gameObject.SetActive(true);
                    continue;
                }
                
                
                button.gameObject.SetActive(true);
                lockedButton.gameObject.SetActive(false);

                Button buttonComponent = button.GetComponent<Button>();
                // Removes earlier listeners so that showing the dialog again does not stack
                // several handlers on one button.
                buttonComponent.onClick.RemoveAllListeners();
                buttonComponent.onClick.AddListener(delegate
                {
                    AncientRuinChosen(type);
                });
                
            }
        }

        /// <summary>
        /// Maps the clicked type back to the first ruin whose serialized first type matches, and
        /// opens its difficulty dialog.
        /// </summary>
        void AncientRuinChosen(string type)
        {
            Zomon.PlayFX(AudioPlayer.FX.BUTTON);
            foreach (DungeonAncientRuin dungeon in Dungeon.ListAncientRuins)
            {
				string dungeonType = Message.Serialize(dungeon.firstType);
                if (type == dungeonType)
                {
                    Zomon.Popup.ShowAncientRuinsDifficultyDialog(dungeon);
                    break;
                }
            }
        }
    }

    public class AncientRuinsDifficultyDialog : Dialog
    {
        private DungeonAncientRuin dungeon;

        public AncientRuinsDifficultyDialog(DungeonAncientRuin dungeon)
        {
            // Overwritting default values
            objectName = "AncientRuinsDifficulty";
            width = 950f;
            height = 1000f;
            this.dungeon = dungeon;
        }

        /// <summary>
        /// Fills four difficulty buttons. Difficulty 1 is always available, and higher ones are
        /// available up to the ruin's unlocked level. With unlocked level 2, buttons 1 and 2 are
        /// "on" and buttons 3 and 4 read "Locked"; with no unlocked level, only button 1 is on.
        /// </summary>
        public override void Show(Transform dialog)
        {
            for (int i = 1; i <= 4; i++)
            {
                Button button = dialog.Find("Buttons/" + i).gameObject.GetComponent<Button>();
                Text text = button.transform.Find("Text").GetComponent<Text>();

                string buttonType;
                bool clickable = false;

                if (dungeon.unlockedLevel != null && i <= dungeon.unlockedLevel || i == 1)
                {
                    buttonType = "on";
                    clickable = true;
                    text.text = DungeonAncientRuin.DifficultyForUnlockedLevel(i);
                    // A for loop shares one variable across iterations, so without this copy every
                    // listener would see the loop's final value of 5.
                    int difficulty = i;
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(delegate
                    {
                        DifficultyChosen(difficulty);
                    });
                }
                else
                {
                    buttonType = "off";
                    text.text = "Locked";
                }
                // The sprite name combines the difficulty number with on or off, so each button
                // gets a lit or a dimmed graphic.
                Sprite sprite = SpriteLibrary.GetSprite("difficulties", i + "_difficulty_" + buttonType);
                button.GetComponent<Button>().interactable = clickable;
                button.GetComponent<Image>().sprite = sprite;
            }
        }

        /// <summary>
        /// Requests the dungeon info for this ruin at the chosen difficulty.
        /// </summary>
        void DifficultyChosen(int? difficulty)
        {            
            Zomon.PlayFX(AudioPlayer.FX.BUTTON);
            new GetDungeonInfo(dungeon.id, difficulty).Send();
        }
    }

    public class ColiseumRewardsDialog : Dialog
    {
        List<Prize> prizes;
        Transform contents;
        Transform rotatingIcon;
        Transform buttons;

        public ColiseumRewardsDialog(List<Prize> prizes)
        {
            this.prizes = prizes;

            // Overwritting default values
            objectName = "ColiseumRewards";
            height = 860f;
            width = 920f;
        }

        /// <summary>
        /// Coliseum chest prizes: zomons, runes, dice and items each get a grid slot, while coin
        /// prizes go to the Info row as totals. Other prize types are only logged.
        /// </summary>
        public override void Show(Transform dialog)
        {
            Transform creaturePrefab = dialog.Find("Zomon Slot");
            Transform genericPrefab = dialog.Find("Object Slot");

            rotatingIcon = dialog.Find("Rotating Icon");
            rotatingIcon.gameObject.SetActive(false);
            buttons = dialog.Find("Layout/Buttons");
            // Shows the buttons and hides the spinner again, undoing the state that
            // RightButtonPressed sets if the dialog is shown a second time.
            buttons.GetComponent<CanvasGroup>().alpha = 1f;
            contents = dialog.Find("Layout/Items");
            for (int i = 0; i < contents.childCount; i++)
            {
                Destroy(contents.GetChild(i).gameObject);
            }

            // All three coin readouts start hidden; only the coin types present among the prizes
            // are turned back on.
            dialog.Find("Layout/Info/Gold").gameObject.SetActive(false);
            dialog.Find("Layout/Info/Gold Sprite").gameObject.SetActive(false);
            dialog.Find("Layout/Info/Jewels").gameObject.SetActive(false);
            dialog.Find("Layout/Info/Jewels Sprite").gameObject.SetActive(false);
            dialog.Find("Layout/Info/ColiseumCoins").gameObject.SetActive(false);
            dialog.Find("Layout/Info/ColiseumCoins Sprite").gameObject.SetActive(false);

            bool extras = false;
            int count = 0;
            foreach (Prize prize in prizes)
            {
                GameObject slot = null;

                switch (prize.type) {
                    case Prize.Type.ZOMON:
                        slot = (GameObject)Instantiate(creaturePrefab.gameObject);
                        CreatureIconBuilder.Update(slot, prize.creature);
                        break;

                    case Prize.Type.RUNE:
                        slot = (GameObject)Instantiate(genericPrefab.gameObject);
                        RuneIconBuilder.UpdateWithNoCount(slot, prize.rune);
                        break;

                    case Prize.Type.DICE:
                        slot = (GameObject)Instantiate(genericPrefab.gameObject);
                        DiceIconBuilder.Update(slot, prize.dice);
                        break;

                    case Prize.Type.POTION:
                    case Prize.Type.DUST:
                    case Prize.Type.BALL:
                        slot = (GameObject)Instantiate(genericPrefab.gameObject);
                        ItemIconBuilder.Update(slot, prize);
                        break;

                    case Prize.Type.SOFT_COINS:
                        extras = true;
                        dialog.Find("Layout/Info/Gold").gameObject.SetActive(true);
                        dialog.Find("Layout/Info/Gold Sprite").gameObject.SetActive(true);
                        dialog.Find("Layout/Info/Gold").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
                        break;

                    case Prize.Type.HARD_COINS:
                        extras = true;
                        dialog.Find("Layout/Info/Jewels").gameObject.SetActive(true);
                        dialog.Find("Layout/Info/Jewels Sprite").gameObject.SetActive(true);
                        dialog.Find("Layout/Info/Jewels").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
                        break;

                    case Prize.Type.COLISEUM_COINS:
                        extras = true;
                        dialog.Find("Layout/Info/ColiseumCoins").gameObject.SetActive(true);
                        dialog.Find("Layout/Info/ColiseumCoins Sprite").gameObject.SetActive(true);
                        dialog.Find("Layout/Info/ColiseumCoins").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
                        break;

                    default:
                        Debug.LogWarning("Prize " + prize + " won't be visible in pop-up");
                        break;
                }

                if (slot != null)
                {
                    count++;
                    slot.transform.SetParent(contents, false);
                    slot.SetActive(true);

                    // Each slot's count reads, for example, "x3".
                    slot.transform.Find("Count/Label").GetComponent<Text>().text = string.Format("x{0:n0}", prize.count);
                }
            }

            // The Info row stays hidden when no coin prize was found.
            dialog.Find("Layout/Info").gameObject.SetActive(extras);
            // Grid columns follow the slot count, clamped to 1 to 3: no slots gives 1, two slots
            // give 2, and five slots give 3 columns spread over two rows.
            contents.GetComponent<GridLayoutGroup>().constraintCount = Mathf.Clamp(count, 1, 3);
        }

        public override void Update(Transform dialog)
        {
            // Keeps the dialog 200 units taller than its layout, following the layout as its
            // content changes.
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 200f;
        }

        public override bool RightButtonPressed()
        {
            // Shows the spinner and makes the buttons invisible while the chest request is
            // pending.
            rotatingIcon.gameObject.SetActive(true);
            buttons.GetComponent<CanvasGroup>().alpha = 0f;
            
            new OpenColiseumChest().Send();
            return true;
        }
    }

    public class MachineDialog : Dialog
    {
        Machine machine;
        Transform contents;
        float lastUpdate;

        public MachineDialog(Machine machine)
        {
            this.machine = machine;

            // Overwritting default values
            objectName = "Machine";
            width = 920f;
            height = 1214f;
        }

        /// <summary>
        /// Fills a gacha machine dialog. A machine with limitedZomonId 0 shows up to four rarity
        /// previews; otherwise it shows the limited zomon's stock and winners. The dialog fills
        /// both pack buttons and then sends PickGacha for this machine each time it is shown.
        /// </summary>
        public override void Show(Transform dialog)
        {
            contents = dialog.Find("Contents");

            contents.Find("Purchasing").gameObject.SetActive(false);
            contents.Find("Description").gameObject.SetActive(true);

            if (machine.limitedZomonId == 0)
            {
                contents.Find("Rarities").gameObject.SetActive(true);
                contents.Find("Limited").gameObject.SetActive(false);

                for (int i = 0; i < 4; i++)
                {
                    Transform rarity = dialog.Find("Contents/Rarities/" + i);
                    if (rarity != null)
                    {
                        // Each rarity entry stays hidden unless the preview array has an id at
                        // that index and Creature.byId knows it.
                        rarity.gameObject.SetActive(false);

                        Creature creature;
                        if (machine.zomonsPreview != null && machine.zomonsPreview.Length > i
                            && Creature.byId.TryGetValue(machine.zomonsPreview[i], out creature))
                        {
                            rarity.gameObject.SetActive(true);

                            rarity.Find("Icon").GetComponent<Image>().sprite = CreatureIconBuilder.SpriteRarity(creature.rarity);
                            rarity.Find("Text").GetComponent<Text>().text = creature.name;
                        }
                    }
                }
            }
            else
            {
                contents.Find("Rarities").gameObject.SetActive(false);
                contents.Find("Limited").gameObject.SetActive(true);

                // preview
                CreatureIconBuilder.Update(contents.Find("Limited/Stock/Icon/Creature").gameObject, Creature.byId[machine.limitedZomonId]);
                // The arguments are swapped in the format, so the text reads remaining over total,
                // for example "3/10".
                contents.Find("Limited/Stock/Remaining").GetComponent<Text>().text = string.Format("{1:n0}/{0:n0}", machine.limitedZomonCount, machine.limitedZomonRemaining);

                // winners
                string winners = string.Empty;
                // Only winners of this machine are listed, one per line, each with how long ago
                // they won.
                foreach (Machine.Winner winner in Machine.WinnerList)
                {
                    if (winner.machineId == machine.id)
                    {
                        if (winners != string.Empty)
                        {
                            winners += "\n";
                        }
                        winners += winner.name + " (" + winner.elapsed.ToRelativeDateString() + ")";
                    }
                }
                contents.Find("Limited/Winners").GetComponent<Text>().text = winners;
            }

            FillPackButton(dialog.Find("Buttons/1"), machine.pack1);
            FillPackButton(dialog.Find("Buttons/2"), machine.pack2);

            dialog.Find("Title").GetComponent<Text>().text = machine.name;
            dialog.Find("Contents/Description").GetComponent<Text>().text = machine.description;

            new PickGacha(machine.id).Send();
        }

        /// <summary>
        /// While a purchase is pending, Update neither resizes the dialog nor refreshes the
        /// buttons.
        /// </summary>
        public override void Update(Transform dialog)
        {
            if (contents.Find("Purchasing").gameObject.activeSelf)
            {
                return;
            }

            // Dialog height follows the contents, plus 575 and 42 units for the rest of the
            // layout.
            height = contents.GetComponent<RectTransform>().rect.height + 575f + 42f;

            // Refreshes free-pack countdowns about once a second: with lastUpdate at 3.2, the next
            // refresh happens once Time.time reaches 4.
            if (Mathf.Floor(Time.time) > lastUpdate)
            {
                lastUpdate = Time.time;

                if (machine.pack1 != null && machine.pack1.currency == MachinePack.Currency.FREE)
                {
                    FillPackButton(dialog.Find("Buttons/1"), machine.pack1);
                }

                if (machine.pack2 != null && machine.pack2.currency == MachinePack.Currency.FREE)
                {
                    FillPackButton(dialog.Find("Buttons/2"), machine.pack2);
                }
            }
        }

        /// <summary>
        /// Hides the button when there is no pack. Otherwise it picks a background and currency
        /// icon from the pack's currency and shows either the price or the free-pack timer.
        /// </summary>
        public static void FillPackButton(Transform root, MachinePack pack)
        {
            if (pack == null)
            {
                root.gameObject.SetActive(false);
                return;
            }

            root.gameObject.SetActive(true);

            // Jewels map to 0 (green), pal coins to 1 (purple), event coins to 3 (brown), and
            // every other currency to 2 (red), including soft coins and free packs.
            int kind =
                pack.currency == MachinePack.Currency.HARD_COINS ? 0 :
                pack.currency == MachinePack.Currency.PAL_COINS ? 1 :
                pack.currency == MachinePack.Currency.EVENT_COINS ? 3 :
                2;

            root.Find("Green").gameObject.SetActive(kind == 0);
            root.Find("Purple").gameObject.SetActive(kind == 1);
            root.Find("Red").gameObject.SetActive(kind == 2);
			root.Find("Brown").gameObject.SetActive(kind == 3);

            root.Find("Jewels").gameObject.SetActive(kind == 0);
            root.Find("PalCoins").gameObject.SetActive(kind == 1);
            root.Find("EventCoins").gameObject.SetActive(kind == 3);
            // The soft coin icon is tied to the currency itself rather than to kind 2, so a free
            // pack gets the red background with no currency icon.
            root.Find("SoftCoins").gameObject.SetActive(pack.currency == MachinePack.Currency.SOFT_COINS);

			root.Find("YouHave").gameObject.SetActive(kind == 3);

            // The button's transition graphic is the background that is currently visible.
            root.GetComponent<Button>().targetGraphic = kind == 0 ? root.Find("Green").GetComponent<Image>() : kind == 1 ? root.Find("Purple").GetComponent<Image>() : kind == 3 ? root.Find("Brown").GetComponent<Image>() : root.Find("Red").GetComponent<Image>();
            // Resets the tint on each call, because a free pack that was waiting is tinted gray
            // below.
            root.GetComponent<Button>().targetGraphic.color = Color.white;

            Text text = root.Find("Text").GetComponent<Text>();
            if (pack.currency == MachinePack.Currency.FREE)
            {
                // A free pack that is not ready shows its countdown on a gray tint; once the time
                // has passed it reads "Available now!".
                if (pack.nextFreePackIn > DateTime.Now)
                {
                    text.text = pack.nextFreePackIn.ToRelativeDateString();
                    root.GetComponent<Button>().targetGraphic.color = Color.gray;
                }
                else
                {
                    text.text = string.Format("Available now!");
                }

                text.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 6);
            }
            else
            {
                text.text = string.Format("{0:n0}", pack.price);
                // Priced text sits 44 units to the right of the centred position used by free
                // packs.
                text.GetComponent<RectTransform>().anchoredPosition = new Vector2(44, 6);
            }

			root.Find ("Hint").GetComponent<Text>().text = pack.hint;
			// Event coin packs get an extra hint line and the player's current event coin count.
			if (kind == 3 && Dungeon.Event != null) {
				root.Find ("Hint").GetComponent<Text>().text += "\n";
				root.Find("YouHave").GetComponent<Text>().text = string.Format("You have        {0:n0}", Dungeon.Event.coins);
			}
        }

        /// <summary>
        /// Checks the player's balance for the pack's currency in a fixed order. A shortfall shows
        /// the matching message and returns false. Soft and hard coin shortfalls reopen this
        /// machine dialog when their popup closes, while pal and event coin shortfalls reopen it
        /// straight away. A free pack that is not ready returns false with no message.
        /// </summary>
        public static bool CheckPurchase(Machine machine, MachinePack pack)
        {
            if (pack.currency == MachinePack.Currency.SOFT_COINS && Player.SoftCoins < pack.price)
            {
                Zomon.Popup.NotEnoughSoftCoins(() => Zomon.Popup.ShowMachineDialog(machine));
                return false;
            }
            else if (pack.currency == MachinePack.Currency.HARD_COINS && Player.HardCoins < pack.price)
            {
                Zomon.Popup.NotEnoughHardCoins(pack.price - Player.HardCoins, null, () => Zomon.Popup.ShowMachineDialog(machine));
                return false;
            }
            else if (pack.currency == MachinePack.Currency.PAL_COINS && Player.PalCoins < pack.price)
            {
                Zomon.Popup.NotEnoughPalCoins();
                Zomon.Popup.ShowMachineDialog(machine);
                return false;
            }
			else if (pack.currency == MachinePack.Currency.EVENT_COINS && Dungeon.Event.coins < pack.price) {
				Zomon.Popup.ShowErrorDialog("Not enough meat!", "Defeat special event bosses to win more meat for a chance to win awesome rewards!", null);
				Zomon.Popup.ShowMachineDialog(machine);
				return false;
			}
            else if (pack.currency == MachinePack.Currency.FREE && pack.nextFreePackIn > DateTime.Now)
            {
                return false;
            }

            // Any currency not checked above passes.
            return true;
        }

        /// <summary>
        /// Shows the purchasing state in place of the description and rarities, which also stops
        /// Update from resizing, and then sends PurchaseGacha for this machine and pack.
        /// </summary>
        bool StartPurchase(MachinePack pack)
        {
            if (!CheckPurchase(machine, pack))
            {
                return false;
            }

            contents.Find("Purchasing").gameObject.SetActive(true);
            contents.Find("Description").gameObject.SetActive(false);
            contents.Find("Rarities").gameObject.SetActive(false);

            new PurchaseGacha(machine, pack).Send();
            return true;
        }

        /// <summary>
        /// The left button buys pack1 and the right button buys pack2; both return true whether or
        /// not the purchase started.
        /// </summary>
        public override bool LeftButtonPressed()
        {
            StartPurchase(machine.pack1);
            return true;
        }

        public override bool RightButtonPressed()
        {
            StartPurchase(machine.pack2);
            return true;
        }
    }

    public class BuyDiceSlotDialog : Dialog
    {
        Transform dialog;
        Goodie goodie;
        private int diceCount;

        public BuyDiceSlotDialog(Goodie goodie)
        {
            this.goodie = goodie;

            // Overwritting default values
            objectName = "BuyDiceSlot";
            height = 960f;
            width = 940f;
        }

        /// <summary>
        /// Keeps the dialog transform so that RightButtonPressed can swap the dice image for the
        /// spinner.
        /// </summary>
        public override void Show(Transform dialog)
        {
            this.dialog = dialog;

            dialog.Find("Layout/Slot/Rotating Icon").gameObject.SetActive(false);
            dialog.Find("Layout/Slot/Dice").gameObject.SetActive(true);

            dialog.Find("Layout/Buttons/Confirm/Price").GetComponent<UnityEngine.UI.Text>().text = string.Format("{0:n0}", goodie.price);

            Sprite sprite = SpriteLibrary.GetSprite("goodies", "dice_slot");
            dialog.Find("Layout/Slot/Dice").GetComponent<UnityEngine.UI.Image>().sprite = sprite;
            
        }

        public override bool RightButtonPressed()
        {
            if (Player.HardCoins < goodie.price)
            {
                Zomon.Popup.NotEnoughHardCoins(goodie.price - Player.HardCoins, null, null);
                return true;
            }

            dialog.Find("Layout/Slot/Dice").gameObject.SetActive(false);
            dialog.Find("Layout/Slot/Rotating Icon").gameObject.SetActive(true);
            // Takes a snapshot of the slot count before buying, so the answer handler can tell
            // whether the answer already raised it.
            diceCount = Player.TeamDiceSlots;

            PurchaseGoodie message = new PurchaseGoodie(goodie.code, 1);
            // The purchase runs without PurchaseGoodie's own confirmation, since this dialog
            // already serves as the confirmation.
            message.showConfirmationDialog = false;
            message.MessageSent += () =>
            {
                // Raises the count by exactly one either way. With 3 slots before, an answer
                // carrying 4 is kept as is; an answer that leaves it at 3 is raised locally to 4.
                if (Player.TeamDiceSlots == diceCount)
                {
                    Player.TeamDiceSlots++;
                }
                // Every team view that shows dice slots is refreshed before the popup closes.
                Zomon.TeamEditorScreen.UpdateContents();
                Zomon.PVPScreen.UpdatePlayerTeams();
                Zomon.ColiseumScreen.UpdatePlayerTeams();
                Zomon.Popup.Hide();
            };
            message.Send();
            return true;
        }
    }

    public class SellModeSelectorDialog : Dialog
    {
        public SellModeSelectorDialog()
        {
            // Overwritting default values
            objectName = "SellModeSelector";
            height = 960f;
            width = 940f;
        }

        /// <summary>
        /// Fills the preview art with fixed sprites: two rune icons from the runes sprite library
        /// and three zomon sprites from the zomons/pack-0 bundle.
        /// </summary>
        public override void Show(Transform dialog)
        {
            Sprite runeZodiacGemini = SpriteLibrary.GetSprite("runes", "gui_icons_zodiacgeminis_d");
            Sprite runeZodiacDraco = SpriteLibrary.GetSprite("runes", "gui_icons_zodiacdraco_d");
            Sprite zomonShark = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "Shark");
			Sprite zomonDeer = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "Deer");
            Sprite zomonOwl = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "Owl");
            
            dialog.Find("Layout/Graphics/Rune Inventory Slot 1/Rune").GetComponent<Image>().sprite = runeZodiacDraco;
            dialog.Find("Layout/Graphics/Rune Inventory Slot/Rune").GetComponent<Image>().sprite = runeZodiacGemini;
            dialog.Find("Layout/Graphics/Inventory Slot/Creature").GetComponent<Image>().sprite = zomonShark;
            dialog.Find("Layout/Graphics/Inventory Slot 1/Creature").GetComponent<Image>().sprite = zomonDeer;
            dialog.Find("Layout/Graphics/Inventory Slot 2/Creature").GetComponent<Image>().sprite = zomonOwl;
        }

        /// <summary>
        /// The right button starts rune selling and the left button starts zomon selling.
        /// </summary>
        public override bool RightButtonPressed()
        {
            Zomon.Instance.SellRunesButtonPressed();
            return false;
        }

        public override bool LeftButtonPressed()
        {
            Zomon.Instance.SellZomonsButtonPressed();
            return false;
        }
    }

    public class SellRuneDialog : Dialog
    {
        RuneInstance runeInstance;
        int maxCount;
        Slider slider;

        public SellRuneDialog(RuneInstance runeInstance, int maxCount)
        {
            this.runeInstance = runeInstance;
            this.maxCount = maxCount;

            // Overwritting default values
            objectName = "SellRune";
            height = 1100f;
            width = 960f;
        }

        public override void Show(Transform dialog)
        {
            RuneIconBuilder.Update(dialog.Find("Rune").gameObject, runeInstance.rune, maxCount);
            slider = dialog.Find("Selector/Slider").GetComponent<Slider>();
            // The slider starts at its maximum, so by default all maxCount runes are selected.
            slider.normalizedValue = 1f;
            dialog.Find("Selector/Right").GetComponent<Text>().text = string.Format("{0:n0}", maxCount);
        }

        public override void Update(Transform dialog)
        {
            // Rounds up: with maxCount 10 and the slider at 0.25, the label says 3 runes, and at 0
            // it says 0.
            dialog.Find("Description").GetComponent<Text>().text = string.Format("{0:n0} runes selected", Mathf.CeilToInt(maxCount * slider.normalizedValue));
        }

        public override bool RightButtonPressed()
        {
            // Uses the same rounding as Update, so the number selected always matches the label.
            Zomon.RuneInventoryScreen.SelectRunes(runeInstance, Mathf.CeilToInt(maxCount * slider.normalizedValue));
            return false;
        }
    }

    public partial class SellItemDialog : Dialog
    {
        List<CreatureInstance> instances;
        List<RuneInstance> runeInstances;
        Transform contents;
        Transform rotatingIcon;
        int price;

        /// <summary>
        /// Either this constructor or the rune one is used, so only one of the two instance lists
        /// is set and the other stays null.
        /// </summary>
        public SellItemDialog(List<CreatureInstance> instances, int price)
        {
            this.instances = instances;
            this.price = price;

            // Overwritting default values
            objectName = "SellItem";
            height = 800f;
            width = 920f;
        }

        public SellItemDialog(List<RuneInstance> instances, int price)
        {
            runeInstances = instances;
            this.price = price;

            // Overwritting default values
            objectName = "SellItem";
            height = 800f;
            width = 920f;
        }
    }
}
