/*
 * Holds tunable values sent by the server, such as energy rates, prices, capture percentages and
 * unlock levels, in one static Instance. CreateInstance builds that Instance from variable name
 * and value pairs via Message.BuildObject.
 */
using System.Collections.Generic;

public class GameVar
{
	public class Variable
	{
		public string variable;
		public object value;
	}

	public static GameVar Instance;

	#region Variables
	public float energyPerSecond;
	public float pvpEnergyPerSecond;
	public int zomonPriceDivider;
	public int zomonPriceBase;
	public int priceRechargeHealth;
	public int priceRefreshPvpOpponents;
	public float ballBasicCapturePct;
	public float ballTypeCapturePct;
	public float ballMasterCapturePct;
	public int potionTier0Xp;
	public int potionTier1Xp;
	public int potionTier2Xp;
	public int ancientRuinsLevel;
	public int coliseumLevel;
	/// <summary>
	/// Read by Goodie.canAcquire to cap the inventory-extension offers.
	/// </summary>
	public int maxInventoryZomons;
	#endregion

	/// <summary>
	/// Called on some instance but sets the static Instance; a repeated variable name throws from
	/// Dictionary.Add before Instance changes.
	/// </summary>
	public void CreateInstance(List<GameVar.Variable> variables) {
		Dictionary<string, object> values = new Dictionary<string, object>();
		foreach(GameVar.Variable v in variables) {
			values.Add(v.variable, v.value);
		}
		Instance = (GameVar)Message.BuildObject<GameVar>(values);
	}
}
