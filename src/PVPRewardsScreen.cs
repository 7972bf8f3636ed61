/*
 * Lists the PVP rank rewards, choosing the daily or final table and the ladder or legend variant,
 * legend being used when PVPRank is 0. UpdateContents recreates one row per reward entry with its
 * rank icon, reward items and title text, and keeps the one legend effect object for Update.
 * Update refreshes the season countdown about once a second and shows that effect only near the
 * top of the scroll view. TabSelected fades the contents out and rebuilds them once the fade ends.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PVPRewardsScreen : MonoBehaviour {

    public enum Tab {
        DAILY,
        FINAL,
    }

    [Header("Buttons")]
    public Button dailyButton;
    public Button globalButton;

    public Sprite selectedButtonSprite;
    public Sprite unselectedButtonSprite;

    [Header("Contents")]
    public Transform contents;
    public GameObject rowPrefab;

    public ScrollRect scrollRect;

    [Header("Icons")]
    public List<Sprite> icons;

    [Header("Info bar")]
    public Text dailyRewardsTitle;
    public Transform dailyRewardsContent;
    public Text leagueFinishesLabel;
    
    private float timeSinceLastUpdate = 0;

    public Tab selectedTab = Tab.DAILY;
    /// <summary>
    /// The legend effect of the last ladder row whose rankIcon is 0, or null when there is none.
    /// </summary>
    private GameObject legendFX;

    private void OnEnable() {
        UpdateContents();
    }

    private void UpdateContents() {
        Debug.Log("PVP Rewards Content updating");
        for (int i = 0; i < contents.childCount; i++) {
            Destroy(contents.GetChild(i).gameObject);
        }

        Canvas.ForceUpdateCanvases();

        List<RankRewards.Entry> rewardsList;

        // A ladder rank of 0 is treated as the legend rank, which switches both the tables and the
        // icon display.
        bool inLegendRank = Player.PVPRank == 0;

        if (!inLegendRank) {
            if (selectedTab == Tab.DAILY) {
                rewardsList = RankRewards.ladderDaily;
            } else {
                rewardsList = RankRewards.ladderFinal;
            }
        } else {
            if (selectedTab == Tab.DAILY) {
                rewardsList = RankRewards.legendDaily;
            } else {
                rewardsList = RankRewards.legendFinal;
            }
        }

        UpdateDailyRewards();

        legendFX = null;

        foreach (var reward in rewardsList) {
            var row = (Instantiate(rowPrefab) as GameObject).transform;
            var rewards = Player.GetRewardsList(reward);
            // Reward items use the same brown as the rank title colour tag below.
            RewardsListBuilder.Update(row.Find("Container/Data/Rewards Container/Rewards"), rewards, new Color(0x70 / 255.0f, 0x40 / 255.0f, 0x20 / 255.0f));
            row.Find("Container/Icon").gameObject.SetActive(!inLegendRank);
            // The number is hidden for rankIcon 0 and in legend mode.
            row.Find("Container/Icon/Number").gameObject.SetActive(!inLegendRank && reward.rankIcon > 0);
            if (!inLegendRank && reward.rankIcon == 0) {
                legendFX = row.Find("Container/Icon/Legend FX").gameObject;
                legendFX.SetActive(true);
            }
            row.Find("Container/Icon/Number").GetComponent<Text>().text = string.Format("{0:n0}", reward.rankIcon);
            var index = reward.rankIcon;
            // rankIcon doubles as an index into icons; out-of-range values keep the prefab's
            // sprite.
            if (index < icons.Count && index >= 0) {
                var image = row.Find("Container/Icon").GetComponent<Image>();
                var layout = image.gameObject.GetComponent<LayoutElement>();
                image.sprite = icons[index];
                // The same factor scales the native size and the layout's preferred size so the
                // row reserves the icon's drawn size.
                image.SetNativeSizeScaled(2.1276596f);
                layout.preferredWidth = image.preferredWidth * 2.1276596f;
                layout.preferredHeight = image.preferredHeight * 2.1276596f;
            }
            row.SetParent(contents, false);
            var rewardDescription = reward.rewardDescription;
            // A non-empty description gets a leading newline, leaving a blank line under the
            // title.
            if (!string.IsNullOrEmpty(reward.rewardDescription)) {
                rewardDescription = "\n" + rewardDescription;
            }
            var text = "<color=\"#704020\">" + reward.rankTitle + "</color>" + "\n" + rewardDescription;
            // Takes the first Text under the node, including inactive ones.
            row.Find("Container/Data/Text").GetComponentsInChildren<Text>(true)[0].text = text;
        }
        // workaround for a MRP bug
        contents.gameObject.SetActive(false);
        Canvas.ForceUpdateCanvases();
        contents.gameObject.SetActive(true);
        Canvas.ForceUpdateCanvases();
    }


    private void Update() {
        timeSinceLastUpdate += Time.deltaTime;
        // Same countdown rules and one-second rhythm as the leaderboard screen.
        if (timeSinceLastUpdate > 1 || leagueFinishesLabel.text == string.Empty) {
            timeSinceLastUpdate -= Mathf.Floor(timeSinceLastUpdate);
            System.TimeSpan t = Player.PVPSeasonExpirationTime - System.DateTime.Now;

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
        if (legendFX != null) {
            // verticalNormalizedPosition is 1 at the top, so the effect shows only when the view
            // is within 2% of the top.
            legendFX.SetActive(scrollRect.verticalNormalizedPosition > 0.98f);
        }
    }

    private void UpdateDailyRewards() {
        var rewards = Player.GetDailyRewards();

        RewardsListBuilder.Update(dailyRewardsContent, rewards);

        // Unlike the leaderboard screen, the title is cleared when there are no daily rewards.
        if (rewards != null && rewards.Count > 0) {
            dailyRewardsTitle.text = (Player.PVPLegendRank > 0 ? "Legend rank " + Player.PVPLegendRank : "Rank " + Player.PVPRank) + " daily:";
        } else {
            dailyRewardsTitle.text = string.Empty;
        }
    }

    /// <summary>
    /// The index must follow the Tab order, 0 daily and 1 final; pressing the current tab does
    /// nothing.
    /// </summary>
    public void TabSelected(int index) {
        if ((int)selectedTab != index) {
            Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.TEAM_SLOT);
            selectedTab = (Tab)index;
            dailyButton.image.sprite = (int)selectedTab == 0 ? selectedButtonSprite : unselectedButtonSprite;
            globalButton.image.sprite = selectedTab == Tab.FINAL ? selectedButtonSprite : unselectedButtonSprite;
            // The rebuild waits for the fade-out callback, so the old rows stay on screen until
            // the fade completes.
            contents.GetComponent<FadeCanvasGroup>().FadeOut(() => {
                UpdateContents();
            });
        }
    }
}
