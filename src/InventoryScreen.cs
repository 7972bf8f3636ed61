/*
 * Shows the player's creature collection as a scrollable grid of icon cells and adapts it to the
 * current task: building a team, choosing creatures to enhance, evolve, feed into an evolution,
 * engrave, sell, use an item on, or pick an engraved rune from. UpdateContents is the hub: it
 * sorts the inventory, filters it and builds or reuses one cell per creature, then colours each
 * cell through ShouldBeDisabled and ShouldBeselected. Clicks feed a shared selection list of
 * instance ids that drives the selection badges, the information bar and the confirm button. A
 * contentsDirty flag hands off to LateUpdate, which deactivates the icons of off-screen cells over
 * two frames. In rune-picking mode a row of rune cells is spliced into the grid below the clicked
 * creature.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

public class InventoryScreen:MonoBehaviour
{
    public Transform contents;
    public GameObject prefab;
    public GameObject runePrefab;
    public GameObject runePopup;

    /// <summary>
    /// Selects how the screen filters cells, what disables a cell, what a click does and which
    /// buttons and counters are visible.
    /// </summary>
    public enum Mode {
        TEAM,
        ENHANCE,
        EVOLVE,
        EVOLVE_ADD,
		SELECT_ENGRAVED_RUNE_FOR_CHARM,
        ENGRAVE,
        USE_POTION,
        USE_DUST,
        SELL
    }

    /// <summary>
    /// Values are cast from menu option indices in SortMenuOption, so declaration order matters: 0
    /// is XP, 1 is DATE, and so on.
    /// </summary>
    public enum SortOrder {
        XP,
        DATE,
        TEAM_COST,
        RARITY,
        ATK,
        DEF,
        CRI,
        EVA,
        HEALTH,
        NAME
    }

    private Mode m_Mode;
    /// <summary>
    /// Assigning a mode rebuilds the contents at once only while the screen is active in the
    /// hierarchy; otherwise the new mode takes effect at the next OnEnable.
    /// </summary>
    public Mode mode {
        set {
            m_Mode = value;
            if (gameObject.activeInHierarchy) {
                UpdateContents();
            }
        }
        get { return m_Mode; }
    }

    [HideInInspector]
    public int teamSlotIndex;

    [HideInInspector]
    public int teamIndex;

    [HideInInspector]
    public CreatureInstance target;

    [HideInInspector]
    public ItemInstance targetItem;

    /// <summary>
    /// Records which creature ids have been seen, so cells can show a "New" badge; persisted under
    /// its key on Load and Save.
    /// </summary>
    ViewHistory instanceViewHistory = new ViewHistory("inventory_history");
	/// <summary>
	/// Set on each OnEnable so that the next UpdateContents registers every inventory id in the
	/// history and prunes ids no longer owned.
	/// </summary>
	bool updateViewHistory = false;

    public SortOrder sortOrder = SortOrder.DATE;
    public Text sortOrderLabel;
    public AutoHide orderSubmenu;

    /// <summary>
    /// Values are cast from filter menu option indices in FilterMenuOption: 0 ALL, 1 WATER, 2 FIRE,
    /// 3 EARTH, 4 WIND, 5 DARKNESS.
    /// </summary>
    public enum ViewFilter {
        ALL,
        WATER,
        FIRE,
        EARTH,
        WIND,
        DARKNESS,
    }

    public Text viewFilterLabel;
    public AutoHide filterSubmenu;

    public Color labelColor;

    public Font overlayFont;
    public Material overlayMaterial;
    public Color overlayColor;

    public ViewFilter viewFilter = ViewFilter.ALL;

    public Color disabledColor = new Color(0.05f, 0.05f, 0.05f);
    public Color unselectedColor = new Color(0.25f, 0.25f, 0.25f);
    public Color selectedColor = new Color(1, 1, 1);

    public Button confirmButton;
    public Button runesButton;
    public Button viewButton;
    public Button sortButton;
    public Button autoButton;

	public Transform informationBar;

	public Transform runeFrame;

    public RectTransform countPanel;
    public Text countLabel;

    /// <summary>
    /// State of the rune detail popup: which way its arrow points, which rune it shows (-1 when
    /// hidden) and the scroll position last applied to it.
    /// </summary>
    bool runePopupLookingUp = true;
    long runePopupId = -1;
    float runePopupOffset;

	/// <summary>
	/// Hides the template prefab so only instantiated copies appear. In Unity, OnEnable runs before
	/// Start on first activation, so the first refresh happens before the history is loaded.
	/// </summary>
	void Start()
	{
		prefab.SetActive(false);
        instanceViewHistory.Load();
	}

    /// <summary>
    /// Resets popups and the selection, then refreshes reusing existing cells; UpdateContents still
    /// rebuilds everything if the Dirty flag is set.
    /// </summary>
    void OnEnable()
    {
        runePopup.gameObject.SetActive(false);
        orderSubmenu.gameObject.SetActive(false);
        filterSubmenu.gameObject.SetActive(false);
        updateViewHistory = true;
		selection.Clear ();
        UpdateContents(false);
		SelectionUpdated ();
    }

    /// <summary>
    /// Writes the view history each time the screen closes, so "New" state survives between visits.
    /// </summary>
    void OnDisable()
    {
        runePopup.gameObject.SetActive(false);
        orderSubmenu.GetComponent<AutoHide>().Hide();
        filterSubmenu.GetComponent<AutoHide>().Hide();
        instanceViewHistory.Save();
    }

    /// <summary>
    /// Swaps in an empty list first so that Colorize, which checks membership through
    /// ShouldBeselected, paints each formerly selected cell as unselected. Ids whose cell or
    /// inventory entry is gone are skipped.
    /// </summary>
    public void SelectNone()
    {
        var previous = selection;
        selection = new List<long>();
        foreach (var id in previous) {
            if (contentsByInstanceId.ContainsKey(id) && Player.Inventory.ContainsKey(id)) {
                var root = contentsByInstanceId[id];
                Colorize(root, Player.Inventory[id]);
                HideSelectedIcon(root);
            }
        }
        SelectionUpdated();
    }

    /// <summary>
    /// Stores the selection list object itself, not a copy, so later changes to the live selection
    /// are visible through the saved dictionary.
    /// </summary>
    public void SaveState(Dictionary<string, object> data)
    {
        data["mode"] = mode;
        data["teamSlotIndex"] = teamSlotIndex;
        data["teamIndex"] = teamIndex;
        data["maxSelectionCount"] = maxSelectionCount;
        data["target"] = target;
        data["selection"] = selection;
    }

    /// <summary>
    /// Each key is optional. Setting mode goes through the property, which refreshes the grid
    /// immediately when active, before the remaining fields are restored.
    /// </summary>
    public void RestoreState(Dictionary<string, object> data)
    {
        if (data.ContainsKey("mode"))
            mode = (Mode)data["mode"];
        if (data.ContainsKey("teamSlotIndex"))
            teamSlotIndex = (int)data["teamSlotIndex"];
        if (data.ContainsKey("teamIndex"))
            teamIndex = (int)data["teamIndex"];
        if (data.ContainsKey("maxSelectionCount"))
            maxSelectionCount = (int)data["maxSelectionCount"];
        if (data.ContainsKey("target"))
            target = data["target"] as CreatureInstance;
        if (data.ContainsKey("selection"))
            selection = data["selection"] as List<long>;
    }

    /// <summary>
    /// Cap on picks in EVOLVE_ADD and the denominator of the "n/max selected" label; SELL ignores
    /// it.
    /// </summary>
    public int maxSelectionCount = 0;
    /// <summary>
    /// Team cost left for the slot being filled, computed in UpdateContents for TEAM mode and
    /// checked in ShouldBeDisabled.
    /// </summary>
    int availableCost;
    /// <summary>
    /// Maps engraved rune id to its instantiated icon; each icon's parent is a wrapper cell inside
    /// contents. Empty rune slots use negative keys.
    /// </summary>
    Dictionary<long, Transform> engravedRuneCellsById = new Dictionary<long, Transform>();

    /// <summary>
    /// Instance id of the creature whose runes are currently spliced into the grid, or -1 when none
    /// are shown.
    /// </summary>
    long engravedRunesZomonId = -1;

    /// <summary>
    /// Maps creature instance id to the prefab copy inside its grid cell, whose parent is the cell
    /// itself. Key 0 holds the "Remove" icon used in TEAM mode.
    /// </summary>
    Dictionary<long, Transform> contentsByInstanceId = new Dictionary<long, Transform>();

    /// <summary>
    /// Set at the end of UpdateContents; LateUpdate consumes it to start the two-frame visibility
    /// pass.
    /// </summary>
    bool contentsDirty = false;

    bool secondDirtyFrame = false;

    List<long> selection = new List<long>();
    /// <summary>
    /// Starts true so that the first UpdateContents does a full rebuild.
    /// </summary>
    bool dirty = true;

    /// <summary>
    /// Selection badges exist only in EVOLVE_ADD and SELL; the out index is the creature's position
    /// in the selection list, which becomes the badge number.
    /// </summary>
    bool ShouldBeselected(CreatureInstance instance, out int selectedIndex)
    {
        if (mode == Mode.EVOLVE_ADD || mode == Mode.SELL) {
            int i = selection.FindIndex(match => match == instance.id);
            if (i == -1) {
                selectedIndex = -1;
                return false;
            }
            else {
                selectedIndex = i;
                return true;
            }
        }
        selectedIndex = 0;
        return false;
    }

    /// <summary>
    /// Destroys the rune wrapper cells and moves the rune frame back out of the grid before it is
    /// hidden. Moving it out keeps it from being destroyed along with the cell it was parented to
    /// during a rebuild. Empty filler cells from AddEmptyCell are not tracked here and remain until
    /// the next rebuild.
    /// </summary>
    void HideEngravedRunes()
    {
		foreach (var cell in engravedRuneCellsById.Values)
			Destroy(cell.parent.gameObject);
		engravedRuneCellsById.Clear();

        runeFrame.SetParent(contents.parent, false);
        runeFrame.gameObject.SetActive(false);
		engravedRunesZomonId = -1;
    }

    /// <summary>
    /// Builds a blank cell with one child, matching the cell-with-content shape that
    /// HideObjectsOutOfView expects, and inserts it at the given grid position.
    /// </summary>
    void AddEmptyCell(int siblingIndex)
    {
		var gameObject = new GameObject();
		gameObject.AddComponent<RectTransform>();
		var other = new GameObject();
		other.AddComponent<RectTransform>();
		other.transform.SetParent(gameObject.transform);
		gameObject.name = "Empty cell";
		gameObject.transform.SetParent(contents, false);
		gameObject.transform.SetSiblingIndex(siblingIndex);

		// signal container for position updates
		dirty = true;
    }

	/// <summary>
	/// Toggles a row of four rune cells beneath the clicked creature: clicking the same creature
	/// again removes the row, and clicking another creature moves it. The grid is assumed to be
	/// four columns wide, so the row has to start at the next row boundary.
	/// </summary>
	void ShowEngravedRunes(CreatureInstance instance)
	{
        UpdateRunePopup (false);

		if (engravedRuneCellsById.Count > 0) {
			foreach (var cell in engravedRuneCellsById.Values)
				Destroy(cell.parent.gameObject);
			engravedRuneCellsById.Clear();
            if (instance.id == engravedRunesZomonId) {
                runeFrame.SetParent(contents.parent, false);
                runeFrame.gameObject.SetActive(false);
                engravedRunesZomonId = -1;
                return;
            }
		}
		engravedRunesZomonId = instance.id;

		var contentsTransform = contentsByInstanceId[instance.id];
        var cellTransform = contentsTransform.parent;

		// Points just past the clicked cell, where rune cells get inserted.
		int p = cellTransform.GetSiblingIndex() + 1;

        // find how thigns align in the view port
		var inventorySlotCount = 0;
		// Counts active cells before the clicked one modulo 4, giving its column. For example,
		// five active cells before it give column 1.
		for (int i = 0; i < p - 1; ++i) {
			if (contents.GetChild(i).gameObject.activeSelf) {
				++inventorySlotCount;
                if (inventorySlotCount == 4) {
                    inventorySlotCount = 0;
                }
			}
		}

        // first add missing cells until we find the next line
		var missingLineElements = 3 - inventorySlotCount;
		while (missingLineElements > 0) {
			if (p < cellTransform.parent.childCount) {
				var otherCellTransform = cellTransform.parent.GetChild(p);
				if (otherCellTransform.gameObject.activeSelf)
					--missingLineElements;
			}
			else {
				AddEmptyCell(p);
				--missingLineElements;
			}
			++p;
		}

		// activate rune frame
		runeFrame.gameObject.SetActive (true);
		// Positions the frame's background against the cell's x. For a cell at x 200 the
		// background sits at 455, so the frame spans the row whatever the column.
		runeFrame.Find ("Arrow").GetComponent<RectTransform>().anchoredPosition = new Vector2(-424, -4);
		var bgTransform = runeFrame.Find ("Background").GetComponent<RectTransform>();
		var pos = cellTransform.GetComponent<RectTransform>().anchoredPosition;
		bgTransform.anchoredPosition = new Vector2(-pos.x + 655, -161);
		runeFrame.SetParent (cellTransform, false);

        var i1 = 0;
		// Only runes engraved on this creature get a cell, in RuneInventory enumeration order; i1
		// counts them so the row can be padded to four.
		foreach (var rune in Player.RuneInventory.Values) {
			if (rune.zomonInstanceId == instance.id) {
				var r = rune;

				var runeContent = new GameObject ().AddComponent<RectTransform> ();
				runeContent.gameObject.name = "Rune " + rune.id;
				runeContent.SetParent (contents, false);
				runeContent.SetSiblingIndex (p++);

				var runeTransform = Instantiate (runePrefab).transform;
				runeTransform.SetParent (runeContent, false);
				runeTransform.localScale *= 0.9f;
				runeTransform.transform.localPosition += new Vector3 (0, -20, 0);
				runeTransform.gameObject.SetActive (true);
				RuneIconBuilder.Update (runeTransform.gameObject, rune.rune, 1);

				engravedRuneCellsById [rune.id] = runeTransform;
				// Remembers the last rune icon so the tutorial hook receives a rune cell rather
				// than the creature cell.
				contentsTransform = runeTransform;

				string msg;
				// Disabled runes get no Button, so they cannot open the popup, and show the reason
				// as an enlarged overlay.
				if (RuneShouldBeDisabled (rune, out msg)) {
					var image = runeTransform.Find ("Rune").GetComponent<Image> ();
					var backgroundImage = runeTransform.Find ("Background").GetComponent<Image>();
					image.color = disabledColor;
					backgroundImage.color = disabledColor;

					var overlay = AddOverlayLabel (image.transform, msg) as RectTransform;
					overlay.localScale = new Vector3 (1.38f, 1.38f, 1.38f);
					overlay.anchoredPosition = new Vector2(0, 10);
				} else {
					var image = runeTransform.Find ("Rune").GetComponent<Image> ();
					var button = runeTransform.gameObject.AddComponent<Button> ();
					button.targetGraphic = image;
					button.onClick.AddListener (() => RuneClicked (r));
				}
                ++i1;
			}
		}

		// Pads the row to four cells with blank placeholders keyed -2, -3 and so on down from the
		// rune count, so they are destroyed along with the real rune cells.
		while (i1 < 4) {
			var runeContent = new GameObject ().AddComponent<RectTransform> ();
			runeContent.gameObject.name = "Rune Empty Slot";
			runeContent.SetParent (contents, false);
			runeContent.SetSiblingIndex (p++);
			var runeTransform = new GameObject().transform;
			runeTransform.SetParent (runeContent, false);
			++i1;
			engravedRuneCellsById [-i1] = runeTransform;
		}

        if (Tutorial.Active)
            Tutorial.Instance.EngravedRunesShown(contentsTransform);
	}

	/// <summary>
	/// Only the charm-selection mode disables runes: one with no further evolution steps
	/// (runesToEvolve of 0) is greyed as "Final Evolution".
	/// </summary>
	bool RuneShouldBeDisabled (RuneInstance instance, out string message)
	{
		switch (mode) {
		case Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM:
			if (instance.rune.runesToEvolve == 0) {
				message = "Final\nEvolution";
				return true;
			}
			break;
		}
		message = string.Empty;
		return false;
	}

    /// <summary>
    /// When shown, places the popup at its rune cell, offset by the scroll position recorded last
    /// time, and rewires its button to the charm callback for this rune. UpdateRunePopupPosition
    /// then applies any scroll since, and picks the arrow direction. Hiding clears runePopupId so a
    /// later click on the same rune reopens the popup.
    /// </summary>
    void UpdateRunePopup(bool shown, RuneInstance instance = null)
    {
        if (shown) {
            runePopupId = instance.id;
            var offset = new Vector2(0, runePopupOffset);
            var cellTransform = engravedRuneCellsById[instance.id].parent;
            var cellPosition = cellTransform.GetComponent<RectTransform>().anchoredPosition;
            runePopup.GetComponent<RectTransform>().anchoredPosition = cellPosition + offset;

            runePopup.SetActive(true);

            runePopup.transform.Find("Stat1").GetComponent<Text>().text = instance.rune.GetPrimaryStatString();
            runePopup.transform.Find("Stat2").GetComponent<Text>().text = instance.rune.GetSecondaryStatString();
            var button = runePopup.transform.Find("Button").GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => Zomon.Instance.CharmTargetSelected(instance));

            UpdateRunePopupPosition();
            if (!runePopup.activeSelf)
                runePopup.SetActive(true);

            if (Tutorial.Active)
                Tutorial.Instance.RunePopupShown(runePopup.transform);
        } else {
            if (runePopup.activeSelf)
                runePopup.gameObject.SetActive(false);
            runePopupId = -1;
        }
    }

    /// <summary>
    /// Scans five teams of four members each, so Player.Teams must hold at least five non-null
    /// teams.
    /// </summary>
    bool IsInstanceEquipped(CreatureInstance instance)
    {
        for (var t = 0; t < 5; ++t) {
            for (var p = 0; p < 4; ++p) {
                if (Player.Teams[t].members[p] == instance.id)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns whether a cell is greyed out and unclickable. The message can be non-empty even when
    /// it returns false: in ENHANCE, USE_POTION, EVOLVE and ENGRAVE an equipped creature is
    /// labelled "In Use" yet stays usable.
    /// </summary>
    bool ShouldBeDisabled(CreatureInstance instance, out string message)
    {
        message = string.Empty;
        switch (mode) {
            case Mode.TEAM:
                for (var p = 0; p < 4; ++p) {
                    // The slot being replaced is exempt, so its current occupant stays selectable.
                    if (Player.Teams[teamIndex].members[p] == instance.id && teamSlotIndex != p) {
                        message = "In Use";
                        return true;
                    }
                }
                if (instance.teamCost > availableCost) {
                    message = "Cost\nExceeded";
                    return true;
                }
                break;
            case Mode.EVOLVE_ADD:
            case Mode.SELL:
                if (IsInstanceEquipped(instance)) {
                    message = "In Use";
                    return true;
                }
                break;
            case Mode.ENHANCE:
            case Mode.USE_POTION:
                // A creature at its level cap is blocked: "Max" if it is also fully evolved,
                // otherwise "Limit Reached".
                if (instance.level == instance.levelLimit) {
                    if (instance.evolution == instance.Creature.maxEvolve) {
                        message = "Max";
                    }
                    else {
                        message = "Limit\nReached";
                    }
                    return true;
                }
                if (IsInstanceEquipped(instance)) {
                    message = "In Use";
                }
                break;
            case Mode.EVOLVE:
                if (instance.level < instance.levelLimit) {
                    message = "Enhance\nRequired";
                    return true;
                }
                if (IsInstanceEquipped(instance)) {
                    message = "In Use";
                }
                // Fully evolved creatures are disabled silently, or with "In Use" if equipped.
                if (instance.evolution == instance.Creature.maxEvolve)
                    return true;
                break;
            case Mode.ENGRAVE:
                if (IsInstanceEquipped(instance)) {
                    message = "In Use";
                }
                break;
        }
        return false;
    }

    /// <summary>
    /// Setting true refreshes only on a false-to-true change while the screen is visible. Otherwise
    /// the flag simply waits and makes the next UpdateContents do a full rebuild.
    /// </summary>
    public bool Dirty
    {
        get {
            return dirty;
        }
        set {
            bool update = dirty == false && value == true && GetComponent<AutoHide>().IsVisibleInHierarchy();
            dirty = value;
            if (update) {
                // if we happen to be visible at that moment we accept the changed value
                UpdateContents();
            }
        }
    }

    /// <summary>
    /// Cell caption tracks the sort key. For XP, level 12 of 30 reads "Lv 12/30", and level 30 of
    /// 30 reads "Lv 30" with a red MAX.
    /// </summary>
    string CreatureInfo(CreatureInstance instance)
    {
        switch (sortOrder) {
            case SortOrder.DATE: return DateTimeExtensions.ToRelativeDateString(instance.createdAt);
            case SortOrder.TEAM_COST: return string.Format("Cost {0:n0}", instance.teamCost);
            case SortOrder.RARITY: return instance.Creature.RarityName;
            case SortOrder.ATK: return string.Format("ATK {0:n0}", instance.attack);
            case SortOrder.DEF: return string.Format("DEF {0:n0}", instance.defense);
            case SortOrder.CRI: return string.Format("CRI {0:n0}", instance.critical);
            case SortOrder.EVA: return string.Format("EVA {0:n0}", instance.evade);
            case SortOrder.HEALTH: return string.Format("HP {0:n0}", instance.health);
            case SortOrder.NAME: return instance.Creature.name;
            case SortOrder.XP:
            default:
                return string.Format(instance.level == instance.levelLimit ? "Lv {0:n0} <color=#800000>MAX</color>" : "Lv {0:n0}/{1:n0}", instance.level, instance.levelLimit);
        }
    }

    /// <summary>
    /// Any value not listed yields "??".
    /// </summary>
    static string SortOrderName(SortOrder order)
    {
        switch (order) {
            case SortOrder.DATE: return "Recent";
            case SortOrder.TEAM_COST: return "Cost";
            case SortOrder.RARITY: return "Rarity";
            case SortOrder.XP: return "Level";
            case SortOrder.ATK: return "ATK";
            case SortOrder.DEF: return "DEF";
            case SortOrder.CRI: return "CRI";
            case SortOrder.EVA: return "EVA";
            case SortOrder.HEALTH: return "Health";
            case SortOrder.NAME: return "Name";
        }
        return "??";
    }

    /// <summary>
    /// Sort calls pass the list's first element as y and the second as x, so "x minus y" means
    /// second minus first, which orders descending. In EVOLVE_ADD, disabled creatures sink to the
    /// end. Equipped creatures then come first, followed by newest, costliest, rarest, strongest or
    /// highest level. Name is the exception and sorts ascending. XP ties fall back to progress
    /// within the level, then species id.
    /// </summary>
    int CompareCreatures(CreatureInstance y, CreatureInstance x)
    {
        if (mode == Mode.EVOLVE_ADD) {
            string disabledMessageX;
            var disabledX = ShouldBeDisabled(y, out disabledMessageX);
            var disabledY = ShouldBeDisabled(x, out disabledMessageX);
            if (disabledY != disabledX)
                return disabledX.CompareTo(disabledY);
        }

        var iiX = IsInstanceEquipped(y);
        var iiY = IsInstanceEquipped(x);
        if (iiX != iiY)
            return iiY.CompareTo(iiX);

        switch (sortOrder) {
            case SortOrder.DATE: return (int) (x.createdAt - y.createdAt).TotalSeconds;
            case SortOrder.TEAM_COST: return x.teamCost - y.teamCost;
            case SortOrder.RARITY: return x.Creature.RarityWeight - y.Creature.RarityWeight;
            case SortOrder.XP:
                if (x.level != y.level)
                    return x.level - y.level;
                if (x.currentLevelExpended != y.currentLevelExpended)
                    return x.currentLevelExpended - y.currentLevelExpended;
                return (int)(x.zomonId - y.zomonId);
            case SortOrder.ATK: return x.attack - y.attack;
            case SortOrder.DEF: return x.defense - y.defense;
            case SortOrder.CRI: return x.critical - y.critical;
            case SortOrder.EVA: return x.evade - y.evade;
            case SortOrder.HEALTH: return x.health - y.health;
            case SortOrder.NAME: return string.Compare(y.Creature.name, x.Creature.name);
        }
        return 0;
    }

    static string ViewFilterName(ViewFilter filter)
    {
        switch (filter) {
            case ViewFilter.ALL: return "All";
            case ViewFilter.FIRE: return "Fire";
            case ViewFilter.EARTH: return "Earth";
            case ViewFilter.WIND: return "Air";
            case ViewFilter.WATER: return "Water";
            case ViewFilter.DARKNESS: return "Darkness";
        }
        return "??";
    }

    /// <summary>
    /// In USE_POTION and USE_DUST the target item's element must match one of the creature's two
    /// types unless the item has no element, before the menu filter is even checked. Reads the
    /// shared screen through Zomon.InventoryScreen because the method is static.
    /// </summary>
    static bool MatchesFilter(ViewFilter filter, Creature creature)
    {
        if (Zomon.InventoryScreen.mode == Mode.USE_POTION ||
            Zomon.InventoryScreen.mode == Mode.USE_DUST)
        {
            var it = Zomon.InventoryScreen.targetItem.item;
            if (it.elementType != Item.ElementType.NONE &&
                !Item.ElementTypeMatches(it.elementType, creature.firstType) && !Item.ElementTypeMatches(it.elementType, creature.secondType))
            {
                return false;
            }
        }

        switch (filter) {
            case ViewFilter.ALL: return true;
            case ViewFilter.FIRE: return creature.firstType == Creature.Type.FIRE || creature.secondType == Creature.Type.FIRE;
            case ViewFilter.EARTH: return creature.firstType == Creature.Type.EARTH || creature.secondType == Creature.Type.EARTH;
            // The WIND filter, labelled "Air", matches the AIR creature type.
            case ViewFilter.WIND: return creature.firstType == Creature.Type.AIR || creature.secondType == Creature.Type.AIR;
            case ViewFilter.WATER: return creature.firstType == Creature.Type.WATER || creature.secondType == Creature.Type.WATER;
            case ViewFilter.DARKNESS: return creature.firstType == Creature.Type.DARKNESS || creature.secondType == Creature.Type.DARKNESS;
        }
        return true;
    }

    /// <summary>
    /// Brings the grid in line with inventory, mode, sort order and filter. With rebuild false,
    /// existing cells are reused and only reordered, relabelled and recoloured; a pending Dirty
    /// flag forces a full rebuild. The rune row is always removed first.
    /// </summary>
    public void UpdateContents(bool rebuild = true)
    {
        HideEngravedRunes();

        switch (mode) {
            case Mode.TEAM:
            case Mode.ENHANCE:
            case Mode.ENGRAVE:
                if (Player.Inventory.Count > Player.MaxZomons) {
                    countLabel.text = "Zomons: <color=\"red\">" + Player.Inventory.Count + "</color>/" + Player.MaxZomons;
                } else {
                    countLabel.text = "Zomons: " + Player.Inventory.Count + "/" + Player.MaxZomons;
                }
                countPanel.gameObject.SetActive(true);
                break;
            default:
                countPanel.gameObject.SetActive(false);
                break;
        }

        // In SELL mode a forced rebuild also drops selected ids that are no longer in the
        // inventory.
        if (dirty) {
            rebuild = true;
            dirty = false;
            if (mode == Mode.SELL)
                CheckSelection(); // If the sell array is out of date
        }

        var startMark = System.Environment.TickCount;

        // dump current content
        if (rebuild) {
            for (int i = 0; i < contents.childCount; ++i) {
                Destroy(contents.GetChild(i).gameObject);
            }
            contentsByInstanceId.Clear();
        }

        // we fill as needed
        var ordered = new List<CreatureInstance>(Player.Inventory.Values);
        ordered.Sort((x, y) => CompareCreatures(x, y));

        // Budget for the slot being filled is the maximum team cost plus the VIP bonus, minus
        // every other slot's occupant. For example 100 + 10 - 30 - 25 leaves 55. A missing team
        // skips the rest of the refresh.
        if (mode == Mode.TEAM) {
            if (Player.Teams[teamIndex] == null) {
                return;
            }
            availableCost = Player.MaxTeamCost + Player.VIPLevel.teamCostBonus;
            for (int i = 0; i < 4; ++i) {
                if (i == teamSlotIndex)
                    continue;
                var instanceId = Player.Teams[teamIndex].members[i];
                CreatureInstance instance;
                if (Player.Inventory.TryGetValue(instanceId, out instance)) {
                    availableCost -= instance.teamCost;
                }
            }
        }

        if (mode == Mode.EVOLVE_ADD) {
            viewButton.gameObject.SetActive(false);
            autoButton.gameObject.SetActive(true);
            informationBar.gameObject.SetActive(true);
            // Without a target, falls back to the creature shown on the evolve screen.
            if (target == null) {
                Debug.LogError("Inventory called in mode evolve_add without a target creature");
                target = Zomon.EvolveScreen.CreatureInstance;
            }
        }
        else if (mode == Mode.SELL) {
            viewButton.gameObject.SetActive(true);
            autoButton.gameObject.SetActive(false);
            informationBar.gameObject.SetActive(true);
        }
        else {
            viewButton.gameObject.SetActive(true);
            autoButton.gameObject.SetActive(false);
            informationBar.gameObject.SetActive(false);
        }
                
        // The "Remove" icon sits at key 0 and is kept at the front of the grid only for TEAM slots
        // after the first; in every other case it is just deactivated.
        Transform emptyCell = null;
        contentsByInstanceId.TryGetValue(0, out emptyCell);
        if (mode == Mode.TEAM && teamSlotIndex > 0) {
            if (emptyCell == null) {
                var emptyObj = new GameObject();
                emptyObj.name = "Empty icon";
                emptyObj.AddComponent<RectTransform>();
                emptyObj.transform.SetParent(contents, false);
                emptyObj.transform.SetAsFirstSibling();
                var empty = Instantiate(prefab);
                CreatureIconBuilder.Update(empty);
                empty.SetActive(false);
                empty.transform.SetParent(emptyObj.transform, false);
                var button = empty.AddComponent<Button>();
                var image = empty.transform.Find("Creature").GetComponent<Image>();
                button.targetGraphic = image;
                button.onClick.AddListener(EmptySlotClicked);
                AddOverlayLabel(image.transform, "Remove");
                contentsByInstanceId[0] = empty.transform;
            }
            else {
                var obj = emptyCell.parent.gameObject;
                if (!obj.gameObject.activeSelf) {
                    obj.SetActive(true);
                }
                obj.transform.SetAsFirstSibling();
            }
        }
        else if (emptyCell != null) {
            var obj = emptyCell.parent.gameObject;
            if (obj.activeSelf) {
                obj.SetActive(false);
            }
        }

        // Iterates in sorted order. On the reuse path each cell is moved to the end, so after the
        // loop sibling order matches the sort, with the "Remove" icon still first.
        foreach (var c in ordered)
        {
            var instance = c;
            Transform contentRoot = null;
            RectTransform cellTransform = null;
            if (contentsByInstanceId.TryGetValue(c.id, out contentRoot)) {
                cellTransform = contentRoot.parent as RectTransform;
            }

            // filter
            bool visible = true;
            // Evolution fodder must be the same species as the target, not the target itself, and
            // at most the target's evolution.
            if (mode == Mode.EVOLVE_ADD) {
                if (target != null) {
                    if (c.id == target.id) {
                        visible = false;
                    }
                    else if (c.zomonId != target.zomonId) {
                        visible = false;
                    }
                    else if (c.evolution > target.evolution) {
                        visible = false;
                    }
                }
            }
            else if (mode == Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM) {
                // filter those with engraves only
                var hasEngraved = false;
                for (var p = 0; p < 4; ++p) {
                    if (c.EngravedRunes[p] != null) {
                        hasEngraved = true;
                    }
                }
                if (!hasEngraved) {
                    visible = false;
                }
                else {
                    visible = MatchesFilter(viewFilter, c.Creature);
                }
            }
            else {
                visible = MatchesFilter(viewFilter, c.Creature);
            }

            // update or create gameObject
            Text textLabel;
            Image image;
            string msg = null;
            HoldButton holdButton = null;
            // Reuses the cell when it exists and no rebuild was requested; creatures new since the
            // last build fall through and get a new cell.
            if (!rebuild && contentRoot != null) {
                // update cell with text
                cellTransform.transform.SetAsLastSibling();
                textLabel = contentRoot.Find("Label").GetComponent<Text>();
                textLabel.color = labelColor;
                textLabel.text = CreatureInfo(instance);
                image = contentRoot.Find("Creature").GetComponent<Image>();
                var comps = contentRoot.GetComponentsInChildren<HoldButton>(true);
                if (comps.Length > 0) {
                    holdButton = comps[0];
                }
                if (cellTransform.gameObject.activeSelf != visible) {
                    cellTransform.gameObject.SetActive(visible);
                }
            } else {
                var cell = new GameObject();
                cell.SetActive(visible);
                cell.name = "Instance " + instance.id;
                cellTransform = cell.AddComponent<RectTransform>();
                cellTransform.SetParent(contents, false);
                var gameObject = Instantiate(prefab);
                gameObject.SetActive(false);
                CreatureIconBuilder.Update(gameObject, instance);
                contentRoot = gameObject.transform;
                contentRoot.SetParent(cellTransform, false);
                image = contentRoot.Find("Creature").GetComponent<Image>();
                if (!string.IsNullOrEmpty(c.Creature.icon)) {
                    image.sprite = AssetManager.GetAssetFromBundle<Sprite>(c.Creature.bundle, c.Creature.icon);
                }
                // Falls back to a default sprite when the creature has no icon or the asset lookup
                // returns nothing.
                if (image.sprite == null) {
                    image.sprite = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "empty");
                }
                holdButton = contentRoot.gameObject.AddComponent<HoldButton>();
                holdButton.targetGraphic = image;
                holdButton.onClick.AddListener(() => CreatureClicked(instance));
                holdButton.onHold += () => CreatureHold(instance);
                textLabel = contentRoot.transform.Find("Label").GetComponent<Text>();
                textLabel.color = labelColor;
                textLabel.text = CreatureInfo(instance);
                contentsByInstanceId[c.id] = contentRoot;
            }

            // A creature that became disabled is dropped from the selection and the remaining
            // badges are renumbered. An enabled creature may still carry an informational overlay
            // such as "In Use"; otherwise any old overlay is removed.
            if (ShouldBeDisabled(c, out msg)) {
                if (selection.Contains(c.id)) {
                    selection.Remove(c.id);
                }
                Colorize(contentRoot, c);

                UpdateSelectionIcons();
                image.color = disabledColor;
                if (holdButton != null)
                    holdButton.enabled = false;
                AddOverlayLabel(image.transform, msg);
            } else {
                Colorize(contentRoot, c);
                if (holdButton != null)
                    holdButton.enabled = true;
                if (string.IsNullOrEmpty(msg)) {
                    RemoveOverlayLabel(image.transform);
                } else {
                    AddOverlayLabel(image.transform, msg);
                }
            }

            var newIcon = contentRoot.transform.Find("New");
            if (newIcon != null && instance != null && instanceViewHistory != null) {
                newIcon.gameObject.SetActive(instanceViewHistory.IsNew(instance.id));
            }
            else {
                Debug.LogWarning("No newIcon found at " + contentRoot.name);
            }
        }
        SelectionUpdated();

		// Runs once per opening: every owned id is passed to the history, and when the history
		// holds more ids than the inventory, entries for creatures no longer owned are removed.
		if (updateViewHistory) {
			// cleanup
			var allIds = new HashSet<long>();
			foreach (var k in Player.Inventory.Keys) {
				allIds.Add(k);
				instanceViewHistory.Update (k);
			}
			if (instanceViewHistory != null && instanceViewHistory.Count > allIds.Count) {
				instanceViewHistory.RemoveAll (instanceViewHistory.Keys.Where (id => !allIds.Contains (id)));
			}
            updateViewHistory = false;
		}

        // TickCount is in milliseconds; only refreshes slower than 100 ms are logged.
        var duration = (System.Environment.TickCount - startMark);
        if (duration > 100)
            Debug.Log("Inventory contents updated in " + duration + " ms (" + ordered.Count + " creatures, rebuild = " + rebuild + ")");

        contentsDirty = true;
    }

    /// <summary>
    /// Disabled wins over selected, so a disabled creature never shows a badge. Selected cells are
    /// drawn in full colour with a numbered badge, and the rest are dimmed.
    /// </summary>
    void Colorize(Transform root, CreatureInstance i)
    {
        string msg;

        var image = root.Find("Creature").GetComponent<Image>();
        var frameImage = root.Find("Frame").GetComponent<Image>();
        var subframeImage = root.Find("Subframe").GetComponent<Image>();
        var rarityImage = root.Find("Rarity").GetComponent<Image>();

        int selectedIndex;
        var selected = ShouldBeselected(i, out selectedIndex);
        var disabled = ShouldBeDisabled(i, out msg);
        if (disabled) {
            image.color = disabledColor;
            frameImage.color = disabledColor;
            subframeImage.color = disabledColor;
            rarityImage.color = disabledColor;
            HideSelectedIcon(root);
        } else if (selected) {
            image.color = selectedColor;
            frameImage.color = selectedColor;
            subframeImage.color = selectedColor;
            rarityImage.color = selectedColor;
            ShowSelectedIcon(root, selectedIndex);
        } else {
            image.color = unselectedColor;
            frameImage.color = unselectedColor;
            subframeImage.color = unselectedColor;
            rarityImage.color = unselectedColor;
            HideSelectedIcon(root);
        }
    }

    /// <summary>
    /// Reuses an existing "Overlay" child and only changes its text. Otherwise it builds a 250x80
    /// translucent dark panel with a 210x210 centred text child. Returns the overlay so callers can
    /// rescale or move it.
    /// </summary>
    Transform AddOverlayLabel(Transform parent, string overlayText)
    {
        var current = parent.Find("Overlay");
        GameObject o;
        Text label = null;
        if (current != null) {
            o = current.gameObject;
            label = o.GetComponentsInChildren<Text>(true)[0];
        } else {
            o = new GameObject();
            o.name = "Overlay";
            var ol = o.AddComponent<RectTransform>();
            ol.SetParent(parent, false);
            ol.anchoredPosition3D = new Vector3(0, 0, 0);
            ol.localScale = new Vector3(0.85f, 0.85f, 1);
            ol.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 250);
            ol.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 80);
            
            var im1 = o.AddComponent<Image>();
            im1.color = new Color(0, 0, 0, 0.25f);
            var ol2 = new GameObject();
            var t = ol2.AddComponent<RectTransform>();
            t.SetParent(ol, false);
            t.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 210);
            t.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 210);
            label = ol2.AddComponent<Text>();
            label.color = overlayColor;
            label.alignment = TextAnchor.MiddleCenter;
            label.font = overlayFont;
            label.fontSize = 0;
            label.material = overlayMaterial;
            label.lineSpacing = 0.8f;
        }
        label.text = overlayText;
        return o.transform;
    }

    void RemoveOverlayLabel(Transform parent)
    {
        var current = parent.Find("Overlay");
        if (current != null) {
            Destroy(current.gameObject);
        }
    }

    /// <summary>
    /// Badge shows the 1-based position, capped at 99: index 0 reads "1", and index 120 reads "99".
    /// </summary>
    void ShowSelectedIcon(Transform parent, int index)
    {
        var icon = parent.transform.Find("Selected Icon");
        if (icon != null) {
            icon.gameObject.SetActive(true);
            var text = icon.GetComponentInChildren<Text>();
            if (text != null) {
                text.text = string.Format("{0}", index > 98 ? 99 : index + 1);
            }
        }
    }

    /// <summary>
    /// Renumbers badges after removals; only cells present in the id map are touched.
    /// </summary>
    void UpdateSelectionIcons()
    {
        for (int i = 0; i < selection.Count; ++i) {
            Transform t;
            if (contentsByInstanceId.TryGetValue(selection[i], out t)) {
                ShowSelectedIcon(t, i);
            }
        }
    }

    /// <summary>
    /// Prunes ids absent from the inventory and renumbers the badges only when something was
    /// removed.
    /// </summary>
    void CheckSelection()
    {
        int count = selection.Count;
        selection.RemoveAll(n => Player.Inventory.ContainsKey(n) == false);
        if (count != selection.Count)
            UpdateSelectionIcons();
    }

    void HideSelectedIcon(Transform parent)
    {
        var icon = parent.transform.Find("Selected Icon");
        if (icon != null) {
            icon.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// SELL with nothing selected shows the inventory count and the rune-selling button; SELL with
    /// a selection shows the total gold from SellPrice. Other modes show "n/max selected". In every
    /// mode confirm is enabled exactly when the selection is non-empty.
    /// </summary>
    void SelectionUpdated()
    {
        var label = informationBar.Find ("Container/Label").GetComponent<Text> ();
        if (label == null)
            return;

        if (mode == Mode.SELL) {
			if (selection.Count == 0) {
				informationBar.Find ("Container/Gold Sprite").gameObject.SetActive(false);
				informationBar.Find ("Container/Gold").gameObject.SetActive(false);
                if (Player.Inventory.Count > Player.MaxZomons) {
                    label.text = "                  Zomons: <color=\"red\">" + Player.Inventory.Count + "</color>/" + Player.MaxZomons;
                } else {
                    label.text = "                  Zomons: " + Player.Inventory.Count + "/" + Player.MaxZomons;
                }
                
                runesButton.gameObject.SetActive(true);
			} else {
				informationBar.Find ("Container/Gold Sprite").gameObject.SetActive(true);
				informationBar.Find ("Container/Gold").gameObject.SetActive(true);
				informationBar.Find ("Container/Gold").GetComponent<Text> ().text = string.Format ("{0:n0}", SellPrice ());
				label.text = string.Format ("Sell {0} Zomons for", selection.Count);
				runesButton.gameObject.SetActive(false);
			}
        } else {
			informationBar.Find ("Container/Gold Sprite").gameObject.SetActive(false);
			informationBar.Find ("Container/Gold").gameObject.SetActive(false);
            label.text = string.Format("{0}/{1} Zomons selected", selection.Count, maxSelectionCount);
			runesButton.gameObject.SetActive(false);
        }

        if (selection.Count == 0) {
            confirmButton.interactable = false;
        } else {
            confirmButton.interactable = true;
        }
    }

    /// <summary>
    /// Adjusts only an existing history entry, and hides the cell's "New" badge directly so no
    /// refresh is needed.
    /// </summary>
    void MarkCreatureAsNotNew(CreatureInstance instance)
    {
        ViewHistoryEntry entry;
        if (instanceViewHistory.TryGetValue(instance.id, out entry)) {
            entry.timesSeen += 3;
        }
        if (contentsByInstanceId.ContainsKey(instance.id)) {
            contentsByInstanceId[instance.id].Find("New").gameObject.SetActive(false);
        }
    }

    void CreatureHold(CreatureInstance instance)
    {
        MarkCreatureAsNotNew(instance);
        Zomon.Instance.ShowCreatureViewer(instance, false, false);
    }

    /// <summary>
    /// SELL toggles selection without a limit, while EVOLVE_ADD refuses additions past
    /// maxSelectionCount. After a removal the other badges are renumbered, and Colorize then
    /// updates the clicked cell, including its badge number on add.
    /// </summary>
    void CreatureClicked(CreatureInstance instance)
    {
        switch (mode) {
            case Mode.ENHANCE:
                Zomon.Instance.ShowEnhance(instance);
                break;

            case Mode.EVOLVE:
                Zomon.Instance.ShowEvolve(instance);
                break;

            case Mode.SELL:
                if (contentsByInstanceId.ContainsKey(instance.id)) {
                    if (selection.Contains(instance.id)) {
						selection.Remove(instance.id);
                        UpdateSelectionIcons();
                    } else {
						selection.Add(instance.id);
                    }
                    Colorize(contentsByInstanceId[instance.id].transform, instance);
                    SelectionUpdated();
                } else {
                    Debug.LogError("Instance " + instance.id + " not found");
                }
                break;

            case Mode.EVOLVE_ADD:
                if (contentsByInstanceId.ContainsKey(instance.id)) {
                    if (selection.Contains(instance.id)) {
                        selection.Remove(instance.id);
                        UpdateSelectionIcons();
                    } else if (selection.Count < maxSelectionCount) {
                        selection.Add(instance.id);
                    } else {
                        Debug.LogWarning("Max number of creatures selected (trying to select " + instance.id + ")");
                    }
                    Colorize(contentsByInstanceId[instance.id].transform, instance);
                    SelectionUpdated();
                }
                break;

            case Mode.ENGRAVE:
                Zomon.Instance.ShowEngrave(instance);
                break;

            case Mode.TEAM:
                MarkCreatureAsNotNew(instance);
                Zomon.Popup.ShowTeamCandidate(teamIndex, teamSlotIndex, instance);
                break;
			case Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM:
				ShowEngravedRunes(instance);
				break;
            case Mode.USE_POTION:
                Zomon.Popup.ShowConfirmUsePotion(targetItem, instance);
                break;
            case Mode.USE_DUST:
                Zomon.Popup.ShowConfirmUseDust(targetItem, instance);
                break;
            default:
                Debug.Log(string.Format("{0} (id {1}) clicked in mode {2}", instance.Creature.name, instance.id, mode));
                break;
        }
    }

	void RuneClicked (RuneInstance instance)
	{
		switch (mode) {
		case Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM:
            // Clicking the rune whose popup is open closes it; clicking any other rune moves the
            // popup to it.
            if (runePopup.gameObject.activeSelf && runePopupId == instance.id) {
                UpdateRunePopup(false);
            } else {
                UpdateRunePopup(true, instance);
            }
			break;
		default:
			Debug.LogError(string.Format("{0} (id {1}) clicked in mode {2}", instance.rune.name, instance.id, mode));
			break;
		}
	}

    void EmptySlotClicked()
    {
        switch (mode) {
        case Mode.TEAM:
            // Sends a team change with instance id 0 for the chosen slot.
            new ChangeTeam(teamIndex, teamSlotIndex, 0).Send();
            break;
        }
    }

    /// <summary>
    /// Fills the remaining EVOLVE_ADD picks with level-1 creatures of the target's species that are
    /// enabled, unselected and currently visible, in inventory enumeration order rather than grid
    /// order. It stops as soon as the cap is reached and reports when nothing qualified.
    /// </summary>
    public void AutoButtonClicked()
    {
        switch (mode) {
        case Mode.EVOLVE_ADD:
            if (selection.Count < maxSelectionCount) {
                bool addedSomething = false;
                string msg;
                foreach (var i in Player.Inventory.Values) {
                    if (i.zomonId == target.zomonId && i.level == 1 && !selection.Contains(i.id) && !ShouldBeDisabled(i, out msg)) {
                        Transform t;
                        if (contentsByInstanceId.TryGetValue(i.id, out t) && t.parent.gameObject.activeSelf) {
                            addedSomething = true;
                            selection.Add(i.id);
                            Colorize(t, i);
                            if (selection.Count == maxSelectionCount)
                                break;
                        }
                    }
                }
                if (addedSomething) {
                    SelectionUpdated();
                } else {
                    Zomon.Popup.ShowMessageDialog("No creatures added", "No suitable level 1 creatures found", null);
                }
            } else {
                Zomon.Popup.ShowMessageDialog("No creatures added", "The selection already contains enough creatures", null);
            }
            break;
        }
    }

	public void ConfirmButtonClicked()
	{
        switch (mode) {
        case Mode.EVOLVE_ADD:
                var selectedCreatures = new List<CreatureInstance>();
                var selectedIds = new HashSet<long>();
                // If any selected id has left the inventory, the grid is refreshed and nothing is
                // sent.
                foreach (var s in selection) {
                    if (!Player.Inventory.ContainsKey(s)) {
                        Debug.LogError("Creature instance " + s + " should be selected, but it is no longer in player inventory");
                        UpdateContents();
                        return;
                    }
                    var instance = Player.Inventory[s];
                    selectedCreatures.Add(instance);
                    selectedIds.Add(s);
                }
                bool containsEngraved = false;
                // Any rune engraved on a selected creature triggers a confirmation before the
                // evolve request is sent.
                foreach (var rune in Player.RuneInventory.Values) {
                    if (rune.zomonInstanceId > 0 && selectedIds.Contains(rune.zomonInstanceId)) {
                        containsEngraved = true;
                        break;
                    }
                }

                if (containsEngraved) {
                    Zomon.Popup.ShowConfirmDialog("Are you sure?", "Your selection contains Zomons with engraved runes!", () => {
                        new EvolveZomon(target, selectedCreatures).Send();
                    }, null, "Yes");
                }
                else {
                    new EvolveZomon(target, selectedCreatures).Send();
                }
                break;
        case Mode.SELL:
                Zomon.Popup.ShowSellItemDialog(selection.ConvertAll(n => Player.Inventory[n]), SellPrice());
            break;
        default:
            break;
        }
	}


    public void RunesButtonClicked()
    {
        Zomon.Instance.SellRunesButtonPressed();
    }

	/// <summary>
	/// Closes the filter menu first and opens the sort menu from its hide callback, so at most one
	/// submenu is shown.
	/// </summary>
	public void ShowSortPopup()
    {
        if (orderSubmenu.IsVisible()) {
            orderSubmenu.Hide();
        } else {
            filterSubmenu.Hide(() => orderSubmenu.Show());
        }
    }

    /// <summary>
    /// The option index is cast straight to SortOrder; the grid is refreshed reusing cells.
    /// </summary>
    public void SortMenuOption(int option)
    {
        sortOrder = (SortOrder)option;
        sortOrderLabel.text = SortOrderName(sortOrder);
        UpdateContents(false);
        orderSubmenu.Hide();
    }

    public void ShowFilterPopup()
    {
        if (filterSubmenu.IsVisible()) {
            filterSubmenu.Hide();
        } else {
            orderSubmenu.Hide(() => filterSubmenu.Show());
        }
    }

    public void FilterMenuOption(int option)
    {
        viewFilter = (ViewFilter)option;
        viewFilterLabel.text = ViewFilterName(viewFilter);
        UpdateContents(false);
        filterSubmenu.Hide();
    }
    
    /// <summary>
    /// Two passes: the first LateUpdate after a refresh hides off-screen icons and freezes the grid
    /// layout, and the next re-enables the layout and runs the hiding pass again.
    /// </summary>
    void LateUpdate()
    {
        // we trigger non-visible control of cells a frame after content updates because grid sizer is not preallocated/instantenous
        if (secondDirtyFrame) {
            contents.GetComponent<GridLayoutGroup>().enabled = true;
            HideObjectsOutOfView();
            secondDirtyFrame = false;
        }

        if (contentsDirty) {
            contentsDirty = false;
            HideObjectsOutOfView();
            contents.GetComponent<GridLayoutGroup>().enabled = false;
            secondDirtyFrame = true;
        }
    }

    /// <summary>
    /// Recomputes each active cell's row from its position among active siblings rather than from
    /// layout, starting at y 20 and wrapping every constraintCount columns. With 4 columns and rows
    /// 250 high, the fifth active cell is at y 270. A row counts as visible when it overlaps the
    /// scrolled window. Only the cell's first child is toggled, so the cell keeps its layout slot;
    /// every cell is also renamed to its index and sibling position.
    /// </summary>
    public void HideObjectsOutOfView()
    {
        var contentPosition = contents.GetComponent<RectTransform>().anchoredPosition;
        var panelHeigth = contents.parent.GetComponent<RectTransform>().rect.height;
        var grid = contents.GetComponent<GridLayoutGroup>();
        var siblings = new List<Transform>(contents.childCount);
        for (int i = 0; i < contents.childCount; ++i) {
            siblings.Add(contents.GetChild(i));
        }
        siblings.Sort((a, b) => a.GetSiblingIndex() - b.GetSiblingIndex());

        var maxCol = grid.constraintCount;
        var rowHeigth = grid.cellSize.y + grid.spacing.y;
        var col = 0;
        var y = 20.0f;
        int i2 = 0;
        foreach (var trans in siblings) {
            trans.name = "Cell " + i2++ + ": " + trans.transform.GetSiblingIndex();
            if (!trans.gameObject.activeSelf)
                continue;
            
            if (col++ == maxCol) {
                col = 1;
                y += rowHeigth;
            }

            bool visible = (y + rowHeigth) > contentPosition.y && y < contentPosition.y + panelHeigth;
            if (trans.childCount > 0) {
                var child = trans.GetChild(0).gameObject;
                if (child.activeSelf != visible) {
                    child.SetActive(visible);
                }
            }
        }
    }

    /// <summary>
    /// Shifts the popup by the scroll change since the last call, then flips it above or below its
    /// anchor once it crosses a threshold 450 above the panel's bottom edge. With a 1200-high
    /// panel, a popup at y -600 is above -750 and points up. The position saved before the pivot
    /// change is restored afterwards.
    /// </summary>
    public void UpdateRunePopupPosition()
    {
        var runePopupTransform = runePopup.GetComponent<RectTransform>();
        var gridRect = contents.GetComponent<RectTransform>();
        var panelRect = contents.parent.GetComponent<RectTransform>();

        var scrollPosition = gridRect.anchoredPosition;
        var scrollDelta = scrollPosition.y - runePopupOffset;
        runePopupOffset = scrollPosition.y;

        // move with scroll
        runePopupTransform.anchoredPosition += new Vector2(0, scrollDelta);

        // move popup when looking up/down
        var isLookingUp = runePopupTransform.anchoredPosition.y > -(panelRect.rect.height - 450);
        if (isLookingUp != runePopupLookingUp) {
            var p = runePopupTransform.anchoredPosition;
            runePopupLookingUp = isLookingUp;
            runePopupTransform.pivot = new Vector2(0.5f, runePopupLookingUp ? 1.6f : -0.8f);
            runePopupTransform.Find("ArrowUp").gameObject.SetActive(runePopupLookingUp);
            runePopupTransform.Find("ArrowDown").gameObject.SetActive(!runePopupLookingUp);
            runePopupTransform.anchoredPosition = p;
        }
    }

    /// <summary>
    /// Adds each selected creature's sell price and those of its engraved runes, skipping ids no
    /// longer owned. A 500-gold creature with two 100-gold runes gives 700.
    /// </summary>
    int SellPrice()
    {
        var value = 0;
        foreach (var i in selection) {
            CreatureInstance creature;
            if (Player.Inventory.TryGetValue(i, out creature)) {
                value += creature.sellPrice;
                foreach (var rune in creature.EngravedRunes) {
                    if (rune != null && rune.rune != null)
                        value += rune.rune.sellPrice;
                }
            }
        }
        return value;
    }

    /// <summary>
    /// Returns the prefab copy inside the cell rather than the cell itself, or null before that
    /// creature's cell exists; id 0 gives the "Remove" icon when present.
    /// </summary>
    public GameObject GetCellForCreatureId(long id)
    {
        if (!contentsByInstanceId.ContainsKey(id))
            return null;
        return contentsByInstanceId[id].gameObject;
    }
}
