using UnityEngine;

/// <summary>
/// Builds the icon of an item, dice or rune prize with the builder of its kind.
/// </summary>
public static class PrizeIconBuilder {

	public static void Update(GameObject root, Prize prize, bool showCount) {
		int count = showCount ? prize.count : 0;

		switch (prize.type) {
		case Prize.Type.POTION:
		case Prize.Type.DUST:
		case Prize.Type.BALL:
			Item item;
			if (!Item.byCode.TryGetValue(Item.GetCodeByType(prize.subtype), out item)) {
				Debug.LogError("No item " + prize.subtype + " exists, unable to show icon for prize " + prize);
				ItemIconBuilder.Update(root);
				return;
			}
			ItemIconBuilder.Update(root, item, count);
			break;
		case Prize.Type.DICE:
			DiceIconBuilder.Update(root, prize.dice, count);
			break;
		case Prize.Type.RUNE:
			RuneIconBuilder.Update(root, prize.rune, count);
			break;
		default:
			Debug.LogError("Prize " + prize + " has no icon");
			break;
		}
	}
}
