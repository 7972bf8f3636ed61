using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Example
{
	// Teams and creatures: the team editor, the inventories, enhance, evolve, engrave, charm and items.
	public static partial class Scenes
	{
		static partial void BuildTeams(Zomon zomon)
		{
			// Team editor, saved inactive: its pages' OnEnable reads the tables, which exist only after
			// Zomon.Start. The scroller sits in its container (moved by mode) and holds the contents.
			// One page a team under contents (child i is team i), each with its four member slots
			// (tapped to edit the member, held for the 3D viewer), its five dice slots (Dice, Frame and
			// Rarity images, tapped to pick a die) and its choose button (shown when choosing a team).
			zomon.teamEditor.gameObject.SetActive(false);
			Object.Destroy(zomon.teamEditor.scroller.gameObject);
			Object.Destroy(zomon.teamEditor.contents.gameObject);
			zomon.teamEditor.scroller = zomon.teamEditor.transform.Find("Container/Scroller").gameObject.AddComponent<ScrollRect>();
			zomon.teamEditor.contents = zomon.teamEditor.scroller.transform.Find("Inside/Content");
			for (int team = 0; team < 5; team++) {
				GameObject page = zomon.teamEditor.contents.Find("Team" + team).gameObject;
				Button choose = page.transform.Find("Button").gameObject.AddComponent<Button>();
				choose.onClick.AddListener(zomon.teamEditor.ChooseThisTeamButtonPressed);
				zomon.teamEditor.chooseButtons.Add(choose);
				TeamEditor editor = page.AddComponent<TeamEditor>();
				editor.teamIndex = team;
				editor.memberSlots = new List<GameObject>();
				editor.diceSlots = new List<GameObject>();
				for (int i = 0; i < 4; i++) {
					int slot = i;
					GameObject member = page.transform.Find("Team Slot" + i).gameObject;
					member.AddComponent<HoldButton>().onClick.AddListener(() => editor.EditTeamMember(slot));
					editor.memberSlots.Add(member);
				}
				for (int i = 0; i < 5; i++) {
					int slot = i;
					GameObject dice = page.transform.Find("DiceSlots/" + i).gameObject;
					foreach (string child in new[] { "Dice", "Frame", "Rarity" })
						dice.transform.Find(child).gameObject.AddComponent<Image>();
					dice.AddComponent<Button>().onClick.AddListener(() => editor.EditDiceSlot(slot));
					editor.diceSlots.Add(dice);
				}
			}
			// Inventory: the count label sits inside its panel, which the selling and item modes hide.
			zomon.inventoryScreen.countLabel.transform.SetParent(zomon.inventoryScreen.countPanel, false);
			// Charm: five sacrifice places around the target, each an Image in its own slot, and the
			// particle effect that flies from each into the target; the missing-runes text and the price
			// belong to the widgets of their modes.
			for (int i = 0; i < 5; i++) {
				zomon.charmScreen.runeSprites.Add(zomon.charmScreen.transform.Find("Runes/" + i + "/Rune").gameObject.AddComponent<Image>());
				GameObject fx = zomon.charmScreen.transform.Find("RuneFX/" + i).gameObject;
				fx.AddComponent<ParticleSystem>();
				fx.AddComponent<Renderer>();
				zomon.charmScreen.runeFX.Add(fx.transform);
			}
			zomon.charmScreen.missingTextLabel.transform.SetParent(zomon.charmScreen.missingModeWidgets.transform, false);
			zomon.charmScreen.costLabel.transform.SetParent(zomon.charmScreen.availableModeWidgets.transform, false);
			// Its mode widgets sit under Top: the selector's Engraved Button picks an engraved rune as the target,
			// the available mode's Charm Button charms it.
			Transform top = zomon.charmScreen.transform.Find("Top");
			zomon.charmScreen.selectorModeWidgets.transform.SetParent(top, false);
			zomon.charmScreen.selectorModeWidgets.name = "Selector";
			zomon.charmScreen.availableModeWidgets.transform.SetParent(top, false);
			zomon.charmScreen.availableModeWidgets.name = "Available";
			top.Find("Selector/Engraved Button").gameObject.AddComponent<Button>().onClick.AddListener(zomon.ShowCharmCreatureInventoryForTarget);
			top.Find("Available/Charm Button").gameObject.AddComponent<Button>().onClick.AddListener(zomon.charmScreen.Charm);
			// Engrave: the four rune slots under Bottom, tapped to pick a rune for the slot.
			for (int i = 1; i <= 4; i++) {
				int slot = i;
				zomon.engraveScreen.transform.Find("Bottom/Engrave Slot " + i).gameObject.AddComponent<Button>().onClick.AddListener(() => zomon.engraveScreen.SelectRuneSlot(slot));
			}
			// Enhance: the level-up button (Bottom/NextLevel Button)'s hold goes through its EventTrigger.
			zomon.enhanceScreen.levelUpButton.transform.SetParent(zomon.enhanceScreen.transform.Find("Bottom"), false);
			zomon.enhanceScreen.levelUpButton.name = "NextLevel Button";
			WirePointerHold(zomon.enhanceScreen.levelUpButton.gameObject, zomon.enhanceScreen.LevelUp_PointerDown, zomon.enhanceScreen.LevelUp_PointerUp);
			// Confirm use item (potions): the pressable button's hold, routed to the popup.
			WirePointerHold(zomon.popup.frame.Find("ConfirmUseItem/Buttons/Pressable").gameObject, zomon.popup.ConfirmUseItemPressableButton_PointerDown, zomon.popup.ConfirmUseItemPressableButton_PointerUp);
		}

		static void WirePointerHold(GameObject target, UnityAction<BaseEventData> down, UnityAction<BaseEventData> up)
		{
			EventTrigger trigger = target.AddComponent<EventTrigger>();
			foreach (EventTriggerType type in new[] { EventTriggerType.PointerDown, EventTriggerType.PointerUp }) {
				EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
				entry.callback.AddListener(type == EventTriggerType.PointerDown ? down : up);
				trigger.triggers.Add(entry);
			}
		}
	}
}
