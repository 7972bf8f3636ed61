/*
 * Forwards creature and dice slot presses from one team container to the PvP screen, adding this
 * container's team index.
 */
using UnityEngine;

public class PVPTeamProxy : MonoBehaviour
{
	//The team of this container
	public int teamIndex;
	
	public void SlotPressed(int index)
	{
		Zomon.PVPScreen.TeamSlotPressed(teamIndex, index);
	}
	
	public void DicePressed(int index)
	{
		Debug.Log("Team "+teamIndex+" dice "+index);
		Zomon.PVPScreen.TeamDicePressed(teamIndex, index);
	}
}
