/*
 * Runs a hold-to-spend level-up for one creature instance, a premium jewel purchase to maximum
 * level, and the same drag-to-rotate scenery as the engrave screen. While the level-up button is
 * held, Update adds to expended, redraws the cost bar, and ends the hold itself when the level is
 * paid for or soft coins run out. Releasing rounds the amount up, sends an Enhance request and
 * locks the button. The lock lasts until CreatureEnhanced or CreatureEnhanceFailed resets expended
 * and refreshes the screen. A colorize value rises while holding and during explosions, and it
 * drives the light range and an added material color on the altar. The looping sound fades in and
 * out with the effect.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class EnhanceScreen : MonoBehaviour
{
    // ========================================================================
    // Public inspector params
    // ========================================================================

    public Text             			levelLabel;
    public RectTransform    			levelMask;
	public Text             			nextLevelCostLabel;
	public Text             			maxLevelCostLabel;
    public Text             			nameLabel;
    public GameObject					altar;
    public GameObject					scenery;
    public GameObject					fx;
    public GameObject					explosion;
    public AudioSource					sound;
	public Button						levelUpButton;
	public Button						premiumButton;
    public Light						fxLight;
    /// <summary>
    /// Bar width at 100% fill; the mask is resized to this width times the filled fraction.
    /// </summary>
    public float						levelMaskFullWidth 		= 542.0f;
    /// <summary>
    /// The light range is 0.1 plus this value times colorize. With 5 and a full explosion (colorize
    /// 4), the range reaches 20.1.
    /// </summary>
    public float						fxLightMultiplier	 	= 5.0f;
    public Color						colorFX    				= new Color(0.7882353f, 0.5137255f, 0.125f, 1.0f);

    [Tooltip("Amount of coins added per second when filling up the level bar")]
    public float						coinsPerSecond			= 100.0f;
    [Tooltip("Max wait until an entire level bar is filled up")]
    public float						secondsPerLevelUp		= 3.0f;

    public float           				minSceneryAngle;
    public float            			maxSceneryAngle;
    public float            			minSceneryDistance;
    public float						sceneryDragSpeed	 	= 0.01f;
    public float            			maxSceneryDistance   	= 1.0f;

    public  StatsIncrementPopup         statsPopup;

    // ========================================================================
    // Local variables
    // ========================================================================

    float								colorize;
    bool								enhancing;
    bool								exploding;
    /// <summary>
    /// Coins spent in the current hold that no reply has confirmed yet. It is a float so that
    /// per-frame increments can be fractional.
    /// </summary>
    float								expended;

    Vector3								sceneryAngle;

    bool								dragging;
    Vector2								dragFrom;
    float								dragFromAngle;

    /// <summary>
    /// Target for the sound's per-frame fade, set to 1 or 0 by EnableFXEmission.
    /// </summary>
    float   							desiredSoundVolume;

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

        set
        {
            instance = value;

            // A new creature discards any amount partly spent on the previous one.
            expended = 0.0f;

            if (gameObject.activeSelf)
            {
                UpdateContents();
            }
        }
    }

    public void LevelUp_PointerDown(BaseEventData data)
    {
        if (levelUpButton.interactable)
        {
            // With no soft coins the hold still starts. Update's coin check then ends it on the
            // first frame with expended clamped to 0, so nothing is sent.
            if (Player.SoftCoins == 0)
            {
                Zomon.Popup.NotEnoughSoftCoins();
            }

            enhancing = true;

            fx.GetComponent<ParticleSystem>().Play();
            EnableFXEmission(true);
            explosion.SetActive(false);
        }
    }

    void OnDisable()
    {
        colorize = 0;
        exploding = false;
        enhancing = false;

        if (fx != null)
        {
            fx.SetActive(false);
        }

        if (explosion != null)
        {
            explosion.SetActive(false);
        }
    }

    public void LevelUp_PointerUp(BaseEventData data)
    {
        // The enhancing check keeps a second release, or the simulated one from Update, from
        // sending twice.
        if (enhancing)
        {
            enhancing = false;

            EnableFXEmission(false);

            // Update sets exploding when the full level price was reached during the hold.
            if (exploding)
            {
                explosion.SetActive(true);
                explosion.GetComponent<ParticleSystem>().Play();
                Zomon.AudioPlayer.PlayFX("Enhance_explosion");
            }

            // Rounding up turns a fraction of a coin into one whole coin in the request, and
            // UpdateContents shows this same rounded value.
            expended = Mathf.Ceil(expended);
            UpdateContents();

            if (expended > 0)
            {
                if (expended > 0)
                {
                    var enhance = new Enhance(instance, false, (int)expended);
                    enhance.Send();
                }

                // The button stays locked until the server replies. CreatureEnhanced and
                // CreatureEnhanceFailed then reset expended and let UpdateContents enable it
                // again.
                levelUpButton.interactable = false;
            }
        }
    }
	

    private void SimulateLevelUp_PointerUp()
    {
        // Sends a pointer-up event to the level-up button's object, so the handler wired there
        // runs as if the player let go; this is how Update ends a hold.
        ExecuteEvents.Execute<IPointerUpHandler>(levelUpButton.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler);
    }

    /// <summary>
    /// Called when the premium button is pressed
    /// </summary>
	public void PremiumEnhance()
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		
        // The shortfall is passed on; for example, a price of 300 with 120 jewels held gives 180.
        if (Player.HardCoins < instance.maxLevelPrice)
        {
            Zomon.Popup.NotEnoughHardCoins(instance.maxLevelPrice - Player.HardCoins);
        }
        else
        {
            var text = "Do you want to spend {0:n0} jewels to enhance your zomon to maximum level?";
            var dialog = new Popup.MessageDialog("Enhance Zomon", 
				                                 string.Format(text, instance.maxLevelPrice), 
                                                 "jewels/" + instance.maxLevelPrice, 
				                                 "No");

            // Runs only when the player confirms. It starts the explosion effect at once, before
            // any server reply, and disables the premium button so it cannot be pressed a second
            // time.
            dialog.left += () => 
            {
                 Zomon.Popup.Hide();

                EnableFXEmission(true);
                exploding = true;
                explosion.SetActive(true);
                explosion.GetComponent<ParticleSystem>().Play();
                premiumButton.interactable = false;

                // The true flag with no amount selects the premium route, unlike the coin request
                // in LevelUp_PointerUp.
                var enhance = new Enhance(instance, true);
                enhance.Send();
                
                Zomon.AudioPlayer.PlayFX("Enhance_explosion");
            };

            Zomon.Popup.ShowDialog(dialog);
        }
	}


    public void CreatureEnhanced(CreatureInstance newInstance)
    {
        // The popup receives the old and new instances before the field is overwritten.
        if (statsPopup)
        {
            statsPopup.ShowIncrements(instance, newInstance);
        }

        // Cleared before the refresh so the bar shows only the server's currentLevelExpended.
        expended = 0;

        instance = newInstance;

        UpdateContents();

        if ( Tutorial.Active )
        {
            Tutorial.Instance.CreatureEnhanced( newInstance );
        }
    }
			

    public void CreatureEnhanceFailed()
    {
        expended = 0;

        UpdateContents();
    }

    // ========================================================================
    // Unity events
    // ========================================================================

    void OnEnable()
    {
        // The drag target starts from the scenery's current rotation rather than zero, so enabling
        // causes no swing.
        sceneryAngle = scenery.transform.localEulerAngles;

        UpdateContents();

        if (sound != null)
        {
            sound.volume = 0;
        }

        // fx is activated with emission off and the sound target at 0, so the effects stay idle
        // until a hold starts.
        EnableFXEmission(false);

        explosion.GetComponent<ParticleSystem>().Stop();
    }

    void UpdateContents()
    {
        if (instance != null)
        {
            nameLabel.text = instance.Creature.name;

            // MAX is shown only when the level is at its limit and no next price remains.
            // Otherwise the costs and the premium button stay available.
            if (instance.level == instance.levelLimit && instance.nextLevelPrice == 0)
            {
                levelLabel.text = string.Format("Level {0:n0}", instance.level);
				nextLevelCostLabel.text = " <color=#FF0000>MAX</color>";
				maxLevelCostLabel.text = "Reached";

				premiumButton.interactable = false;
            }
            else
            {
				levelLabel.text = string.Format("Level {0:n0}/{1:n0}", instance.level, instance.levelLimit);

				// Shows spent/total for this level, with both numbers including coins already
				// banked on the server. For example, 100 banked, 400 still to pay and 150 in this
				// hold reads 250/500.
				nextLevelCostLabel.text = string.Format("{0:n0}/{1:n0}", expended + instance.currentLevelExpended,
														instance.nextLevelPrice + instance.currentLevelExpended);

				maxLevelCostLabel.text = string.Format("{0:n0}", instance.maxLevelPrice);

				premiumButton.interactable = true;
            }

            float filled = 1.0f;
            if (instance.nextLevelPrice > 0)
            {
                // Same fraction as the label: 250/500 fills half the bar, 271 of 542 units. With
                // no next price the bar stays full.
                filled = (float)(expended + instance.currentLevelExpended) / (float)(instance.nextLevelPrice + instance.currentLevelExpended);
            }

            levelMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, levelMaskFullWidth * filled);

            // A full bar stops further holding; this is also what keeps a maxed creature's
            // level-up button off.
            if (filled == 1.0f)
            {
				levelUpButton.interactable = false;
            }
            else
            {
				levelUpButton.interactable = true;
            }
        }
    }
    

    /// <summary>
    /// Keeps the fx object active and only switches emission, so particles already emitted finish
    /// instead of vanishing.
    /// </summary>
    void EnableFXEmission(bool enable)
    {
        fx.SetActive(true);

        var systems = fx.GetComponentsInChildren<ParticleSystem>();
        foreach (var system in systems)
        {
            system.enableEmission = enable;
        }

        desiredSoundVolume = enable ? 1 : 0;
    }

    void Update()
    {
        // Do the rotation
        var targetRotation = Quaternion.identity;
        targetRotation.eulerAngles = sceneryAngle;

        scenery.transform.localRotation = Quaternion.Lerp(scenery.transform.localRotation, targetRotation, 0.05f);

        // Update position to keep distance equal
        float angle = scenery.transform.localEulerAngles.y;
        if (angle > 180.0f)
            angle -= 360.0f;

        // 0 at the middle of the angle range and 1 at either limit, then raised to the fourth
        // power so the scenery stays near minSceneryDistance except close to the limits.
        var distance = Mathf.Abs(2.0f * (angle - minSceneryAngle) / (maxSceneryAngle - minSceneryAngle) - 1.0f);
        distance = Mathf.Pow(distance, 4.0f);
        
        scenery.transform.localPosition = new Vector3(0.0f, 0.0f, Mathf.Lerp(minSceneryDistance, maxSceneryDistance, distance));

        if (dragging == false)
        {
            // After a drag the target is clamped into the allowed range, which undoes any damped
            // overshoot.
            float fromAngle = sceneryAngle.y;
            if (fromAngle > 180.0f)
                fromAngle -= 360.0f;

            // Snap the angle to boundaries
            fromAngle = Mathf.Clamp(fromAngle, minSceneryAngle, maxSceneryAngle);

            sceneryAngle.y = fromAngle;
        }

        if (enhancing) 
        {    
            // This rate fills the whole level in secondsPerLevelUp, with coinsPerSecond as the
            // floor. With 100 banked, 400 to go and 3 seconds, 500/3 ≈ 167 coins per second beats
            // 100.
            float requiredTimeLimit = ((float)instance.nextLevelPrice + instance.currentLevelExpended) / secondsPerLevelUp;
            expended += Mathf.Max(requiredTimeLimit, coinsPerSecond) * Time.deltaTime;

            // Going past the price caps expended at the price and sets off the explosion.
            // Otherwise, running out of soft coins caps expended at the balance. Either way the
            // simulated release ends the hold.
            if (expended > instance.nextLevelPrice)
            {
                exploding = true;

                expended = instance.nextLevelPrice;

                SimulateLevelUp_PointerUp();
            }
            else if (expended >= (float)Player.SoftCoins)
            {
                expended = Player.SoftCoins;

                SimulateLevelUp_PointerUp();
            }

            UpdateContents();
        }

        float oldColorize = colorize;
        if (exploding) 
        {
            // colorize is 0 when idle. During an explosion it climbs 8 per second to 4, about half
            // a second from 0, and then the explosion ends itself with emission off. Holding
            // climbs to 1 in half a second, and idle time lowers it by 4 per second.
            colorize = Mathf.Min(4.0f, colorize + Time.deltaTime * 8f);

            if (colorize == 4.0f)
            {
                exploding = false;
                EnableFXEmission(false);
            }
        } 
        else if (enhancing)
        {
            colorize = Mathf.Min(1.0f, colorize + Time.deltaTime * 2f);
        }
        else
        {
            colorize = Mathf.Max(0.0f, colorize - Time.deltaTime * 4f);
        }

        fxLight.range = 0.1f + fxLightMultiplier * colorize;

        // Materials are written while colorize is nonzero and once more on the frame it reaches 0.
        // That clears the added color and then leaves the materials alone.
        if (colorize != 0.0f || oldColorize != colorize)
        {
            var colorFXVec = new Vector4(colorFX.r, colorFX.g, colorFX.b, colorFX.a);

            var components = altar.GetComponentsInChildren<MeshRenderer>();
            foreach (var comp in components)
            {
                // Skip scene
                if (comp.gameObject.name.EndsWith("_scene")) continue;

                // Skip scenery - the creatures don't get colorize effect
                if (comp.gameObject == scenery.gameObject) continue;

                var mats = comp.materials;
                foreach (var mat in mats)
                {
                    if (mat.HasProperty("_AddColor"))
                    {
                        // Only materials that expose _AddColor receive the color, scaled by
                        // colorize, so at 4 it is four times colorFX.
                        mat.SetVector("_AddColor", colorize * colorFXVec);
                    }
                }
            }
        }

        // Fade sound in and out
        if (sound != null)
        {
            // Each frame moves the volume 10% of the way to the target, so the fade speed follows
            // the frame rate.
            sound.volume = Mathf.Lerp(sound.volume, desiredSoundVolume, 0.1f);
        }
    }


    // Scenery dragging =======================================================================

    private float DragCurve(float t)
    {
        // Same damping as the engrave screen. An overshoot x maps to 0.15·(x/0.15)/(1 + x/0.15),
        // so 0.15 becomes 0.075 and the result never reaches 0.15.
        float magic = 0.15f;     // This defines the tip of the magic curve

        t /= magic;
        t = 1.0f - 1.0f / (1.0f + t);
        t *= magic;

        return t;
    }

    public void OnBeginDrag(BaseEventData e)
    {
        dragFrom = ((PointerEventData)e).position;

        // Folded into -180..180 so it matches the signed min/max angles.
        dragFromAngle = scenery.transform.localEulerAngles.y;
        if (dragFromAngle > 180.0f)
            dragFromAngle -= 360.0f;

        dragging = true;
    }

    public void OnDrag(BaseEventData e)
    {
        if (dragging == true)
        {
            float deltaX = ((PointerEventData)e).position.x - dragFrom.x;

            var target = scenery.transform.localEulerAngles;
            // Fraction of the allowed range. Values outside 0..1 are damped by DragCurve, so the
            // scenery resists at the limits instead of stopping.
            float t = (dragFromAngle + deltaX * sceneryDragSpeed - minSceneryAngle) / (maxSceneryAngle - minSceneryAngle);
            if (t < 0)
            {
                t = -DragCurve(-t);
            }
            if (t > 1)
            {
                t = 1 + DragCurve(t-1);
            }

            target.y = minSceneryAngle + (maxSceneryAngle - minSceneryAngle) * t;
            // Kept in 0..360 form; Update folds it back before clamping.
            if (target.y < 0)
                target.y += 360;

            sceneryAngle = target;
        }
    }

    public void OnEndDrag(BaseEventData e)
    {
        dragging = false;
    }
}
