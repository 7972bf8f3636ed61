/*
 * Fills a scrolling list with one cell per unclaimed daily mission, after clearing the old cells;
 * each cell is cloned from a template cell. Missions are sorted first so that finished ones lead,
 * and then each cell gets its text, optional sprites, reward amounts and a claim button. Claiming
 * sends a ClaimDailyMission request. When the request answers, the cell is hidden and the shared
 * count field goes down; that field drives the "Empty" label both at the end of Show and after
 * each claim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Popup {
public class DailyMissionsDialog : Popup.Dialog {
	/// <summary>
	/// Show sorts this list in place, so the list the caller passed in is reordered too.
	/// </summary>
	private List<DailyMission> missions;
	/// <summary>
	/// Number of mission cells still showing; Show sets it and each successful claim lowers it.
	/// </summary>
	private int count;

	public DailyMissionsDialog(List<DailyMission> missions) {
		this.missions = missions;
		this.objectName = "DailyMissions";
		this.width = 900;
		this.height = 1099;
		this.backgroundDetail = false;
	}

	public override void Show(Transform dialog) {
		Transform container = dialog.Find("Scroller/Container");
		GameObject cellPrefab = dialog.Find("Mission").gameObject;

		// Destroy is deferred to the end of the frame, so childCount stays fixed while this loop
		// walks the old cells.
		for (int i = 0; i < container.childCount; i++) {
			Destroy(container.GetChild(i).gameObject);
		}

		// false sorts before true, so finished missions (required <= count) come first and those
		// in progress follow, with ids ascending within each group. Example: a mission with
		// required 5 and count 5 sorts ahead of one with required 3 and count 1.
		missions.Sort((DailyMission a, DailyMission b) => {
			bool aInProgress = a.required > a.count;
			bool bInProgress = b.required > b.count;
			if (aInProgress == bInProgress) {
				return a.id.CompareTo(b.id);
			} else {
				return aInProgress.CompareTo(bInProgress);
			}
		});

		dialog.Find("Scroller/Container").GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
		count = 0;
		foreach (DailyMission mission in missions) {
			// Claimed missions get no cell and are not counted.
			if (mission.claimed) {
				continue;
			}
			count++;

			Transform cell = Instantiate(cellPrefab).transform;
			cell.SetParent(container, false);
			cell.Find("Name").GetComponent<Text>().text = mission.name;
			cell.Find("Description").GetComponent<Text>().text = mission.description;

			if (!string.IsNullOrEmpty(mission.frame)) {
				cell.Find("Frame").GetComponent<Image>().sprite = SpriteLibrary.GetSprite("daily_missions", mission.frame);
			}

			if (!string.IsNullOrEmpty(mission.icon)) {
				cell.Find("Frame/Icon").GetComponent<Image>().sprite = SpriteLibrary.GetSprite("daily_missions", mission.icon);
			}

			if (!string.IsNullOrEmpty(mission.rewards)) {
				// rewards is a comma-separated list, and the Prize constructor parses each piece.
				// The prize type picks which icon, amount and separator group of the cell is
				// switched on.
				Prize[] prizes = Array.ConvertAll<string, Prize>(mission.rewards.Split(new char[] { ',' }), delegate(string n) {
					return new Prize(n);
				});
				foreach (Prize prize in prizes) {
					switch (prize.type) {
					case Prize.Type.SOFT_COINS:
						cell.Find("Prizes/Gold").gameObject.SetActive(true);
						cell.Find("Prizes/Gold Amount").gameObject.SetActive(true);
						// n0 adds group separators and no decimals, so 12500 becomes "12,500"
						// under an English culture.
						cell.Find("Prizes/Gold Amount").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
						cell.Find("Prizes/Gold Separator").gameObject.SetActive(true);
						break;
					case Prize.Type.HARD_COINS:
						cell.Find("Prizes/Jewel").gameObject.SetActive(true);
						cell.Find("Prizes/Jewel Amount").gameObject.SetActive(true);
						cell.Find("Prizes/Jewel Amount").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
						cell.Find("Prizes/Jewel Separator").gameObject.SetActive(true);
						break;
					case Prize.Type.XP:
						cell.Find("Prizes/XP").gameObject.SetActive(true);
						cell.Find("Prizes/XP Amount").gameObject.SetActive(true);
						cell.Find("Prizes/XP Amount").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
						cell.Find("Prizes/XP Separator").gameObject.SetActive(true);
						break;
					case Prize.Type.ENERGY:
						cell.Find("Prizes/Energy").gameObject.SetActive(true);
						cell.Find("Prizes/Energy Amount").gameObject.SetActive(true);
						cell.Find("Prizes/Energy Amount").GetComponent<Text>().text = string.Format("{0:n0}", prize.count);
						cell.Find("Prizes/Energy Separator").gameObject.SetActive(true);
						break;
					default:
						Debug.LogError("Invalid prize " + prize + " in mission " + mission.id + ": " + mission.name);
						break;
					}
				}
			}

			// Button claim actions
			Transform button = cell.Find("Claim Button");
			Transform rotatingIcon = cell.Find("Rotating Icon");
			// These per-cell copies are captured by the listener below, so each button acts on its
			// own mission and cell.
			DailyMission buttonMission = mission;
			Transform buttonCell = cell;
			rotatingIcon.gameObject.SetActive(false);
			// The claim button is shown only once the goal is met.
			button.gameObject.SetActive(mission.required <= mission.count);
			button.GetComponent<Button>().onClick.AddListener(delegate {
				Zomon.PlayFX(AudioPlayer.FX.BUTTON);
				button.gameObject.SetActive(false);
				rotatingIcon.gameObject.SetActive(true);
				// The button stays hidden and the spinner shows until the server answers. On
				// success the cell is hidden rather than destroyed, and the mission is marked
				// claimed so a later Show skips it.
				new ClaimDailyMission(buttonMission.id).Send(delegate {
					buttonCell.gameObject.SetActive(false);	// Remove from scroll
					buttonMission.claimed = true;
					count--;
					dialog.Find("Empty").gameObject.SetActive(count == 0);
				});
			});

			cell.Find("Progress").GetComponent<Text>().text = string.Format("{0}/{1}", mission.count, mission.required);
			// The count/required text is hidden once the mission is complete, and the claim button
			// takes its place.
			cell.Find("Progress").gameObject.SetActive(mission.required > mission.count);

			cell.gameObject.SetActive(true);
		}
		dialog.Find("Empty").gameObject.SetActive(count == 0);
	}
}
}
