/*
 * Builds and drives a set of popup dialogs: selling creatures or runes, choosing between two
 * conflicting linked accounts, end-of-season PVP rewards, level-up and VIP level-up notices,
 * buying inventory expansions, the Midas hand reveal, and the event boss fight tabs. Each dialog
 * sets its prefab name and size in its constructor. It fills a cloned layout in Show and, in
 * Update, sets its height from the measured "Layout" rect plus a fixed padding. Button handlers
 * send a network request and usually swap the contents for a spinning "Rotating Icon" until the
 * reply arrives. Several dialogs keep Transforms found in Show, so Show must run before their
 * button handlers or Update.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class Popup : PopupController
{
    public partial class SellItemDialog : Dialog
    {
        public override void Show(Transform dialog)
        {
            // Both slot templates live inside the dialog. Each entry is a clone of one of them, so
            // the templates themselves stay in place and are never destroyed by the clearing loop
            // below.
            var creaturePrefab = dialog.Find("Zomon Sell Slot");
            var runePrefab = dialog.Find("Rune Sell Slot");
            contents = dialog.Find("Layout/Items");
            rotatingIcon = dialog.Find("Rotating Icon");

            // Show resets the state that RightButtonPressed leaves behind (spinner on, contents
            // transparent), so the same dialog can be shown again after a sale.
            rotatingIcon.gameObject.SetActive(false);
            contents.gameObject.SetActive(true);
            contents.GetComponent<CanvasGroup>().alpha = 1.0f;

            // Destroy only removes objects at the end of the frame, so childCount and the indices
            // stay stable while this loop runs.
            for (int i = 0; i < contents.childCount; i++)
            {
                if (contents.GetChild(i).name != "Rotating Icon")
                    Destroy(contents.GetChild(i).gameObject);
            }

            // superRare turns on the warning banner. itemCount sets the grid columns and the
            // creature text. i2 caps how many creature slots are built.
            bool superRare = false;
            int itemCount = 0;
            int i2 = 0;
            if (instances != null)
            {
                foreach (CreatureInstance instance in instances)
                {
                    // Only the first 20 creatures get a slot, but every creature is counted. With
                    // 25 creatures there are 20 slots and the text reads "25 Zomons for".
                    if (i2 < 20)
                    {
                        var entry = Instantiate(creaturePrefab.gameObject);
                        CreatureIconBuilder.Update(entry, instance);
                        entry.transform.SetParent(contents, false);
                        entry.SetActive(true);

                        i2++;
                    }
                    itemCount++;

                    if (instance.Creature.rarity >= Creature.Rarity.LEGENDARY)
                        superRare = true;
                }

                // Cell size and title are set per branch. If both lists are set, the rune branch
                // runs last and its title, text and cell size win.
                contents.GetComponent<GridLayoutGroup>().cellSize = new Vector2(160, 180);
                dialog.Find("Layout/Title").GetComponent<Text>().text = "Sell Zomons";
                dialog.Find("Layout/Info/Text").GetComponent<Text>().text = string.Format("{0:n0} Zomons for", itemCount);
            }
            if (runeInstances != null)
            {
                // Duplicate runes collapse into one slot that shows a count. Three copies of rune
                // A and one of B give two slots, with counts 3 and 1.
                Dictionary<Rune, int> runes = new Dictionary<Rune, int>();
                foreach (RuneInstance rune in runeInstances) {
                    if(runes.ContainsKey(rune.rune)) {
                        runes[rune.rune] += 1;
                    } else {
                        runes[rune.rune] = 1;
                    }
                }

                foreach (KeyValuePair<Rune, int> rune in runes)
                {
                    var entry = Instantiate(runePrefab.gameObject);
                    RuneIconBuilder.Update(entry, rune.Key, rune.Value);
                    entry.transform.SetParent(contents, false);
                    entry.SetActive(true);

                    // itemCount here counts distinct rune slots, so the grid width follows the
                    // number of slots. The info text below uses the full instance count instead: 4
                    // in the example above.
                    itemCount++;

                    if (rune.Key.evolution >= 2)
                        superRare = true;
                }

                contents.GetComponent<GridLayoutGroup>().cellSize = new Vector2(160, 160);
                dialog.Find("Layout/Title").GetComponent<Text>().text = "Sell Runes";
                dialog.Find("Layout/Info/Text").GetComponent<Text>().text = string.Format("{0:n0} runes for", runeInstances.Count);
            }

            dialog.Find("Layout/Info/Price").GetComponent<Text>().text = string.Format("{0:n0}", price);
            dialog.Find("Layout/Warning").gameObject.SetActive(superRare);

            // The grid has at most 5 columns and at least 1. 7 items give 5 columns, 3 items give
            // 3, and 0 items still give 1.
            contents.GetComponent<GridLayoutGroup>().constraintCount = Mathf.Clamp(itemCount, 1, 5);
        }

        public override bool RightButtonPressed()
        {
            // Hides the slots and shows the spinner while the sale is in flight. Show restores
            // alpha 1 the next time the dialog opens.
            rotatingIcon.gameObject.SetActive(true);
            contents.GetComponent<CanvasGroup>().alpha = 0;

            // Creatures and runes are sold with separate requests, one for each list that is set.
            if (instances != null)
            {
                var request = new SellItem(instances);
                request.Send();
            }
            if (runeInstances != null)
            {
                var request = new SellItem(runeInstances);
                request.Send();
            }
            return true;
        }

        public override void Update(Transform dialog)
        {
            // Runs each frame, so the popup height follows the layout as it grows. 200 pixels of
            // padding are added for the frame and buttons.
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 200;
        }
    }

    public class FacebookConflictDialog : Dialog
    {
        /// <summary>
        /// Show and the button handlers read indices 0 and 1, so this list needs at least two
        /// accounts. Each of those accounts needs at least one creature in its inventory.
        /// </summary>
        private List<UserAccountInfo> accounts;

        public FacebookConflictDialog(List<UserAccountInfo> accounts)
        {
            objectName = "FacebookConflict";
            width = 960;
            height = 940;

            this.accounts = accounts;
        }

        public override void Update(Transform dialog)
        {
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 250;
        }

        public override void Show(Transform dialog)
        {
            dialog.Find("Layout/Users/User 1/User Name").GetComponent<Text>().text = accounts[0].userName;
            dialog.Find("Layout/Users/User 1/Level").GetComponent<Text>().text = string.Format("Level {0}", accounts[0].userLevel);
            // The first creature of each account's inventory is used as the avatar icon on that
            // user's card.
            CreatureIconBuilder.Update(dialog.Find("Layout/Users/User 1").gameObject, accounts[0].inventory.CreatureInstances[0]);

            dialog.Find("Layout/Users/User 2/User Name").GetComponent<Text>().text = accounts[1].userName;
            dialog.Find("Layout/Users/User 2/Level").GetComponent<Text>().text = string.Format("Level {0}", accounts[1].userLevel);
            CreatureIconBuilder.Update(dialog.Find("Layout/Users/User 2").gameObject, accounts[1].inventory.CreatureInstances[0]);
        }

        public override bool RightButtonPressed()
        {
            // The right button links the current access token to the second account. The left
            // handler does the same for the first account.
            var request = new LinkFacebookAccount(FB.AccessToken, accounts[1].userId);
            request.Send();

            return false;
        }

        public override bool LeftButtonPressed()
        {
            var request = new LinkFacebookAccount(FB.AccessToken, accounts[0].userId);
            request.Send();

            return false;
        }
    }

    public class PVPRewardsDialog : Dialog
    {
        /// <summary>
        /// Items shown as slots; gold and jewel prizes go to the info texts instead.
        /// </summary>
        private List<Prize> prizes;
        /// <summary>
        /// 0 means the legend tier. Other values index Zomon.PVPScreen.rankBackgrounds.
        /// </summary>
        private int rank;
        private int rankLegend;
        private int rankStars;
        private Transform contents;
        private Transform rotatingIcon;
        private Transform buttons;

        public PVPRewardsDialog(List<Prize> prizes, int rank, int rankLegend, int rankStars)
        {
            this.prizes = prizes;
            this.rank = rank;
            this.rankLegend = rankLegend;
            this.rankStars = rankStars;
            objectName = "PVPRewards";
            height = 800;
            width = 920;
        }

        public override void Show(Transform dialog)
        {
            var creaturePrefab = dialog.Find("Zomon Slot");
            var prizePrefab = dialog.Find("Object Slot");

            // The rank badge is the first child of "Layout/Rank"; UpdatePlayerRank rebuilds its
            // stars.
            UpdatePlayerRank(dialog.Find("Layout/Rank").GetChild(0));

            rotatingIcon = dialog.Find("Rotating Icon");
            rotatingIcon.gameObject.SetActive(false);
            buttons = dialog.Find("Layout/Buttons");
            // Undoes the hidden state that RightButtonPressed leaves on the buttons, in case the
            // dialog is shown again.
            buttons.GetComponent<CanvasGroup>().alpha = 1;

            contents = dialog.Find("Layout/Items");
            for (int i = 0; i < contents.childCount; i++)
            {
                Destroy(contents.GetChild(i).gameObject);
            }

            // Both currency texts start at "0", so a reward list with no coin prize still shows a
            // value instead of leftover prefab text.
            dialog.Find("Layout/Info/Gold").GetComponent<Text>().text = "0";
            dialog.Find("Layout/Info/Jewels").GetComponent<Text>().text = "0";

            int itemCount = 0;
            foreach (Prize prize in prizes)
            {
                // entry stays null for coin prizes and unknown types. Only prizes that got a slot
                // are counted and parented below.
                GameObject entry = null;

                if (prize.type == Prize.Type.ZOMON)
                {
                    entry = Instantiate(creaturePrefab.gameObject);
                    CreatureIconBuilder.Update(entry, prize.creature);
                }
                else if (prize.type == Prize.Type.RUNE)
                {
                    entry = Instantiate(prizePrefab.gameObject);
                    RuneIconBuilder.UpdateWithNoCount(entry, prize.rune);
                }
                else if (prize.type == Prize.Type.DICE)
                {
                    entry = Instantiate(prizePrefab.gameObject);
                    DiceIconBuilder.Update(entry, prize.dice);
                }
                else if (prize.type == Prize.Type.POTION ||
                         prize.type == Prize.Type.DUST ||
                         prize.type == Prize.Type.BALL)
                {
                    entry = Instantiate(prizePrefab.gameObject);
                    ItemIconBuilder.Update(entry, prize);
                }
                else if (prize.type == Prize.Type.SOFT_COINS)
                {
                    dialog.Find("Layout/Info/Gold").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
                }
                else if (prize.type == Prize.Type.HARD_COINS)
                {
                    dialog.Find("Layout/Info/Jewels").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
                }
                else
                {
                    // Unknown prize types are skipped and only logged, so the rest of the list
                    // still shows.
                    Debug.LogWarning("Prize " + prize + " won't be visible in pop-up");
                }

                if (entry != null)
                {
                    itemCount++;
                    entry.transform.SetParent(contents, false);
                    entry.SetActive(true);
                    // Every slot prefab needs a "Count/Label" child. A prize with count 1500 shows
                    // "x1,500".
                    entry.transform.Find("Count/Label").GetComponent<Text>().text = string.Format("x{0:n0}", prize.count);
                }
            }

            // At most 3 columns: 5 slots give 3 columns, and no slots still give 1.
            contents.GetComponent<GridLayoutGroup>().constraintCount = Mathf.Clamp(itemCount, 1, 3);
        }

        public override void Update(Transform dialog)
        {
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 200;
        }

        /// <summary>
        /// Fills the rank badge: background sprite, star icons and labels for normal ranks, or a
        /// legend rank label and effect for rank 0.
        /// </summary>
        private void UpdatePlayerRank(Transform root)
        {
            Image image = root.Find("Background").GetComponent<Image>();
            Text description = root.Find("Label").GetComponent<Text>();
            Text legendRank = root.Find("Legend Rank").GetComponent<Text>();
            Transform legendFx = root.Find("Legend FX");

            List<Sprite> arenaSprites = Zomon.PVPScreen.rankBackgrounds;
            // Stars from an earlier call are removed by name first. New stars are named "Star"
            // below so the next call can find them.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform childNode = root.GetChild(i);
                if (childNode.name == "Star")
                    Destroy(childNode.gameObject);
            }

            // Legend rank uses sprite 0 and shows its position instead of stars. The legend FX
            // child is optional, hence the null check.
            if (rank == 0)  // Legend
            {
                image.sprite = arenaSprites[0];
                description.text = string.Empty;
                legendRank.text = string.Format("Legend rank {0:n0}", rankLegend);

                if (legendFx != null)
                    legendFx.gameObject.SetActive(true);
            }
            else if (rank < arenaSprites.Count)
            {
                image.sprite = arenaSprites[rank];
                for (int starIndex = 0; starIndex < rankStars; starIndex++)
                {
                    GameObject starGO = new GameObject();
                    starGO.AddComponent<Image>().sprite = Zomon.PVPScreen.rankStar;
                    starGO.transform.SetParent(root, false);
                    starGO.GetComponent<RectTransform>().sizeDelta = Zomon.PVPScreen.rankStar.rect.size;
                    // Stars are laid out 81 pixels apart starting at x = -141. Three stars land at
                    // -141, -60 and 21.
                    starGO.GetComponent<RectTransform>().anchoredPosition = new Vector2(81 * starIndex - 141, 5);
                    starGO.name = "Star";
                }
                description.text = rank.ToString();

                if (legendFx != null)
                    legendFx.gameObject.SetActive(false);

                legendRank.text = string.Empty;
            }
            
            // The badge shifts left as Player.SizeForRank grows. If it returned 0.5, x would be
            // 120 × 0.5 − 20 = 40; if it returned 1, x would be −20.
            root.GetComponent<RectTransform>().anchoredPosition = new Vector2(120 * (1 - Player.SizeForRank(rank)) - 20f, -107f);
        }

        public override bool RightButtonPressed()
        {
            rotatingIcon.gameObject.SetActive(true);
            // The buttons fade out and the spinner shows, so the claim is visibly in flight.
            buttons.GetComponent<CanvasGroup>().alpha = 0;

            var request = new ClaimFinalPVPRewards();
            request.Send();

            return true;
        }
    }


    public class LevelUpDialog : Dialog
    {
        /// <summary>
        /// The Rewards struct is a value type. The five-number constructor fills its fields in
        /// place without allocating it first.
        /// </summary>
        private Rewards rewards;

        public LevelUpDialog(Rewards rewards)
        {
            this.rewards = rewards;
            objectName = "LevelUp";
            width = 850;
            height = 1080;
        }

        public LevelUpDialog(int energy, int teamCost, int maxAllies, int softCoins, int hardCoins)
        {
            this.rewards.energy = energy;
            this.rewards.teamCost = teamCost;
            this.rewards.maxAllies = maxAllies;
            this.rewards.softCoins = softCoins;
            this.rewards.hardCoins = hardCoins;
            // The level is read from Player.Level when the dialog is built, not when it is shown.
            this.rewards.level = Player.Level;
            objectName = "LevelUp";
            width = 850;
            height = 1080;
        }

        public override void Show(Transform dialog)
        {
            dialog = dialog.Find("Layout");
            dialog.Find("Info").GetComponent<Text>().text = string.Format("You have reached level {0}!", rewards.level);

            // Each stat row is hidden when its bonus is zero or negative; its count text is still
            // written.
            dialog.Find("Energy").gameObject.SetActive(rewards.energy > 0);
            dialog.Find("Energy/Count").GetComponent<Text>().text = string.Format("+{0:n0}", rewards.energy);

            dialog.Find("TeamCost").gameObject.SetActive(rewards.teamCost > 0);
            dialog.Find("TeamCost/Count").GetComponent<Text>().text = string.Format("+{0:n0}", rewards.teamCost);

            dialog.Find("MaxAllies").gameObject.SetActive(rewards.maxAllies > 0);
            dialog.Find("MaxAllies/Count").GetComponent<Text>().text = string.Format("+{0:n0}", rewards.maxAllies);

            dialog.Find("Reward/SoftCoins").GetComponent<Text>().text = string.Format("{0:n0}", rewards.softCoins);
            dialog.Find("Reward/SoftCoins").gameObject.SetActive(rewards.softCoins > 0);
            dialog.Find("Reward/SoftCoinsSprite").gameObject.SetActive(rewards.softCoins > 0);
            dialog.Find("Reward/HardCoins").GetComponent<Text>().text = string.Format("{0:n0}", rewards.hardCoins);
            dialog.Find("Reward/HardCoins").gameObject.SetActive(rewards.hardCoins > 0);
            dialog.Find("Reward/HardCoinsSprite").gameObject.SetActive(rewards.hardCoins > 0);
            // The separator only appears when both coin amounts are positive, so a single currency
            // shows alone.
            dialog.Find("Reward/Separator").gameObject.SetActive(rewards.hardCoins > 0 && rewards.softCoins > 0);

            // The reward heading and the coin row hide together when neither coin amount is
            // positive.
            dialog.Find("RewardText").gameObject.SetActive(rewards.hardCoins > 0 || rewards.softCoins > 0);
            dialog.Find("Reward").gameObject.SetActive(rewards.hardCoins > 0 || rewards.softCoins > 0);
        }

        public override void Update(Transform dialog)
        {
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 200;
        }

        /// <summary>
        /// Values the level-up dialog displays: the new level plus each bonus granted on reaching
        /// it.
        /// </summary>
        public struct Rewards
        {
            public int level;
            public int energy;
            public int teamCost;
            public int maxAllies;
            public int softCoins;
            public int hardCoins;
        }
    }

    public class FullInventoryDialog : Dialog
    {
        /// <summary>
        /// Optional callback run after an expansion brings the inventory back within capacity.
        /// </summary>
        public delegate void OnPurchase();

        private Goodie tier1goodie;
        private Goodie tier2goodie;
        /// <summary>
        /// Holds the "Layout" child, not the root passed to Show. Button paths in the handlers are
        /// relative to it, and BuyExpansion re-shows through its parent.
        /// </summary>
        private Transform dialog;
        private OnPurchase callback;

        public FullInventoryDialog(OnPurchase callback = null)
        {
            objectName = "InventoryFull";
            width = 900;
            height = 1250;
            this.callback = callback;
        }

        public override void Show(Transform dialog)
        {
            // The parameter is reassigned to "Layout", so every path below is relative to the
            // layout.
            dialog = dialog.Find("Layout");
            this.dialog = dialog;

            // Equality gives the "full" text. Otherwise the excess is shown: 105 creatures with
            // room for 100 reads "5 Zomons too many".
            if (Player.Inventory.Count == Player.MaxZomons)
            {
                dialog.Find("Info").GetComponent<Text>().text = "Your inventory is full with " + Player.Inventory.Count + " Zomons";
            }
            else
            {
                dialog.Find("Info").GetComponent<Text>().text = "You have <color=\"red\">" + string.Format("{0:n0}", Player.Inventory.Count - Player.MaxZomons) + "</color> Zomons too many";
            }

            // A missing shop entry leaves the goodie null, and that tier's button is disabled as
            // sold out below.
            Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("extend_inventory_tier_1", out tier1goodie);
            Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("extend_inventory_tier_2", out tier2goodie);

            // Tier 1 is sold out once capacity is within 4 of the game maximum. With a maximum of
            // 200 it stays on sale up to a capacity of 196.
            if (tier1goodie == null || Player.MaxZomons > GameVar.Instance.maxInventoryZomons-4)
            {
                dialog.Find("Buttons/1").GetComponent<Button>().interactable = false;
                dialog.Find("Buttons/1/Text").GetComponent<Text>().text = "Sold Out";
                // Without the jewel icon the label is centered at x 0. With a price it moves to x
                // 44 to make room for the icon.
                dialog.Find("Buttons/1/Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 6);

                dialog.Find("Buttons/1/Jewels").gameObject.SetActive(false);
            }
            else
            {
                dialog.Find("Buttons/1").GetComponent<Button>().interactable = true;
                dialog.Find("Buttons/1/Text").GetComponent<Text>().text = string.Format("{0:n0}", tier1goodie.price);
                dialog.Find("Buttons/1/Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(44, 6);

                dialog.Find("Buttons/1/Jewels").gameObject.SetActive(true);
            }

            // Resets the loading look that BuyExpansion sets when a purchase starts, so a re-shown
            // dialog has normal buttons.
            dialog.Find("Buttons/1/Green").gameObject.SetActive(true);
            dialog.Find("Buttons/1/Text").gameObject.SetActive(true);
            dialog.Find("Buttons/1/Rotating Icon").gameObject.SetActive(false);



            // Tier 2 uses a margin of 40. With a maximum of 200 it stays on sale up to a capacity
            // of 160.
            if (tier2goodie == null || Player.MaxZomons > GameVar.Instance.maxInventoryZomons - 40)
            {
                dialog.Find("Buttons/2").GetComponent<Button>().interactable = false;
                dialog.Find("Buttons/2/Text").GetComponent<Text>().text = "Sold Out";
                dialog.Find("Buttons/2/Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 6);

                dialog.Find("Buttons/2/Jewels").gameObject.SetActive(false);
            }
            else
            {
                dialog.Find("Buttons/2").GetComponent<Button>().interactable = true;
                dialog.Find("Buttons/2/Text").GetComponent<Text>().text = string.Format("{0:n0}", tier2goodie.price);
                dialog.Find("Buttons/2/Text").GetComponent<RectTransform>().anchoredPosition = new Vector2(44, 6);

                dialog.Find("Buttons/2/Jewels").gameObject.SetActive(true);
            }

            dialog.Find("Buttons/2/Green").gameObject.SetActive(true);
            dialog.Find("Buttons/2/Text").gameObject.SetActive(true);
            dialog.Find("Buttons/2/Rotating Icon").gameObject.SetActive(false);
        }

        /// <summary>
        /// Buys one expansion tier. If jewels are short it opens the not-enough-jewels flow;
        /// otherwise it shows the button's spinner and sends the purchase.
        /// </summary>
        private void BuyExpansion(Transform button, Goodie goodie)
        {
            if (Player.HardCoins < goodie.price)
            {
                // Both the cancel path and the shop's back paths reopen this same dialog with the
                // original callback, so the player comes back here.
                System.Action back = delegate ()
                {
                    Zomon.Popup.ShowFullInventoryDialog(callback);
                };

                // The first argument is the jewel shortfall. With a price of 50 and 30 jewels, 20
                // is passed.
                Zomon.Popup.NotEnoughHardCoins(goodie.price - Player.HardCoins, delegate
                {
                    Zomon.Popup.ShowJewelsShopDialog(back, back);
                }, delegate
                {
                    Zomon.Popup.ShowFullInventoryDialog(callback);
                });
                return;
            }

            // The clicked button switches to its loading look until the purchase reply comes back.
            button.Find("Green").gameObject.SetActive(false);
            button.Find("Text").gameObject.SetActive(false);
            button.Find("Rotating Icon").gameObject.SetActive(true);
            button.Find("Jewels").gameObject.SetActive(false);

            PurchaseGoodie request = new PurchaseGoodie(goodie, delegate ()
            {
                // Refreshes the player's inventory state before the capacity check below.
                Zomon.Instance.PlayerInventoryUpdated();

                // Still over capacity: the dialog refills itself from the root (the parent of
                // Layout) so the player can buy again. Otherwise the popup closes and the callback
                // runs.
                if (Player.Inventory.Count > Player.MaxZomons)
                {
                    Show(dialog.parent);
                }
                else
                {
                    Zomon.Popup.Hide();
                    if (callback != null)
                        callback();
                }
            });    
            request.Send();
        }

        public override bool LeftButtonPressed()
        {
            BuyExpansion(dialog.Find("Buttons/1"), tier1goodie);

            return true;
        }

        public override bool RightButtonPressed()
        {
            BuyExpansion(dialog.Find("Buttons/2"), tier2goodie);

            return true;
        }

        public override bool ExtraButtonPressed()
        {
            // Opens the creature screen so the player can free space by hand instead of buying.
            Zomon.Instance.ShowScreen(Zomon.Screen.ZOMONS, null);

            return false;
        }

        public override void Update(Transform dialog)
        {
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 100;
        }
    }

    public class MidasHandDialog : Dialog
    {
        /// <summary>
        /// Gold amounts, one per line in reveal order. The first goodie.amount entries are paid
        /// hands and the rest are lucky extras.
        /// </summary>
        private int[] hands;
        private Goodie goodie;
        /// <summary>
        /// Seconds since the last line was revealed; drives the timed reveal in Update.
        /// </summary>
        private float elapsed;
        private Transform rotatingIcon;
        private Transform container;
        private List<Transform> lines = new List<Transform>();
        /// <summary>
        /// Index of the last revealed line. -1 means none has been revealed yet.
        /// </summary>
        private int currentLine = -1;

        public MidasHandDialog(Goodie goodie, int[] hands)
        {
            this.goodie = goodie;
            this.hands = hands;
            objectName = "MidasHand";
            width = 940;
            height = 800;
        }

        /// <summary>
        /// Swaps in new results and rebuilds the lines. Show resets the reveal timer, so the
        /// animation starts again.
        /// </summary>
        public void NewHand(Transform dialog, Goodie goodie, int[] hands)
        {
            this.goodie = goodie;
            this.hands = hands;
            Show(dialog);
        }

        public override void Show(Transform dialog)
        {
            // The dialog needs a user-specific goodie. Otherwise it logs an error and sets the
            // flag itself, then goes on.
            if (!goodie.userSpecific)
            {
                Debug.LogError("Goodie " + goodie.code + " is not user specific");
                goodie.userSpecific = true;
            }

            container = dialog.Find("Layout/Container");
            for (int i = 0; i < container.childCount; i++)
            {
                Destroy(container.GetChild(i).gameObject);
            }

            // The "Again" price comes from the last Goodie.List entry that shares this code. If
            // none matches, the goodie's own price is used.
            int price = goodie.price;
            foreach (Goodie candidate in Goodie.List)
            {
                if (candidate.code == goodie.code)
                {
                    Debug.Log("new " + goodie.code + " price: " + candidate.price);
                    price = candidate.price;
                }
            }

            // The next purchase is labeled with one more hand than the current one.
            dialog.Find("Layout/Buttons/Again/Label").GetComponent<Text>().text = string.Format("Again: {0:n0} hands", goodie.amount+1);
            dialog.Find("Layout/Buttons/Again/Price").GetComponent<Text>().text = string.Format("{0:n0}", price);

            rotatingIcon = dialog.Find("Layout/Rotating Icon");
            rotatingIcon.gameObject.SetActive(false);

            GameObject prefab = dialog.Find("MidasLine").gameObject;
            lines.Clear();
            for (int i = 0; i < hands.Length; i++)
            {
                int hand = hands[i];

                GameObject line = Instantiate(prefab);
                line.transform.SetParent(container, false);
                // Each line shows the per-hand cost with integer division: a price of 100 over 3
                // hands shows 33.
                line.transform.Find("Container/Jewels/Label").GetComponent<Text>().text = string.Format("{0:n0}", goodie.price / goodie.amount);
                line.transform.Find("Container/Jewels/Hand/Label").GetComponent<Text>().text = string.Format("{0:n0}", i + 1);
                line.transform.Find("Container/Gold/Label").GetComponent<Text>().text = string.Format("{0:n0}", hand);

                // Lines past the paid count show the lucky icon instead of a hand number.
                line.transform.Find("Container/LuckyIcon").gameObject.SetActive(i >= goodie.amount);
                line.transform.Find("Container/Jewels/Hand").gameObject.SetActive(i < goodie.amount);

                // Lines start hidden, and only the first five are active, so the list shows at
                // most five rows at a time.
                line.transform.Find("Container").gameObject.SetActive(false);
                line.SetActive(i < 5);
                lines.Add(line.transform);
            }

            elapsed = 0;
            currentLine = -1;
        }

        public override void Update(Transform dialog)
        {
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 200;

            // Every 0.65 seconds the next line is revealed and its "Launch" animation starts. The
            // timer is set back to zero rather than reduced by 0.65.
            elapsed += Time.deltaTime;
            if (elapsed > 0.65f)
            {
                elapsed = 0;
                currentLine++;
                
                if (currentLine < lines.Count())
                {
                    if (currentLine >= 5)
                    {
                        lines[currentLine - 5].gameObject.SetActive(false);
                        lines[currentLine].gameObject.SetActive(true);
                    }
                    lines[currentLine].Find("Container").gameObject.SetActive(true);
                    lines[currentLine].Find("Container").GetComponent<Animator>().SetBool("Launch", true);
                }
            }
        }

        public override bool RightButtonPressed()
        {
            // Clearing the lines list stops Update's reveal, because currentLine is never below
            // the count of an empty list.
            for (int i = 0; i < container.childCount; i++)
            {
                Destroy(container.GetChild(i).gameObject);
            }
            rotatingIcon.gameObject.SetActive(true);
            lines.Clear();

            // The purchase uses the shop's own goodie with the same code, not the one held by this
            // dialog.
            foreach (Goodie candidate in Goodie.ForUIShopAsList)
            {
                if (candidate.code == goodie.code)
                {
                    PurchaseGoodie request = new PurchaseGoodie(candidate, false);
                    request.Send();
                    return true;
                }
            }

            // Reached only when no shop goodie matches; the spinner stays on and nothing is sent.
            Debug.LogError("Shop contains no Midas Hand goodie with code " + goodie.code);

            return true;
        }
    }

    public class VIPLevelUpDialog : Dialog
    {
        public VIPLevelUpDialog()
        {
            objectName = "VIPLevelUp";
            // Only the width is fixed here. The height comes from the layout in Update.
            width = 900;
        }

        public override void Show(Transform dialog)
        {
            dialog.Find("Layout/Info").GetComponent<Text>().text = "You have reached level " + Player.VIP + "!";
            // The rewards text is built for the current VIP level, with "#FFE800" passed as the
            // color argument.
            dialog.Find("Layout/Rewards").GetComponent<Text>().text = VIPLevelsDialog.RewardsForLevel(Player.VIP, "#FFE800");
        }

        public override void Update(Transform dialog)
        {
            height = dialog.Find("Layout").GetComponent<RectTransform>().rect.height + 200;
        }
    }

    public partial class EventBossFightDialog : Dialog
    {
        /// <summary>
        /// -1 matches no tab, so the first TabClicked with any index always switches and refreshes.
        /// </summary>
        private int selectedTab = -1;
        private float timeSinceLastMessage;
        private float timeSinceLastUpdate;
        private Transform dialog;
        private Button bossButton;
        private Button logButton;
        private Button rewardsButton;
        private Sprite selectedButtonSprite;
        private Sprite unselectedButtonSprite;
        private Transform contents;
        private User first, mvp, finisher;
        private int mvpDamage, firstDamage, finisherDamage;
        private bool stopUpdating;
        private EventBossFight fight;

        public EventBossFightDialog(EventBossFight fight)
        {
            this.fight = fight;
            objectName = "EventBossFight";
            width = 930;
            height = 1200;
        }

        public  int GetFightID() {
            return fight.id;
        }

        /// <summary>
        /// Clicking the tab that is already selected does nothing. Otherwise it plays the slot
        /// sound, updates the tab sprites, records the tab and refreshes the contents.
        /// </summary>
        public void TabClicked(int index)
        {
            if(selectedTab != index)
            {
                Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.TEAM_SLOT);
                ShowTabSprite(index);
                selectedTab = index;
                UpdateContents(false);
            }
        }

        /// <summary>
        /// Replaces the held fight data, then redraws the current tab from it.
        /// </summary>
        public void UpdateContents(EventBossFight fight) {
            this.fight = fight;
            UpdateContents(false);
        }

        /// <summary>
        /// Sets the stopUpdating flag; nothing in this class clears it again.
        /// </summary>
        public void StopUpdating()
        {
            stopUpdating = true;
        }
    }
}
