/*
 * Drives the evolve altar screen for one creature instance. UpdateContents fills the labels,
 * enables the add, evolve and premium buttons, and shows engraved runes from the current instance.
 * Evolve and PremiumEvolve call StartEvolving and then send EvolveZomon. The server's answer
 * returns through CreatureEvolved or CreatureEvolveFailed, and both of them clear the evolving
 * flag. While that flag is set, Update eases the light range and sound volume up, and it eases
 * them back down once the flag clears.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EvolveScreen : MonoBehaviour
{
    // ========================================================================
    // Public inspector params
    // ========================================================================

    public Text             			nameLabel;
    public Text             			evolutionLabel;
    public Text             			zomonCountLabel;
    public Text             			premiumPriceLabel;
    public Button						addButton;
    public Button						evolveButton;
    public Button						premiumButton;
    public Light						fxLight;
    /// <summary>
    /// Scales the light range by colorize: with the default 5, the range runs from 0.1 when idle to
    /// 5.1 at full evolution glow.
    /// </summary>
    public float						fxLightMultiplier	 	= 5.0f;

    public  StatsIncrementPopup         statsPopup;

    // Set by Zomon from the "Evolve Altar" scene each time the screen is shown
    public GameObject					altar;
    public GameObject					scenery;
    public GameObject					runeContainer;
    public GameObject					figureContainer;
    public GameObject					fx;
    public GameObject					explosion;
    public AudioSource					sound;
    public List<GameObject>				runes					= new List<GameObject>();

    // ========================================================================
    // Local variables
    // ========================================================================

    float								colorize;
    /// <summary>
    /// True from StartEvolving until the server answers; while set, every button is disabled and
    /// the glow and sound fade in. OnEnable and OnDisable reset it, so a screen closed mid-request
    /// starts idle.
    /// </summary>
    bool								evolving;

    CreatureInstance					instance;

    // ========================================================================
    // Public functions
    // ========================================================================

    public CreatureInstance CreatureInstance
    {
        get
        {
            return instance;
        }

        // Refreshes only while the screen is active; an inactive screen picks up the new instance
        // in OnEnable.
        set
        {
            instance = value;

            if (gameObject.activeSelf)
            {
                UpdateContents();
            }
        }
    }

    /// <summary>
    /// Called when the evolve button is pressed: the added zomons are enough.
    /// </summary>
    public void Evolve()
    {
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        // Sets the evolving state before the request goes out, so the buttons are already disabled
        // and cannot send a second request.
        StartEvolving();

        new EvolveZomon(instance, false).Send();
    }

    /// <summary>
    /// Called when the premium button is pressed: jewels stand for the missing zomons.
    /// </summary>
    public void PremiumEvolve()
    {
        Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);

        // Shows the not-enough-jewels popup with the exact shortfall, for example a price of 500
        // with 320 jewels gives 180.
        if (Player.HardCoins < instance.nextEvolutionPrice)
        {
            Zomon.Popup.NotEnoughHardCoins(instance.nextEvolutionPrice - Player.HardCoins);
        }
        else
        {
            var text = "Do you want to spend {0:n0} jewels to evolve your zomon?";
            var dialog = new Popup.MessageDialog("Evolve Zomon",
                                                 string.Format(text, instance.nextEvolutionPrice),
                                                 "jewels/" + instance.nextEvolutionPrice,
                                                 "No");

            // The left button carries the jewel price label, so it is the one that confirms; "No"
            // only closes the dialog.
            dialog.left += () =>
            {
                Zomon.Popup.Hide();

                StartEvolving();

                new EvolveZomon(instance, true).Send();
            };

            Zomon.Popup.ShowDialog(dialog);
        }
    }

    public void CreatureEvolved(CreatureInstance newInstance)
    {
        // The stats popup must compare the old instance with the new one, so it runs before the
        // field is replaced below.
        if (statsPopup)
        {
            statsPopup.ShowIncrements(instance, newInstance);
        }

        instance = newInstance;
        evolving = false;

        if (explosion != null)
        {
            explosion.SetActive(true);
            explosion.GetComponent<ParticleSystem>().Play();
            Zomon.AudioPlayer.PlayFX("Enhance_explosion");
        }

        UpdateContents();

        // The altar shows the figure of the new evolution
        if (figureContainer != null)
        {
            // Loads the model for the new evolution stage, which can differ from the model shown
            // before evolving.
            Zomon.FigureManager.ShowFigure(instance.Creature.model, instance.Creature.bundle, instance.evolution, figureContainer.transform);
        }
    }

    /// <summary>
    /// Clears evolving and refreshes the screen, so the buttons become usable again after the error
    /// dialog.
    /// </summary>
    public void CreatureEvolveFailed()
    {
        evolving = false;

        Zomon.Popup.ShowErrorDialog("Evolve Failed", "Sorry, this operation failed. Please try again later.");

        UpdateContents();
    }

    public void CreaturesAdded(CreatureInstance target, CreatureInstance[] sacrifices)
    {
        Debug.Log(sacrifices.Length + " zomons added to evolve " + target);

        // Goes through the property rather than the field, so an active screen refreshes its
        // counts at once.
        CreatureInstance = target;
    }

    // ========================================================================
    // Unity events
    // ========================================================================

    void OnEnable()
    {
        evolving = false;

        UpdateContents();

        if (sound != null)
        {
            // Starts silent so that Update's lerp fades the sound in when an evolution begins.
            sound.volume = 0;
        }

        if (explosion != null)
        {
            explosion.SetActive(false);
        }
    }

    void OnDisable()
    {
        colorize = 0;
        evolving = false;

        if (fx != null)
        {
            fx.SetActive(false);
        }

        if (explosion != null)
        {
            explosion.SetActive(false);
        }
    }

    void StartEvolving()
    {
        evolving = true;

        if (fx != null)
        {
            fx.SetActive(true);
        }

        UpdateContents();
    }

    void UpdateContents()
    {
        if (instance == null)
        {
            return;
        }

        nameLabel.text = instance.Creature.name;

        // Required and added sacrifice counts feed both the count label and the button rules
        // below.
        int required = instance.requiredEvolutionZomonCount;
        int added = instance.evolutionZomonCount;
        bool maxEvolved = instance.evolution >= instance.Creature.maxEvolve;
        // Evolving requires the creature to sit exactly at its level limit.
        bool levelReached = instance.level == instance.levelLimit;

        if (maxEvolved)
        {
            evolutionLabel.text = "Evolution <color=#FF0000>MAX</color>";
            zomonCountLabel.text = string.Empty;
        }
        else
        {
            evolutionLabel.text = string.Format("Evolution {0:n0}/{1:n0}", instance.evolution, instance.Creature.maxEvolve);
            zomonCountLabel.text = string.Format("{0:n0}/{1:n0}", added, required);
        }
        premiumPriceLabel.text = string.Format("{0:n0}", instance.nextEvolutionPrice);

        // With required 3, added 1 and the level at its limit: add is enabled (1 < 3), evolve is
        // disabled (1 < 3), and premium is enabled because jewels stand in for the two missing
        // zomons. A max-evolved creature disables all three buttons.
        addButton.interactable = !evolving && !maxEvolved && added < required;
        evolveButton.interactable = !evolving && !maxEvolved && levelReached && added >= required;
        premiumButton.interactable = !evolving && !maxEvolved && levelReached;

        // The runes engraved on the zomon stand on the altar
        var engraved = instance.EngravedRunes;
        for (int index = 0; index < runes.Count; index++)
        {
            // Altar slots beyond the engraved runes are hidden; engraved runes beyond the number
            // of altar slots are not shown.
            var rune = index < engraved.Length ? engraved[index] : null;
            runes[index].SetActive(rune != null);
            if (rune != null)
            {
                runes[index].transform.Find("Canvas/Rune").GetComponent<Image>().sprite = SpriteLibrary.GetSprite("runes", rune.rune.icon);
            }
        }
    }

    void Update()
    {
        if (evolving)
        {
            // Clamped to the range 0 to 1, which keeps the light range between 0.1 and 0.1 plus
            // the multiplier.
            colorize = Mathf.Min(1.0f, colorize + Time.deltaTime * 2f);
        }
        else
        {
            colorize = Mathf.Max(0.0f, colorize - Time.deltaTime * 4f);
        }

        if (fxLight != null)
        {
            fxLight.range = 0.1f + fxLightMultiplier * colorize;
        }

        // Fade sound in and out
        if (sound != null)
        {
            // Moves 10% of the remaining distance each frame, so the fade speed depends on the
            // frame rate and only approaches 0 or 1.
            sound.volume = Mathf.Lerp(sound.volume, evolving ? 1 : 0, 0.1f);
        }
    }
}
