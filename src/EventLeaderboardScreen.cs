/*
 * Shows a paged event leaderboard with three tabs, the player's reward bracket and a countdown to
 * the end of the event. Enabling the screen or switching tabs marks it as loading and sends a
 * GetEventLeaderboard request. DataReceived stores the reply, and UpdateContents rebuilds one
 * 100-unit line per entry. When the list is dragged past either end, ScrollReleased opens a
 * 180-unit gap, remembers the rank at that edge and asks for a window of 50 ranks around it. The
 * next rebuild uses that rank's line to set the content position. A reply for a tab that is no
 * longer selected is dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EventLeaderboardScreen : MonoBehaviour
{
    [Header("Buttons")]
    public Button       myRankButton;
    public Button       topRanksButton;
    public Button       friendsButton;
    public Sprite       selectedButtonSprite;
    public Sprite       unselectedButtonSprite;

    [Header("Info bar")]
    public Text         yourRewardsTitle;
    public Transform    yourRewardsContent;
    public Text         eventFinishesLabel;
	public Sprite		selectedLineSprite;
	public List<Sprite> topRankLineSprites;
	
    [Header("Contents")]
    public Transform    contents;

    public GameObject   rankLinePrefab;
    public GameObject   waitingIcon;
    public GameObject   loadMoreEntries;
    
    private bool        loading               = false;
    private bool        loadingMoreBottom     = false;
    private bool        loadingMoreTop        = false;

    /// <summary>
    /// Rank at the top or bottom edge when more entries were requested; the rebuild finds this
    /// rank's line to reposition the content.
    /// </summary>
    private int         previousTopEntry      = 0;
    private int         previousBottomEntry   = 0;

    /// <summary>
    /// Null until the first reply arrives. When loading is true, UpdateContents shows the waiting
    /// icon instead of reading the entries.
    /// </summary>
    private List<EventLeaderboardEntry>     entries;
    private int                             totalEntries;

    private RectTransform                   loadMoreTop;
    private RectTransform                   loadMoreBottom;
	
	/// <summary>
	/// Offsets, in content units, of the player's line and of the end of the list. UpdateContents
	/// writes them and ScrollToOwner reads them; ownerY is -1 when the player has no highlighted
	/// line.
	/// </summary>
	private float ownerY    = 0;
	private float lastY     = 0;

    public enum Tab { MY_RANK,
					  TOP_RANKS,
					  FRIENDS }

    Tab m_selectedTab;
    public Tab selectedTab
    {
        get
        {
            return m_selectedTab;
        }

        // Setting the tab rebuilds at once from the entries already held.
        set
        {
            m_selectedTab = value;
            UpdateContents();
        }
    }

	/// <summary>
	/// Converts ownerY into a ScrollRect normalized position, where 1 is the top. With a visible
	/// height of 600, lastY 5000 and ownerY 2000, 1 - 1750/4400 gives about 0.60. Values within
	/// 0.025 of an end snap to that end. The position is applied again for 30 frames so that
	/// inertia and the layout rebuild cannot move it away.
	/// </summary>
	System.Collections.IEnumerator ScrollToOwner()
	{
		var canvas = contents.GetComponentInParent<Canvas>();
		// The visible area is taken as the canvas height minus 815, the same formula used in
		// UpdateContents and ScrollReleased.
		var visibleHeight = canvas.GetComponent<RectTransform>().rect.height - 815.0f;
		
        var scroller = contents.transform.parent.GetComponent<ScrollRect>();
        
		float position = 1.0f - (ownerY - visibleHeight / 2.0f + 50.0f) / (lastY - visibleHeight);

		if (position < 0.025f) position = 0.0f;
		if (position > 0.975f) position = 1.0f;
		
		for (int i = 0; i < 30; i ++)
		{
            scroller.StopMovement();
            scroller.verticalNormalizedPosition = position;

			yield return 1;
		}
	}


    void UpdateContents(bool scrollToOwner = false)
    {
        // First clear all contents
        for (var index = 0; index < contents.childCount; index++)
        {
            // Destroy takes effect at the end of the frame, so childCount stays stable during the
            // loop; this also removes the old load-more tiles.
            Destroy(contents.GetChild(index).gameObject);
        }

        UpdateYourRewards();

        if (loading == true)
        {
            waitingIcon.SetActive(true);
        }
        else
        {
            waitingIcon.SetActive(false);
            
            // Line offsets advance by 100 per entry, which matches the 100-unit arithmetic in
            // ScrollReleased and the bottom tile's position.
            int y = 0;

			int topScrollY = -1;
			int bottomScrollY = -1;

			ownerY = -1;

            foreach (var entry in entries)
            {
                // Create and populate a new line
                var tile = Instantiate<GameObject>(rankLinePrefab);

                var line = tile.transform;
                line.SetParent(contents, false);

                line.Find("Line/Position").GetComponent<Text>().text = string.Format("{0:n0}", entry.rank);
                line.Find("Line/Score").GetComponent<Text>().text = string.Format("{0:n0}", entry.score);
                line.Find("Line/Player").GetComponent<Text>().text = string.Format("{0:n0}", entry.userName);

                // Only the first creature of the entry's inventory is shown, so every entry needs
                // at least one.
                CreatureIconBuilder.Update(line.Find("Line/Inventory Slot").gameObject, entry.inventory.CreatureInstances[0]);

				// If the line is in range of the top 10, use a special frame for it
				if (entry.rank <= topRankLineSprites.Count)
                {
					// Ranks from 1 up to the number of sprites each get their own sprite at index
					// rank - 1, and their number is hidden. Because this branch comes first, a
					// player inside that range gets no ownerY and no automatic scroll.
					line.Find("Line").GetComponent<Image>().sprite = topRankLineSprites[entry.rank - 1];
					line.Find("Line/Position").GetComponent<Text>().text = string.Empty;
				}
                else if (entry.userId == Player.ID)
                {
					ownerY = y;

					// Otherwise if the line is the one with current player's ID, use a special frame for it
					line.Find("Line").GetComponent<Image>().sprite = selectedLineSprite;
				}

                // See if this is the point where we did a top top bottom load
                if (previousTopEntry == entry.rank)
                {
                    topScrollY = y;
                }

                if (previousBottomEntry == entry.rank)
                {
                    bottomScrollY = y;
                }

                y += 100;
            }

			// lastY ends as the total height of all lines and serves as the scroll extent.
			lastY = y;

			if (scrollToOwner && ownerY != -1)
			{
				StartCoroutine(ScrollToOwner());
			}

            // Visible content height
            var canvas = contents.GetComponentInParent<Canvas>();
            var visibleHeight = canvas.GetComponent<RectTransform>().rect.height - 815.0f;

            // Move top/botton so that the lines we've fetched are out of view
            if (loadingMoreTop == true && topScrollY != -1)
            {
                // Places the content at the old first line's offset minus 180, the height the
                // load-more gap had been given.
                contents.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, topScrollY - 180);
            }

            if (loadingMoreBottom == true && bottomScrollY != -1)
            {
                contents.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, bottomScrollY - visibleHeight + 300);
            }

            // Add top/bottom load more tiles if there is anything to load (don't forget to disable layout)
            if (entries.Count > 0 && entries[0].rank > 1)
            {
                // A top tile appears when the first rank is above 1, and a bottom tile when the
                // last rank is below totalEntries. ScrollReleased only loads in a direction where
                // such a tile exists.
                loadMoreTop = Instantiate<GameObject>(loadMoreEntries).GetComponent<RectTransform>();
                loadMoreTop.SetParent(contents, false);
                loadMoreTop.SetAsFirstSibling();
                loadMoreTop.anchoredPosition = new Vector2(0, -20);
                loadMoreTop.gameObject.SetActive(true);
            }

            if (entries.Count > 0 && entries[entries.Count - 1].rank < totalEntries)
            {
                loadMoreBottom = Instantiate<GameObject>(loadMoreEntries).GetComponent<RectTransform>();
                loadMoreBottom.SetParent(contents, false);
                loadMoreBottom.SetAsLastSibling();
                // Placed just past the last line; for example, 30 entries give -3200.
                loadMoreBottom.anchoredPosition = new Vector2(0, -entries.Count * 100 - 200);
                loadMoreBottom.gameObject.SetActive(true);
            }

            // Marks the container for a layout rebuild so the new lines and tiles get laid out.
            LayoutRebuilder.MarkLayoutForRebuild(contents as RectTransform);
        }
    }

    /// <summary>
    /// Seconds since the countdown label was last refreshed.
    /// </summary>
    float timeSinceLastUpdate;

    void Update()
    {
        timeSinceLastUpdate += Time.deltaTime;

        if (timeSinceLastUpdate > 1.0 || eventFinishesLabel.text == string.Empty)
        {
            // Runs once per second, or every frame while the label is empty, which includes the
            // time after the event has ended. Taking away only the whole seconds keeps the
            // fractional part, so the refresh stays on a one-second rhythm.
            timeSinceLastUpdate -= Mathf.Floor(timeSinceLastUpdate);

            var timeLeft = (Dungeon.Event.expiresIn - DateTime.Now);

            // hours and minutes are totals rather than remainders, so the branches below compare
            // total minutes: 2880 is two days, 1440 one day and 120 two hours.
            var days = (int)timeLeft.TotalSeconds / 86400;
            var hours = (int)timeLeft.TotalSeconds / 3600;
            var minutes = (int)timeLeft.TotalSeconds / 60;
            var seconds = (int)timeLeft.TotalSeconds % 60;

            if (minutes <= 0 && seconds <= 0)
            {
                eventFinishesLabel.text = string.Empty;
            }
            else if (minutes > 2880)
            {
                // Any time above 1440 minutes up to 2880 reads as one day, and above 60 up to 120
                // as one hour. The last case prints total minutes and seconds, for example 59:30.
                eventFinishesLabel.text = "Event ends in " + days + " days";
            }
            else if (minutes > 1440)
            {
                eventFinishesLabel.text = "Event ends in 1 day";
            }
            else if (minutes > 120)
            {
                eventFinishesLabel.text = "Event ends in " + hours + " hours";
            }
            else if (minutes > 60)
            {
                eventFinishesLabel.text = "Event ends in 1 hour";
            }
            else
            {
                eventFinishesLabel.text = string.Format("Event ends in {0:D2}:{1:D2}", minutes, seconds);
            }
        }
    }

    private void UpdateYourRewards()
    {
        if (Dungeon.Event == null) return;

        foreach (var reward in EventRankRewards.List)
        {
			// Every bracket whose first and last positions contain the rank rebuilds the rewards
			// list, so with overlapping brackets the last match is shown. With no match the list
			// is left as it was.
			if (Dungeon.Event.rank >= reward.firstPosition && Dungeon.Event.rank <= reward.lastPosition)
            {
				var prizes = Player.GetRewardsList(reward);
				
                RewardsListBuilder.Update(yourRewardsContent, prizes, Color.white, RewardsListBuilder.Options.SHOW_ZOMON_ICON);
            }
        }

        // A rank of 0 or below clears the title.
        if (Dungeon.Event.rank > 0)
        {
            yourRewardsTitle.text = "Rank " + Dungeon.Event.rank;
        }
        else
        {
            yourRewardsTitle.text = string.Empty;
        }
    }

    void OnEnable()
    {
        // Without an OAuth2 client no request is sent and the screen stays as it was.
        if (Zomon.OAuth2Client == null) return;

        // loading is set before the rebuild so that the rebuild shows the waiting icon instead of
        // reading entries.
        loading = true;
        UpdateContents();
        
        new GetEventLeaderboard(selectedTab, true).Send();
    }

    public void DataReceived(Tab tab, List<EventLeaderboardEntry> entries, int totalEntries, bool scrollToOwner)
    {
        Debug.Log("Data received for tab " + tab + " (" + entries.Count + " entries of " + totalEntries + ")");
        // Replies are matched by tab only, so a late reply for the current tab replaces whatever
        // is shown.
        if (selectedTab == tab)
        {
            this.entries = entries;
            this.totalEntries = totalEntries;

            loading = false;
            
            UpdateContents(scrollToOwner);

            // These flags are cleared after the rebuild because UpdateContents reads them to
            // reposition the content after a partial load.
            loadingMoreTop = false;
            loadingMoreBottom = false;
        }
        else
        {
            Debug.LogWarning( "Received data for tab " + tab + " when " + selectedTab + " is selected instead, ignored" );
        }
    }

    public void ScrollReleased()
    {
        // Get visible height, contents position and scroller object
        var container = contents.GetComponent<RectTransform>();

        var canvas = contents.GetComponentInParent<Canvas>();
        var visibleHeight = canvas.GetComponent<RectTransform>().rect.height - 815.0f;

        // See if top or bottom content is visible and more data can be loaded     
        if (container.anchoredPosition.y < -100 && loadMoreTop != null)
        {
            // Pulling the list past -100 loads upward. The bottom check compares the position
            // against the list height (100 per entry), minus the visible height, plus 100.
            Debug.Log("Leader board top visible: loading more entries");
            
            // Add area that is scrolled off
            var element = loadMoreTop.GetComponent<LayoutElement>();
            // Once the tile takes 180 units in the layout it pushes the lines down, so the content
            // is shifted by 180 to keep them still on screen.
            element.ignoreLayout = false;
            element.preferredHeight = 180;
            container.anchoredPosition += new Vector2(0, 180);

            // Fetch more data
            previousTopEntry = entries[0].rank;
            loadingMoreTop = true;
            // Requests 50 ranks ending 19 below the old first rank; for example, a first rank of
            // 51 asks for ranks 21 to 70.
            new GetEventLeaderboard(selectedTab, previousTopEntry - 30, previousTopEntry + 19).Send();
        }
        else if (container.anchoredPosition.y > 100 * entries.Count - visibleHeight + 100 && loadMoreBottom != null)
        {
            Debug.Log("Leader board bottom visible: loading more entries");
            
            // Add area that is scrolled off
            var element = loadMoreBottom.GetComponent<LayoutElement>();
            element.ignoreLayout = false;
            element.preferredHeight = 180;

            // Fetch more data
            previousBottomEntry = entries[entries.Count - 1].rank;
            loadingMoreBottom = true;
            // Mirrors the top request; for example, a last rank of 80 asks for ranks 61 to 110.
            new GetEventLeaderboard(selectedTab, previousBottomEntry - 19, previousBottomEntry + 30).Send();
        }
    }

    public void TabButtonPressed(int button)
    {
        Tab newTab = (Tab)button;
        if (selectedTab != newTab)
        {
            Debug.Log("Tab pressed: loading entries");
            // The int is cast straight to Tab, so the buttons must pass 0, 1 and 2 in the enum's
            // order. The setter already rebuilds from the old entries; the second rebuild below,
            // after loading is set, replaces them with the waiting icon.
            selectedTab = newTab;

            myRankButton.image.sprite = (selectedTab == Tab.MY_RANK) ? selectedButtonSprite : unselectedButtonSprite;
            friendsButton.image.sprite = (selectedTab == Tab.FRIENDS) ? selectedButtonSprite : unselectedButtonSprite;
            topRanksButton.image.sprite = (selectedTab == Tab.TOP_RANKS) ? selectedButtonSprite : unselectedButtonSprite;

            loading = true;
            // The flag is true for every tab except TOP_RANKS.
            new GetEventLeaderboard(selectedTab, selectedTab != Tab.TOP_RANKS).Send();
            UpdateContents();
        }
    }

    public void RulesButtonPressed()
    {
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        // The help topic is set before the screen is shown, so the help screen opens on Special
        // Events.
        Zomon.HelpContentsScreen.topicSelected = "Special Events";
        Zomon.Instance.ShowScreen(Zomon.Screen.HELP_CONTENTS);
    }

    public void RewardsButtonPressed()
    {
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        Zomon.Instance.ShowScreen( Zomon.Screen.EVENT_REWARDS );
    }
}
