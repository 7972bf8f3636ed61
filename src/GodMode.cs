/*
 * Sends a debug "god_mode" request that sets one value for the player, chosen by Type, with count
 * as the amount. The constructor maps the type to a single parameter and hides the debug help
 * panel for every type except the skill-bar toggle. On success, a USER_ID request switches to the
 * returned access token. Requests that change creatures, dice, runes or the leader reload the
 * inventory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GodMode : Message
{
	/// <summary>
	/// Kept so that Success knows which follow-up to run.
	/// </summary>
	private GodMode.Type type;

	public GodMode(GodMode.Type type, int count)
	{
		this.name = "god_mode";
		this.type = type;
		switch (type)
		{
		case GodMode.Type.SOFT_COINS:
			this.parameters["soft_coins"] = count;
			break;
		case GodMode.Type.HARD_COINS:
			this.parameters["hard_coins"] = count;
			break;
		case GodMode.Type.PAL_COINS:
			this.parameters["pal_coins"] = count;
			break;
		case GodMode.Type.PVP_COINS:
			this.parameters["pvp_coins"] = count;
			break;
		case GodMode.Type.COLISEUM_COINS:
			this.parameters["coliseum_coins"] = count;
			break;
		case GodMode.Type.ZOMONS:
			this.parameters["zomons"] = count;
			break;
		case GodMode.Type.DICE:
			// Dice ignore count and always send the string "true".
			this.parameters["dice"] = "true";
			break;
		case GodMode.Type.RUNES0:
			this.parameters["runes_0"] = count;
			break;
		case GodMode.Type.RUNES1:
			this.parameters["runes_1"] = count;
			break;
		case GodMode.Type.RUNES2:
			this.parameters["runes_2"] = count;
			break;
		case GodMode.Type.RUNES3:
			this.parameters["runes_3"] = count;
			break;
		case GodMode.Type.SKILL_BAR_FULL:
			// Any nonzero count sends true, and zero sends false.
			this.parameters["skill_bar_full"] = ((count == 0) ? false : true);
			break;
		case GodMode.Type.PLAYER_LEVEL:
			this.parameters["player_level"] = count;
			break;
		case GodMode.Type.LEADER_ZOMON:
			this.parameters["leader_zomon"] = count;
			break;
		case GodMode.Type.USER_ID:
			this.parameters["user_id"] = count;
			break;
		default:
			Debug.LogError("Unknown god mode type " + type);
			break;
		}
		if (type != GodMode.Type.SKILL_BAR_FULL)
		{
			Zomon.Instance.debugHelp.SetActive(false);
		}
	}

	protected override void Success(Dictionary<string, object> results, WWW query)
	{
		if (this.type == GodMode.Type.USER_ID)
		{
			// A missing or empty token is reported as a connection error, and the user is not
			// changed.
			if (!results.ContainsKey("access_token") || string.IsNullOrEmpty(results["access_token"] as string))
			{
				Zomon.Instance.ConnectionError("No user found with the specified ID");
			}
			else
			{
				string accessToken = results["access_token"] as string;
				Zomon.Instance.GODModeChangeUser(accessToken);
			}
		}
		else if (this.type == GodMode.Type.ZOMONS || this.type == GodMode.Type.DICE || this.type == GodMode.Type.RUNES0 || this.type == GodMode.Type.RUNES1 || this.type == GodMode.Type.RUNES2 || this.type == GodMode.Type.RUNES3 || this.type == GodMode.Type.LEADER_ZOMON)
		{
			// Only changes to inventory contents reload; coin, level and skill-bar changes get no
			// follow-up here.
			new GetInventory().Send();
		}
	}

	public enum Type
	{
		SOFT_COINS,
		HARD_COINS,
		PAL_COINS,
		PVP_COINS,
		COLISEUM_COINS,
		ZOMONS,
		RUNES0,
		RUNES1,
		RUNES2,
		RUNES3,
		DICE,
		SKILL_BAR_FULL,
		PLAYER_LEVEL,
		LEADER_ZOMON,
		USER_ID
	}
}
