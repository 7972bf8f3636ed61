using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Example
{
	// Teams and creatures: the team editor, the inventories, enhance, evolve, engrave, charm and items.
	public static partial class Scenes
	{
		static partial void BuildTeams(Zomon zomon)
		{
			// Enhance: the level-up button's hold goes through its EventTrigger.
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
