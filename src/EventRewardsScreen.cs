/*
 * Builds the event rank rewards list each time the screen is enabled. It clears the old rows, adds
 * one row per entry of EventRankRewards.List with that entry's rewards and title, and marks the
 * row whose rank range holds the player's current event rank.
 */
using UnityEngine;
using UnityEngine.UI;

public class EventRewardsScreen : MonoBehaviour {

    [Header("Contents")]
    public Transform contents;
    public GameObject rowPrefab;

    /// <summary>
    /// Colour passed to RewardsListBuilder for the reward texts; its components match the hex
    /// colour tag used in the row titles.
    /// </summary>
    public Color textColor = new Color(0x70 / 255.0f, 0x40 / 255.0f, 0x20 / 255.0f);

    private void OnEnable() {
        UpdateContents();
    }

    /// <summary>
    /// One row per rank range of the event, with its rewards; the range holding the player's rank is marked.
    /// </summary>
    private void UpdateContents() {
        for (int i = 0; i < contents.childCount; i++) {
            Destroy(contents.GetChild(i).gameObject);
        }

        // With no running event the rank is 0, so no range that starts at 1 or above is marked.
        int rank = (Dungeon.Event != null) ? Dungeon.Event.rank : 0;

        foreach (var reward in EventRankRewards.List) {
            var row = (Instantiate(rowPrefab) as GameObject).transform;
            RewardsListBuilder.Update(row.Find("Container/Data/Rewards Container/Rewards"), Player.GetRewardsList(reward), textColor);

            string title;
            if (reward.firstPosition == reward.lastPosition) {
                title = string.Format("Rank {0:n0}", reward.firstPosition);
            } else {
                title = string.Format("Rank {0:n0} - {1:n0}", reward.firstPosition, reward.lastPosition);
            }
            // Both bounds are inclusive: rank 15 with a range of 11 to 20 gives the title "Rank 11
            // - 20 (you)" and turns on the row's Selected highlight.
            bool yours = rank >= reward.firstPosition && rank <= reward.lastPosition;
            if (yours) {
                title += " (you)";
            }
            var description = string.IsNullOrEmpty(reward.description) ? string.Empty : "\n" + reward.description;
            row.Find("Container/Data/Text").GetComponentsInChildren<Text>(true)[0].text = "<color=\"#704020\">" + title + "</color>\n" + description;
            row.Find("Container/Selected").gameObject.SetActive(yours);
            row.SetParent(contents, false);
        }
    }
}
