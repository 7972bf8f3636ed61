/*
 * Shows one event boss fight in a dialog with three tabs: boss info (health, timer and a
 * first/MVP/finisher table), a battle log, and the reward rules. Show caches the dialog's parts,
 * rewires the tab buttons, selects the first tab and draws. After that, Update redraws every half
 * second without rebuilding the log, and sends GetEventInfo every five seconds, so the display
 * follows the fight object. AnalyzeLog fills the first, MVP and finisher fields that the info tab
 * reads. The left button claims or dismisses the boss and the right button opens team choice; both
 * show the rotating icon, which freezes the bottom buttons inside UpdateContents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Popup {
public partial class EventBossFightDialog : Popup.Dialog {

	/// <summary>
	/// Passing sameLog as true keeps the existing log entries, and only a false call rebuilds them.
	/// If the boss is null, an error is logged and the dialog is left as drawn.
	/// </summary>
	private void UpdateContents(bool sameLog = false) {
		if (stopUpdating) {
			return;
		}
		Creature zomon = fight.Boss;
		if (zomon == null) {
			Debug.LogError("Boss fight has invalid boss id " + fight.bossZomonId + "!");
			return;
		}

		dialog.Find("Title").GetComponent<Text>().text = zomon.name;


		Transform bossInfoCell = contents.Find("Boss Info");
		Transform battleLogCell = contents.Find("Battle Log");
		Transform rewardsCell = contents.Find("Rewards");

		switch (selectedTab) {
		case 0: // BOSS INFO
			CreatureIconBuilder.Update(bossInfoCell.Find("Boss/Zomon").gameObject, zomon);
			bossInfoCell.Find("Boss/Prizes").GetComponent<Text>().text = string.Format("{0:n0} Event coins\n{1:n0} Event points", fight.coins, fight.points);
			// The status line depends on whose boss it is: the player's own, a known fighter's, or
			// an unknown ally's.
			if (fight.ownerUserId == Player.ID) {
				bossInfoCell.Find("Status").GetComponent<Text>().text = "You found a special event boss!";
			} else {
				User owner = Dungeon.Event.Fighter(fight.ownerUserId);
				if (owner == null) {
					bossInfoCell.Find("Status").GetComponent<Text>().text = "Your allies need your help!";
				} else {
					bossInfoCell.Find("Status").GetComponent<Text>().text = owner.userName + " needs your help!";
				}
			}

			// The table is recomputed on each redraw so it follows the latest log.
			AnalyzeLog();
			if (first == null) {
				bossInfoCell.Find("Table/FirstPlayer").GetComponent<Text>().text = "-";
				bossInfoCell.Find("Table/FirstDamage").GetComponent<Text>().text = string.Empty;
			} else {
				bossInfoCell.Find("Table/FirstPlayer").GetComponent<Text>().text = first.userName;
				bossInfoCell.Find("Table/FirstDamage").GetComponent<Text>().text = string.Format("{0:n0}", firstDamage);
			}
			if (mvp == null) {
				bossInfoCell.Find("Table/MVPPlayer").GetComponent<Text>().text = "-";
				bossInfoCell.Find("Table/MVPDamage").GetComponent<Text>().text = string.Empty;
			} else {
				bossInfoCell.Find("Table/MVPPlayer").GetComponent<Text>().text = mvp.userName;
				bossInfoCell.Find("Table/MVPDamage").GetComponent<Text>().text = string.Format("{0:n0}", mvpDamage);
			}
			if (finisher == null) {
				bossInfoCell.Find("Table/FinisherPlayer").GetComponent<Text>().text = "-";
				bossInfoCell.Find("Table/FinisherDamage").GetComponent<Text>().text = string.Empty;
			} else {
				bossInfoCell.Find("Table/FinisherPlayer").GetComponent<Text>().text = finisher.userName;
				bossInfoCell.Find("Table/FinisherDamage").GetComponent<Text>().text = string.Format("{0:n0}", finisherDamage);
			}

			// Remaining health
			float f = (float) fight.bossHealth / (float) fight.bossTotalHealth;
			bossInfoCell.Find("Boss/HealthBar/Label").GetComponent<Text>().text = string.Format("{0:n0} / {1:n0}", fight.bossHealth, fight.bossTotalHealth);
			// The bar is 252 units wide at full health and scales by the health fraction. For
			// example, 300 of 1200 health gives 0.25 and a 63-unit mask.
			bossInfoCell.Find("Boss/HealthBar/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 252 * f);

			// Timer
			if (fight.bossHealth == 0) {
				// A defeated boss has no timer, so the label is cleared and the bar emptied.
				bossInfoCell.Find("Boss/TimeBar/Label").GetComponent<Text>().text = string.Empty;
				bossInfoCell.Find("Boss/TimeBar/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0);
			} else {
				// Seconds left until expiresIn, measured by the local clock. Once that time has
				// passed, the value is clamped to 0, so the bar empties and the label reads "Too
				// late!".
				int totalSeconds = (int)(fight.expiresIn - DateTime.Now).TotalSeconds;
				if (totalSeconds < 0) {
					totalSeconds = 0;
					bossInfoCell.Find("Boss/TimeBar/Label").GetComponent<Text>().text = "Too late!";
				} else {
					bossInfoCell.Find("Boss/TimeBar/Label").GetComponent<Text>().text = "Boss escapes in " + DateTimeExtensions.ToRelativeDateString(fight.expiresIn);
				}
				// The time bar uses the same 252-unit width, scaled by time left over totalTime.
				// For example, 90 of 360 seconds gives 63 units.
				float f2 = (float) totalSeconds / (float) fight.totalTime;
				bossInfoCell.Find("Boss/TimeBar/Mask").GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 252 * f2);
			}
			break;
		case 1: // LOG
			// The log is rebuilt only when sameLog is false, so the half-second refresh never
			// recreates the entries. The log shown is the one present at the last full rebuild.
			if (!sameLog) {
				Transform container = battleLogCell.Find("Scroller/Container");
				Transform logEntryPrefab = battleLogCell.Find("Log Entry");
				for (int j = 0; j < container.childCount; j++) {
					Destroy(container.GetChild(j).gameObject);
				}
				// Entries whose user is not among the event fighters are logged and skipped.
				for (int j = 0; j < fight.log.Length; j++) {
					User fighter = Dungeon.Event.Fighter(fight.log[j].userId);
					if (fighter == null) {
						Debug.LogError("Invalid log entry in boss fight: unknown user id " + fight.log[j].userId);
						continue;
					}
					Transform logEntry = (Transform) Instantiate(logEntryPrefab);
					logEntry.Find("Label").GetComponent<Text>().text = string.Format("{0} inflicted {1:n0} damage to {2}", fighter.userName, fight.log[j].damage, zomon.name);
					logEntry.SetParent(container, false);
					logEntry.gameObject.SetActive(true);
				}
				// A closing line is added for a defeat, or otherwise for an escape; a live boss
				// gets none.
				if (fight.bossHealth == 0) {
					Transform t = (Transform) Instantiate(logEntryPrefab);
					t.Find("Label").GetComponent<Text>().text = zomon.name + " has been defeated!";
					t.SetParent(container, false);
					t.gameObject.SetActive(true);
				} else if (fight.expiresIn < DateTime.Now) {
					Transform t = (Transform) Instantiate(logEntryPrefab);
					t.Find("Label").GetComponent<Text>().text = zomon.name + " has escaped!";
					t.SetParent(container, false);
					t.gameObject.SetActive(true);
				}
			}
			break;
		case 2: // REWARDS
			rewardsCell.Find("Prizes").GetComponent<Text>().text = string.Format("{0:n0} event coins & {1:n0} points", fight.coins, fight.points);
			// Bonus points are stored as fractions and shown as percentages, so 0.1 prints as "10%
			// extra points".
			rewardsCell.Find("FirstBloodLabel").GetComponent<Text>().text = string.Format("{0:n0} + {1}% extra points", Dungeon.Event.firstBloodCoins, 100f * Dungeon.Event.firstBloodPoints);
			rewardsCell.Find("MVPLabel").GetComponent<Text>().text = string.Format("{0:n0} + {1}% extra points", Dungeon.Event.mvpCoins, 100f * Dungeon.Event.mvpPoints);
			rewardsCell.Find("FinisherLabel").GetComponent<Text>().text = string.Format("{0:n0} + {1}% extra points", Dungeon.Event.finisherCoins, 100f * Dungeon.Event.finisherPoints);
			break;
		}

		// On each redraw only the selected tab's panel stays active and the others are hidden.
		bossInfoCell.gameObject.SetActive(selectedTab == 0);
		battleLogCell.gameObject.SetActive(selectedTab == 1);
		rewardsCell.gameObject.SetActive(selectedTab == 2);

		// The checks run in order and the first match wins. A pending request (rotating icon)
		// leaves the buttons alone. Next, a defeat turns Close into Claim, then another player's
		// fight is reported, then an escape. Only when none of these apply is Fight shown with its
		// energy price.
		if (dialog.Find("Buttons/Rotating Icon").gameObject.activeSelf) {
			// Ignore
		} else if (fight.bossHealth == 0) {
			dialog.Find("Buttons/Fight").gameObject.SetActive(false);
			dialog.Find("Buttons/Close").gameObject.SetActive(true);
			dialog.Find("Buttons/Close/Label").GetComponent<Text>().text = "Claim";
			dialog.Find("Status2").GetComponent<Text>().text = "The boss has been defeated!";
		} else if (fight.fightingUser != 0 && fight.fightingUser != Player.ID) {
			User fighter = Dungeon.Event.Fighter(fight.fightingUser);
			if (fighter == null) {
				Debug.LogWarning("The boss is fighting unknown ally with user id " + fight.fightingUser);
				dialog.Find("Status2").GetComponent<Text>().text = "The boss is fighting an ally!";
			} else {
				dialog.Find("Status2").GetComponent<Text>().text = "The boss is fighting " + fighter.userName + "!";
			}
			dialog.Find("Buttons/Fight").gameObject.SetActive(false);
			dialog.Find("Buttons/Close").gameObject.SetActive(true);
			dialog.Find("Buttons/Close/Label").GetComponent<Text>().text = "Close";
		} else if (fight.expiresIn < DateTime.Now) {
			dialog.Find("Buttons/Fight").gameObject.SetActive(false);
			dialog.Find("Buttons/Close").gameObject.SetActive(true);
			dialog.Find("Buttons/Close/Label").GetComponent<Text>().text = "Close";
			dialog.Find("Status2").GetComponent<Text>().text = "The boss has escaped!";
		} else {
			dialog.Find("Status2").GetComponent<Text>().text = "The boss still lives! Attack now!";
			dialog.Find("Buttons/Close").gameObject.SetActive(true);
			dialog.Find("Buttons/Close/Label").GetComponent<Text>().text = "Close";
			dialog.Find("Buttons/Fight").gameObject.SetActive(true);
			dialog.Find("Buttons/Fight/Price").GetComponent<Text>().text = string.Format("x{0:n0}  Fight!", Dungeon.Event.bossFightEnergyCost);
		}
	}

	private void ShowTabSprite(int index) {
		// Each tab button gets the selected sprite only when its index matches; Show reads both
		// sprites from template images.
		bossButton.image.sprite = index == 0 ? selectedButtonSprite : unselectedButtonSprite;
		logButton.image.sprite = index == 1 ? selectedButtonSprite : unselectedButtonSprite;
		rewardsButton.image.sprite = index == 2 ? selectedButtonSprite : unselectedButtonSprite;
	}

	public override void Show(Transform dialog) {
		this.dialog = dialog;
		selectedButtonSprite = dialog.Find("SelectedTab").GetComponent<Image>().sprite;
		unselectedButtonSprite = dialog.Find("UnselectedTab").GetComponent<Image>().sprite;
		bossButton = dialog.Find("Top/Boss").GetComponent<Button>();
		logButton = dialog.Find("Top/Log").GetComponent<Button>();
		rewardsButton = dialog.Find("Top/Rewards").GetComponent<Button>();
		contents = dialog.Find("Contents");

		// Listeners are cleared first so that showing the dialog again does not stack duplicate
		// handlers.
		bossButton.onClick.RemoveAllListeners(); logButton.onClick.RemoveAllListeners(); rewardsButton.onClick.RemoveAllListeners();
		bossButton.onClick.AddListener(() => TabClicked(0)); logButton.onClick.AddListener(() => TabClicked(1)); rewardsButton.onClick.AddListener(() => TabClicked(2));

		// Hides any spinner left over from an earlier request so the buttons are drawn again.
		dialog.Find("Buttons/Rotating Icon").gameObject.SetActive(false);
		selectedTab = 0;
		ShowTabSprite(0);
		UpdateContents(false);
		// The timers restart after the full draw, so the first refresh comes half a second later
		// and the first info request five seconds later.
		timeSinceLastMessage = 0;
		timeSinceLastUpdate = 0;
	}

	public override void Update(Transform dialog) {
		timeSinceLastUpdate += Time.deltaTime;
		if (timeSinceLastUpdate > 0.5f) {
			timeSinceLastUpdate = 0;
			// This timed redraw picks up the passing time and any changes to fight, while leaving
			// the log as it is.
			UpdateContents(sameLog: true);
		}
		timeSinceLastMessage += Time.deltaTime;
		if (timeSinceLastMessage > 5) {
			timeSinceLastMessage = 0;
			// Requests fresh event info every five seconds.
			new GetEventInfo().Send();
		}

	}




	/// <summary>
	/// Walks the log once, keeping a running damage total per user. first is the user of the first
	/// valid entry, finisher is the user of the last entry flagged winner, and mvp is the user
	/// whose running total last set a new strict maximum, so a tie keeps the earlier user. Example:
	/// entries A 50, B 30, B 30 give first A; MVP starts as A and becomes B once B reaches 60.
	/// </summary>
	private void AnalyzeLog() {
		Dictionary<int, int> damages = new Dictionary<int, int>();
		int mostDamage = 0;

		first = null;
		mvp = null;
		finisher = null;
		foreach (EventLogEntry entry in fight.log) {
			User participant = Dungeon.Event.Fighter(entry.userId);
			if (participant == null) {
				Debug.LogError("Invalid battle log: user #" + entry.userId + " not found in event fighters list!");
				continue;
			}
			if (damages.ContainsKey(entry.userId)) {
				damages[entry.userId] += entry.damage;
			} else {
				damages[entry.userId] = entry.damage;
			}
			if (first == null) {
				first = participant;
			}
			if (entry.winner) {
				finisher = participant;
			}
			if (mostDamage < damages[entry.userId]) {
				mostDamage = damages[entry.userId];
				mvp = participant;
			}
		}
		// Each reported damage is that user's total over the whole log, not the single hit that
		// earned the title.
		if (first != null) {
			firstDamage = damages[first.userId];
		}
		if (mvp != null) {
			mvpDamage = damages[mvp.userId];
		}
		if (finisher != null) {
			finisherDamage = damages[finisher.userId];
		}
	}

	/// <summary>
	/// Returns true only on the paths that show the spinner and send DismissEventBoss. A dead boss
	/// is dismissed to claim rewards, and a boss that has not yet escaped just returns false. A
	/// boss that escaped more than 60 seconds ago is dismissed whoever is fighting it. Within that
	/// 60-second window, the boss is dismissed only if nobody else is fighting it.
	/// </summary>
	public override bool LeftButtonPressed() {
		if (fight.bossHealth == 0) {
			Debug.Log("Boss dead: dismissing event boss fight (claiming items)");
			ShowRotatingIcon();
			new DismissEventBoss(fight).Send();
			return true;
		} else if (fight.expiresIn > DateTime.Now) {
			// no fight needed, boss hasn't escaped yet
			Debug.Log("Fight expires in " + fight.expiresIn + " (now: " + DateTime.Now + "). Closing.");
			return false;
		} else if (fight.expiresIn < DateTime.Now.AddSeconds(-60)) { // dismiss
			Debug.Log("Fight expired a long time ago: dismissing event boss fight");
			ShowRotatingIcon();
			new DismissEventBoss(fight).Send();
			return true;
		} else {
			// Within the 60-second window, another player's fight in progress keeps the boss.
			if (fight.fightingUser != 0 && fight.fightingUser != Player.ID) {
				Debug.Log("Boss fight won't be dismissed since user " + fight.fightingUser + " is fighting the boss");
				return false;
			}

			if (fight.expiresIn < DateTime.Now) { // dismiss
				if (fight.fightingUser == 0 || fight.fightingUser == Player.ID) {
					ShowRotatingIcon();
					new DismissEventBoss(fight).Send();
					return true;
				}
			}
		}
		return false;
	}

	public override bool RightButtonPressed() {
		ShowRotatingIcon();
		// Hands the fight to team selection; meanwhile the spinner stops UpdateContents from
		// restoring the buttons.
		Zomon.Instance.ChooseTeamForEventBattle(fight);
		return true;
	}

	/// <summary>
	/// Hiding both buttons and showing the icon also makes UpdateContents skip its button logic
	/// while the icon is active.
	/// </summary>
	private void ShowRotatingIcon() {
		dialog.Find("Buttons/Close").gameObject.SetActive(false);
		dialog.Find("Buttons/Fight").gameObject.SetActive(false);
		dialog.Find("Buttons/Rotating Icon").gameObject.SetActive(true);
	}
}
}
