/*
 * Shows the player's inventory as a scrolling grid of cells, one per item with a nonzero count,
 * narrowed by a category filter. Each cell is a prefab clone inside a bare container: the filter
 * toggles the container and off-screen culling toggles the clone, so both kinds of hiding can
 * coexist. UpdateContents either destroys and recreates every cell or reuses the cells recorded in
 * contentsByItemCode, reordering and refiltering them. Every update sets contentsDirty, which
 * LateUpdate turns into a two-frame culling pass with the GridLayoutGroup briefly disabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

public class ItemInventoryScreen : MonoBehaviour {
    /// <summary>
    /// Maps item code to the prefab clone, not its container; the container is reached through
    /// parent. Cleared on every rebuild.
    /// </summary>
    private Dictionary<string, Transform> contentsByItemCode = new Dictionary<string, Transform>();

    public Transform contents;
    public GameObject prefab;
    public Text viewFilterLabel;
    public AutoHide filterSubmenu;
    public ViewFilter viewFilter = ViewFilter.ALL;
    public GameObject emptyInventoryPanel;
    public Font overlayFont;
    public Material overlayMaterial;
    public Color overlayColor;

    public enum ViewFilter { ALL, BALLS, POTIONS, DUST }
    bool dirty = true;
    bool contentsDirty;
    bool secondDirtyFrame;

    /// <summary>
    /// Orders by item.position ascending: with the first argument at position 5 and the second at 2
    /// it returns 1, so the position-2 item sorts first.
    /// </summary>
    private int CompareItem(ItemInstance y, ItemInstance x) {
        if (y.item.position > x.item.position) {
            return 1;
        } else if (y.item.position < x.item.position) {
			return -1;
        } else {
            return 0;
        }
    }
    
    private static string ViewFilterName(ViewFilter filter) {
        switch (filter) {
            case ViewFilter.ALL:
                return "All";
            case ViewFilter.BALLS:
                return "Balls";
            case ViewFilter.POTIONS:
                return "Potions";
            case ViewFilter.DUST:
                return "Dust";
            default:
                return "??";
        }
    }

    /// <summary>
    /// Unknown filter values match every item, like ALL.
    /// </summary>
    private static bool MatchesFilter(ViewFilter filter, Item item) {
        switch (filter) {
            case ViewFilter.ALL:
                return true;
            case ViewFilter.BALLS:
                return (item.category == Item.Category.BALL);
            case ViewFilter.POTIONS:
                return (item.category == Item.Category.POTION);
            case ViewFilter.DUST:
                return (item.category == Item.Category.DUST);
            default:
                return true;
        }
    }

    /// <summary>
    /// Any assignment, including false, refreshes at once while the screen is active; otherwise a
    /// true value waits for the next UpdateContents, which then rebuilds.
    /// </summary>
    public bool Dirty {
        get {
            return dirty;
        } set {
            dirty = value;
            if (gameObject.activeInHierarchy) {
                UpdateContents();
            }
        }
    }

    void Start() {
        prefab.SetActive(false);
    }
    
    /// <summary>
    /// Closes any open filter menu and refreshes in place unless a rebuild is pending.
    /// </summary>
    void OnEnable() {
        filterSubmenu.gameObject.SetActive(false);
        UpdateContents(false);
    }
    
    void OnDisable() {
        filterSubmenu.GetComponent<AutoHide>().Hide();
    }

    public void UpdateContents(bool rebuild = true) {
        // Forced dirty condition?
        if (dirty) {
            rebuild = true;
            dirty = false;
        }

        int start = System.Environment.TickCount;

        // Destroy all existing UI items.
        if (rebuild) {
            // Destroy is deferred to the end of the frame, so childCount stays constant during
            // this loop.
            for (int i = 0; i < contents.childCount; i++) {
                Destroy(contents.GetChild(i).gameObject);
            }
            contentsByItemCode.Clear();
        }
        
        List<ItemInstance> itemInstances = new List<ItemInstance>(Player.ItemInventory.Values);
        itemInstances.Sort(delegate(ItemInstance x, ItemInstance y) {
            return CompareItem(x, y);
        });

        int itemCount = 0;

        foreach (ItemInstance instance in itemInstances) {
            // Zero-count entries get no cell and don't count toward the empty-inventory check; an
            // existing cell for such an item is left as it was.
            if (instance.count == 0) {
                continue;
            }
            itemCount++;
            
            ItemInstance item = instance;

            Transform contentsItemParent = null;
            Transform contentsItem = null;

            if (contentsByItemCode.TryGetValue(instance.itemCode, out contentsItem)) {
				contentsItemParent = contentsItem.parent;
            }
            
            bool activate = MatchesFilter(viewFilter, instance.item);
            
            // Each reused container is moved to the end in sorted order, so after the loop the
            // containers follow item.position; visibility follows the current filter.
            if (!rebuild && contentsItem != null) {
                contentsItemParent.transform.SetAsLastSibling();
            
                Image mainCellIcon;
                Button mainCellButton = null;
                Button[] buttons = contentsItem.GetComponentsInChildren<Button>(true);
                if (buttons.Length > 0) {
                    mainCellButton = buttons[0];
                }
                mainCellIcon = contentsItem.Find("Item").GetComponent<Image>();

                if (contentsItemParent.gameObject.activeSelf != activate) {
                    contentsItemParent.gameObject.SetActive(activate);
                }
            } else {
			    // A new container starts active only if the item passes the filter. Its clone
			    // stays inactive until HideObjectsOutOfView finds it in view.
			    var cellContainer = new GameObject();
			    cellContainer.SetActive(activate);
			    cellContainer.name = "Item " + item.itemCode;
			    contentsItemParent = cellContainer.AddComponent<RectTransform>();
			    contentsItemParent.SetParent(contents, false);
    		
			    var newCell = Instantiate(prefab);
			    newCell.SetActive(false);
			    
        		ItemIconBuilder.Update(newCell, item);
			    
                contentsItem = newCell.transform;
                contentsItem.SetParent(contentsItemParent, false);
                Image mainCellIcon = contentsItem.Find("Item").GetComponent<Image>();

                // The click handler captures this iteration's instance, so each cell opens the
                // dialog for its own item.
                Button mainCellButton = contentsItem.gameObject.AddComponent<Button>();
                mainCellButton.targetGraphic = mainCellIcon;
                mainCellButton.onClick.AddListener(() => ItemClicked(item));

                contentsByItemCode[instance.itemCode] = contentsItem;
            }
        }

        // Counts all nonzero items regardless of filter, so a filter with no matches shows an
        // empty grid, not the empty panel.
        emptyInventoryPanel.SetActive(itemCount == 0);

        int ms = System.Environment.TickCount - start;
        
        Debug.Log("Item inventory contents updated in " + ms + " ms (" + itemInstances.Count + " items, rebuild = " + rebuild + ")");
        
        contentsDirty = true;
    }
    
    void ItemClicked(ItemInstance instance) {
        Zomon.Popup.ShowUseItemDialog(instance);
    }

    public void ShowFilterPopup() {
        if (filterSubmenu.IsVisible()) {
            filterSubmenu.Hide();
        } else {
            filterSubmenu.Show();
        }
    }
    
    /// <summary>
    /// option is cast straight to ViewFilter: 0 ALL, 1 BALLS, 2 POTIONS, 3 DUST. Existing cells are
    /// refiltered without a rebuild.
    /// </summary>
    public void FilterMenuOption(int option) {
        viewFilter = (ViewFilter)option;
        viewFilterLabel.text = ViewFilterName(viewFilter);
        
        UpdateContents(false);
        filterSubmenu.Hide();
    }

    // This is a total hack, but I don't know how to get rid of the initial mixup otherwise. The Grid Layout
    // must be disabled when disabling the pieces that are out of view.
    // Also, this is not the ideal way to break the cells into "active" and "inactive" chunks. The UI prefabs
    // should be redesigned with this in mind, but that requires too much upfront work.
    void LateUpdate() {
        // Second step, one LateUpdate after the first: the grid layout is switched back on and
        // cells are culled again. Because this check runs before the contentsDirty one, a new
        // update in the same frame restarts the sequence.
        if (secondDirtyFrame) {
            contents.GetComponent<GridLayoutGroup>().enabled = true;
            HideObjectsOutOfView();
            secondDirtyFrame = false;
        }
        
        // First step: culls against the layout as it stands, then freezes the grid for one frame.
        if (contentsDirty) {
            contentsDirty = false;
            HideObjectsOutOfView();
            contents.GetComponent<GridLayoutGroup>().enabled = false;
            secondDirtyFrame = true;
        }
    }
    
    /// <summary>
    /// Works out each active container's row from its order in the list rather than from layout, in
    /// rows of constraintCount cells of height cellSize.y plus spacing.y, starting 20 units down.
    /// With constraintCount 3 and a row height of 110, the first three active containers sit at y
    /// 20 and the next three at 130. A row is in view when it overlaps the band from the content's
    /// anchored y down one viewport height.
    /// </summary>
    public void HideObjectsOutOfView() {
        var scrollPosition = contents.GetComponent<RectTransform>().anchoredPosition;
        var vh = contents.parent.GetComponent<RectTransform>().rect.height;
        GridLayoutGroup grid = contents.GetComponent<GridLayoutGroup>();
        
        // Pull into a list to make sorting it easy.
        List<Transform> children = new List<Transform>(contents.childCount);
        for (int i = 0; i < contents.childCount; i++) {
            children.Add(contents.GetChild(i));
        }
        children.Sort(delegate(Transform a, Transform b) {
            return a.GetSiblingIndex()-b.GetSiblingIndex();
        });
        
        int gridX = grid.constraintCount;
        float gridY = (grid.cellSize.y+grid.spacing.y);
        int xIndex = 0;
        float yPos = 20;
        
        int n = 0;
        foreach (Transform item in children) {
            // Renames every container, overwriting the "Item <code>" names given at creation.
            item.name = "Cell " + (n++) + ": " + item.transform.GetSiblingIndex();
            // Filtered-out containers take no grid slot.
            if (!item.gameObject.activeSelf) {
                continue;
            }
            if (xIndex++ == gridX) {
                xIndex = 1;
                yPos += gridY;
            }

            var inView = (yPos+gridY > scrollPosition.y) && (yPos < scrollPosition.y+vh);
            // Only the prefab clone is toggled, so the container keeps its place in the layout.
            GameObject cell = item.GetChild(0).gameObject;
            if (cell.activeSelf != inView) {
                cell.SetActive(inView);
            }
        }
    }
}
