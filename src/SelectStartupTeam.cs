/*
 * Shows the four starter creatures and records the player's pick. On enable, each portrait slot
 * gets its sprite from the "zomons/pack-0" bundle. SelectTeam builds a Creature for the chosen
 * index, stores the matching Type and opens the creature viewer.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectStartupTeam : MonoBehaviour
{

    public Type selectedType;

    private string[] creatureNames = {"Sharkellion","Gandowl","Wolfnidas","Deerise"};
    private string[] creatureModels = {"Shark","Owl","Wolf","Deer"};
    /// <summary>
    /// Maps a creature index to its "Team N" slot in the hierarchy; for example index 0 (Shark)
    /// goes to "Team 2" and index 2 (Wolf) to "Team 0".
    /// </summary>
    private int[] creatureTeam = {2,1,0,3};

    private void OnEnable() {
        for(int i=0; i<4; i++) {
            Sprite sprite = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", creatureModels[i]);
            Image image = transform.Find("Background/Container/Team " + creatureTeam[i] + "/Creature/Creature").GetComponent<Image>();
            image.sprite = sprite;
        }
    }

    public void SelectTeam(int index) {
        Creature creature = new Creature();
        creature.name = creatureNames[index];
        creature.model = creatureModels[index];
        creature.bundle = "zomons/pack-0";
        // The same index is cast to both Creature.Type and Type, so the order of the arrays is
        // tied to the order of both enums.
        creature.firstType = (Creature.Type)index;
        selectedType = (Type)index;

        Zomon.Instance.ShowCreatureViewer(creature, true);
        
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
    }

    public enum Type {
        WATER, AIR, FIRE, EARTH
    }
}
