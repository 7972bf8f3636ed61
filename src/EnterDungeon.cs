/*
 * Asks the server to start the current dungeon with one of the player's saved teams and an
 * optional helper, then builds the battle team from the local inventory. The constructor checks
 * the helper against Dungeon.Helpers, so that list must be filled first, and it reads Dungeon.Info
 * for the dungeon id and level. Success stores the returned boards and resets per-run state in
 * Dungeon.Info. It then fills team slots 0–3 from the saved team and slot 4 from the helper's
 * leader.
 */
using System.Collections.Generic;

public class EnterDungeon : Message
{
	User helper;
	Team team;
	
	public EnterDungeon (User helper, int selectedTeamIndex)
		: base()
	{
		// A helper who is absent from the list makes the constructor return before the name,
		// parameters or team are set.
		if (helper != null && Dungeon.Helpers.Find (obj => obj.userId == helper.userId) == null)
		{
			UnityEngine.Debug.LogError ("Attempt to enter a dungeon with the help of a user not in the helpers list!");
			return;
		}

		this.name = "enter_dungeon";
		if (helper != null)
		{
			this.parameters ["helper_user"] = helper.userId;
		}
		this.parameters ["dungeon"] = Dungeon.Info.dungeonId;
		if(Dungeon.Info.level.HasValue)
		{
			this.parameters ["level"] = Dungeon.Info.level;
		}
		// The server counts team slots from 1, so index 0 is sent as 1.
		this.parameters ["team_slot"] = selectedTeamIndex + 1;

		this.blockGUI = true;
		
		this.helper = helper;
		// The team is captured when the message is built, and Success reads this reference rather
		// than the current Player.Teams.
		this.team = Player.Teams [selectedTeamIndex];

	}
	
	protected override void Success (Dictionary<string, object> results, UnityEngine.WWW query)
	{
		Dungeon.Boards = new List<Board>();
		if (results.ContainsKey ("boards"))
		{
			List<object> boards = results ["boards"] as List<object>;
			foreach (object b in boards)
			{
				Dictionary<string, object> boardResult = b as Dictionary<string, object>;
				if (boardResult != null)
				{
					Dungeon.Boards.Add (BuildObject<Board> (boardResult));
				}
			}
		}

		// With no boards, Dungeon.Boards is left as an empty list, Dungeon.Info is left untouched
		// and DungeonEntered is not called.
		if (Dungeon.Boards.Count == 0)
		{
			UnityEngine.Debug.LogError ("Enter dungeon message returns no boards");
			return;
		}

		Dungeon.Info.helper = this.helper;
		Dungeon.Info.currentBoard = 0;
		Dungeon.Info.bossWasCaptured = false;
		Dungeon.Info.semiBossWasCaptured = false;
		Dungeon.Info.playerTeam = new BattleTeam("PLAYER");
		// Saves the completion level from before this run.
		Dungeon.Info.previousCompletionLevel = Dungeon.Info.completionLevel;

		for (int i=0; i<4; i++)
		{
			// A member id of 0 marks an empty slot, which is left as the new BattleTeam set it.
			if (team.members [i] != 0)
			{
				CreatureInstance instance = null;
				Player.Inventory.TryGetValue (team.members [i], out instance);
				
				if (instance == null)
				{
					UnityEngine.Debug.LogError ("Invalid zomon instance " + team.members[i] + " in player team");
					continue;
				}
				else
				{
					Dungeon.Info.playerTeam.attack[i] = instance.attack;
					Dungeon.Info.playerTeam.defense[i] = instance.defense;
					Dungeon.Info.playerTeam.maxHealth[i] = instance.health;
					// Each creature starts the dungeon at full health.
					Dungeon.Info.playerTeam.currentHealth[i] = instance.health;
					Dungeon.Info.playerTeam.zomons[i] = instance.zomonId;
					Dungeon.Info.playerTeam.zomonInstances[i] = instance.id;
				}
			}
		}

		if (helper != null)
		{
			Dungeon.Info.playerTeam.zomons[4] = helper.Leader.zomonId;
			Dungeon.Info.playerTeam.attack[4] = helper.Leader.attack;
			Dungeon.Info.playerTeam.defense[4] = helper.Leader.defense;
			Dungeon.Info.playerTeam.maxHealth[4] = helper.Leader.health;
			Dungeon.Info.playerTeam.currentHealth[4] = helper.Leader.health;	
			Dungeon.Info.playerTeam.zomonInstances[4] = helper.Leader.id;
		}

		Zomon.Instance.DungeonEntered ();
	}
}
