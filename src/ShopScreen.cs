/*
 * Builds and refreshes a tabbed shop grid of real-money store products, goodies and runes, and
 * handles their purchase flow. UpdateContents either destroys every cell except the rune popup and
 * rebuilds, or toggles and refreshes existing cells found through contentsByUID by a UID string.
 * Each cell is a wrapper RectTransform holding one instantiated prefab copy. Store products show
 * only on JEWELS, runes only on RUNES, and goodies on BALLS, DICE or OTHERS by kind. After new
 * goodie or rune cells are made, LateUpdate runs a two-frame layout pass, and HideObjectsOutOfView
 * keeps only the products in visible rows active. Click handlers check coin balances before
 * opening dialogs, and purchase callbacks show a loading popup, then refresh the grid and report
 * the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class ShopScreen : MonoBehaviour, IPurchaseHandler
{

    public Transform contents;
    public GameObject prefab;
    public GameObject runePopup;
    public GameObject jewelsButton;
    public GameObject ballsButton;
    public GameObject diceButton;
    public GameObject othersButton;
    public GameObject runeButton;
    public Sprite activeButton;
    public Sprite nonActiveButton;
    public Sprite softCoinsSprite;
    private ShopTab m_ShopTab; // Which tab the user is in.
    /// <summary>
    /// Set while a store purchase is in progress, so DataUpdated knows to close the loading dialog
    /// before refreshing.
    /// </summary>
    private bool loadingData;
    /// <summary>
    /// Starts true so the first UpdateContents always rebuilds; UpdateContents clears it whenever
    /// it forces a rebuild.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// Set whenever a goodie or rune cell is created; LateUpdate consumes it to start the two-frame
    /// layout pass.
    /// </summary>
    private bool contentsDirty;
    /// <summary>
    /// Marks the frame after contentsDirty was handled, when LateUpdate turns the grid layout back
    /// on.
    /// </summary>
    private bool secondDirtyFrame;
    /// <summary>
    /// Id of the rune whose info popup is open, or -1 when none is shown.
    /// </summary>
    private int runePopupId = -1;

    /// <summary>
    /// Maps each cell's UID string to the instantiated prefab, not to the wrapper; the wrapper is
    /// reached through its parent. Cleared on every rebuild.
    /// </summary>
    private Dictionary<string, Transform> contentsByUID = new Dictionary<string, Transform>();

    public ShopTab shopTab
    {
        get { return this.m_ShopTab; }
        set
        {
            // Changing the tab refreshes in place (no rebuild) and only while the screen is
            // active; OnEnable refreshes anyway when it becomes active.
            this.m_ShopTab = value;
            if (this.gameObject.activeInHierarchy)
                this.UpdateContents(false);
        }
    }

    public bool Dirty
    {
        get { return this.dirty; }
        set
        {
            // Refreshes only on a false-to-true change while visible; UpdateContents(false) then
            // sees dirty set and forces a full rebuild. If set while hidden, the flag stays true
            // and the next OnEnable rebuilds.
            bool update = !this.dirty && value && this.GetComponent<AutoHide>().IsVisibleInHierarchy();
            this.dirty = value;
            if (update)
                this.UpdateContents(false);
        }
    }

    private void Start()
    {
        // The prefab is a template kept in the scene; it stays inactive and each cell gets its own
        // copy.
        this.prefab.SetActive(false);
    }

    private void OnEnable()
    {
        // Only the current tab's button sprite is set here; the others keep the sprite
        // ChangeActiveTab last gave them.
        this.ButtonByTab(this.shopTab).GetComponent<Image>().sprite = this.activeButton;

        jewelsButton.SetActive(true);
        ballsButton.SetActive(true);
        diceButton.SetActive(true);
        othersButton.SetActive(true);
        runeButton.SetActive(true);
       
        this.UpdateContents(false);
    }

    public void DataUpdated()
    {
        // After a purchase, the contents are rebuilt only once the loading popup has finished
        // hiding, through its callback.
        if (loadingData)
        {
            loadingData = false;
            Zomon.Popup.Hide(() => UpdateContents());
        }
        else
            UpdateContents();
    }

    public void HideLoading()
    {
        loadingData = false;
        Zomon.Popup.Hide();
    }

    /// <summary>
    /// Rebuild defaults to true; tab-property changes, the Dirty setter and OnEnable pass false to
    /// refresh in place.
    /// </summary>
    public void UpdateContents(bool rebuild = true)
    {
        Debug.Log("Updating store contents, rebuild = " + rebuild);

        if (dirty)
        {
            rebuild = true;
            dirty = false;
        }

        int t0 = Environment.TickCount;

        if (rebuild)
        {
            // The rune popup is also a child of contents, so it is the one child kept. Unity
            // destroys the others at the end of the frame, and the dictionary is cleared so no
            // stale cell is reused.
            for (int i = 0; i < contents.childCount; i++)
            {
                if (contents.GetChild(i).gameObject.name != runePopup.name)
                {
                    GameObject.Destroy(contents.GetChild(i).gameObject);
                }
            }
            this.contentsByUID.Clear();
            this.runePopup.gameObject.SetActive(false);
        }

        // Store products are processed on every refresh, so their visibility follows the tab even
        // while goodie or rune cells are shown.
        UpdateStoreProductContents(rebuild);

        if (shopTab == ShopTab.RUNES)
            UpdateGoodieContentsWithRunes(rebuild);
        else
            UpdateGoodieContents(rebuild);

        // Keeping the popup as the last sibling makes it draw above the cells.
        runePopup.transform.SetAsLastSibling();

        // Only refreshes slower than 100 ms are logged.
        if (Environment.TickCount - t0 > 100)
            Debug.Log("Shop updated in " + (Environment.TickCount - t0) + " ms");
    }

    private void UpdateStoreProductContents(bool rebuild)
    {
        foreach (StoreProduct storeProduct in StoreProduct.List)
        {
            Transform wrap = null;
            Transform product = null;
            // Keyed by the Google Play id, or by the App Store id when that is null.
            string uid = "UID:" + (storeProduct.googlePlayId ?? storeProduct.appstoreId);

            if (contentsByUID.TryGetValue(uid, out product))
                wrap = product.parent;

            bool active = shopTab == ShopTab.JEWELS;

            // The in-place path only toggles the wrapper for the current tab; name, price and
            // amount are not refreshed here.
            if (!rebuild && product != null)
            {
                if (wrap.gameObject.activeSelf != active)
                    wrap.gameObject.SetActive(active);
                continue;
            }

            // The wrapper stays active as the grid slot; the product copy starts inactive, and
            // HideObjectsOutOfView activates it once it is in view.
            GameObject go = new GameObject();
            go.SetActive(active);
            go.name = uid;
            wrap = go.AddComponent<RectTransform>();
            wrap.SetParent(this.contents, false);

            GameObject obj = GameObject.Instantiate(this.prefab);
            obj.SetActive(false);
            product = obj.transform;
            product.SetParent(wrap, false);
            product.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

            product.Find("Product Name").GetComponent<Text>().text = string.IsNullOrEmpty(storeProduct.displayTitle) ? "DEVICE REQUIRED!" : storeProduct.displayTitle;

            product.Find("Purchase Button Jewels").gameObject.SetActive(false);
            Transform purchaseButton = product.Find("Purchase Button");
            purchaseButton.gameObject.SetActive(true);
            // A product with no display price is marked disabled, so clicking it shows the
            // device-required error instead of starting a purchase.
            if (string.IsNullOrEmpty(storeProduct.displayPrice))
            {
                storeProduct.enabled = false;
                purchaseButton.Find("Text").GetComponent<Text>().text = "???";
            }
            else
            {
                storeProduct.enabled = true;
                purchaseButton.Find("Text").GetComponent<Text>().text = storeProduct.displayPrice;
            }
            product.Find("Ball").gameObject.SetActive(false);
            product.Find("You have").gameObject.SetActive(false);
            product.Find("VIP Bonus").gameObject.SetActive(false);

            // Only jewels products get a click listener; other categories are drawn without one.
            if (storeProduct.category == "jewels")
            {
                product.Find("Jewel").gameObject.SetActive(true);
                product.Find("Amount").GetComponent<Text>().text = string.Format("{0:n0}", storeProduct.amount);

                Button button = purchaseButton.GetComponent<Button>();
                button.onClick.AddListener(() => UserClickedStoreProduct(storeProduct));

                // The bonus is a fraction: with amount "500" and bonus 0.2 the cell shows 600, the
                // label reads "+20% for", and the base 500 appears in the VIP Bonus area.
                if (Player.VIPLevel.jewelsPurchaseBonus > 0) {
                    int amountValue = int.Parse (storeProduct.amount);
                    product.Find("Amount").GetComponent<Text>().text = string.Format("{0:n0}",(int)(amountValue * (1+Player.VIPLevel.jewelsPurchaseBonus)));
                    product.Find("VIP Bonus").gameObject.SetActive(true);
                    product.Find("VIP Bonus/Text").GetComponent<Text>().text = string.Format("+{0:n0}% for",(Player.VIPLevel.jewelsPurchaseBonus * 100));
                    product.Find("VIP Bonus/Amount").GetComponent<Text>().text = string.Format("{0:n0}",amountValue);
                    // Base amounts of 100 or more shift the label left by 6 units, and 1000 or
                    // more shift it a further 13, 19 in all.
                    if (amountValue>=100) {
                        product.Find("VIP Bonus/Amount").localPosition += new Vector3(-6,0,0);
                    }
                    if (amountValue>=1000) {
                        product.Find("VIP Bonus/Amount").localPosition += new Vector3(-13,0,0);
                    }
                    product.Find("VIP Bonus/VIP Level").GetComponent<Text>().text = Player.VIP.ToString();
                }

            }
            else
            {
                product.Find("Jewel").gameObject.SetActive(false);
            }

            Image image = product.Find("Product Banner").GetComponent<Image>();
            image.sprite = SpriteLibrary.GetSprite("store_products", storeProduct.banner);
            // A missing banner is only logged; the cell is still registered below.
            if (image.sprite == null)
                Debug.LogError("StoreProduct banner store_products/" + storeProduct.banner + " (" + storeProduct.product + ") not found");

            this.contentsByUID[uid] = product;
        }
    }

    private void UpdateGoodieContentsWithRunes(bool rebuild)
    {
        Goodie goodie = Goodie.RuneGoodie;
        // Without the rune goodie no rune cell can be priced, so this returns before any goodie
        // cells are hidden.
        if (goodie == null)
        {
            Debug.LogError("No rune goodie present in table!");
            return;
        }

        // Disable products.
        foreach (Goodie otherGoodie in Goodie.ForUIShopAsList)
        {
            Transform product = null;
            string uid = "UID:" + otherGoodie.code + ": " + otherGoodie.name;

            // Goodie cells are only hidden, not destroyed, so switching tabs back can reuse them
            // without a rebuild.
            if (contentsByUID.TryGetValue(uid, out product) && product.parent.gameObject.activeSelf)
            {
                product.parent.gameObject.SetActive(false);
            }
        }

        int currentIndex = 0;
        foreach (Rune rune in Rune.List)
        {
            // Only ultimate runes marked visible in the shop are listed; UpdateGoodieContents
            // hides exactly this set.
            if (rune.evolution != Evolution.Ultimate || rune.visibleInShop == false)
                continue;

            Transform wrap = null;
            Transform product = null;
            // All rune cells share the rune goodie's code and name, made unique by the rune id.
            string uid = "UID:" + goodie.code + ": " + goodie.name + "/" + rune.id;
            if (contentsByUID.TryGetValue(uid, out product))
                wrap = product.parent;

            int ownedAmount = Player.RuneCount(rune.id);
            string ownedText = string.Format("you have {0}", ownedAmount);
            // With 3 owned and 1 engraved the label reads "3 (1 engraved)"; with none engraved it
            // stays "you have 3".
            if (ownedAmount > 0)
            {
                int engravedAmount = Player.EngravedRuneCount(rune.id);
                if (engravedAmount > 0)
                    ownedText = string.Format("{0} ({1} engraved)", ownedAmount, engravedAmount);
            }

            // The in-place path refreshes amount, price and owned count, since these change after
            // purchases without a rebuild.
            if (!rebuild && product != null)
            {
                if (!wrap.gameObject.activeSelf)
                    wrap.gameObject.SetActive(true);

                product.Find("Amount").GetComponent<Text>().text = string.Format("x{0:n0}", goodie.amount);
                product.Find("Purchase Button Jewels").Find("Cost").GetComponent<Text>().text = string.Format("{0:n0}", goodie.price);
                product.Find("You have/Text").GetComponent<Text>().text = ownedText;
            }
            else
            {
                // The copies give each listener its own rune and index. currentIndex counts only
                // newly built rune cells and sets where the info popup is placed.
                int localCurrentIndex = currentIndex;
                Rune localCurrentRune = rune;

                contentsDirty = true;
                GameObject go = new GameObject();
                go.SetActive(true);
                go.name = uid;
                wrap = go.AddComponent<RectTransform>();
                wrap.SetParent(this.contents, false);
                

                GameObject obj = GameObject.Instantiate(this.prefab);
                obj.SetActive(false);
                product = obj.transform;
                product.SetParent(wrap, false);
                product.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                product.Find("Product Name").GetComponent<Text>().text = rune.name;

                Sprite sprite = null;
                Transform purchaseButton = product.Find("Purchase Button Jewels");

                Transform ball = product.Find("Ball");
                ball.gameObject.SetActive(true);

                sprite = SpriteLibrary.GetSprite("runes", rune.icon);
                ball.GetComponent<Image>().sprite = sprite;

                product.Find("Amount").gameObject.SetActive(true);
                product.Find("Amount").GetComponent<Text>().text = string.Format("x{0:n0}", goodie.amount);
                product.Find("Amount").GetComponent<Text>().color = new Color(0.965f, 0.894f, 0.745f);

                product.Find("Jewel").gameObject.SetActive(false);
                product.Find("You have").gameObject.SetActive(true);
                product.Find("You have/Image").gameObject.SetActive(true);

                product.Find("You have/Image").GetComponent<Image>().sprite = sprite;
                product.Find("You have/Text").GetComponent<Text>().text = ownedText;

                // Set purchase button.
                product.Find("Purchase Button").gameObject.SetActive(false);
                purchaseButton.gameObject.SetActive(true);
                purchaseButton.Find("Cost").GetComponent<Text>().text = string.Format("{0:n0}", goodie.price);
                // Every rune cell is priced by the one rune goodie; the clicked rune picks what is
                // bought.
                Button button = product.Find("Purchase Button Jewels").GetComponent<Button>();
                button.onClick.AddListener(() => UserClickedRune(localCurrentRune));

                // Hide product image.
                product.Find("Product Banner").gameObject.SetActive(false);

                // Set rune icon in rune slot.
                Transform runeSlot = product.Find("Rune Slot");
                runeSlot.gameObject.SetActive(true);
                RuneIconBuilder.UpdateWithNoCount(runeSlot.gameObject, rune);
                // Tapping the rune slot toggles the stats popup, positioned from this cell's
                // index.
                runeSlot.GetComponent<Button>().onClick.AddListener(() => ShowRuneInfo(localCurrentIndex, localCurrentRune));

                this.contentsByUID[uid] = product;

                currentIndex++;
            }
        }
    }

    private void UpdateGoodieContents(bool rebuild)
    {
        List<Goodie> goodies = Goodie.ForUIShopAsList;

        // Disable products.
        foreach (Rune rune in Rune.List)
        {
            if (rune.evolution != Evolution.Ultimate || rune.visibleInShop == false)
                continue;

            string uid = "UID:" + Goodie.RuneGoodie.code + ": " + Goodie.RuneGoodie.name + "/" + rune.id;
            Transform product = null;
            if (contentsByUID.TryGetValue(uid, out product))
            {
                product.parent.gameObject.SetActive(false);
            }
        }

        foreach (Goodie goodie in goodies)
        {
            // Goodies that cannot be acquired in the store get no cell at all.
            if (!goodie.canAcquire("store"))
                continue;

            Transform wrap = null;
            Transform product = null;
            string uid = "UID:" + goodie.code + ": " + goodie.name;
            if (contentsByUID.TryGetValue(uid, out product))
                wrap = product.parent;
            
            bool active;
            // Each goodie shows on one tab: balls first, then dice, otherwise others.
            if (goodie.isBall())
                active = shopTab == ShopTab.BALLS;
            else if (goodie.isDie())
                active = shopTab == ShopTab.DICE;
            else
                active = shopTab == ShopTab.OTHERS;

            Sprite sprite = null;

            // An existing cell is only shown or hidden here; its owned text is refreshed by the
            // usage block below.
            if (!rebuild && product != null)
            {
                if (wrap.gameObject.activeSelf != active)
                    wrap.gameObject.SetActive(active);
            }
            else
            {
                contentsDirty = true;
                GameObject go = new GameObject();
                go.SetActive(active);
                go.name = uid;
                wrap = go.AddComponent<RectTransform>();
                wrap.SetParent(this.contents, false);
                

                GameObject obj = GameObject.Instantiate(this.prefab);
                obj.SetActive(false);
                product = obj.transform;
                product.SetParent(wrap, false);
                product.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

                product.Find("Product Name").GetComponent<Text>().text = goodie.name;

                Transform purchaseButton = product.Find("Purchase Button Jewels");

                Transform ball = product.Find("Ball");
                if (goodie.isBall())
                {
                    ball.gameObject.SetActive(true);
                    sprite = SpriteLibrary.GetSprite("items", goodie.banner);
                    ball.GetComponent<Image>().sprite = sprite;
                    purchaseButton.gameObject.GetComponent<Button>().interactable = goodie.purchaseButtonEnabled();
                    // Refill balls hide the ball icon and amount but keep the sprite, which still
                    // feeds the "You have" image.
                    if (goodie.isRefill())
                    {
                        ball.gameObject.SetActive(false);
                        product.Find("Amount").gameObject.SetActive(false);
                    }
                    else
                    {
                        ball.gameObject.SetActive(true);
                        product.Find("Amount").gameObject.SetActive(true);
                        product.Find("Amount").GetComponent<Text>().text = string.Format("x{0:n0}",goodie.amount);
                        product.Find("Amount").GetComponent<Text>().color = new Color(0.965f, 0.894f, 0.745f);
                    }
                    product.Find("Jewel").gameObject.SetActive(false);
                }
                else if (goodie.isMidasHand())
                {
                    // Midas hand uses the soft-coin sprite and moves the amount label to a fixed
                    // position.
                    ball.gameObject.SetActive(false);
                    sprite = softCoinsSprite;
                    product.Find("Amount").gameObject.SetActive(true);
                    product.Find("Amount").GetComponent<Text>().text = string.Format("x{0:n0}",goodie.amount);
                    product.Find("Amount").GetComponent<Text>().color = Color.white;
                    product.Find("Jewel").gameObject.SetActive(false);
                    product.Find("Amount").GetComponent<RectTransform>().anchoredPosition = new Vector2(-140f, -87f);
                }
                else
                {
                    ball.gameObject.SetActive(false);
                    purchaseButton.gameObject.GetComponent<Button>().interactable = goodie.purchaseButtonEnabled();
                    product.Find("Amount").gameObject.SetActive(false);
                    product.Find("Jewel").gameObject.SetActive(false);
                }

                // Hard-coin goodies use the jewel button with the cost; soft-coin goodies use the
                // plain button with the price and coin name. A goodie in any other currency gets
                // no listener.
                if (goodie.currency == Goodie.GoodieCurrency.HARD_COINS)
                {
                    product.Find("Purchase Button").gameObject.SetActive(false);
                    purchaseButton.gameObject.SetActive(true);
                    purchaseButton.Find("Cost").GetComponent<Text>().text = string.Format("{0:n0}", goodie.price);
                    Button button = product.Find("Purchase Button Jewels").GetComponent<Button>();
                    button.onClick.AddListener(() => UserClickedGoodie(goodie));
                }
                else if (goodie.currency == Goodie.GoodieCurrency.SOFT_COINS)
                {
                    purchaseButton.gameObject.SetActive(false);
                    Transform goldButton = product.Find("Purchase Button");
                    goldButton.gameObject.SetActive(true);
                    goldButton.Find("Text").GetComponent<Text>().text = string.Format("{0:n0} {1}", goodie.price, goodie.humanCoin());
                    goldButton.GetComponent<Button>().onClick.AddListener(() => UserClickedGoodie(goodie));
                }

                Image image = product.Find("Product Banner").GetComponent<Image>();
                image.sprite = SpriteLibrary.GetSprite("goodies", goodie.banner);
                if (image.sprite == null)
                    Debug.LogError("Goodie banner goodies/" + goodie.banner + " (" + goodie.name + ") not found");

                this.contentsByUID[uid] = product;

                // Midas hand always shows the soft-coin image; other goodies show an image only
                // when a ball sprite was set above.
                if (goodie.isMidasHand()) {
                    product.Find("You have/Image").gameObject.SetActive(true);
                    product.Find("You have/Image").GetComponent<Image>().sprite = sprite;
                } else if (sprite != null) {
                    product.Find("You have/Image").gameObject.SetActive(true);
                    product.Find("You have/Image").GetComponent<Image>().sprite = sprite;
                } else {
                    product.Find("You have/Image").gameObject.SetActive(false);
                }
            }

            // Runs for new and existing cells, so owned counts stay current on in-place refreshes.
            // Midas hand shows its description instead, and a null usage hides the label.
            string usageText = goodie.GetUsage();
            if (goodie.isMidasHand())
            {
                product.Find("You have").gameObject.SetActive(true);
                product.Find("You have/Image").gameObject.SetActive(true);
                product.Find("You have/Text").GetComponent<Text>().text = goodie.description;
            }
            else if (usageText != null)
            {
                product.Find("You have").gameObject.SetActive(true);
                product.Find("You have/Text").GetComponent<Text>().text = string.Format("you have {0}", usageText);
            }
            else
            {
                product.Find("You have").gameObject.SetActive(false);
            }
        }
    }

    public void purchaseInitiated()
    {
        // The loading dialog stays up until DataUpdated or HideLoading closes it.
        this.loadingData = true;
        Zomon.Popup.ShowLoadingDialog(null);
    }

    public void purchaseCancelled()
    {
        // Clears the loading flag and hides the dialog without refreshing the grid.
        Zomon.ShopScreen.HideLoading();
    }

    public void purchaseProcessedWithResult(string result, string error)
    {
        // The grid is refreshed before the result dialog for every result; an unknown result
        // string shows no dialog.
        Zomon.ShopScreen.DataUpdated();
        switch (result)
        {
            case "success":
                Zomon.Popup.ShowMessageDialog("Purchase completed", "Thanks for your purchase!", null);
                break;
            case "failed":
                Zomon.Popup.ShowMessageDialog("Purchase failed (E-10)", "Try again later please.", null);
                break;
            case "retry":
                Zomon.Popup.ShowMessageDialog("Purchase failed (E-20)", "Please restart the game to finish your purchase.", null);
                break;
            // A discarded pending purchase is reported like a plain error, using the given error
            // text when it is not null.
            case "discard-pending":
            case "error":
                Zomon.Popup.ShowMessageDialog("Purchase failed (E-30)", error ?? "Try again later please.", null);
                break;
            case "error-store":
                Zomon.Popup.ShowErrorDialog("Purchase failed (E-40)", "Try again later please.", null);
                break;
        }
    }

    private void UserClickedGoodie(Goodie goodie)
    {
        // Name change always checks hard coins, whatever its currency, and opens the rename dialog
        // instead of buying directly. The shortfall is passed on: price 100 with 30 coins asks for
        // 70.
        if (goodie.code.Equals("name_change"))
        {
            if (Player.HardCoins < goodie.price)
                Zomon.Popup.NotEnoughHardCoins(goodie.price - Player.HardCoins, null, null);
            else
                Zomon.Popup.ShowChangeNameDialog();
        }
        else if (goodie.currency == Goodie.GoodieCurrency.HARD_COINS && Player.HardCoins < goodie.price)
            Zomon.Popup.NotEnoughHardCoins(goodie.price - Player.HardCoins, null, null);
        else if (goodie.currency == Goodie.GoodieCurrency.SOFT_COINS && Player.SoftCoins < goodie.price)
            Zomon.Popup.NotEnoughSoftCoins(null);
        else
            Zomon.Instance.ShopGoodieChoosed(goodie, null);
    }

    private void UserClickedRune(Rune rune)
    {
        if (Player.HardCoins < Goodie.RuneGoodie.price)
        {
            Zomon.Popup.NotEnoughHardCoins(Goodie.RuneGoodie.price - Player.HardCoins, null, null);
            return;
        }

        // With a price of 50, 100 coins or more open the buy-multiple dialog, while 50 to 99 open
        // a single confirmation.
        if (Player.HardCoins >= 2 * Goodie.RuneGoodie.price)
            Zomon.Popup.ShowBuyMultiple(rune, (Action)null);
        else
            Zomon.Popup.ShowConfirmRunePurchase(rune);
    }

    private void UserClickedStoreProduct(StoreProduct storeProduct)
    {
        if (StoreProduct.purchasesEnabled())
        {
            if (storeProduct.enabled)
                ZomonIAP.Instance.initiatePurchase(storeProduct, 1, this);
            else
                Zomon.Popup.ShowErrorDialog("Device required!", "InApp purchases require a device", null);
        }
        else
        {
            Zomon.Popup.ShowErrorDialog("Purchase not allowed", "You are not allowed to authorize payments.", null);
        }
    }

    public void SelectTab(ShopTab option)
    {
        this.SelectTab((int) option);
    }

    public void SelectTab(int option)
    {
        ShopTab previousShopTab = this.shopTab;
        // Sets the backing field, not the property, so the only refresh is the full rebuild below.
        // The previous tab is read first so that its button sprite can be reset.
        this.m_ShopTab = (ShopTab) option;
        this.UpdateContents();
        ChangeActiveTab(previousShopTab, this.shopTab);
    }

    private void ChangeActiveTab(ShopTab previousTab, ShopTab currentTab)
    {
        GameObject previousButton = this.ButtonByTab(previousTab);
        GameObject activeButton = this.ButtonByTab(currentTab);

        previousButton.GetComponent<Image>().sprite = this.nonActiveButton;
        activeButton.GetComponent<Image>().sprite = this.activeButton;
    }

    public enum ShopTab
    {
        JEWELS = 0,
        BALLS = 1,
        DICE = 2,
        OTHERS = 3,
        RUNES = 4
    }

    // Return the game object based on the tab provided.
    private GameObject ButtonByTab(ShopTab tab)
    {
        switch (tab)
        {
            case ShopTab.JEWELS:
                return this.jewelsButton;
            case ShopTab.BALLS:
                return this.ballsButton;
            case ShopTab.DICE:
                return this.diceButton;
            case ShopTab.OTHERS:
                return this.othersButton;
            case ShopTab.RUNES:
                return this.runeButton;
            default:
                return null;
        }
    }


    private void LateUpdate()
    {
        // Checked before contentsDirty so each pass spans two frames. In the first, culling runs
        // and the layout group is turned off; in the next, the layout group is turned back on and
        // culling runs again.
        if (this.secondDirtyFrame)
        {
            this.contents.GetComponent<GridLayoutGroup>().enabled = true;
            this.HideObjectsOutOfView();
            this.secondDirtyFrame = false;
        }
        if (this.contentsDirty)
        {
            this.contentsDirty = false;
            this.HideObjectsOutOfView();
            this.contents.GetComponent<GridLayoutGroup>().enabled = false;
            this.secondDirtyFrame = true;
        }
    }

    public void HideObjectsOutOfView()
    {
        // The content's anchored y is used as the scroll offset, and the parent's height as the
        // visible height.
        Vector2 anchoredPosition = this.contents.GetComponent<RectTransform>().anchoredPosition;
        float height = this.contents.parent.GetComponent<RectTransform>().rect.height;
        GridLayoutGroup layout = this.contents.GetComponent<GridLayoutGroup>();

        // Create list for children sequentially
        List<Transform> children = new List<Transform>(this.contents.childCount);
        for (int i = 0; i < this.contents.childCount; i++)
        {
            // The rune popup is left out, which also keeps its name unchanged for the rebuild
            // check in UpdateContents.
            if (contents.GetChild(i).gameObject.name != runePopup.name)
                children.Add(this.contents.GetChild(i));
        }
        children.Sort((a, b) => a.GetSiblingIndex() - b.GetSiblingIndex());

        int cols = layout.constraintCount;
        float offset = layout.cellSize.y + layout.spacing.y;
        int index = 0;
        float currentCellY = 0f;
        int i2 = 0;
        foreach (Transform transform1 in children)
        {
            // Every cell, active or not, is renamed with its order and sibling index; lookups go
            // through contentsByUID, not names.
            transform1.name = "Cell " + (i2++) + ": " + transform1.transform.GetSiblingIndex();
            if (!transform1.gameObject.activeSelf)
                continue;
            // Cells fill rows of constraintCount. With 3 columns, the first three active cells are
            // row 0, and the fourth moves to row 1 with index reset to 1. Inactive wrappers take
            // no slot.
            if (index++ == cols)
            {
                index = 1;
                currentCellY += offset;
            }
            // A row is visible when the span from currentCellY to currentCellY + offset overlaps
            // the span from the scroll offset to the scroll offset + height.
            bool active = currentCellY + offset > anchoredPosition.y && currentCellY < anchoredPosition.y + height;
            // Only the product inside is toggled; the wrapper stays active so the grid keeps its
            // slot.
            if (transform1.childCount > 0)
            {
                GameObject gameObject = transform1.GetChild(0).gameObject;
                if (gameObject.activeSelf != active)
                    gameObject.SetActive(active);
            }
        }
    }

    private void OnDisable()
    {
        // Closing the screen also closes the rune popup and clears its id, so reopening starts
        // with no popup.
        this.HideRuneInfo();
    }

    private void HideRuneInfo()
    {
        this.runePopup.GetComponent<AutoHide>().Hide();
        this.runePopupId = -1;
    }

    private void ShowRuneInfo(int index, Rune rune)
    {
        runePopup.transform.SetAsLastSibling();
       
        // Rows are 275 units apart, starting at -144; for example index 2 gives -694.
        float offset = index * -275 - 144;
        Debug.Log("Showing runePopup at offset " + offset);

        if (this.runePopup.GetComponent<AutoHide>().IsVisible())
        {
            // Tapping the same rune closes the popup; another rune waits for the hide to finish,
            // then reopens the popup for that rune.
            if (this.runePopupId == rune.id)
                this.HideRuneInfo();
            else
                this.runePopup.GetComponent<AutoHide>().Hide(() => ShowRuneInfo(index, rune));
            return;
        }

        this.runePopupId = rune.id;
        GameObject popup = this.runePopup.gameObject;
        popup.GetComponent<RectTransform>().anchoredPosition = new Vector2(366f, offset);
        this.runePopup.SetActive(true);
        this.runePopup.transform.Find("Stat1").GetComponent<Text>().text = rune.GetPrimaryStatName();
        this.runePopup.transform.Find("Stat2").GetComponent<Text>().text = rune.GetSecondaryStatName();
        this.runePopup.transform.Find("Value1").GetComponent<Text>().text = rune.GetPrimaryStatValue();
        this.runePopup.transform.Find("Value2").GetComponent<Text>().text = rune.GetSecondaryStatValue();
        this.runePopup.GetComponent<AutoHide>().Show();
    }
}
