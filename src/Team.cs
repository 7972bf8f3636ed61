/*
 * A team of four creature instance ids and five dice slots. The copy constructor fills fresh
 * arrays element by element so the copy shares no arrays with its source, and DiceCount counts
 * slots that are not null or empty.
 */
using UnityEngine;

public class Team
{
    public string Name = "Team";
    // data from message
    public long[] members = new long[4]; // IDs of the zomon instance
    public string[] dice = new string[5]; // dice armed by the player

    public Team() {
    }

    public Team(Team b) 
    {
        Name = b.Name;
        members = new long[4];
        dice = new string[5];

        for (int i = 0; i < 4; i++)
            members[i] = b.members[i];

        for (int i = 0; i < 5; i++)
            dice[i] = b.dice[i];
    }

    public int DiceCount {
        get {
            int count = 0;
            for (int i = 0; i < 5; i++) {
                if (!string.IsNullOrEmpty(dice[i])) {
                    count++;
                }
            }
            return count;
        }
    }
}
