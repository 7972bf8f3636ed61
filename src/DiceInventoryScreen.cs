/*
 * Shows the player's dice inventory as a grid for choosing the dice of one team slot, and sends a
 * SetDice request when a cell is clicked. UpdateContents fills the contents transform with a
 * leading Remove cell, then one greyed In Use cell for each dice the selected team already holds,
 * then one cell per inventory dice code that still has spare copies. Those cells are ordered by
 * code and hidden when they fail the element filter. Setting teamIndex, teamDiceSlotIndex or Dirty
 * forces a full rebuild while the object is active, or defers it to the next OnEnable. After each
 * update, LateUpdate runs a two-frame pass that activates only the icons whose grid row lies
 * inside the scroll view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DiceInventoryScreen : MonoBehaviour {
	/// <summary>
	/// Maps a dice code to its icon transform, the prefab clone whose parent is the grid cell
	/// wrapper; the Remove cell is stored under the empty string. It is cleared on rebuild so cells
	/// are recreated, and otherwise reused in place.
	/// </summary>
	private Dictionary<string, Transform> contentsByDiceCode = new Dictionary<string, Transform>();
	/// <summary>
	/// Wrappers of the In Use cells, destroyed and recreated on every UpdateContents whether or not
	/// it rebuilds.
	/// </summary>
	private List<Transform> contentsInUse = new List<Transform>();
    private int m_teamDiceSlotIndex = 0;
    private int m_teamIndex = 0;
    /// <summary>
    /// Slot of the team that a click fills or clears; changing it marks the screen dirty, which
    /// rebuilds at once if active.
    /// </summary>
    public int teamDiceSlotIndex {
        get { return m_teamDiceSlotIndex; }
        set {
            m_teamDiceSlotIndex = value;
            Dirty = true;
        }
    }
    public int teamIndex {
        get { return m_teamIndex; }
        set {
            m_teamIndex = value;
            Dirty = true;
        }
    }
    public Transform contents;
    public GameObject prefab;
    /// <summary>
    /// The sort calls this as CompareDice(x, y), so the inventory ends up in ascending dice code
    /// order despite the parameter names.
    /// </summary>
    private int CompareDice(DiceInstance y, DiceInstance x) {
        return String.Compare(y.dice.code, x.dice.code);
    }
    public Text viewFilterLabel;
    public AutoHide filterSubmenu;
    public ViewFilter viewFilter = ViewFilter.ALL;
    public enum ViewFilter {
        ALL,
        WATER,
        FIRE,
        EARTH,
        WIND,
        DARKNESS,
    }
    /// <summary>
    /// Text for the filter button; WIND is shown as Air, and a value outside the enum gives ??.
    /// </summary>
    private static string ViewFilterName(ViewFilter filter) {
        switch (filter) {
            case ViewFilter.ALL: return "All";
            case ViewFilter.FIRE: return "Fire";
            case ViewFilter.EARTH: return "Earth";
            case ViewFilter.WIND: return "Air";
            case ViewFilter.WATER: return "Water";
            case ViewFilter.DARKNESS: return "Darkness";
            default: return "??";
        }
    }
    /// <summary>
    /// WIND selects Dice.Type.AIR; ALL and any unknown value let every dice through.
    /// </summary>
    private static bool MatchesFilter(ViewFilter filter, Dice dice) {
        switch (filter) {
            case ViewFilter.ALL: return true;
            case ViewFilter.FIRE: return dice.type == Dice.Type.FIRE;
            case ViewFilter.EARTH: return dice.type == Dice.Type.EARTH;
            case ViewFilter.WIND: return dice.type == Dice.Type.AIR;
            case ViewFilter.WATER: return dice.type == Dice.Type.WATER;
            case ViewFilter.DARKNESS: return dice.type == Dice.Type.DARKNESS;
            default: return true;
        }
    }
    public Font overlayFont;
    public Material overlayMaterial;
    public Color overlayColor;
    /// <summary>
    /// Starts true so the first UpdateContents always does a full rebuild.
    /// </summary>
    private bool dirty = true;
    public bool Dirty {
        get { return dirty; }
        // Setting either true or false rebuilds while active, because UpdateContents is called
        // with rebuild true and then clears the flag. While inactive the flag stays set, so
        // OnEnable's update becomes a rebuild.
        set {
            dirty = value;
            if (gameObject.activeInHierarchy) {
                UpdateContents(true);
            }
        }
    }

    void Start() {
        // Hides the template itself; clones are also deactivated explicitly and only switched on
        // by HideObjectsOutOfView.
        prefab.SetActive(false);
    }

    void OnEnable() {
        filterSubmenu.gameObject.SetActive(false);
        UpdateContents(false);
    }

	/// <summary>
	/// True when no inventory dice has copies beyond those already placed in the team, including an
	/// empty inventory; a code missing from the in-use map counts as 0 used. Example: 2 owned with
	/// 2 in use keeps scanning, 3 owned with 2 in use returns false.
	/// </summary>
	public bool Empty() {
		var inUse = GetDiceInUse();
		foreach (var inventoryDice in Player.DiceInventory.Values) {
			int inUseCount = 0;
			inUse.TryGetValue(inventoryDice.diceCode, out inUseCount);
			if (inventoryDice.count > inUseCount) {
				return false;
			}
		}
		return true;
	}

    /// <summary>
    /// Counts how many of the team's first five slots hold each code, skipping null slots. Example:
    /// slots a, a, null, b, null give a=2, b=1. A null team or dice array gives an empty map.
    /// </summary>
    private Dictionary<string, int> GetDiceInUse() {
        var inUse = new Dictionary<string, int>();
        if (Player.Teams[teamIndex] != null && Player.Teams[teamIndex].dice != null) {
            for (int j = 0; j < 5; j++) {
                string code = Player.Teams[teamIndex].dice[j];
                if (code == null) continue;
    
                if (inUse.ContainsKey(code)) {
                    inUse[code] += 1;
                } else {
                    inUse[code] = 1;
                }
            }
        }
        return inUse;
    }

    public void UpdateContents(bool rebuild = true) {
        // A pending dirty flag overrides the caller and forces a full rebuild.
        if (dirty) {
            rebuild = true;
            dirty = false;
        }
        var startTime = Environment.TickCount;

        if (rebuild) {
            // Destroy takes effect at the end of the frame, so the old children remain counted
            // during this call.
            for (int i = 0; i < contents.childCount; i++) {
                Destroy(contents.GetChild(i).gameObject);
            }
            contentsByDiceCode.Clear();
        }

        var inUse = GetDiceInUse();

        // Copy of the inventory sorted by code, so selectable cells are appended in that order.
        var sortedInventory = new List<DiceInstance>(Player.DiceInventory.Values);
        sortedInventory.Sort((x, y) => CompareDice(x, y));

        Transform emptySlot;
        // Reuses the Remove cell when it survived, meaning no rebuild happened; otherwise builds
        // it.
        contentsByDiceCode.TryGetValue("", out emptySlot);
        if (emptySlot == null) {
            // Each cell is an empty RectTransform wrapper holding one prefab clone: the wrapper is
            // what the grid lays out and the filter toggles, the clone inside is what
            // HideObjectsOutOfView switches on and off.
            var wrapper = new GameObject();
            wrapper.name = "Empty icon";
            var emptySlotRt = wrapper.AddComponent<RectTransform>();
            wrapper.transform.SetParent(contents, false);
            wrapper.transform.SetAsFirstSibling();

            var emptyGo = Instantiate(prefab);
            // Built with no instance, then its label is cleared and the paper hidden so it reads
            // only as a Remove icon.
            DiceIconBuilder.Update(emptyGo);
            emptyGo.SetActive(false);
            emptyGo.transform.SetParent(wrapper.transform, false);
            var emptyButton = emptyGo.AddComponent<Button>();
            var emptyImage = emptyGo.transform.Find("Dice").GetComponent<Image>();
            var emptyLabel = emptyGo.transform.Find("Label").GetComponent<Text>();
            emptyGo.transform.Find("Paper").gameObject.SetActive(false);
            emptyLabel.text = "";
            AddOverlayLabel(emptyImage.transform, "Remove");
            emptyButton.targetGraphic = emptyImage;
            // Clicking sends SetDice with a null code, clearing the selected slot.
            emptyButton.onClick.AddListener(EmptySlotClicked);
            contentsByDiceCode[""] = emptyGo.transform;
        } else {
            var wrapper = emptySlot.parent.gameObject;
            wrapper.gameObject.SetActive(true);
            // The Remove cell is kept first in either path.
            wrapper.transform.SetAsFirstSibling();
        }

        // In Use cells are recreated from the current team slots on every call, so their number
        // always matches inUse.
        foreach (var transform in contentsInUse) {
            Destroy(transform.gameObject);
        }
        contentsInUse.Clear();
        
        // One greyed cell with no button per occupied slot: a code used twice gets two cells, each
        // built from a count-1 instance.
        foreach (var code in inUse.Keys) {
            var inst = new DiceInstance();
            inst.diceCode = code;
            inst.dice = Dice.byCode[code];
            inst.count = 1;
            for (int i = 0; i < inUse[code]; i++) {
                var wrapper = new GameObject();
                wrapper.name = "Dice in use " + code;
                var wrapperRT = wrapper.AddComponent<RectTransform>();
                wrapperRT.SetParent(contents, false);

                var go = Instantiate(prefab);
                go.SetActive(false);
                DiceIconBuilder.Update(go, inst);
                var diceObject = go.transform;
                diceObject.SetParent(wrapperRT, false);
                var child = diceObject.Find("Dice");
                AddOverlayLabel(child, "In Use");
                child.GetComponent<Image>().color = Color.gray;

                contentsInUse.Add(wrapperRT);
            }
        }

		foreach (var instance in sortedInventory) {
			int inUse_ = 0;
			inUse.TryGetValue(instance.diceCode, out inUse_);
			// Only codes with spare copies get a selectable cell; example: 3 owned with 1 in use
			// shows a cell, 1 owned with 1 in use does not.
			if (instance.count > inUse_) {
                Transform transform = null;
				Transform wrapper = null;
				if (contentsByDiceCode.TryGetValue(instance.diceCode, out transform)) {
					wrapper = transform.parent;
				}
                bool matchesFilter = MatchesFilter(viewFilter, instance.dice);
                Image image;
                Button button = null;

                // Without a rebuild an existing cell is reused: moved to the end so the final
                // order follows the sorted list, and shown or hidden by the current filter.
                if (!rebuild && transform != null) {
                    wrapper.transform.SetAsLastSibling();
                    var buttons = transform.GetComponentsInChildren<Button>(includeInactive: true);
                    if (buttons.Length > 0) {
                        button = buttons[0];
                    }
                    image = transform.Find("Dice").GetComponent<Image>();
                    if (wrapper.gameObject.activeSelf != matchesFilter) {
                        wrapper.gameObject.SetActive(matchesFilter);
                    }
                } else {
                    // A new wrapper starts active only if it passes the filter, so filtered cells
                    // take no place in the grid.
                    var go = new GameObject();
                    go.SetActive(matchesFilter);
                    go.name = "Dice " + instance.diceCode;
                    wrapper = go.AddComponent<RectTransform>();
                    wrapper.SetParent(contents, false);

                    var diceGo = Instantiate(prefab);
                    diceGo.SetActive(false);
                    // The icon is built with the spare count, then the count is restored so the
                    // inventory entry is unchanged; example: 3 owned with 1 in use shows 2.
                    instance.count -= inUse_;
                    DiceIconBuilder.Update(diceGo, instance);
                    instance.count += inUse_;
                    transform = diceGo.transform;
                    transform.SetParent(wrapper, false);
                    image = transform.Find("Dice").GetComponent<Image>();
                    button = transform.gameObject.AddComponent<Button>();
                    button.targetGraphic = image;
                    // Each listener captures its own inventory entry and sends its code for the
                    // selected team and slot.
                    button.onClick.AddListener(() => DiceClicked(instance));
                    contentsByDiceCode[instance.diceCode] = transform;
                }
            }
        }
        Debug.Log("Dice inventory contents updated in " + (Environment.TickCount - startTime) + " ms (" + sortedInventory.Count + " dice, rebuild = " + rebuild + ")");
        // Makes LateUpdate run the visibility pass on this frame and the next.
        contentsDirty = true;
    }

    /// <summary>
    /// Gives parent a child named Overlay holding text: reuses an existing one and only changes its
    /// text, or creates a 210 by 210 centred Text with the inspector font, material and colour.
    /// Returns the overlay transform.
    /// </summary>
    private Transform AddOverlayLabel(Transform parent, string overlayText) {
        var overlay = parent.Find("Overlay");
        GameObject overlayGo;
        Text overlayLabel = null;
        if (overlay != null) {
            overlayGo = overlay.gameObject;
            overlayLabel = overlayGo.GetComponent<Text>();
        } else {
            overlayGo = new GameObject();
            overlayGo.name = "Overlay";
            var overlayRt = overlayGo.AddComponent<RectTransform>();
            overlayRt.SetParent(parent, false);
            overlayRt.anchoredPosition3D = Vector3.zero;
            overlayRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 210);
            overlayRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 210);
            overlayLabel = overlayGo.AddComponent<Text>();
            overlayLabel.color = overlayColor;
            overlayLabel.alignment = TextAnchor.MiddleCenter;
            overlayLabel.font = overlayFont;
            overlayLabel.fontSize = 0;
            overlayLabel.material = overlayMaterial;
        }
        overlayLabel.text = overlayText;
        return overlayGo.transform;
    }
    
    private void DiceClicked(DiceInstance instance) {
        // Only sends the choice as a SetDice message; the grid itself is not changed here.
        new SetDice(teamIndex, teamDiceSlotIndex, instance.diceCode).Send();
    }

	private void EmptySlotClicked() {
		new SetDice(teamIndex, teamDiceSlotIndex, null).Send();
    }

    #region filter
    public void ShowFilterPopup() {
        if (filterSubmenu.IsVisible()) {
            filterSubmenu.Hide();
        } else {
            filterSubmenu.Show();
        }
    }

    public void FilterMenuOption(int option) {
        // option is cast straight to ViewFilter, so menu option numbers follow the enum order: 0
        // ALL, 1 WATER, 2 FIRE, 3 EARTH, 4 WIND, 5 DARKNESS. The in-place update then only toggles
        // wrappers.
        viewFilter = (ViewFilter)option;
        viewFilterLabel.text = ViewFilterName(viewFilter);
        UpdateContents(false);
        filterSubmenu.Hide();
    }
    #endregion

    #region visibility optimization
	void LateUpdate() {
        // Second frame after an update: re-enables the grid layout and repeats the visibility
        // pass.
        if (secondDirtyFrame) {
            contents.GetComponent<GridLayoutGroup>().enabled = true;
            HideObjectsOutOfView();
            secondDirtyFrame = false;
        }
        // First frame after an update: hides out-of-view icons, then turns the grid layout off
        // until the next frame.
        if (contentsDirty) {
            contentsDirty = false;
            HideObjectsOutOfView();
            contents.GetComponent<GridLayoutGroup>().enabled = false;
            secondDirtyFrame = true;
        }
	}

    private bool contentsDirty = false;
    private bool secondDirtyFrame = false;

    /// <summary>
    /// Works out each active cell's row from its order alone, not from its laid-out position, and
    /// activates only the clone inside wrappers whose row overlaps the visible range; wrappers stay
    /// active so the grid keeps their place.
    /// </summary>
    public void HideObjectsOutOfView() {
        var scrollPosition = contents.GetComponent<RectTransform>().anchoredPosition;
        var scrollViewHeight = contents.parent.GetComponent<RectTransform>().rect.height;
        var layoutGroup = contents.GetComponent<GridLayoutGroup>();
        var children = new List<Transform>(contents.childCount);
        for (int i = 0; i < contents.childCount; i++) {
            children.Add(contents.GetChild(i));
        }
        children.Sort((a,b) => a.GetSiblingIndex()-b.GetSiblingIndex());
        int constraintCount = layoutGroup.constraintCount;
        float cellHeight = layoutGroup.cellSize.y + layoutGroup.spacing.y;
        int slot = 0;
        // Top of the first row; rows then step by cell height plus vertical spacing.
        float yPos = 20f; // padding
        int child_index = 0;
        foreach (var child in children) {
            // Every child is renamed, active or not.
            child.name = "Cell " + child_index++ + ": " + child.transform.GetSiblingIndex();
            if (!child.gameObject.activeSelf) continue;
            // slot counts cells in the current row, and the cell after a full row starts a new
            // one. Example with constraintCount 4: cells 1 to 4 sit at y 20, cell 5 at 20 plus
            // cellHeight.
            if (slot++ == constraintCount) {
                slot = 1;
                yPos += cellHeight;
            }
            // Visible when the band from yPos to yPos plus cellHeight overlaps the view; example:
            // a 600-high view at scroll 0 shows rows whose top is under 600.
            var isVisible = yPos + cellHeight > scrollPosition.y && yPos < scrollPosition.y + scrollViewHeight;
            var inner = child.GetChild(0).gameObject;
            if (inner.activeSelf != isVisible) {
                inner.SetActive(isVisible);
            }
        }
    }
    #endregion
}
