/*
 * Enumerates ten sources: five on the player side, four on the enemy side, and NONE.
 */
using UnityEngine;

/// <summary>
/// Gives ten serialized names, one per member in declaration order.
/// </summary>
[SerializeAs("p0","p1","p2","p3","p4","e0","e1","e2","e3", "??")]
public enum SourceZomon
{
	PLAYER_LEADER,
	PLAYER_1 ,
	PLAYER_2 ,
	PLAYER_3 ,
	PLAYER_HELPER,
	ENEMY_LEADER,
	ENEMY_1,
	ENEMY_2,
	ENEMY_3,
	NONE
}
