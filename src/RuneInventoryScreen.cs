/*
 * Shows the player's unequipped runes as a grid of icons, one cell per rune id with a stack count,
 * and lets the player charm, engrave or sell them depending on mode. UpdateContents groups
 * Player.RuneInventory into slots, sorts and filters them, and creates or reuses cells tracked in
 * contentsByInstanceId. Colorize then styles each cell from the disabled rules and the sell
 * selection. Clicks go through RuneClicked to the charm popup, the sell selection or the engrave
 * confirmation, and the selection (rune id to count) drives the information bar, sell price and
 * confirm button. After every contents update, LateUpdate spends two frames toggling the
 * GridLayoutGroup and culling cells outside the scrolled view.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Linq;

public class RuneInventoryScreen : MonoBehaviour
{

    /// <summary>
    /// Gathers every unequipped instance of one rune id into one grid cell. instance is the first
    /// such instance met in the inventory and gives the cell its key in contentsByInstanceId; count
    /// is how many unequipped instances share that rune id.
    /// </summary>
    private class Slot
    {
        public RuneInstance instance;
        public int count;
    }

    // Rune buttons are coloured as follows:
    //      - Disabled          nearly black
    //      - Unselected        white
    //      - Selected          darkened
    public Color disabledColor = new Color(0.05f, 0.05f, 0.05f);
    public Color unselectedColor = new Color(1.0f, 1.0f, 1.0f);
    public Color selectedColor = new Color(0.25f, 0.25f, 0.25f);

    /// <summary>
    /// Grid parent of all cells. Each child is a wrapper GameObject holding one prefab clone: the
    /// wrapper's active state carries the view filter, while the clone's active state carries
    /// off-screen culling.
    /// </summary>
    public Transform contents;
    /// <summary>
    /// Template for a cell; the code finds its children Rune, Background, Label and New by name.
    /// </summary>
    public GameObject prefab;
    public GameObject runePopup;
    public Text sortOrderLabel;
    public AutoHide orderSubmenu;
    public Text viewFilterLabel;
    public AutoHide filterSubmenu;
    /// <summary>
    /// Chooses what a click does (see RuneClicked), which runes are disabled and whether the sell
    /// information bar is shown.
    /// </summary>
    public Mode mode;
    public SortOrder sortOrder;
    public ViewFilter viewFilter;
    public Font overlayFont;
    public Material overlayMaterial;
    public Color overlayColor;
    public Button confirmButton;
    public Button zomonsButton;
    public Transform informationBar;
    public RuneInstance Target;
    /// <summary>
    /// Only read in ENGRAVE mode, where they are passed with the clicked rune to the engrave
    /// confirmation popup.
    /// </summary>
    [HideInInspector]
    public int runeSlotIndex;
    [HideInInspector]
    public CreatureInstance targetCreature;

    /// <summary>
    /// Set by OnEnable so that the next UpdateContents refreshes runeViewHistory once, then cleared
    /// there.
    /// </summary>
    private bool updateViewHistory = false;

    private ViewHistory runeViewHistory = new ViewHistory("rune_inventory_history");

    /// <summary>
    /// Rebuilt from scratch on every UpdateContents call; slotByRuneId is keyed by rune id, so two
    /// instances of the same rune share one slot.
    /// </summary>
    private List<Slot> slots;
    private Dictionary<int, Slot> slotByRuneId;

    public enum Mode
    {
        CHARM,
        ENGRAVE,
        SELL
    }

    public enum SortOrder
    {
        XP,
        TYPE,
        ATK,
        DEF,
        CRI,
        EVA,
        HEALTH,
        NAME
    }

    public enum ViewFilter
    {
        ALL,
        WATER,
        FIRE,
        EARTH,
        WIND,
        DARKNESS
    }

    /// <summary>
    /// The label under each icon follows the sort key so the sorted value is visible. Numbers use
    /// the n0 format, e.g. an attack of 1500 shows as ATK 1,500 in an English culture; XP and NAME
    /// fall back to the rune name.
    /// </summary>
    private string RuneInfo(RuneInstance instance)
    {
        switch(sortOrder)
        {
	        case SortOrder.ATK:
	            return string.Format("ATK {0:n0}", instance.rune.attack);
	
	        case SortOrder.DEF:
	            return string.Format("DEF {0:n0}", instance.rune.defense);
	
	        case SortOrder.CRI:
	            return string.Format("CRI {0:n0}", instance.rune.critical);
	
	        case SortOrder.EVA:
	            return string.Format("EVA {0:n0}", instance.rune.evade);
	
	        case SortOrder.HEALTH:
	            return string.Format("HP {0:n0}", instance.rune.health);
                
            case SortOrder.TYPE:
                return instance.rune.TypeName;
	
	        case SortOrder.XP:
	        case SortOrder.NAME:
	        default:
	            return instance.rune.name; 
        }
    }

    /// <summary>
    /// Text for sortOrderLabel; XP reads Charmed because that order ranks by evolution first.
    /// </summary>
    private static string SortOrderName(SortOrder order)
    {
        switch (order)
        {
            case SortOrder.TYPE:
                return "Type";

            case SortOrder.XP:
                return "Charmed";

            case SortOrder.ATK:
                return "ATK";

            case SortOrder.DEF:
                return "DEF";
		
		    case SortOrder.CRI:
                return "CRI";
		
		    case SortOrder.EVA:
                return "EVA";

            case SortOrder.HEALTH:
                return "Health";
		
		    case SortOrder.NAME:
                return "Name";

            default:
                return "??";
        }
    }

    /// <summary>
    /// Comparison for List.Sort, where UpdateContents passes the first slot's rune as y and the
    /// second as x. Numeric keys return x minus y and sort descending: with attacks 10 and 30,
    /// CompareRunes(a, b) returns 30 - 10 = 20, so the 10 rune goes after. Text keys compare y to x
    /// and sort ascending. XP sorts by evolution descending, then type name, then name. Unlisted
    /// orders return 0, leaving their relative order to List.Sort, which is not stable.
    /// </summary>
    private int CompareRunes(Rune y, Rune x)
    {
        switch(sortOrder)
        {
            case SortOrder.TYPE:
                return String.Compare(y.TypeName, x.TypeName);

	        case SortOrder.XP:
                if (x.evolution != y.evolution)
                    return x.evolution - y.evolution;
                if (String.Compare(y.TypeName, x.TypeName) != 0)
                    return String.Compare(y.TypeName, x.TypeName);
                return String.Compare(y.name, x.name);
	
	        case SortOrder.ATK:
                return x.attack - y.attack;

	        case SortOrder.DEF:
                return x.defense - y.defense;
		
		    case SortOrder.CRI:
                return x.critical - y.critical;
		
		    case SortOrder.EVA:
                return x.evade - y.evade;

            case SortOrder.HEALTH:
                return x.health - y.health;
		
		    case SortOrder.NAME:
                return String.Compare(y.name, x.name);

	        default:
                return 0;
        }
    }

    /// <summary>
    /// Text for viewFilterLabel; WIND reads Air to match Rune.Type.AIR, which MatchesFilter tests
    /// for it.
    /// </summary>
    private static string ViewFilterName(ViewFilter filter)
    {
        switch (filter)
        {
            case ViewFilter.ALL:
                return "All";
		
		    case ViewFilter.FIRE:
                return "Fire";
		
		    case ViewFilter.EARTH:
                return "Earth";
		
		    case ViewFilter.WIND:
                return "Air";

            case ViewFilter.WATER:
                return "Water";
		
		    case ViewFilter.DARKNESS:
                return "Darkness";

            default:
                return "??";
        }
    }

    /// <summary>
    /// ALL, and any value outside the enum, let every rune through; each other filter tests one
    /// Rune.Type.
    /// </summary>
    private static bool MatchesFilter(ViewFilter filter, Rune rune)
    {
        switch (filter)
        {
            case ViewFilter.ALL:
                return true;

	        case ViewFilter.FIRE:
                return rune.type == Rune.Type.FIRE;

	        case ViewFilter.EARTH:
                return rune.type == Rune.Type.EARTH;
		
		    case ViewFilter.WIND:
                return rune.type == Rune.Type.AIR;

	        case ViewFilter.WATER:
                return rune.type == Rune.Type.WATER;

	        case ViewFilter.DARKNESS:
                return rune.type == Rune.Type.DARKNESS;

	        default:
                return true;
        }
    }

    /// <summary>
    /// Only CHARM mode disables anything: a rune with runesToEvolve of 0 is greyed out with a Final
    /// Evolution overlay. ENGRAVE and SELL leave every rune enabled with an empty message.
    /// </summary>
    private bool ShouldBeDisabled(RuneInstance instance, out string message)
    {
        switch(mode)
        {
            case Mode.CHARM:
                if (instance.rune.runesToEvolve == 0)
                {
                    message = "Final\nEvolution";
                    return true;
                }
                break;

	        case Mode.ENGRAVE:
                break;

	        case Mode.SELL:
                break;
        }
        message = string.Empty;
        return false;
    }

    /// <summary>
    /// Maps the id of each slot's representative instance to its prefab clone, which sits inside
    /// the wrapper under contents. UpdateContents uses it to reuse cells instead of recreating
    /// them.
    /// </summary>
    private Dictionary<long, Transform> contentsByInstanceId = new Dictionary<long, Transform>();
    /// <summary>
    /// Sell selection keyed by rune id, not instance id, holding how many instances of that rune
    /// are to be sold.
    /// </summary>
    private Dictionary<int, int> selection = new Dictionary<int, int>();
    /// <summary>
    /// True only in SELL mode when the rune id has an entry in selection; count then gives the
    /// number for the Selected Icon.
    /// </summary>
    private bool ShouldBeselected(Rune rune, out int count)
    {
        if (mode == Mode.SELL)
        {
            if (selection.TryGetValue(rune.id, out count))
                return true;
        }
        count = 0;
        return false;
    }

    /// <summary>
    /// Content scroll position already applied to the popup; UpdateRunePopupPosition moves the
    /// popup by the change since then.
    /// </summary>
    private float runePopupOffset;

    /// <summary>
    /// Starts true, so the first UpdateContents destroys and recreates all cells even when called
    /// with rebuild false.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// Setting this while the object is active runs UpdateContents at once with the default
    /// rebuild, so setting either true or false rebuilds the grid. While inactive, a true value
    /// waits for OnEnable, whose UpdateContents call then forces the rebuild.
    /// </summary>
    public bool Dirty
    {
        get
        {
            return dirty;
        }
        set
        {
            dirty = value;
            if (gameObject.activeInHierarchy)
            {
                UpdateContents();
            }
        }
    }

    /// <summary>
    /// Two-frame handshake with LateUpdate: UpdateContents raises contentsDirty, and
    /// secondDirtyFrame marks the frame after the grid layout was disabled.
    /// </summary>
    private bool contentsDirty = false;
    private bool secondDirtyFrame = false;

    // Use this for initialization
    void Start()
    {
        // Hides the template so it never shows as a cell; cells are clones made in UpdateContents.
        prefab.SetActive(false);
        runeViewHistory.Load();
    }

    /// <summary>
    /// Runs each time the screen opens. It closes the popup and submenus, clears any earlier sell
    /// selection, asks for one history refresh and updates the cells. That update reorders and
    /// refilters existing cells unless dirty forces a rebuild. SelectionUpdated then resets the
    /// information bar and confirm button.
    /// </summary>
    void OnEnable()
    {
        runePopup.gameObject.SetActive(false);
        orderSubmenu.gameObject.SetActive(false);
        filterSubmenu.gameObject.SetActive(false);
        updateViewHistory = true;
        selection.Clear();
        UpdateContents(false);
        SelectionUpdated();
    }
    
    /// <summary>
    /// Closes the popups through AutoHide and saves the view history, so the New markers carry over
    /// past leaving the screen.
    /// </summary>
    void OnDisable()
    {
        runePopup.GetComponent<AutoHide>().Hide();
        orderSubmenu.GetComponent<AutoHide>().Hide();
        filterSubmenu.GetComponent<AutoHide>().Hide();
        runeViewHistory.Save();
    }

    /// <summary>
    /// With rebuild false, cells already in contentsByInstanceId are reused: they get a fresh label
    /// and filter state and are moved to the end of contents in sort order, so sibling order
    /// matches the sorted slot list. Slots without a cell, and every slot after a rebuild, get a
    /// new wrapper and prefab clone. A pending dirty flag always upgrades the call to a rebuild.
    /// </summary>
    public void UpdateContents(bool rebuild = true)
    {
        if (dirty)
        {
            rebuild = true;
            dirty = false;
        }
        // Start time for the duration written by the Debug.Log at the end.
        int log = System.Environment.TickCount;

        if (rebuild)
        {
            // First destroy all the existing children
            for (int i = 0; i < contents.childCount; i++)
            {
                // Destroy takes effect at the end of the frame, so childCount does not shrink
                // during this loop and indexing by i visits every child.
                Destroy(contents.GetChild(i).gameObject);
            }

            // Cleared with the cells so every slot below takes the create branch.
            contentsByInstanceId.Clear();
            SelectionUpdated();
        }

        slots = new List<Slot>();
        slotByRuneId = new Dictionary<int, Slot>();

        // Runes with a non-zero zomonInstanceId are equipped and left out of the grid.
        foreach(RuneInstance instance in Player.RuneInventory.Values)
        {
            if (instance.zomonInstanceId != 0)
                continue;
            Slot slot;
            if (!slotByRuneId.TryGetValue(instance.runeId, out slot))
            {
                slot = new Slot();
                slot.instance = instance;
                slot.count = 0;
                if (instance.zomonInstanceId == 0)
                    slotByRuneId[instance.runeId] = slot;
                slots.Add(slot);
            }
            slot.count++;
        }

        // Sorting happens before any cell is placed; the loop below then appends new cells, or
        // moves reused ones last, in this order.
        slots.Sort((Slot x, Slot y) =>
        {
            return CompareRunes(x.instance.rune, y.instance.rune);
        });

        if (mode == Mode.SELL)
            informationBar.gameObject.SetActive(true);
        else
            informationBar.gameObject.SetActive(false);

        foreach (Slot slot in slots)
        {
            RuneInstance instance = slot.instance;
            Transform targetTransform = null, parentTransform = null;
            // Reuse is keyed on the slot's representative instance id; after a rebuild the map is
            // empty, so this always misses.
            if (contentsByInstanceId.TryGetValue(instance.id, out targetTransform))
            {
                parentTransform = targetTransform.parent;
            }

            bool matchesFilter = MatchesFilter(viewFilter, instance.rune);

            Button button = null;
            // Reuse path: refreshes the label for the current sort and toggles the wrapper for the
            // current filter. The icon and the count drawn by RuneIconBuilder are left as they
            // were.
            if (!rebuild && targetTransform != null)
            {
                // Ensure the containing thing always appears at the end of the list just in case
                parentTransform.transform.SetAsLastSibling();

                Text label = targetTransform.Find("Label").GetComponent<Text>();
                label.text = RuneInfo(instance);

                Image iconImage = targetTransform.Find("Rune").GetComponent<Image>();

                Button[] buttons = targetTransform.GetComponentsInChildren<Button>(true);
                if (buttons.Length > 0)
                    button = buttons[0];

                if (parentTransform.gameObject.activeSelf != matchesFilter)
                {
                    parentTransform.gameObject.SetActive(matchesFilter);
                }

            }
            else
            {
                // Create path: the wrapper carries the filter state and a RectTransform for the
                // GridLayoutGroup on contents to position. SetParent with false keeps local values
                // instead of world position.
                GameObject parent = new GameObject();
                parent.SetActive(matchesFilter);
                parent.name = "Instance " + instance.id;
                parentTransform = parent.AddComponent<RectTransform>();
                parentTransform.SetParent(contents, false);
                GameObject runeSlot = Instantiate(prefab);
                // The clone stays inactive here; HideObjectsOutOfView activates only the cells in
                // view.
                runeSlot.SetActive(false);

                // This handles the count (e.g. X2) info
                RuneIconBuilder.Update(runeSlot, instance.rune, slot.count);

                targetTransform = runeSlot.transform;
                targetTransform.SetParent(parentTransform, false);

                Image iconImage = targetTransform.Find("Rune").GetComponent<Image>();
                if (!string.IsNullOrEmpty(instance.rune.icon))
                {
                    iconImage.sprite = SpriteLibrary.GetSprite("runes", instance.rune.icon);
                }

                // The Button is added at runtime with the icon as its target graphic. The listener
                // captures this slot's instance, so a click reports the representative instance
                // even when count is above 1.
                button = targetTransform.gameObject.AddComponent<Button>();
                button.targetGraphic = iconImage;
                button.onClick.AddListener(() =>
                {
                    RuneClicked(instance);
                });

                Transform labelTransform = targetTransform.transform.Find("Label");
                if(labelTransform != null)
                {
                    Text text = labelTransform.GetComponent<Text>();
                    text.text = RuneInfo(instance);
                }

                // Registered so later non-rebuild updates, clicks and selection recolouring can
                // find this cell.
                contentsByInstanceId[instance.id] = targetTransform;
            }

            // Applies disabled, selected or normal styling on both paths, so a mode or selection
            // change shows after any update.
            Colorize(targetTransform, instance, button);

            // The New badge follows runeViewHistory for the rune id, which all instances of that
            // rune share.
            Transform newIcon = targetTransform.transform.Find("New");
            if (newIcon != null && instance != null && runeViewHistory != null)
            {
                newIcon.gameObject.SetActive(runeViewHistory.IsNew(instance.runeId));
            }
            else
            {
                Debug.LogWarning($"No newIcon found at {targetTransform.name}");
            }

        }

        // Runs once per OnEnable. Every rune id the player owns, equipped ones included, goes to
        // runeViewHistory.Update, and entries for ids no longer owned are removed when the history
        // holds more entries than there are ids. This comes after the badges above, so they show
        // the state from before this visit.
        if(updateViewHistory)
        {
            HashSet<long> allIds = new HashSet<long>();
            foreach(RuneInstance instance in Player.RuneInventory.Values)
            {
                allIds.Add(instance.runeId);
            } 

            foreach(long runeId in allIds)
            {
                runeViewHistory.Update(runeId);
            }

            if(runeViewHistory != null && runeViewHistory.Count > allIds.Count)
            {
                runeViewHistory.RemoveAll(runeViewHistory.Keys.Where(id => !allIds.Contains(id)));
            }

            updateViewHistory = false;
        }
        Debug.Log($"Rune inventory contents updated in {(System.Environment.TickCount - log)} ms ({slots.Count} slots from {Player.RuneInventory.Count} runes, rebuild = {rebuild})");
        // Hands off to LateUpdate, which culls and relayouts over the next two frames.
        contentsDirty = true;
    }

    /// <summary>
    /// Precedence is disabled, then selected, then normal: a disabled rune never shows the Selected
    /// Icon, even if its id is in the selection. When no button is passed, the first Button under
    /// root, inactive ones included, is used. The icon and background images both take the chosen
    /// colour.
    /// </summary>
    private void Colorize(Transform root, RuneInstance i, Button button = null)
    {
        if (button == null)
        {
            Button[] buttons = root.GetComponentsInChildren<Button>(true);
            if (buttons.Length > 0)
                button = buttons[0];
        }
        Image iconImage = root.Find("Rune").GetComponent<Image>();
        Image backgroundImage = root.Find("Background").GetComponent<Image>();

        int count;
        bool selected = ShouldBeselected(i.rune, out count);

        string message;
        bool disabled = ShouldBeDisabled(i, out message);

        if (disabled)
        {
            // A disabled Button component ignores clicks, so RuneClicked cannot fire for this
            // cell.
            if(button != null)
                button.enabled = false;
            iconImage.color = disabledColor;
            backgroundImage.color = disabledColor;

            AddOverlayLabel(iconImage.transform, message);
            HideSelectedIcon(root);
        }
        else if(selected)
        {
            if (button != null)
                button.enabled = true;
            iconImage.color = selectedColor;
            backgroundImage.color = selectedColor;
            RemoveOverlayLabel(iconImage.transform);
            ShowSelectedIcon(root, count);
        }
        else
        {
            if (button != null)
                button.enabled = true;
            iconImage.color = unselectedColor;
            backgroundImage.color = unselectedColor;
            RemoveOverlayLabel(iconImage.transform);
            HideSelectedIcon(root);
        }
    }

    /// <summary>
    /// Reuses an existing Overlay child under parent and only changes its text, so repeated
    /// Colorize calls never stack overlays. A new overlay is 210 by 210, scaled by 1.25 and raised
    /// 5 units, and uses the inspector font, material and colour.
    /// </summary>
    private Transform AddOverlayLabel(Transform parent, string overlayText)
    {
        Transform overlayTransform = parent.Find("Overlay");
        GameObject overlay;
        Text text = null;
        if (overlayTransform != null)
        {
            overlay = overlayTransform.gameObject;
            text = overlay.GetComponent<Text>();
        }
        else
        {
            overlay = new GameObject();
            overlay.name = "Overlay";
            RectTransform rect = overlay.AddComponent<RectTransform>();
            rect.localScale = new Vector3(1.25f, 1.25f, 1.25f);
            rect.SetParent(parent, false);
            rect.anchoredPosition = new Vector2(0, 5);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 210);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 210);
            text = overlay.AddComponent<Text>();
            text.color = overlayColor;
            text.alignment = TextAnchor.MiddleCenter;
            text.font = overlayFont;
            text.fontSize = 0;
            text.material = overlayMaterial;
        }
        text.text = overlayText;
        return overlay.transform;
    }

    /// <summary>
    /// Undoes AddOverlayLabel when a rune becomes enabled or selected; a missing overlay is
    /// ignored.
    /// </summary>
    private void RemoveOverlayLabel(Transform parent)
    {
        Transform overlay = parent.Find("Overlay");
        if (overlay != null)
        {
            Destroy(overlay.gameObject);
        }
    }

    /// <summary>
    /// Caps the badge at two digits: every count of 99 and above reads 99, e.g. 150 shows 99 while
    /// 98 shows 98. A cell without a Selected Icon child is left unchanged.
    /// </summary>
    private void ShowSelectedIcon(Transform parent, int count)
    {
        Transform selected = parent.Find("Selected Icon");
        if (selected != null)
        {
            selected.gameObject.SetActive(true);
            Text text = selected.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.text = string.Format("{0}", (count > 98)? 99 : count);
            }
        }
    }

    private void HideSelectedIcon(Transform parent)
    {
        Transform selected = parent.Find("Selected Icon");
        if (selected != null)
        {
            selected.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Replaces the selection with an empty one, then recolours every cell whose instance is still
    /// in Player.RuneInventory. Cells whose instance has left the inventory are skipped, so the
    /// indexer is never used with a missing key.
    /// </summary>
    public void SelectNone()
    {
        selection = new Dictionary<int, int>();
        foreach (KeyValuePair<long, Transform> kvp in contentsByInstanceId)
        {
            if (Player.RuneInventory.ContainsKey(kvp.Key))
                Colorize(kvp.Value, Player.RuneInventory[kvp.Key]);
        }
        SelectionUpdated();
    }

    /// <summary>
    /// The total is the sum of the selected counts, e.g. {rune 4: 2, rune 9: 3} reads Sell 5 runes
    /// for, with gold from SellPrice. With nothing selected in SELL mode the gold is hidden and the
    /// zomons button shown instead. In every mode the confirm button is interactable exactly when
    /// selection is non-empty.
    /// </summary>
    private void SelectionUpdated()
    {
        Text informationLabel = informationBar.Find("Container/Label").GetComponent<Text>();
        if (informationLabel == null)
            return;

        int count = 0;
        foreach (KeyValuePair<int, int> kvp in selection)
        {
            count += kvp.Value;
        }

        if (mode == Mode.SELL)
        {
            if (selection.Count == 0)
            {
                informationBar.Find("Container/Gold Sprite").gameObject.SetActive(false);
                informationBar.Find("Container/Gold").gameObject.SetActive(false);
                informationLabel.text = string.Format(@"                  Select runes");
                zomonsButton.gameObject.SetActive(true);
            }
            else
            {
                informationBar.Find("Container/Gold Sprite").gameObject.SetActive(true);
                informationBar.Find("Container/Gold").gameObject.SetActive(true);
                informationBar.Find("Container/Gold").GetComponent<Text>().text = string.Format("{0:n0}", SellPrice());
                informationLabel.text = string.Format("Sell {0} runes for", count);
                zomonsButton.gameObject.SetActive(false);
            }
        }
        if (selection.Count == 0)
        {
            confirmButton.interactable = false;
        }
        else
        {
            confirmButton.interactable = true;
        }
    }

    /// <summary>
    /// The popup layout starts as looking up; runePopupId is -1 whenever no rune's popup is meant
    /// to be open.
    /// </summary>
    private bool runePopupLookingUp = true;
    private long runePopupId = -1;
    /// <summary>
    /// If the popup is already visible, it is hidden first and this method runs again from the Hide
    /// callback, which then finds it hidden and opens it for the new rune. Opening needs the
    /// instance to have a cell: the popup goes to the wrapper's position plus the stored scroll
    /// offset. Both stat lines are filled, then UpdateRunePopupPosition applies the scroll change
    /// and picks the arrow.
    /// </summary>
    private void UpdateRunePopup(bool shown, RuneInstance instance = null)
    {
        if (!shown)
        {
            runePopup.GetComponent<AutoHide>().Hide();
            runePopupId = -1;
        }
        else
        {
            if (runePopup.GetComponent<AutoHide>().IsVisible())
            {
                runePopup.GetComponent<AutoHide>().Hide(() =>
                {
                    UpdateRunePopup(shown, instance);
                });
            }
            else
            {
                runePopupId = instance.id;
                Vector2 newPos = new Vector2(0, runePopupOffset);
                runePopup.GetComponent<RectTransform>().anchoredPosition = contentsByInstanceId[instance.id].parent.GetComponent<RectTransform>().anchoredPosition + newPos;
                runePopup.SetActive(true);
                runePopup.transform.Find("Stat1").GetComponent<Text>().text = instance.rune.GetPrimaryStatString();
                runePopup.transform.Find("Stat2").GetComponent<Text>().text = instance.rune.GetSecondaryStatString();
                
                Button popupButton = runePopup.transform.Find("Button").GetComponent<Button>();

                // Clearing first keeps listeners bound to earlier runes from firing on a later
                // click, so the button charms only this instance.
                popupButton.onClick.RemoveAllListeners();
                popupButton.onClick.AddListener(() => {
                    Zomon.Instance.CharmTargetSelected(instance);
                });

                UpdateRunePopupPosition();

                runePopup.GetComponent<AutoHide>().Show();
            }
        }
    }

    /// <summary>
    /// Adds 3 to timesSeen of an existing history entry and hides the New badge on the rune's cell;
    /// no entry is created when none exists.
    /// </summary>
    private void MarkRuneAsNotNew(Rune rune)
    {
        ViewHistoryEntry entry;
        if(runeViewHistory.TryGetValue(rune.id, out entry))
        {
            entry.timesSeen += 3;
        }

        Slot slot;
        if(slotByRuneId != null && slotByRuneId.TryGetValue(rune.id, out slot) && contentsByInstanceId.ContainsKey(slot.instance.id))
        {
            contentsByInstanceId[slot.instance.id].Find("New").gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Every click first clears the New marker. CHARM toggles the popup: a second click on the rune
    /// whose popup is open closes it, and any other click opens it. SELL toggles the rune id in the
    /// selection. ENGRAVE hands the rune, target creature and slot index to the engrave
    /// confirmation.
    /// </summary>
    private void RuneClicked(RuneInstance instance)
    {
        MarkRuneAsNotNew(instance.rune);
        switch (mode)
        {
            case Mode.CHARM:
                if (runePopup.gameObject.activeSelf && runePopupId == instance.id)
                {
                    UpdateRunePopup(false);
                }
                else
                {
                    UpdateRunePopup(true, instance);
                }

                break;

            case Mode.SELL:
                if (contentsByInstanceId.ContainsKey(instance.id))
                {
                    if (selection.ContainsKey(instance.rune.id))
                    {
                        selection.Remove(instance.rune.id);
                    }
                    else
                    {
                        // Counts the player's copies of this rune whose zomonSlot is 0. For
                        // example, three such copies open the sell dialog and return before the
                        // selection or colours change, while one copy selects a count of 1
                        // straight away.
                        int count = 0;
                        foreach (var rune in Player.RuneInventory)
                        {
                            if (rune.Value.rune.id == instance.rune.id && rune.Value.zomonSlot == 0)
                            {
                                count++;
                            }
                        }
                        if (count > 1)
                        {
                            Zomon.Popup.ShowSellRuneDialog(instance, count);
                            return;
                        }
                        selection[instance.rune.id] = count;

                    }

                    Colorize(contentsByInstanceId[instance.id].transform, instance);
                    SelectionUpdated();
                }
                else
                {
                    Debug.LogError("Rune instance " + instance.id + " not found");
                }

                break;

            case Mode.ENGRAVE:
                Zomon.Popup.ShowConfirmEngrave(targetCreature, instance, runeSlotIndex);
                break;
        }
    }

    /// <summary>
    /// Toggles the sort submenu. When opening, the filter submenu is hidden first and the sort
    /// submenu shown from its Hide callback, so the two are not open together.
    /// </summary>
    public void ShowSortPopup()
    {
        if(orderSubmenu.IsVisible())
        {
            orderSubmenu.Hide();
            return;
        }
        filterSubmenu.Hide(() =>
        {
            orderSubmenu.Show();
        });
    }

    /// <summary>
    /// option is cast straight to SortOrder, so menu entries must follow the enum order, XP as 0
    /// through NAME as 7. The non-rebuild update relabels the cells and reorders them through
    /// SetAsLastSibling.
    /// </summary>
    public void SortMenuOption(int option)
    {
        sortOrder = (SortOrder)option;
        sortOrderLabel.text = SortOrderName(sortOrder);
        UpdateContents(false);
        orderSubmenu.Hide();
    }

    /// <summary>
    /// Same toggle as ShowSortPopup with the two submenus swapped.
    /// </summary>
    public void ShowFilterPopup()
    {
        if (filterSubmenu.IsVisible())
        {
            filterSubmenu.Hide();
            return;
        }
        orderSubmenu.Hide(() =>
        {
            filterSubmenu.Show();
        });
    }

    /// <summary>
    /// option maps to ViewFilter, ALL as 0 through DARKNESS as 5. Filtering only toggles wrappers,
    /// so hidden cells keep their clones and styling.
    /// </summary>
    public void FilterMenuOption(int option)
    {
        viewFilter = (ViewFilter)option;
        viewFilterLabel.text = ViewFilterName(viewFilter);
        UpdateContents(false);
        filterSubmenu.Hide();
    }

    /// <summary>
    /// Only SELL does anything. The selection is copied so its counts can be spent while walking
    /// the inventory: with selection {7: 2} and three unequipped rune 7 instances, the first two
    /// met are added and the third is not. The list and SellPrice go to the sell dialog, and
    /// selection itself is not changed here.
    /// </summary>
    public void ConfirmButtonClicked()
    {
        switch (mode)
        {
            case Mode.SELL:
                List<RuneInstance> toSell = new List<RuneInstance>();
                Dictionary<int, int> counts = new Dictionary<int, int>(selection);
                foreach (var instance in Player.RuneInventory.Values)
                {
                    if (counts.ContainsKey(instance.rune.id) && counts[instance.rune.id] > 0 && instance.zomonInstanceId == 0)
                    {
                        toSell.Add(instance);
                        counts[instance.rune.id]--;
                    }
                }
                Zomon.Popup.ShowSellItemDialog(toSell, SellPrice());
                break;
        }
    }

    public void ZomonsButtonPressed()
    {
        Zomon.Instance.SellZomonsButtonPressed();
    }


    /// <summary>
    /// Because the secondDirtyFrame check comes before the contentsDirty one, both steps never run
    /// in one frame. The first frame culls and disables the grid; the next re-enables it and culls
    /// again.
    /// </summary>
    void LateUpdate()
    {
        // The "contents" GridLayout is going to be disabled when the contents are updated
        // We wait a turn to allow its children to recalculate their positions before re-enabling
        // the GridLayout. If we don't do this then the end result is it'll still have the positions
        // from before switching to the inventory tab, rather than being fresh from creating the contents.
        if (secondDirtyFrame)
        {
            contents.GetComponent<GridLayoutGroup>().enabled = true;
            HideObjectsOutOfView();
            secondDirtyFrame = false;
        }

        // these need to stay in separate if's to do this properly!
        if (contentsDirty)
        {
            contentsDirty = false;
            HideObjectsOutOfView();
            contents.GetComponent<GridLayoutGroup>().enabled = false;
            secondDirtyFrame = true;
        }
    }

    /// <summary>
    /// Culls by estimated row position rather than by the cells' own RectTransforms. Active
    /// wrappers are counted in sibling order, constraintCount per row, with rows yOffset apart
    /// starting at 20. Filtered-out wrappers are skipped so they take no row position. Only the
    /// clone inside each wrapper is toggled, so the wrapper keeps its place in the grid.
    /// </summary>
    public void HideObjectsOutOfView()
    {
        // If the view is showing from 200-650 and the item is 150-600, we want to show it, so don't hide it
        // If the view is showing from 200-650 and the item is 50-100, we don't want to show it, so hide it

        RectTransform contentRectTransform = contents.GetComponent<RectTransform>();
        // Height of the viewport holding contents, compared against contents' anchored y.
        RectTransform parentTransform = contents.parent.GetComponent<RectTransform>();

        Vector2 contentPos = contentRectTransform.anchoredPosition;
        float parentHeight = parentTransform.rect.height;

        GridLayoutGroup grid = contents.GetComponent<GridLayoutGroup>();

        List<Transform> childrenTransforms = new List<Transform>(contents.childCount);
        for (int i = 0; i < contents.childCount; i++)
        {
            childrenTransforms.Add(contents.GetChild(i));
        }
        childrenTransforms.Sort((a, b) => { return a.GetSiblingIndex() - b.GetSiblingIndex(); });

        int constraint = grid.constraintCount;
        float yOffset = grid.cellSize.y + grid.spacing.y;

        int j = 0;
        float topOfRow = 20;
        int childIndex = 0;

        foreach (Transform child in childrenTransforms)
        {
            // Renames every child, filtered ones included, with its visit order and sibling index.
            child.name = $"Cell {childIndex++}: {child.transform.GetSiblingIndex()}";
            if (!child.gameObject.activeSelf)
                continue;
            // j counts cells in the current row, and reaching constraintCount starts a new row.
            // With constraint 4, cell height 200 and spacing 20, yOffset is 220, so the fifth
            // active cell wraps to j 1 and topOfRow 240.
            if (j++ == constraint)
            {
                j = 1;
                topOfRow += yOffset;
            }

            // topOfRow is between contentPos.y and contentPos.y + parent height (givng a small allowance for being a bit out to be safe
            bool useful = topOfRow + yOffset > contentPos.y && topOfRow < contentPos.y + parentHeight;

            // A row is kept when any part of it overlaps the view. With contentPos.y 300 and a
            // view height of 800, a row at 240 ends at 460 and is kept, while one at 20 ends at
            // 240 and is hidden. The wrapper's first child is the prefab clone.
            GameObject cell = child.GetChild(0).gameObject;

            if (cell.activeSelf != useful)
            {
                cell.SetActive(useful);
            }
        }
    }

    /// <summary>
    /// Shifts the popup by how far contents has moved since the last call, then picks a side. With
    /// a view height of 1200 the threshold is -750: a popup at -600 looks up, with pivot y 1.6 and
    /// ArrowUp, while one at -800 uses pivot y -0.8 and ArrowDown. After a pivot change the saved
    /// position is reassigned, so the anchor point stays put and the body moves across it.
    /// </summary>
    public void UpdateRunePopupPosition()
    {
        RectTransform popupRectTransform = runePopup.GetComponent<RectTransform>();
        RectTransform contentsRectTransform = contents.GetComponent<RectTransform>();
        RectTransform parentRectTransform = contents.parent.GetComponent<RectTransform>();
        float pos = contentsRectTransform.anchoredPosition.y;
        float delta = pos - runePopupOffset;
        runePopupOffset = pos;
        popupRectTransform.anchoredPosition += new Vector2(0, delta);
        float viewSize = parentRectTransform.rect.height;
        const float canTouch = 450; // Makes it look better with buttons at the bottom
        bool lookUp = popupRectTransform.anchoredPosition.y > -(viewSize - canTouch);
        if (lookUp != runePopupLookingUp)
        {
            Vector2 oldPos = popupRectTransform.anchoredPosition;
            runePopupLookingUp = lookUp;
            // This pivot is the 140 - some pivot
            popupRectTransform.pivot = new Vector2(0.5f, runePopupLookingUp ? 1.6f : -0.8f);
            popupRectTransform.Find("ArrowUp").gameObject.SetActive(runePopupLookingUp);
            popupRectTransform.Find("ArrowDown").gameObject.SetActive(!runePopupLookingUp);
            popupRectTransform.anchoredPosition = oldPos;
        }

    }

    /// <summary>
    /// Sums count times the catalogue sellPrice for each selected rune id, e.g. {7: 3} with a
    /// sellPrice of 50 gives 150; every key must exist in Rune.byId.
    /// </summary>
    private int SellPrice()
    {
        int total = 0;
        foreach (var kvp in selection)
        {
            total += kvp.Value * Rune.byId[kvp.Key].sellPrice;
        }
        return total;
    }

    /// <summary>
    /// Sets the selected count for the instance's rune id, or removes the id when count is 0;
    /// instance.id must key a cell in contentsByInstanceId. Removing an id that was not selected
    /// does nothing, not even a redraw.
    /// </summary>
    public void SelectRunes(RuneInstance instance, int count)
    {
        if (count == 0)
        {
            if (selection.ContainsKey(instance.rune.id))
            {
                selection.Remove(instance.rune.id);
                Colorize(contentsByInstanceId[instance.id], instance);
                SelectionUpdated();
            }
        }
        else
        {
            selection[instance.rune.id] = count;
            Colorize(contentsByInstanceId[instance.id], instance);
            SelectionUpdated();
        }
    }

    /// <summary>
    /// Returns the prefab clone, not its wrapper, of the first cell in dictionary enumeration order
    /// whose instance is unequipped. Every key must still be in Player.RuneInventory, and null
    /// comes back when no cell qualifies.
    /// </summary>
    public GameObject GetCellForFirstAvailableRune()
    {
        foreach (var kvp in contentsByInstanceId)
        {
            long instanceId = kvp.Key;
            RuneInstance instance = Player.RuneInventory[instanceId];
            if (instance.zomonInstanceId == 0)
                return kvp.Value.gameObject;
        }
        return null;
    }
}
