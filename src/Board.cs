/*
 * Holds one board: prize entries written as text:count strings and enemy creature ids. Each is
 * expanded on first read into a cached list, which later changes to items or enemyZomonIds do not
 * refresh.
 */
using System.Collections.Generic;
using UnityEngine;

public class Board
{
	public string[] items;
	public int[] enemyZomonIds;
	public int bossZomonIndex;

	public static int ROWS = 7;
	public static int COLUMNS = 5;
	/// <summary>
	/// Computed once at class initialization as 7 × 5 = 35.
	/// </summary>
	public static int MAX_BLOCKS = ROWS * COLUMNS;

	public bool[] enemyBattleStarted = new bool[Board.MAX_BLOCKS];

	private List<Prize> m_prizes;

	public List<Prize> Prizes
	{
		get
		{
			if (m_prizes == null)
			{
				m_prizes = new List<Prize>();
				foreach (var item in items)
				{
					var split = item.Split(':');
					int count;
					// An entry with count 3 adds the same Prize object three times. Entries that
					// do not split into exactly two parts, or whose count is not an integer, are
					// logged and skipped.
					if (split.Length == 2 && int.TryParse(split[1], out count))
					{
						Prize prize = new Prize(split[0]);
						while (count-- > 0)
						{
							m_prizes.Add(prize);
						}
					}
					else
					{
						Debug.LogError("Board items list contains invalid entry '" + item + "'");
					}
				}
			}
			return m_prizes;
		}
	}

	private List<Creature> m_creatures;

	public List<Creature> Creatures
	{
		get
		{
			if (m_creatures == null)
			{
				m_creatures = new List<Creature>();
				foreach (var zomonId in enemyZomonIds)
				{
					Creature creature;
					if (Creature.byId.TryGetValue(zomonId, out creature))
					{
						m_creatures.Add(creature);
					}
					else
					{
						Debug.LogError("Board items list contains unknown creature id " + zomonId);
					}
				}
			}
			return m_creatures;
		}
	}
}
