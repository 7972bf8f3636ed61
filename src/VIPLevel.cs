/*
 * Holds the perks of one VIP level and a static table of every level keyed by level number.
 */
using System.Collections.Generic;

public class VIPLevel
{
    // data for message
    public int level;
    public int jewels;
    public float captureBallChance;
    public float jewelsPurchaseBonus;
    public float midasHandBonus;
    public int dailyColiseumRestarts;
    public int pvpCooldown;
    public int eventCooldown;
    public bool specialGacha;
    public bool specialShop;
    public int teamCostBonus;
    public int freeGachaCooldown;
    public int dailyRewardsMultiplier = 1;

    public static Dictionary<int, VIPLevel> byLevel = new Dictionary<int, VIPLevel>();

    public static List<VIPLevel> List {
        get {
            return new List<VIPLevel>(byLevel.Values);
        }
        set {
            // Assignment clears and refills the same dictionary rather than replacing it, so
            // existing references to byLevel stay current, and a repeated level keeps the last
            // entry.
            byLevel.Clear();
            foreach (var vipLevel in value) {
                byLevel[vipLevel.level] = vipLevel;        
            }
        }
    }
}
