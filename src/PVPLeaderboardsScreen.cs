/*
 * Shows the player-versus-player leaderboard in three tabs, sending GetLeaderboard requests and
 * rebuilding the scroll list when DataReceived delivers rows for the tab still selected.
 * UpdateContents destroys and recreates every row, gives the top ranks their own sprites,
 * highlights the player's row and adds spacer rows above or below when ranks exist outside the
 * loaded range. ScrollReleased turns a visible spacer into real height and asks for 50 more ranks
 * at that edge, storing the edge rank so the next rebuild can keep that row in view. Update
 * refreshes the season countdown roughly once a second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PVPLeaderboardsScreen : MonoBehaviour {
    public enum Tab {
        MY_RANK,
        TOP_RANKS,
        FRIENDS
    }

    [Header("Buttons")]
    public Button myRankButton;
    public Button topRanksButton;

    public Button friendsButton;

    public Sprite selectedButtonSprite;
    public Sprite unselectedButtonSprite;

    [Header("Info bar")]
    public Text dailyRewardsTitle;
    public Transform dailyRewardsContent;
    public Text leagueFinishesLabel;
    public Sprite selectedLineSprite;

    public List<Sprite> topRankLineSprites;

    [Header("Contents")]
    public Transform contents;
    public GameObject rankLinePrefab;
    public GameObject waitingIcon;
    public GameObject loadMoreEntries;

    /// <summary>
    /// True from a request until its data arrives; while set, a rebuild shows only the waiting
    /// icon.
    /// </summary>
    private bool loading;
    private bool loadingMoreBottom;
    private bool loadingMoreTop;
    private int previousTopEntry; // previous top and bottom entry when a new bunh is loaded
    private int previousBottomEntry;

    private List<Prize> dailyRewards;

    private List<LeaderboardEntry> entries;

    private int totalEntries;

    private RectTransform loadMoreTop;
    private RectTransform loadMoreBottom;

    /// <summary>
    /// Both are in layout units of 100 per row; ownerY stays -1 when the player's row is absent or
    /// drawn with a top-rank sprite.
    /// </summary>
    private float ownerY;
    private float lastY;

    private IEnumerator ScrollToOwner() {
        var canvas = contents.GetComponentInParent<Canvas>();
        var visibleHeight = canvas.GetComponent<RectTransform>().rect.height - 815;
        var scroller = contents.transform.parent.GetComponent<ScrollRect>();
        // Example: ownerY 1000, lastY 3000, visibleHeight 800 gives (1000 - 400 + 50) / 2200 ≈
        // 0.295, so position ≈ 0.705 from the bottom.
        float position = 1f - (ownerY - visibleHeight / 2 + 50) / (lastY - visibleHeight); // 50px for playerline offset, starts from top we need inverse percentage
        // Values within 2.5% of either end snap to the exact end.
        if (position < 0.025f) {
            position = 0;
        }
        if (position > 0.975f) {
            position = 1;
        }
        for (int i = 0; i < 30; i++) // wait 30 frames for layout ot rebuild
        {
            // Cancelling inertia each frame keeps the scroll velocity from pulling the view away
            // from the forced position.
            scroller.StopMovement();
            scroller.verticalNormalizedPosition = position;
            yield return 1;
        }
    }

    /// <summary>
    /// Rebuilds the whole list from entries, or shows the waiting icon when loading, and positions
    /// the content after a load at either edge.
    /// </summary>
    private void UpdateContents(bool scrollToOwner = false) {
        for (int i = 0; i < contents.childCount; i++) {
            Destroy(contents.GetChild(i).gameObject);
        }

        UpdateDailyRewards();

        // The old rows are already destroyed, so while loading the list is empty apart from the
        // icon.
        if (loading) {
            waitingIcon.SetActive(true);
            return;
        } else {
            waitingIcon.SetActive(false);
        }

        int index = 0;
        int scrollIndexTop = -1; // We open the scroller a bit on each side when we load more rows to show the the row just before loading was triggered
        int scrollIndexBottom = -1;
        ownerY = -1;
        foreach (var entry in entries) {
            var line = (Instantiate(rankLinePrefab) as GameObject).transform;
            line.SetParent(contents, false);
            line.Find("Line/Position").GetComponent<Text>().text = string.Format("{0:n0}", entry.rankLegend);
            line.Find("Line/Score").GetComponent<Text>().text = string.Format("{0:n0}", entry.score);
            line.Find("Line/Player").GetComponent<Text>().text = string.Format("{0:n0}", entry.userName);
            // Uses the first creature of the entry's inventory as the row icon.
            CreatureIconBuilder.Update(line.Find("Line/Inventory Slot").gameObject, entry.inventory.CreatureInstances[0]);
            // Ranks 1 to topRankLineSprites.Count use their own sprite and hide the number; with 3
            // sprites, rank 2 takes index 1. Only rows outside this range can get the player
            // highlight.
            if (entry.rankLegend <= topRankLineSprites.Count) {
                line.Find("Line").GetComponent<Image>().sprite = topRankLineSprites[entry.rankLegend - 1];
                line.Find("Line/Position").GetComponent<Text>().text = string.Empty;
            } else if (entry.userId == Player.ID) {
                ownerY = index;
                line.Find("Line").GetComponent<Image>().sprite = selectedLineSprite;
            }
            // Finds where the row that was at the edge before the last load now sits, so the view
            // can return to it.
            if (previousTopEntry == entry.rankLegend) {
                scrollIndexTop = index;
            }
            if (previousBottomEntry == entry.rankLegend) {
                scrollIndexBottom = index;
            }
            // Each row advances 100 units, so index is also the row's vertical offset.
            index += 100;
        }
        lastY = index;
        if (scrollToOwner && ownerY != -1) {
            StartCoroutine(ScrollToOwner());
        }
        var canvas = contents.GetComponentInParent<Canvas>();
        var visibleHeight = canvas.GetComponent<RectTransform>().rect.height - 815;
        // Example: if the old top row is now the 31st row (offset 3000), the content moves to
        // 2820, 180 above it, matching the spacer height used in ScrollReleased.
        if (loadingMoreTop && scrollIndexTop != -1) {
            contents.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, scrollIndexTop - 180);
        }
        // Places the old bottom row near the lower edge of the visible area, 300 units up from it.
        if (loadingMoreBottom && scrollIndexBottom != -1) {
            contents.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, scrollIndexBottom - visibleHeight + 300);
        }
        // Create extra scroll content so we can load more entries
        if (entries.Count > 0 && entries[0].rankLegend > 1) {
            // A top spacer is added only when rank 1 is not loaded.
            loadMoreTop = (Instantiate(loadMoreEntries) as GameObject).GetComponent<RectTransform>();
            loadMoreTop.SetParent(contents, false);
            loadMoreTop.SetAsFirstSibling();
            loadMoreTop.anchoredPosition = new Vector2(0, -20);
            loadMoreTop.gameObject.SetActive(true);
        }
        // A bottom spacer is added only when the last loaded rank is below totalEntries.
        if (entries.Count > 0 && entries[entries.Count - 1].rankLegend < totalEntries) {
            loadMoreBottom = (Instantiate(loadMoreEntries) as GameObject).GetComponent<RectTransform>();
            loadMoreBottom.SetParent(contents, false);
            loadMoreBottom.SetAsLastSibling();
            // Sits 200 units below the last row, e.g. -5200 for 50 rows.
            loadMoreBottom.anchoredPosition = new Vector2(0, -entries.Count * 100 - 200);
            loadMoreBottom.gameObject.SetActive(true);
        }
        LayoutRebuilder.MarkLayoutForRebuild(contents as RectTransform);
    }


    private float timeSinceLastUpdate = 0;

    /// <summary>
    /// Countdown: more than 48 hours shows days, 24 to 48 hours "1 day", 2 to 24 hours the hour
    /// count, 1 to 2 hours "1 hour", and less as mm:ss, e.g. 45 min 12 s gives "45:12".
    /// </summary>
    private void Update() {
        timeSinceLastUpdate += Time.deltaTime;
        // An empty label forces a refresh on the next frame; after the season ends the label stays
        // empty, so this runs every frame.
        if (timeSinceLastUpdate > 1 || leagueFinishesLabel.text == string.Empty) {
            // Keeps the fractional remainder so the one-second rhythm does not drift.
            timeSinceLastUpdate -= Mathf.Floor(timeSinceLastUpdate);
            TimeSpan t = Player.PVPSeasonExpirationTime - DateTime.Now;

            // The cast applies before the divisions, so each value is whole-number truncation of
            // the total seconds.
            int days = (int)t.TotalSeconds / 60 / 60 / 24;
            int hours = (int)t.TotalSeconds / 60 / 60;
            int mins = (int)t.TotalSeconds / 60;
            int secs = (int)t.TotalSeconds % 60;

            if (mins <= 0) {
                leagueFinishesLabel.text = string.Empty;
            } else if (mins > 60 * 48) {
                leagueFinishesLabel.text = "League ends in " + days + " days";
            } else if (mins > 60 * 24) {
                leagueFinishesLabel.text = "League ends in 1 day";
            } else if (mins > 60 * 2) {
                leagueFinishesLabel.text = "League ends in " + hours + " hours";
            } else if (mins > 60) {
                leagueFinishesLabel.text = "League ends in 1 hour";
            } else {
                leagueFinishesLabel.text = string.Format("League ends in {0:D2}:{1:D2}", mins, secs);
            }
        }
    }

    private void UpdateDailyRewards() {
        var rewards = Player.GetDailyRewards();

        RewardsListBuilder.Update(dailyRewardsContent, rewards);

        if (rewards != null && rewards.Count > 0) {
            // Legend rank is shown when positive, otherwise the ladder rank; with no rewards the
            // title keeps its previous text.
            dailyRewardsTitle.text = (Player.PVPLegendRank > 0 ? "Legend rank " + Player.PVPLegendRank : "Rank " + Player.PVPRank) + " daily:";
        }
    }

    void OnEnable() {
        // Without a client, nothing is requested and the list is left as it was.
        if (Zomon.OAuth2Client == null) {
            return;
        }
        loading = true;
        UpdateContents();
        // Requests the currently selected tab; the list shows the waiting icon until DataReceived
        // arrives.
        new GetLeaderboard(selectedTab, true).Send();
    }

    public Tab selectedTab {
        get {
            return m_selectedTab;
        }
        // Setting the tab rebuilds at once with whatever entries are already held.
        set {
            m_selectedTab = value;
            UpdateContents();
        }
    }

    private Tab m_selectedTab;

    // Called when new content arrives to be displayed
    public void DataReceived(Tab tab, List<LeaderboardEntry> entries, int totalEntries, bool scrollToOwner) {
        Debug.Log("Data received for tab " + tab + " (" + entries.Count + " entries of " + totalEntries + ")");

        // A reply for a tab the user has since left is dropped, so late replies cannot overwrite
        // the current list.
        if (selectedTab == tab) {
            this.entries = entries;
            this.totalEntries = totalEntries;
            loading = false;
            UpdateContents(scrollToOwner);

            // Cleared only after the rebuild, because UpdateContents reads these flags to place
            // the view.
            loadingMoreTop = false;
            loadingMoreBottom = false;
        } else {
            Debug.LogWarning("Received data for tab " + tab + " when " + selectedTab + " is selected instead, ignored");
        }
    }

    /// <summary>
    /// Checks whether the content has been dragged past a spacer and, if so, requests the next 50
    /// ranks at that edge.
    /// </summary>
    public void ScrollReleased() {
        var rect = contents.GetComponent<RectTransform>();
        var canvas = contents.GetComponentInParent<Canvas>();
        var visibleHeight = canvas.GetComponent<RectTransform>().rect.height - 815; // We got title and join zone, so not height full screen

        // A y below -100 means the list was pulled down past its top.
        if (rect.anchoredPosition.y < -100 && loadMoreTop != null) {
            Debug.Log("Leader board top visible: loading more entries");
            var element = loadMoreTop.GetComponent<LayoutElement>();
            // The spacer joins the layout at 180 units and the content moves down by the same
            // amount, so the visible rows stay in place.
            element.ignoreLayout = false;
            element.preferredHeight = 180;
            rect.anchoredPosition += new Vector2(0, 180);
            previousTopEntry = entries[0].rankLegend;
            loadingMoreTop = true;
            // Example: top rank 101 requests ranks 71 to 120.
            new GetLeaderboard(selectedTab, previousTopEntry - 30, previousTopEntry + 19).Send();
        } else if (rect.anchoredPosition.y > entries.Count * 100 - visibleHeight + 100 && loadMoreBottom != null) {
            Debug.Log("Leader board bottom visible: loading more entries");
            var element = loadMoreBottom.GetComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.preferredHeight = 180;
            previousBottomEntry = entries[entries.Count - 1].rankLegend;
            loadingMoreBottom = true;
            // Example: bottom rank 200 requests ranks 181 to 230.
            new GetLeaderboard(selectedTab, previousBottomEntry - 19, previousBottomEntry + 30).Send();
        }
    }

    /// <summary>
    /// The button index must follow the Tab order: 0 my rank, 1 top ranks, 2 friends; pressing the
    /// current tab does nothing.
    /// </summary>
    public void TabButtonPressed(int button) {
        if ((int)selectedTab != button) {
            Debug.Log("Tab pressed: loading entries");
            selectedTab = (Tab)button;
            myRankButton.image.sprite = (int)selectedTab == 0 ? selectedButtonSprite : unselectedButtonSprite;
            friendsButton.image.sprite = selectedTab == Tab.FRIENDS ? selectedButtonSprite : unselectedButtonSprite;
            topRanksButton.image.sprite = selectedTab == Tab.TOP_RANKS ? selectedButtonSprite : unselectedButtonSprite;
            // The setter above rebuilt with the old entries; loading is set afterwards, so the
            // final UpdateContents shows only the waiting icon.
            loading = true;
            new GetLeaderboard(selectedTab, selectedTab == Tab.TOP_RANKS ? false : true).Send();
            UpdateContents();
        }
    }
}
