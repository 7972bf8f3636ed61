/*
 * Forwards a team's slot and dice button presses to the coliseum screen, tagging each one with
 * this teamIndex.
 */
using UnityEngine;

public class ColiseumTeamProxy : MonoBehaviour
{
    public int teamIndex;

    public void SlotPressed(int index)
    {
        Zomon.ColiseumScreen.TeamSlotPressed(teamIndex, index);
    }

    public void DicePressed(int index)
    {
        Debug.Log("Team " + teamIndex + " dice " + index);
        Zomon.ColiseumScreen.TeamDicePressed(teamIndex, index);
    }
}
