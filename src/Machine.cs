/*
 * Plain data classes for a machine, its two purchasable packs and its recorded winners. Static
 * lists hold the loaded machines and winners. Two attributes mark DateTime fields that are carried
 * as counts of seconds, elapsed for a winner and from now for a pack's next free pack.
 */
using System;
using System.Collections.Generic;

public class Machine
{
	public class Winner
	{
		public int machineId;
		public int zomonId;
		public string name;
		public int userId;
		[SerializeAsSecondsElapsed]
		public DateTime elapsed;
	}

	public int id;
	public string name;
	public string description;
	public string model;
	public string[] materials;
	public string ballModel;
	public string kind;
	public MachinePack pack1;
	public MachinePack pack2;
	public int[] zomonsPreview;
	public int limitedZomonId;
	public int limitedZomonCount;
	public int limitedZomonRemaining;

	public static List<Machine> List = new List<Machine>();
	public static List<Machine.Winner> WinnerList = new List<Machine.Winner>();
}

public class MachinePack
{
	public enum Currency
	{
		HARD_COINS,
		PAL_COINS,
		SOFT_COINS,
		EVENT_COINS,
		FREE
	}

	public int id;
	public string hint;
	public int price;
	public Currency currency;
	[SerializeAsSecondsFromNow]
	public DateTime nextFreePackIn;
}
