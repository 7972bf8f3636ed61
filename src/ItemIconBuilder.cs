/*
 * Fills an item icon widget, a GameObject whose named children (Frame, Background, Label, Item,
 * and optionally Count and Count Frame) are UI images and texts, from an item's type, icon and
 * count. The sprites live on one scene instance, which stores itself in a static field when
 * constructed; the static lookups and every Update overload read that field, so the instance must
 * exist before any call. The Update overloads all end in the three-argument form: a bare item
 * means count 0, an ItemInstance supplies its item and count, no item means the empty icon, and a
 * Prize is first resolved to an Item.
 */
using UnityEngine;

public class ItemIconBuilder : MonoBehaviour {

    /// <summary>
    /// Set by the constructor, so the last instance built wins; every static method dereferences
    /// it.
    /// </summary>
    private static ItemIconBuilder sharedInstance;

    /// <summary>
    /// Background sprites chosen per element group by GetSpriteBackground; Basic is also the
    /// fallback for unlisted types and for no item.
    /// </summary>
    public Sprite spriteBackgroundBasic;
    public Sprite spriteBackgroundMaster;
    public Sprite spriteBackgroundFire;
    public Sprite spriteBackgroundWater;
    public Sprite spriteBackgroundEarth;
    public Sprite spriteBackgroundAir;
    public Sprite spriteBackgroundDarkness;

    /// <summary>
    /// Frame sprites used by GetSpriteFrame; Empty serves BALL_B, the M group, unlisted types and
    /// no item.
    /// </summary>
    public Sprite spriteFrameFire;
    public Sprite spriteFrameWater;
    public Sprite spriteFrameEarth;
    public Sprite spriteFrameAir;
    public Sprite spriteFrameDarkness;
    public Sprite spriteFrameEmpty;

    /// <summary>
    /// Count badge sprites; there is no empty or master variant, so Fire doubles as the default.
    /// </summary>
    public Sprite spriteCountFrameFire;
    public Sprite spriteCountFrameWater;
    public Sprite spriteCountFrameEarth;
    public Sprite spriteCountFrameAir;
    public Sprite spriteCountFrameDarkness;

    public ItemIconBuilder() {
        sharedInstance = this;
    }

    /// <summary>
    /// Groups types by element suffix: for each element, the ball, the three potion tiers and the
    /// dust share one frame. For example POTION_SSW returns the water frame, while BALL_B and every
    /// M type get the empty frame, as does any type not listed.
    /// </summary>
    public static Sprite GetSpriteFrame(Item.Type type) {
        switch (type) {
            case Item.Type.BALL_B: return sharedInstance.spriteFrameEmpty;
            
            case Item.Type.BALL_M:
            case Item.Type.POTION_M:
            case Item.Type.POTION_SM:
            case Item.Type.POTION_SSM:
            case Item.Type.DUST_M: return sharedInstance.spriteFrameEmpty;

            case Item.Type.BALL_F:
            case Item.Type.POTION_F:
            case Item.Type.POTION_SF:
            case Item.Type.POTION_SSF:
            case Item.Type.DUST_F: return sharedInstance.spriteFrameFire;

            case Item.Type.BALL_W:
            case Item.Type.POTION_W:
            case Item.Type.POTION_SW:
            case Item.Type.POTION_SSW:
            case Item.Type.DUST_W: return sharedInstance.spriteFrameWater;

            case Item.Type.BALL_E:
            case Item.Type.POTION_E:
            case Item.Type.POTION_SE:
            case Item.Type.POTION_SSE:
            case Item.Type.DUST_E: return sharedInstance.spriteFrameEarth;

            case Item.Type.BALL_A:
            case Item.Type.POTION_A:
            case Item.Type.POTION_SA:
            case Item.Type.POTION_SSA:
            case Item.Type.DUST_A: return sharedInstance.spriteFrameAir;

            case Item.Type.BALL_D:
            case Item.Type.POTION_D:
            case Item.Type.POTION_SD:
            case Item.Type.POTION_SSD:
            case Item.Type.DUST_D: return sharedInstance.spriteFrameDarkness;
        }

        return sharedInstance.spriteFrameEmpty;
    }

    /// <summary>
    /// Same grouping as GetSpriteFrame, but BALL_B, the M group and any unlisted type fall through
    /// to the fire count frame, so only W, E, A and D types look different from it.
    /// </summary>
    public static Sprite GetSpriteCountFrame(Item.Type type) {
        switch (type) {
            case Item.Type.BALL_B: return sharedInstance.spriteCountFrameFire;
            
            case Item.Type.BALL_M:
            case Item.Type.POTION_M:
            case Item.Type.POTION_SM:
            case Item.Type.POTION_SSM:
            case Item.Type.DUST_M: return sharedInstance.spriteCountFrameFire;

            case Item.Type.BALL_F:
            case Item.Type.POTION_F:
            case Item.Type.POTION_SF:
            case Item.Type.POTION_SSF:
            case Item.Type.DUST_F: return sharedInstance.spriteCountFrameFire;

            case Item.Type.BALL_W:
            case Item.Type.POTION_W:
            case Item.Type.POTION_SW:
            case Item.Type.POTION_SSW:
            case Item.Type.DUST_W: return sharedInstance.spriteCountFrameWater;

            case Item.Type.BALL_E:
            case Item.Type.POTION_E:
            case Item.Type.POTION_SE:
            case Item.Type.POTION_SSE:
            case Item.Type.DUST_E: return sharedInstance.spriteCountFrameEarth;

            case Item.Type.BALL_A:
            case Item.Type.POTION_A:
            case Item.Type.POTION_SA:
            case Item.Type.POTION_SSA:
            case Item.Type.DUST_A: return sharedInstance.spriteCountFrameAir;

            case Item.Type.BALL_D:
            case Item.Type.POTION_D:
            case Item.Type.POTION_SD:
            case Item.Type.POTION_SSD:
            case Item.Type.DUST_D: return sharedInstance.spriteCountFrameDarkness;
        }
    
        return sharedInstance.spriteCountFrameFire;    
    }

    /// <summary>
    /// BALL_B and unlisted types get the basic background and the M group the master one; the
    /// element groups match GetSpriteFrame.
    /// </summary>
    public static Sprite GetSpriteBackground(Item.Type type) {
        switch (type) {
            case Item.Type.BALL_B: return sharedInstance.spriteBackgroundBasic;
            
            case Item.Type.BALL_M:
            case Item.Type.POTION_M:
            case Item.Type.POTION_SM:
            case Item.Type.POTION_SSM:
            case Item.Type.DUST_M: return sharedInstance.spriteBackgroundMaster;

            case Item.Type.BALL_F:
            case Item.Type.POTION_F:
            case Item.Type.POTION_SF:
            case Item.Type.POTION_SSF:
            case Item.Type.DUST_F: return sharedInstance.spriteBackgroundFire;

            case Item.Type.BALL_W:
            case Item.Type.POTION_W:
            case Item.Type.POTION_SW:
            case Item.Type.POTION_SSW:
            case Item.Type.DUST_W: return sharedInstance.spriteBackgroundWater;

            case Item.Type.BALL_E:
            case Item.Type.POTION_E:
            case Item.Type.POTION_SE:
            case Item.Type.POTION_SSE:
            case Item.Type.DUST_E: return sharedInstance.spriteBackgroundEarth;

            case Item.Type.BALL_A:
            case Item.Type.POTION_A:
            case Item.Type.POTION_SA:
            case Item.Type.POTION_SSA:
            case Item.Type.DUST_A: return sharedInstance.spriteBackgroundAir;

            case Item.Type.BALL_D:
            case Item.Type.POTION_D:
            case Item.Type.POTION_SD:
            case Item.Type.POTION_SSD:
            case Item.Type.DUST_D: return sharedInstance.spriteBackgroundDarkness;
        }
        
        return sharedInstance.spriteBackgroundBasic;
    }
    
    /// <summary>
    /// Count 0 clears and hides the count badge.
    /// </summary>
    public static void Update(GameObject root, Item item) {
        Update(root, item, 0);
    }
    
    /// <summary>
    /// instance is dereferenced directly, so it must not be null; its count drives the badge.
    /// </summary>
    public static void Update(GameObject root, ItemInstance instance) {
        Update(root, instance.item, instance.count);
    }

    public static void Update(GameObject root) {
        Update(root, null, 0);
    }

    /// <summary>
    /// Only POTION, DUST and BALL prizes map to items; the subtype is serialized with
    /// Message.Serialize and the result keys Item.byCode. Any other prize, or a null lookup result,
    /// logs an error and shows the empty icon instead.
    /// </summary>
    public static void Update(GameObject root, Prize prize) {
        Item item = null;

        switch (prize.type) {
            case Prize.Type.POTION:
            case Prize.Type.DUST:
            case Prize.Type.BALL:
                item = Item.byCode[Message.Serialize(prize.subtype)];
                if (item == null) {
                    Debug.LogError("No item " + prize.subtype + " exists, unable to show icon for prize " + prize);
                    // Falls back to the no-item look: empty frame, basic background, "???" label
                    // and the "empty" sprite.
                    Update(root);
					return;
                }
                break;
            default:
                Debug.LogError("Prize is not an item");
                Update(root);
				return;
        }
        
        Update(root, item);
    }

    /// <summary>
    /// Each child is looked up by name under root; only Frame is read without a null check, so root
    /// must contain it, while the other parts are filled only when present.
    /// </summary>
    public static void Update(GameObject root, Item item, int count) {
        // Count frame and numbers are optional.
        if (count > 99) count = 99;
        // When a Count Frame child exists, a Count text child is assumed beside it. The count was
        // capped just above, so 150 shows as 99.
        if (root.transform.Find("Count Frame") != null) {
            var countText = root.transform.Find("Count").GetComponent<UnityEngine.UI.Text>();
            var countFrame = root.transform.Find("Count Frame").GetComponent<UnityEngine.UI.Image>();
            // A positive count reads item.type for the badge sprite, so a count above zero needs a
            // non-null item.
            if (count > 0) {
                countText.text = count.ToString();
                countFrame.sprite = GetSpriteCountFrame(item.type);
                countFrame.enabled = true;
            } else {
                // Zero or negative counts clear the text and hide the badge rather than showing 0.
                countText.text = string.Empty;
                countFrame.enabled = false;
            }
        }

        var frameImage = root.transform.Find("Frame").GetComponent<UnityEngine.UI.Image>();
        frameImage.sprite = (item != null) ? GetSpriteFrame(item.type) : sharedInstance.spriteFrameEmpty;
        
        var background = root.transform.Find("Background");
        if (background != null) {
            var backgroundImage = root.transform.Find("Background").GetComponent<UnityEngine.UI.Image>();
            backgroundImage.sprite = (item != null) ? GetSpriteBackground(item.type) : sharedInstance.spriteBackgroundBasic;
        }
        
        if (root.transform.Find("Label") != null) {
            var itemLabel = root.transform.Find("Label").GetComponent<UnityEngine.UI.Text>();
            itemLabel.text = (item != null) ? item.TypeName : "???";
        }
        
        if (root.transform.Find("Item") != null) {
            var itemImage = root.transform.Find("Item").GetComponent<UnityEngine.UI.Image>();
            // A null item loads the "empty" sprite from the "items" library; an item whose icon is
            // null or empty keeps whatever sprite the Item image already had and only logs.
            if (item == null || !string.IsNullOrEmpty(item.icon)) {
                Sprite sprite = SpriteLibrary.GetSprite("items", (item != null) ? item.icon : "empty");
                itemImage.sprite = sprite;
                // A sprite that isn't found is still assigned, leaving the image without a sprite,
                // and the miss is logged.
                if (sprite == null) {
                    Debug.LogError("Item sprite " + ((item != null) ? item.icon : "empty") + " not found!");
                }
            } else {
                Debug.LogError("Item " + item.type + " has no icon!");
            }
        } else {
            // A widget without an Item child still gets its frame, background, label and count set
            // above; only the error is added.
            Debug.LogError("No slot found to put an image for " + ((item != null) ? item.type.ToString() : "empty") + "!");
        }
    }
}
