/*
 * Requests details for one dungeon, optionally at a given level. On success it stores the built
 * info in Dungeon.Info, copies the requested dungeon id onto it and notifies the game.
 */
using UnityEngine;
using System.Collections.Generic;

public class GetDungeonInfo : Message
{
	private int dungeonId;

    public GetDungeonInfo(int dungeonId) : this(dungeonId, null) {}

    public GetDungeonInfo(int dungeonId, int? level) {
		this.dungeonId = dungeonId;
        
		name = "get_dungeon_info";

        parameters["dungeon"] = dungeonId;

        // The level parameter is sent only when one is given; the one-argument constructor passes
        // null, so it omits the level.
        if (level.HasValue) {
            parameters["level"] = level;
        }

        blockGUI = true;
	}

	protected override void Success(Dictionary<string, object> results, WWW query) {
		Dungeon.Info = BuildObject<DungeonInfo>(results);
        Dungeon.Info.dungeonId = dungeonId;

		Zomon.Instance.DungeonInfoReceived();
	}
}
