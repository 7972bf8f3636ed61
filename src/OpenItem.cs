/*
 * Reports opening an item on the current dungeon board, sending the dungeon, level, board number
 * and prize code taken from the shared Dungeon.Info. On success it replaces the player team and
 * fills team health when the reply includes them. It then hands the board block kept from the
 * constructor back to the dungeon board, together with the returned prize.
 */
using System.Collections.Generic;
using UnityEngine;

public class OpenItem : Message {
	private DungeonBoard.Block block;

	public OpenItem(DungeonBoard.Block block, Prize prize) {
		this.block = block;
		blockGUI = true;
		name = "open_item";
		parameters["dungeon"] = Dungeon.Info.dungeonId;
		parameters["level"] = Dungeon.Info.level;
		parameters["board_number"] = Dungeon.Info.currentBoard;
		parameters["item"] = prize.ToString();
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
		if (results.ContainsKey("player_team")) {
			Dungeon.Info.playerTeam = new BattleTeam("PLAYER", results["player_team"] as Dictionary<string, object>);
		}
		if (results.ContainsKey("team_health")) {
			Dungeon.Info.FillTeamHealth(results["team_health"] as Dictionary<string, object>);
		}

		// An absent item, an empty item or one that is not a string still calls ItemOpened, with
		// null instead of a prize.
		if (results.ContainsKey("item") && !string.IsNullOrEmpty(results["item"] as string)) {
			Prize item = new Prize(results["item"] as string);
			Zomon.DungeonBoard.ItemOpened(block, item);
		} else {
			Zomon.DungeonBoard.ItemOpened(block, null);
		}
	}
}
