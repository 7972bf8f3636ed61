/*
 * Shows the player's VIP level and their progress, in purchased jewels, toward the next level.
 * Below that is a horizontally snapping carousel with one perk card for each level from 1 up.
 * RewardsForLevel turns a level's numbers into colored rich-text lines, and because it is static
 * it can be called without the dialog. The left button closes the popup and opens the jewels shop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Popup {
public class VIPLevelsDialog : Popup.Dialog {
	public VIPLevelsDialog() {
		this.objectName = "VIPLevels";
		this.width = 1080;
		this.height = 1150;
		this.background = 0;
	}

	public override void Show(Transform dialog) {
		dialog.Find("Bottom/Scroller/Container").GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
		Transform scroller = dialog.Find("Bottom/Scroller");
		Transform container = dialog.Find("Bottom/Scroller/Container");
		GameObject cellPrefab = dialog.Find("Level").gameObject;
		cellPrefab.SetActive(false);
		for (int i = 0; i < container.childCount; i++) {
			Destroy(container.GetChild(i).gameObject);
		}

		// The current level must exist in byLevel. At the top level, TryGetValue leaves nextLevel
		// null, which selects the MAX branch.
		VIPLevel level = VIPLevel.byLevel[Player.VIP];
		VIPLevel nextLevel = null;
		VIPLevel.byLevel.TryGetValue(Player.VIP + 1, out nextLevel);

		// Progress within the current level is (purchased - current threshold) / (next threshold -
		// current threshold). Example: thresholds of 100 and 500 with 300 purchased give 0.5,
		// which is 126 units of the 252-unit bar. Equal thresholds give 0 to avoid dividing by
		// zero, and at MAX the bar stays full at 1.
		float pct = 1;
		if (nextLevel != null) {
			if (nextLevel.jewels == level.jewels) {
				pct = 0;
			} else {
				pct = (float)(Player.JewelsPurchased - level.jewels) / (nextLevel.jewels - level.jewels);
			}
			dialog.Find("Bar/Progress").GetComponent<Text>().text = string.Format("{0:n0}/{1:n0}", Player.JewelsPurchased - level.jewels, nextLevel.jewels - level.jewels);
			dialog.Find("Remaining").GetComponent<Text>().text = string.Format("<color=#00FF00>{0}</color> jewels more to reach VIP {1}", nextLevel.jewels - Player.JewelsPurchased, Player.VIP + 1);
			dialog.Find("VIPRightLabel").GetComponent<Text>().text = (Player.VIP + 1).ToString();
			dialog.Find("VIPRight").gameObject.SetActive(true);
			dialog.Find("Help").gameObject.SetActive(true);
		} else {	// VIP MAX
			dialog.Find("VIPRight").gameObject.SetActive(false);
			dialog.Find("VIPRightLabel").GetComponent<Text>().text = "MAX";
			dialog.Find("Bar/Progress").GetComponent<Text>().text = string.Empty;
			dialog.Find("Remaining").GetComponent<Text>().text = "Thank you for your support!";
			dialog.Find("Help").gameObject.SetActive(false);
		}

		dialog.Find("VIPLeftLabel").GetComponent<Text>().text = Player.VIP.ToString();
		RectTransform progressBar = dialog.Find("Bar/Mask").GetComponent<RectTransform>();
		progressBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 252 * pct);

		float posX = 0;
		foreach (VIPLevel vipLevel in VIPLevel.List) {
			// Levels below 1 get no card.
			if (vipLevel.level < 1) {
				continue;
			}
			Transform cell = Instantiate(cellPrefab).transform;
			// Cards are placed 830 units apart, starting 415 units in, so each card is centered in
			// its own 830-wide screen. The container is then sized to the total width.
			cell.GetComponent<RectTransform>().anchoredPosition = new Vector2(415 + posX, 0);
			cell.SetParent(container, false);
			cell.Find("Features").GetComponent<Text>().text = string.Format("{0} Features", vipLevel.level);

			cell.Find("Description").GetComponent<Text>().text = RewardsForLevel(vipLevel);
			cell.gameObject.SetActive(true);
			posX += 830;
		}
		container.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, posX);
		// The snap properties are set before Start is called by hand, so its setup sees the new
		// screen count, position and starting screen.
		scroller.GetComponent<HorizontalScrollSnap>().Screens = VIPLevel.List.Count - 1;
		scroller.GetComponent<HorizontalScrollSnap>().ScrollerContents.localPosition = Vector3.zero;
		scroller.GetComponent<HorizontalScrollSnap>().StartingScreen = Player.VIP;
		scroller.GetComponent<HorizontalScrollSnap>().Start();
	}

	public override bool LeftButtonPressed() {
		// The shop opens from Hide's callback, after the popup is gone.
		Zomon.Popup.Hide(() => Zomon.Instance.ShowShop(ShopScreen.ShopTab.JEWELS));
		return true;
	}

	// color format: #RRGGBB
	public static string RewardsForLevel(int level, string color) {
		// Looks up the level by number and formats it the same way.
		return RewardsForLevel(VIPLevel.byLevel[level], color);
	}

	/// <summary>
	/// Capture chance is always listed. Every other perk appears only when it beats a baseline:
	/// bonuses above 0, restarts and multiplier above 1, a League cooldown under 20 minutes, and a
	/// free gacha cooldown under 1440 minutes. Fractions show as percentages, so 0.05 appears as
	/// "5%".
	/// </summary>
	public static string RewardsForLevel(VIPLevel level, string color = null) {
		if (color == null) {
			color = "#FF8040";
		}

		List<string> rewards = new List<string>();
		rewards.Add(string.Format("<color={1}>{0}%</color> normal ball capture chance", level.captureBallChance * 100, color));
		if (level.jewelsPurchaseBonus > 0) {
			rewards.Add(string.Format("<color={1}>{0}%</color> jewels per purchase", level.jewelsPurchaseBonus * 100, color));
		}
		if (level.teamCostBonus > 0) {
			rewards.Add(string.Format("<color={1}>+{0}</color> team cost bonus", level.teamCostBonus, color));
		}
		if (level.midasHandBonus > 0) {
			rewards.Add(string.Format("<color={1}>{0}%</color> extra Midas Hand cash", level.midasHandBonus * 100, color));
		}
		if (level.dailyColiseumRestarts > 1) {
			rewards.Add(string.Format("<color={1}>{0}</color> daily Coliseum restarts", level.dailyColiseumRestarts, color));
		}
		if (level.pvpCooldown < 20) {
			rewards.Add(string.Format("<color={1}>{0}</color> minutes to get a League life back", level.pvpCooldown, color));
		}
		if (level.specialGacha) {
			rewards.Add(string.Format("<color={0}>Special Gacha</color> machine access", color));
		}
		if (level.specialShop) {
			rewards.Add(string.Format("<color={0}>Special Shop</color> access", color));
		}
		if (level.dailyRewardsMultiplier > 1) {
			rewards.Add(string.Format("<color={0}>x{1} Daily Rewards</color> multiplier", color, level.dailyRewardsMultiplier));
		}
		if (level.freeGachaCooldown < 1440) {
			// Cooldowns of 120 minutes or more are shown in hours, so 180 becomes "3 hours";
			// shorter ones stay in minutes, so 90 shows as "90 minutes".
			rewards.Add(string.Format("Free Gacha every <color={1}>{0}</color>", level.freeGachaCooldown >= 120 ? (level.freeGachaCooldown / 60) + " hours" : (level.freeGachaCooldown + " minutes"), color));
		}

		return string.Join("\n", rewards.ToArray());
	}
}
}
