/*
 * Shows one team's summary: member icons, the leader skill, five dice slots, attack totals per
 * element, total health and a cost bar. Start wires a hold gesture on each member slot to the
 * creature viewer. OnEnable and UpdateContents rebuild every label from Player.Teams and
 * Player.Inventory, summing members into a private Stats object before writing it out.
 * UpdateContents uses teamIndex as a zero-based index into Player.Teams and shows it as teamIndex
 * + 1. EditTeamMember and EditDiceSlot pass taps on to Zomon, and a tap on a locked dice slot
 * opens a purchase dialog instead.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class TeamEditor : MonoBehaviour {
	public UnityEngine.UI.Text teamNameLabel;
	public UnityEngine.UI.Text healthLabel;
	public UnityEngine.UI.Text fireLabel;
	public UnityEngine.UI.Text waterLabel;
	public UnityEngine.UI.Text windLabel;
	public UnityEngine.UI.Text earthLabel;
	public UnityEngine.UI.Text darknessLabel;
	public UnityEngine.UI.Text costLabel;
	public UnityEngine.UI.Text leaderSkillTitle;
	public UnityEngine.UI.Text leaderSkillDescription;
	public RectTransform costMask;

	public List<GameObject> memberSlots;
	public List<GameObject> diceSlots;

	[Tooltip("Team index (1-5)")]
	public int teamIndex = 1;

	public float costMaskFullWidth = 520f;

	// -----------------------------------------------------------------
	void Start() {
		for (int i = 0; i < memberSlots.Count; i++) {
			GameObject slot = memberSlots[i];
			if (slot == null) {
				continue;
			}
			HoldButton hb = slot.GetComponentInChildren<HoldButton>();
			if (hb != null) {
				// Copies the loop counter so each lambda captures its own slot number. A for-loop
				// variable is shared across iterations, so capturing i directly would give every
				// slot the final value.
				int figureIndex = i;
				hb.onHold += () => {
					// The team and member are read when the hold fires, not at Start, so the
					// viewer follows later edits. An id missing from the inventory opens nothing.
					long figure = Player.Teams[teamIndex].members[figureIndex];
					CreatureInstance instance;
					if (Player.Inventory.TryGetValue(figure, out instance)) {
						Zomon.Instance.ShowCreatureViewer(instance, false, false);
					}
				};
			}
		}
	}
	// -----------------------------------------------------------------
	void OnEnable() {
		UpdateContents();
	}
	// -----------------------------------------------------------------
	public void UpdateContents() {
		// Stats starts at zero. If teamIndex is out of range, the team section is skipped and the
		// labels and cost bar show zero totals.
		Stats stats = new Stats();
		leaderSkillTitle.text = string.Empty;
		leaderSkillDescription.text = string.Empty;
		if (teamIndex >= 0 && teamIndex < Player.Teams.Length) {
			Team team = Player.Teams[teamIndex];
			if (team == null) {
				// Creates and stores an empty team, so later reads of this slot in Player.Teams
				// find a non-null entry.
				team = Player.Teams[teamIndex] = new Team();
			}
			teamNameLabel.text = "Team " + (teamIndex + 1) + "/5";
			// memberSlots needs at least as many entries as team.members. Ids of zero or less
			// count as empty slots. A positive id that is missing from the inventory or the
			// creature table leaves its icon untouched and adds nothing to the stats.
			for (int i = 0; i < team.members.Length; i++) {
				if (team.members[i] > 0) {
					CreatureInstance instance;
					Creature creature;
					if (
						Player.Inventory.TryGetValue(team.members[i], out instance) &&
						Creature.byId.TryGetValue(instance.zomonId, out creature)
					) {
						stats.Add(creature, instance);
						CreatureIconBuilder.Update(memberSlots[i], instance);
						// Slot 0 is treated as the leader, and its creature supplies the leader
						// skill text.
						if (i == 0) {
							leaderSkillTitle.text = "Leader skill: " + creature.leaderSkillName;
							leaderSkillDescription.text = creature.leaderSkillDescription;
						}
					}
				} else {
					CreatureIconBuilder.Update(memberSlots[i]);
				}
			}
			// Always runs over five dice slots. Each diceSlots entry needs children named Dice,
			// Frame and Rarity, plus a Button.
			for (int i = 0; i < 5; i++) {
				Image image = diceSlots[i].transform.Find("Dice").GetComponent<Image>();
				Image frame = diceSlots[i].transform.Find("Frame").GetComponent<Image>();
				Image rarity = diceSlots[i].transform.Find("Rarity").GetComponent<Image>();
				Button eventShowStats = diceSlots[i].transform.GetComponentInChildren<Button>();
				Dice dice = null;
				// A missing array, a short array or an empty code leaves dice null. An unknown
				// code also leaves it null through TryGetValue.
				if (team.dice != null && team.dice.Length > i && !string.IsNullOrEmpty(team.dice[i])) {
					Dice.byCode.TryGetValue(team.dice[i], out dice);
				}
				if (dice == null) {
					rarity.gameObject.SetActive(false);
					image.color = Color.clear;
					frame.sprite = DiceIconBuilder.GetSpriteFrame(Dice.Type.UNKNOWN);
				} else {
					// With no icon name, the image keeps whatever sprite it held before.
					if (!string.IsNullOrEmpty(dice.icon)) {
						image.sprite = Resources.Load<Sprite>("dice/" + dice.icon);
					}
					rarity.sprite = DiceIconBuilder.GetSpriteRarity(dice.rarity);
					frame.sprite = DiceIconBuilder.GetSpriteFrame(dice.type);
					rarity.gameObject.SetActive(true);
					image.color = Color.white;
				}
				// Slots at or beyond TeamDiceSlots show the locked sprite over their contents. For
				// example, with 3 unlocked slots, indices 3 and 4 are locked. Only unlocked slots
				// get their button enabled here.
				if (i >= Player.TeamDiceSlots) {
					image.sprite = Resources.Load<Sprite>("dice/locked");
					image.color = Color.white;
				} else {
					eventShowStats.enabled = true;
				}
			}
		}
		// The bar width is costMaskFullWidth × cost / maxCost. For example, cost 300 with
		// MaxTeamCost 500 and a VIP bonus of 100 gives 300/600 = 0.5, so 260 out of 520.
		if (Player.MaxTeamCost > 0) {
			int maxCost = Player.MaxTeamCost + Player.VIPLevel.teamCostBonus;
			float maskWidthPercentage = (float)stats.cost / (float)maxCost;
			costMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, costMaskFullWidth * maskWidthPercentage);
			costLabel.text = string.Format("Cost: {0:n0}/{1:n0}", stats.cost, maxCost);
		} else {
			// With no positive cap, the bar is drawn full and the label shows only the current
			// cost.
			costMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, costMaskFullWidth);
			costLabel.text = string.Format("Cost: {0:n0}", stats.cost);
		}
		healthLabel.text = string.Format("{0:n0}", stats.health);
		fireLabel.text = string.Format("{0:n0}", stats.fire);
		windLabel.text = string.Format("{0:n0}", stats.wind);
		waterLabel.text = string.Format("{0:n0}", stats.water);
		earthLabel.text = string.Format("{0:n0}", stats.earth);
		darknessLabel.text = string.Format("{0:n0}", stats.darkness);
	}
	// -----------------------------------------------------------------
	public void EditTeamMember(int index) {
		Zomon.PlayFX(AudioPlayer.FX.TEAM_SLOT);
		// index is the member slot within the team being shown.
		Zomon.Instance.SelectTeamMember(teamIndex, index);
	}
	// -----------------------------------------------------------------
	public void EditDiceSlot(int index) {
		// The goodie key uses the current unlocked count minus one. For example, 3 unlocked slots
		// look up "dice_slot_2". If no such goodie exists, the tap does nothing.
		if (index >= Player.TeamDiceSlots) {
			Goodie dungeonGoodie;
			if (Goodie.ForUIPopupAsDictionaryByCode.TryGetValue("dice_slot_" + (Player.TeamDiceSlots - 1), out dungeonGoodie)) {
				Zomon.Popup.ShowBuyDiceSlotDialog(dungeonGoodie);
			}
		} else {
			Zomon.PlayFX(AudioPlayer.FX.TEAM_SLOT);
			Zomon.Instance.SelectTeamDice(teamIndex, index);
		}
	}
	// -----------------------------------------------------------------
	private class Stats {
		public int health;
		public int fire;
		public int water;
		public int wind;
		public int earth;
		public int darkness;
		public int cost;
		/// <summary>
		/// Adds the instance's attack to every element total that matches either of the creature's
		/// types. A dual-type creature counts in two totals, a type listed twice counts once, and
		/// AIR feeds the wind total. Health and cost are summed for every creature.
		/// </summary>
		public void Add(Creature c, CreatureInstance i) {
			if (c.firstType == Creature.Type.AIR || c.secondType == Creature.Type.AIR) {
				this.wind += i.attack;
			}
			if (c.firstType == Creature.Type.FIRE || c.secondType == Creature.Type.FIRE) {
				this.fire += i.attack;
			}
			if (c.firstType == Creature.Type.EARTH || c.secondType == Creature.Type.EARTH) {
				this.earth += i.attack;
			}
			if (c.firstType == Creature.Type.WATER || c.secondType == Creature.Type.WATER) {
				this.water += i.attack;
			}
			if (c.firstType == Creature.Type.DARKNESS || c.secondType == Creature.Type.DARKNESS) {
				this.darkness += i.attack;
			}
			this.health += i.health;
			this.cost += i.teamCost;
		}
	}
}
