using UnityEngine;
using System;
using System.Linq;

// Information about a Raid Boss
public class EventBossFight
{
	[SerializeAsSecondsFromNow]
	public DateTime expiresIn;
	public int totalTime;								// integer
	public int bossZomonId;								// this corresponds to a Zomon id
	public int bossLevel;								// integer
	public int bossHealth;								// integer
	public int bossTotalHealth;							// integer
	public int coins;									// integer
	public int points;									// integer
	public int fightingUser;
	public int ownerUserId;
	public int id;
	public EventLogEntry[] log;
	public int position;
	public DungeonInfo.Type firstType;
	public DungeonInfo.Type secondType;

	public EventBossFight()
	{
	}

	public Creature Boss
	{
		get
		{
			return Creature.byId.ContainsKey(bossZomonId) ? Creature.byId[bossZomonId] : null;
		}
	}
	
	public float HealthBar
	{
		get
		{
			if (bossTotalHealth == 0)
			{
				return 0;
			}
			return (float)bossHealth / (float)bossTotalHealth;
		}
	}

	public override string ToString()
	{
		return string.Format("Boss Fight #{0} (Lv.{1} {2}: {3}/{4} HP, expires in {5})", 
		                     id,
		                     bossLevel, 
		                     Boss != null ? Boss.name : "Unknown Zomon ID #" + bossZomonId,
		                     bossHealth, 
		                     bossTotalHealth,
		                     expiresIn.ToRelativeDateString());
	}
}

public class EventInfo
{
	public int id;
	public string name;
	public int dungeonLevel;
	public int coins;					// rank reward coins
	public int points;					// rank reward points
	public int rank;					// current rank
	public int mvpCoins;				// mvp reward coins
	public float mvpPoints;				// mvp reward points
	public int firstBloodCoins;
	public float firstBloodPoints;
	public int finisherCoins;			// finisher reward coins
	public float finisherPoints;
	public int bossFightEnergyCost;		// boss battle cost in energy
	public EventBossFight bossFight;	// Our raid boss
	public EventBossFight[] allyFights;	// Ally Raid Bosses
	public User[] fighters;
	[SerializeAsSecondsFromNow]
	public DateTime expiresIn;

	public EventInfo()
	{

	}
		
	public User Fighter(int id) {
		if (fighters == null) {
			Debug.LogError ("Empty fighters list received from server (trying to fetch user ID #" + id + ")");
			return null;
		}
		foreach (User user in fighters) {
			if(user.userId == id) {
				return user;
			}
		}
		Debug.LogError ("Invalid fighters list received from server (user ID #" + id + " not in list)");
		return null;
	}

	// This returns the fight info for the boss fight with Id
	// Returns null if no such fight is known
	public EventBossFight GetBossFight(int id)
	{
		if (bossFight != null && bossFight.id == id)
		{
			return bossFight;
		}
		
		if (allyFights != null)
		{
			foreach (EventBossFight fight in allyFights)
			{
				if (fight.id == id)
				{
					return fight;
				}
			}
		}
		
		return null;
	}

	public override string ToString()
	{
		return string.Concat("#", id, " ", name, " [", coins, " coins, ", points, " points - rank ", rank, "]");
	}
}

// Log Entry data
public class EventLogEntry
{
	public int id;					// log id
	public int bossFightId;			// fight id corresponding to the log
	public DateTime date;			// time of the dmg/game
	public int userId;				// user id for the dmg
	public int damage;				// actual dmg to the raid AI
	public bool winner;

	public EventLogEntry()
	{

	}
}
