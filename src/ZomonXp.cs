/*
 * Keeps the xp needed per level; assigning List also sets accXp to a running total in list order,
 * so xp values 100, 150 and 200 give accXp 100, 250 and 450.
 */
using System.Collections.Generic;

public class ZomonXp
{
    public int level;
    public int xp;
    public int accXp;

    public static Dictionary<int, ZomonXp> byLevel = new Dictionary<int, ZomonXp>();

    public static List<ZomonXp> List {
        get {
            return new List<ZomonXp>(byLevel.Values);
        }
        set {
            int accxp = 0;
            byLevel = new Dictionary<int, ZomonXp>();
            foreach (var xpInfo in value) {
                accxp += xpInfo.xp;
                xpInfo.accXp = accxp;
                byLevel[xpInfo.level] = xpInfo;
            }
        }
    }
}
