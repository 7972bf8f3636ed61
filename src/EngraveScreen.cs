/*
 * Shows which runes are engraved on one creature instance and lets the player turn the surrounding
 * scenery by dragging sideways. Each refresh rebuilds the four engrave slots and the per-slot
 * particle runes from the player's rune inventory. A refresh runs when the instance is set while
 * the object is active, on enable, and after an engrave result arrives. The drag handlers only
 * compute a target angle into sceneryAngle. Update eases the real rotation toward that angle each
 * frame, moves the scenery along z by how far it is from the middle of the angle range, and clamps
 * the target back into range once the drag ends.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class EngraveScreen : MonoBehaviour
{
    // ========================================================================
    // Public inspector params
    // ========================================================================

    public GameObject		altar;
    public GameObject		scenery;
    /// <summary>
    /// Particle objects for engraved runes. Entry i is shown for the rune engraved in slot i+1, and
    /// slots beyond the list's length get no effect.
    /// </summary>
    public List<GameObject> runes;

    [Header("Dragging parameters")]
    public float			sceneryDragSpeed	 = 0.01f;
    /// <summary>
    /// The angles are in degrees and are compared after the y euler angle is folded into -180..180.
    /// The distance pair is the local z offset used at the middle (min) and at the ends (max) of
    /// that range.
    /// </summary>
    public float            maxSceneryDistance   = 1.0f;
    public float            minSceneryDistance;
    public float            minSceneryAngle;
    public float            maxSceneryAngle;

    // ========================================================================
    // Local variables
    // ========================================================================

    CreatureInstance            instance;
    /// <summary>
    /// Slot numbers, starting at 1, found engraved on the current instance; the list is rebuilt on
    /// every UpdateContents.
    /// </summary>
    List<int>                   engravedRuneSlots;

    /// <summary>
    /// Particle start colors, picked by casting a rune's type to int and using the result as the
    /// index.
    /// </summary>
    Color[]                     runeColors     = new Color[] { new Color( 0.1254902f, 0.3254902f, 0.4f ),
                                                               new Color( 0.4117647f, 0.7882353f, 0.84313726f ),
                                                               new Color( 0.972549f, 0.2901961f, 0.15686275f ),
                                                               new Color( 0.54901963f, 0.75686276f, 0.2f ),
                                                               new Color( 0.44313726f, 0.38039216f, 0.57254905f ) };

    /// <summary>
    /// dragFromAngle holds the drag start and sceneryAngle the target rotation. Update, not the
    /// drag handlers, moves the scenery toward sceneryAngle.
    /// </summary>
    bool                        dragging;
    Vector2						dragFrom;
    float                       dragFromAngle;
    Vector3                     sceneryAngle;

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
				
            // When the object is inactive, the refresh is left to OnEnable, which calls
            // UpdateContents anyway.
            if ( gameObject.activeSelf )
            {
                UpdateContents();
            }
        }
    }

    public void CreatureEngraved(CreatureInstance newInstance)
    {
        // The popup receives the old instance before the field is replaced, so it can compare old
        // and new values; swapping these steps would pass the new instance twice.
        if (GetComponent<StatsIncrementPopup>() != null) 
        {
            GetComponent<StatsIncrementPopup>().ShowIncrements(instance, newInstance);
        }

        instance = newInstance;

        UpdateContents();

        Zomon.AudioPlayer.PlayFX("Engrave");
    }
		
    public void CreatureEngraveFailed()
    {
        Zomon.Popup.ShowErrorDialog("Engrave Failed", "Sorry, this operation failed. Please try again later.");
			
        // Refreshing after a failure redraws the slots from the inventory as it is now.
        UpdateContents();
    }
		

    public void SelectRuneSlot(int slot)
    {
        Zomon.Instance.ShowEngraveRuneInventoryForTarget(slot);
    }

    // ========================================================================
    // Unity events
    // ========================================================================

    void OnEnable()
    {
        // Each enable starts the target rotation at zero degrees, so Update eases the scenery back
        // from wherever it was left.
        sceneryAngle = Vector3.zero;
        UpdateContents();
    }
		

    void UpdateContents()
    {
        // Reset visibility of all runes
        foreach (var rune in runes) 
        {
            rune.SetActive(false);
        }

        // Update object visibility to match currently engraved runes
        if (instance != null)
        {
            // First clear all engrave slots
            for (int index = 1; index <= 4; index++)
            {
                var engraveSlot = "Bottom/Engrave Slot " + index;

                // Passing null blanks all four slots before the inventory pass fills the engraved
                // ones. Slots are found by path, so the hierarchy must contain Bottom/Engrave Slot
                // 1 to 4.
                RuneIconBuilder.UpdateEngraveSlot(transform.Find(engraveSlot).gameObject, null);
            }

            engravedRuneSlots = new List<int>();

            // Now find the runes that are engraved on this instance and update the engrave slots accordingly
            foreach (var rune in Player.RuneInventory.Values)
            {
                // A rune counts only if it names this instance and a nonzero slot. The extra zero
                // check keeps runes that belong to no instance from matching an instance whose id
                // is 0.
                if (rune.zomonInstanceId != 0 && rune.zomonInstanceId == instance.id && rune.zomonSlot != 0)
                {
                    var engraveSlot = "Bottom/Engrave Slot " + rune.zomonSlot;

                    RuneIconBuilder.UpdateEngraveSlot(transform.Find(engraveSlot).gameObject, rune);

                    engravedRuneSlots.Add(rune.zomonSlot);

                    // Slot numbers start at 1 while the runes list starts at 0, so slot 3 lights
                    // runes[2].
                    var listIndex = rune.zomonSlot - 1;
                    if (runes.Count > listIndex)
                    {
                        runes[listIndex].SetActive(true);
                        runes[listIndex].GetComponent<ParticleSystem>().startColor = runeColors[(int)rune.rune.type];

                        // Child systems get the same color, inactive ones included because of the
                        // true argument.
                        var components = runes[listIndex].GetComponentsInChildren<ParticleSystem>(true);
                        foreach( var comp in components)
                        {
                            comp.startColor = runeColors[(int)rune.rune.type];
                        }

                        runes[listIndex].transform.Find("Canvas/Rune").GetComponent<Image>().sprite = SpriteLibrary.GetSprite("runes", rune.rune.icon);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Soft limit for dragging past the range. An overshoot t &gt;= 0 maps to magic * x/(1+x) with
    /// x = t/magic. For t = 0.15, x = 1 and the result is 0.075; a very large overshoot approaches
    /// 0.15 of the range but never reaches it.
    /// </summary>
    private float DragCurve(float t)
    {
        float magic = 0.15f;     // This defines the tip of the magic curve

        t /= magic;
        t = 1.0f - 1.0f / (1.0f + t);
        t *= magic;

        return t;
    }

    public void OnBeginDrag(BaseEventData e)
    {
        dragFrom = ((PointerEventData)e).position;

        // Euler y comes back in 0..360, so values above 180 are shifted down to make the start
        // angle comparable with the signed min/max angles.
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
            // t is the would-be angle as a fraction of the allowed range, with 0 and 1 at the
            // limits. With min -30, max 30 and t = 1.15, the overshoot is damped to 1.075, giving
            // a target of 34.5 degrees.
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
            // Negative results are stored in 0..360 form like localEulerAngles; Update folds them
            // back before clamping.
            if (target.y < 0)
                target.y += 360;

            sceneryAngle = target;
        }
    }

    public void OnEndDrag(BaseEventData e)
    {
        dragging = false;
    }

    void Update()
    {
        // Do the rotation
        var targetRotation = Quaternion.identity;
        targetRotation.eulerAngles = sceneryAngle;

        // Each frame covers 5% of the remaining way, so the easing speed follows the frame rate.
        scenery.transform.localRotation = Quaternion.Lerp(scenery.transform.localRotation, targetRotation, 0.05f);

        // Update position to keep distance equal
        float angle = scenery.transform.localEulerAngles.y;
        if (angle > 180.0f)
            angle -= 360.0f;

        // distance is 0 at the middle of the angle range and 1 at either limit. Raising it to the
        // fourth power keeps the scenery near minSceneryDistance until it is close to a limit.
        // With -30..30 and an angle of 15, 0.5 becomes 0.0625.
        var distance = Mathf.Abs(2.0f * (angle - minSceneryAngle) / (maxSceneryAngle - minSceneryAngle) - 1.0f);
        distance = Mathf.Pow(distance, 4.0f);

        scenery.transform.localPosition = new Vector3(0.0f, 0.0f, Mathf.Lerp(minSceneryDistance, maxSceneryDistance, distance));

        if (dragging == false)
        {
            // Once the drag is released, an overshooting target is pulled back to the nearest
            // limit, and the rotation lerp then eases the scenery there.
            float fromAngle = sceneryAngle.y;
            if (fromAngle > 180.0f)
                fromAngle -= 360.0f;

            // Snap the angle to boundaries
            fromAngle = Mathf.Clamp(fromAngle, minSceneryAngle, maxSceneryAngle);

            sceneryAngle.y = fromAngle;
        }
    }
}
