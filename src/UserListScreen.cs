/*
 * Builds the scrollable grid of user cells, either the dungeon's helper candidates or the player's
 * allies, friends and pending ally requests, and rebuilds it from scratch whenever the mode, the
 * filter or the enabled state changes. Each user gets an empty RectTransform wrapper under
 * contents that holds one clone of the prefab, and the wrapper is left inactive when the view
 * filter rejects the user. Buttons on the cells open confirm dialogs and then send request
 * objects. HideObjectsOutOfView, when called, switches the inner clones on or off according to the
 * scroll position, and contentsByUserId maps each user id to its inner clone for lookups such as
 * GetFirstHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MiniJSON;

public class UserListScreen : MonoBehaviour {
    public enum Mode {
        CHOOSE_HELPER,
        FRIENDS_LIST
    }

    public enum ViewFilter {
        ALL,
        REQUESTS,
        ALLIES,
        FRIENDS,
    }

    public Transform contents;
    public GameObject prefab;
    public GameObject backButton;
    public GameObject getAlliesButton;
    public GameObject viewButton;
    public GameObject partnerTitle;
    public GameObject emptyFriendsPanel;
    public GameObject alliesCount;
    public UnityEngine.UI.Text emptyFriendsUserCode;
    public ScrollRect scroller;
    public Text viewFilterLabel;
    public AutoHide filterSubmenu;

    public ViewFilter viewFilter;

    Mode m_Mode;
    public Mode mode {
        get {
            return m_Mode;
        }
        set {
            m_Mode = value;
            // While the screen is inactive only the field changes; OnEnable applies the new mode
            // to the title bar and contents later.
            if(gameObject.activeInHierarchy) {
                UpdateTitleBar();
                UpdateContents();
            }
        }
    }

    /// <summary>
    /// Holds the inner prefab clone, not the wrapper, for each user id; it is cleared and refilled
    /// on every rebuild, and a repeated id keeps its last cell.
    /// </summary>
    Dictionary<int, Transform> contentsByUserId = new Dictionary<int, Transform>();
    Text alliesCountLabel;
    Text AlliesCountLabel {
        get {
            if(alliesCountLabel == null) {
                // Looked up once and then cached, so alliesCount must have a child named "Label"
                // with a Text component.
                alliesCountLabel = alliesCount.transform.Find("Label").GetComponent<Text>();
            }
            return alliesCountLabel;
        }
    }

    static string ViewFilterName(ViewFilter filter) {
        switch(filter) {
        case ViewFilter.ALL: return "All";
        case ViewFilter.ALLIES: return "Allies";
        case ViewFilter.FRIENDS: return "Friends";
        case ViewFilter.REQUESTS: return "Requests";
        // Reached only by values outside the enum, such as an out-of-range int cast in
        // FilterMenuOption.
        default: return "??";
        }
    }

    bool MatchesFilter(User user) {
        switch(viewFilter) {
        case ViewFilter.ALL: return true;
        case ViewFilter.ALLIES: return user.playerType == User.Type.ALLY;
        // USER-type entries are the incoming ally requests; they are the rows that get accept and
        // refuse buttons below.
        case ViewFilter.REQUESTS: return user.playerType == User.Type.USER;
        case ViewFilter.FRIENDS: return user.playerType == User.Type.FRIEND;
        default: return true;
        }
    }

    public void SaveState(Dictionary<string, object> data) {
        // Stores the enum boxed; RestoreState reads it back through an int cast, so the stored
        // value must unbox to int (a boxed Mode or int works).
        data["mode"] = mode;
    }

    public void RestoreState(Dictionary<string, object> data) {
        if(data.ContainsKey("mode"))
            mode = (Mode) (int) data["mode"];
    }

    void Start() {
        // Hides the template in the scene; clones copy this inactive state until UpdateContents
        // activates them.
        prefab.SetActive(false);
    }

    void UpdateTitleBar() {
        // Any other mode value leaves the title bar buttons as they were.
        switch (mode) {
        case Mode.CHOOSE_HELPER:
            backButton.SetActive(true);
            viewButton.SetActive(false);
            getAlliesButton.SetActive(false);
            partnerTitle.SetActive(true);
            alliesCount.SetActive(false);
            break;
        case Mode.FRIENDS_LIST:
            backButton.SetActive(false);
            viewButton.SetActive(true);
            getAlliesButton.SetActive(true);
            partnerTitle.SetActive(false);
            alliesCount.SetActive(true);
            break;
        }
    }

    void OnEnable() {
        // Vertical scrolling stays locked while the tutorial runs, and the filter submenu always
        // starts closed.
        scroller.vertical = !Tutorial.Active;
        UpdateTitleBar();
        UpdateContents();
        filterSubmenu.gameObject.SetActive(false);
    }

    public void UpdateContents() {
        var timingStart = Environment.TickCount;

        // Clear current contents
        {
            // Destroy is deferred to the end of the frame, so childCount does not shrink inside
            // this loop and every old child is removed.
            for(var i = 0; i < contents.childCount; ++i) {
                Destroy(contents.GetChild(i).gameObject);
            }
            contentsByUserId.Clear();
        }

        List<User> users = new List<User>();
        switch(mode) {
        case Mode.CHOOSE_HELPER:
            // Helper mode uses the Dungeon.Helpers list itself; the loop below only reads it.
            users = Dungeon.Helpers;
            break;

        case Mode.FRIENDS_LIST:
            // Display order is allies, then friends, then incoming requests.
            users.AddRange(Player.Allies);
            users.AddRange(Player.Friends);
            users.AddRange(Player.AllyRequests);
            // For example, 3 allies with a maximum of 10 gives "Allies: 3/10".
            AlliesCountLabel.text = String.Format("Allies: {0}/{1}", Player.Allies.Count, Player.MaxAllies);
            break;
        }

        // Add user if we are not choosing a helper, always.
        // Otherwise, apply filter.

        if(users.Count == 0) {
            // The check runs before filtering, so a filter that matches nobody leaves this panel
            // hidden and the grid shows no cells.
            emptyFriendsPanel.SetActive(true);
            emptyFriendsUserCode.text = Player.SearchCode;
        } else {
            emptyFriendsPanel.SetActive(false);
        }

        foreach(var i_user in users) {
            // A per-iteration copy, so each delegate created below captures its own user.
            var user = i_user;

            Transform cellObject = null;

            // Wrapper: relative to parent
            Transform cellRoot = null;

            // To simplify the layout algorithm, invisible leaderboard
            // cells live on their own invisible, 0x0 wrapper.
            var cellVisible = (mode == Mode.CHOOSE_HELPER) ? true :
                MatchesFilter(user);
            
            {
                HoldButton hb = null;

                var newObject = new GameObject();
                // An inactive wrapper is skipped by the grid layout and by HideObjectsOutOfView,
                // so filtered users take no slot.
                newObject.SetActive(cellVisible);
                newObject.name = "UID" + user.userId + ": " + user.userName;
                cellRoot = newObject.AddComponent<RectTransform>();
                cellRoot.SetParent(contents, false);

                var cell = (GameObject) GameObject.Instantiate(prefab);
                // The clone stays inactive while it is filled in and is switched on only at the
                // end of this block.
                cell.SetActive(false);
                cellObject = cell.transform;

                var typeString = user.playerType.ToString();
                cellObject.Find("Name").GetComponent<Text>().text = user.userName;
                if(mode == Mode.FRIENDS_LIST) {
                    var label = cellObject.Find("Coins").GetComponent<Text>();
                    // Request rows leave this label blank; other rows show the last connection in
                    // a warm cream color.
                    if(user.playerType == User.Type.USER) {
                        label.text = string.Empty;
                    }
                    else {
                        label.text = user.LastConnectionString;
                        label.color = new Color(246 / 255.0f, 228 / 255.0f, 190 / 255.0f);
                    }
                } else {
                    // "n0" adds group separators and no decimals, e.g. 12345 becomes "12,345 Pal
                    // Coins" under an English culture.
                    cellObject.Find("Coins").GetComponent<Text>().text = String.Format("{0:n0} Pal Coins", user.palCoins);
                }
                var typeLabel = cellObject.Find("Type").GetComponent<Text>();
                switch(user.playerType) {
                case User.Type.USER:
                    typeLabel.text = "USER";
                    typeLabel.color = new Color(1.0f, 0.51764705882f, 0.0f);
                    break;
                case User.Type.ALLY:
                    typeLabel.text = "ALLY";
                    typeLabel.color = new Color(0.0f, 1.0f, 0.94117647058f);
                    break;
                case User.Type.FRIEND:
                    typeLabel.text = "FRIEND";
                    typeLabel.color = new Color(0.91764705882f, 1.0f, 0.0f);
                    break;
                }
                // Replaces the text set in the switch above with the enum name, first character
                // upper-cased; the color chosen above stays.
                cellObject.Find("Type").GetComponent<Text>().text = Char.ToUpper(typeString[0]) + typeString.Substring(1);
                // Every user needs a Leader, because both the icon and the level label are read
                // from it.
                CreatureIconBuilder.Update(cellObject.Find("Creature").gameObject, user.Leader);
                cellObject.Find("Creature/Label").GetComponent<UnityEngine.UI.Text>().text = "Level " + user.Leader.level;

                // Passing false keeps the clone's local layout values, and the zero anchored
                // position places it at the wrapper's anchor.
                cellObject.SetParent(cellRoot, false);
                cellObject.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

                hb = cellObject.gameObject.AddComponent<HoldButton>();
                hb.targetGraphic = cellObject.Find("Frame").GetComponent<Image>();
                // A hold opens the creature viewer in both modes, while a click selects a helper
                // only in CHOOSE_HELPER mode.
                hb.onHold += delegate {
                    UserHold(user);
                };

                if(mode == Mode.CHOOSE_HELPER) {
                    hb.onClick.AddListener(delegate {
                        UserClicked(user);
                    });
                }

                if(mode == Mode.FRIENDS_LIST) {
                    // Each action button is switched on only for its user type; RemoveAllListeners
                    // drops any listeners the clone brought from the prefab before the one below
                    // is added.
                    switch(user.playerType) {
                    case User.Type.FRIEND: // Request alliance
                        var sendRequest = cellObject.transform.Find("SendRequest").GetComponent<Button>();
                        sendRequest.gameObject.SetActive(true);
                        sendRequest.onClick.RemoveAllListeners();
                        sendRequest.onClick.AddListener(delegate {
                            Zomon.Popup.ShowConfirmDialog("Form alliance", string.Format("Send an alliance request to {0}?", user.userName), delegate {
                                // After confirmation the cell's buttons give way to a spinner
                                // until the list is rebuilt.
                                ShowUserRotatingIcon(cell.transform);
                                new SendAllyRequest(user).Send();
                            }, null, "Yes");
                        });
                        break;
                    case User.Type.USER: // Accept request
                        var acceptRequest = cellObject.transform.Find("AcceptRequest").GetComponent<Button>();
                        acceptRequest.gameObject.SetActive(true);
                        acceptRequest.onClick.RemoveAllListeners();
                        acceptRequest.onClick.AddListener(delegate {
                            Zomon.Popup.ShowConfirmDialog("Accept alliance", string.Format("Accept alliance request from {0}?", user.userName), delegate {
                                ShowUserRotatingIcon(cell.transform);
                                new AnswerAllyRequest(user, true).Send();
                            }, null, "Yes");
                        });

                        var refuseRequest = cellObject.transform.Find("RefuseRequest").GetComponent<Button>();
                        refuseRequest.gameObject.SetActive(true);
                        refuseRequest.onClick.RemoveAllListeners();
                        refuseRequest.onClick.AddListener(delegate {
                            Zomon.Popup.ShowConfirmDialog("Refuse alliance", string.Format("Refuse alliance request from {0}?", user.userName), delegate {
                                ShowUserRotatingIcon(cell.transform);
                                new AnswerAllyRequest(user, false).Send();
                            }, null, "Yes");
                        });
                        break;
                    case User.Type.ALLY: // Open chat, remove
                        var chat = cellObject.transform.Find("Chat").GetComponent<Button>();
                        chat.gameObject.SetActive(true);
                        chat.onClick.RemoveAllListeners();
                        chat.onClick.AddListener(() => {
                            // Chat sends its request at once, with no confirm dialog.
                            new GetIMMessages(user.userId).Send();
                        });
                        var remove = cellObject.transform.Find("Remove").GetComponent<Button>();
                        remove.gameObject.SetActive(true);
                        remove.onClick.RemoveAllListeners();
                        remove.onClick.AddListener(delegate {
                            Zomon.Popup.ShowConfirmDialog("Remove alliance", string.Format("Remove your alliance with {0}?", user.userName), delegate {
                                ShowUserRotatingIcon(cell.transform);
                                new RemoveAlly(user).Send();
                            }, null, "Yes");
                        });
                        break;
                    }
                }

                contentsByUserId[user.userId] = cellObject;

                cellObject.gameObject.SetActive(true);
            }
        }
			
        // TickCount counts milliseconds, so only rebuilds slower than 100 ms are logged.
        if(Environment.TickCount - timingStart > 100) {
            Debug.Log("User list updated in " + (Environment.TickCount - timingStart) + " ms (" + users.Count + " users)");
        }
        // Requests a layout pass so the grid arranges the new wrappers.
        LayoutRebuilder.MarkLayoutForRebuild(contents as RectTransform);
    }

    void ShowUserRotatingIcon(Transform cell) {
        cell.Find("Type").gameObject.SetActive(false);
        // GetComponentsInChildren also returns a Button on the cell itself; that one is skipped so
        // the cell stays active and only its child buttons are hidden.
        foreach(var button in cell.GetComponentsInChildren<Button>()) {
            if(button.gameObject == cell.gameObject)
                continue;
            button.gameObject.SetActive(false);
        }
        cell.Find("Rotating Icon").gameObject.SetActive(true);
    }

    void UserClicked(User user) {
        Zomon.Instance.DungeonHelperChoosed(user);
    }

    void UserHold(User user) {
        Zomon.Instance.ShowCreatureViewer(user.Leader);
    }

    public void ShowFilterPopup() {
        filterSubmenu.Show();
    }

    public void FilterMenuOption(int option) {
        // The int follows the enum order: 0 ALL, 1 REQUESTS, 2 ALLIES, 3 FRIENDS.
        viewFilter = (ViewFilter) option;
        viewFilterLabel.text = ViewFilterName(viewFilter);
        filterSubmenu.Hide();
        UpdateContents();
    }

    public void GetAllies() {
        Zomon.Popup.ShowSearchUser();
    }

    // Every frame, hides objects out of visible area (or show them
    // back). This is optional, so we can do it just only the needed
    // amount of times.
    public void HideObjectsOutOfView() {
        // The cells' positions are computed here from the grid settings and the scroll offset
        // instead of being read from each cell's own RectTransform.
        var wrapperRect = contents.GetComponent<RectTransform>();
        var listPosition = wrapperRect.anchoredPosition;
        var listHeight = contents.parent.GetComponent<RectTransform>().rect.height;
        var layoutComponent = contents.GetComponent<GridLayoutGroup>();

        // GetChild may be a costly function, so we use a cached list
        var children = new List<Transform>(contents.childCount);
        for(var i = 0; i < contents.childCount; ++i) {
            children.Add(contents.GetChild(i));
        }
        // Sorting by sibling index puts the cells in the order the grid lays them out.
        children.Sort((a, b) => (a.GetSiblingIndex() - b.GetSiblingIndex()));

        var gridCols = layoutComponent.constraintCount;
        var rowHeight = layoutComponent.cellSize.y + layoutComponent.spacing.y;
        var currentRow = 0;
        var scrollerTopPadding = 20.0f;

        var debugIndex = 0;
        foreach(var elem in children) {
            // Renames each wrapper, e.g. "Cell 4: 4", replacing the "UID…" name given in
            // UpdateContents.
            elem.name = "Cell " + (debugIndex++) + ": " + elem.transform.GetSiblingIndex();
            // Filtered-out wrappers hold no grid slot, so they are skipped before counting
            // columns.
            if(!elem.gameObject.activeSelf) continue;

            // With 2 columns the first two active cells share row 0 at top 20; the third finds
            // currentRow equal to 2, resets it to 1 and moves down one rowHeight.
            if(currentRow++ == gridCols) {
                currentRow = 1;
                scrollerTopPadding += rowHeight;
            }

            var itemTop = scrollerTopPadding;
            var itemBottom = scrollerTopPadding + rowHeight;

            // With the list scrolled to 300, a view 800 high and rowHeight 200, the row spanning
            // 20 to 220 is hidden and the row spanning 220 to 420 is shown.
            bool visible = (itemBottom > listPosition.y &&
                    itemTop < listPosition.y + listHeight);
            
            if (elem.childCount > 0) {
                GameObject obj = elem.GetChild(0).gameObject;
                // Only the inner clone is toggled, so the wrapper keeps its layout slot and the
                // grid does not reflow while scrolling.
                if (obj.activeSelf != visible) {
                    obj.SetActive(visible);
                }
            }
        }
    }

    public GameObject GetFirstHelper() {
        // Returns the inner cell of whichever entry the dictionary enumerates first, which may be
        // hidden by the filter, or null when the list is empty.
        foreach(var cell in contentsByUserId.Values) {
            return cell.gameObject;
        }
        return null;
    }
}
