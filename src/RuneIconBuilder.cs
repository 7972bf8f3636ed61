/*
 * Fills a rune icon by finding named children under a root and assigning sprites and text. The
 * sprites are chosen per Rune.Type from fields on the most recently constructed instance. "Count
 * Frame", "Frame", "Background" and "Label" are optional, but "Rune" must exist. A null rune gives
 * empty frame and background sprites, a blank label, no count and a hidden rune image. Every
 * overload other than the three-argument Update passes a count of 0.
 */
using UnityEngine;
using UnityEngine.UI;

public class RuneIconBuilder : MonoBehaviour {
	/// <summary>
	/// Assigned in the constructor; static lookups fail with a NullReferenceException if no
	/// instance exists yet.
	/// </summary>
	private static RuneIconBuilder sharedInstance;

	public Sprite spriteFrameFire;
	public Sprite spriteFrameWater;
	public Sprite spriteFrameEarth;
	public Sprite spriteFrameAir;
	public Sprite spriteFrameDarkness;
	public Sprite spriteFrameEmpty;

	public Sprite spriteBackgroundFire;
	public Sprite spriteBackgroundWater;
	public Sprite spriteBackgroundEarth;
	public Sprite spriteBackgroundAir;
	public Sprite spriteBackgroundDarkness;
	public Sprite spriteBackgroundEmpty;

	public Sprite spriteCountFrameFire;
	public Sprite spriteCountFrameWater;
	public Sprite spriteCountFrameEarth;
	public Sprite spriteCountFrameAir;
	public Sprite spriteCountFrameDarkness;

	public RuneIconBuilder() {
		sharedInstance = this;
	}

	/// <summary>
	/// Types other than the five elements get the empty frame.
	/// </summary>
	public static Sprite GetSpriteFrame(Rune.Type type) {
		switch (type) {
		case Rune.Type.FIRE:
			return sharedInstance.spriteFrameFire;
		case Rune.Type.WATER:
			return sharedInstance.spriteFrameWater;
		case Rune.Type.EARTH:
			return sharedInstance.spriteFrameEarth;
		case Rune.Type.AIR:
			return sharedInstance.spriteFrameAir;
		case Rune.Type.DARKNESS:
			return sharedInstance.spriteFrameDarkness;
		}
		return sharedInstance.spriteFrameEmpty;
	}

	public static Sprite GetSpriteBackground(Rune.Type type) {
		switch (type) {
		case Rune.Type.FIRE:
			return sharedInstance.spriteBackgroundFire;
		case Rune.Type.WATER:
			return sharedInstance.spriteBackgroundWater;
		case Rune.Type.EARTH:
			return sharedInstance.spriteBackgroundEarth;
		case Rune.Type.AIR:
			return sharedInstance.spriteBackgroundAir;
		case Rune.Type.DARKNESS:
			return sharedInstance.spriteBackgroundDarkness;
		}
		return sharedInstance.spriteBackgroundEmpty;
	}

	/// <summary>
	/// No empty count frame exists, so any other type falls back to the fire count frame.
	/// </summary>
	public static Sprite GetSpriteCountFrame(Rune.Type type) {
		switch (type) {
		case Rune.Type.FIRE:
			return sharedInstance.spriteCountFrameFire;
		case Rune.Type.WATER:
			return sharedInstance.spriteCountFrameWater;
		case Rune.Type.EARTH:
			return sharedInstance.spriteCountFrameEarth;
		case Rune.Type.AIR:
			return sharedInstance.spriteCountFrameAir;
		case Rune.Type.DARKNESS:
			return sharedInstance.spriteCountFrameDarkness;
		}
		return sharedInstance.spriteCountFrameFire;
	}

	public static void Update(GameObject root, Rune rune) {
		Update(root, rune, 0);
	}

	public static void UpdateWithNoCount(GameObject root, Rune rune) {
		Update(root, rune, 0);
	}

	/// <summary>
	/// An engrave slot shows the rune engraved there, or stays empty (rune null).
	/// </summary>
	public static void UpdateEngraveSlot(GameObject slot, RuneInstance rune) {
		// A slot with no engraved rune passes null, which renders the empty state.
		Update(slot, rune != null ? rune.rune : null, 0);
	}

	public static void Update(GameObject root, Rune rune, int count) {
		// Count frame and numbers are optional.
		if (root.transform.Find("Count Frame") != null) {
			var countText = root.transform.Find("Count").GetComponent<Text>();
			var countFrame = root.transform.Find("Count Frame").GetComponent<Image>();
			// The count shows only for a real rune with a positive count. For example, 3 gives
			// "x3" on that element's count frame, while 0 clears the text and hides the frame.
			if (rune != null && count > 0) {
				countText.text = string.Format("x{0:n0}", count);
				countFrame.sprite = GetSpriteCountFrame(rune.type);
				countFrame.enabled = true;
			} else {
				countText.text = string.Empty;
				countFrame.enabled = false;
			}
		}

		if (root.transform.Find("Frame") != null) {
			var frame = root.transform.Find("Frame").GetComponent<Image>();
			frame.sprite = rune != null ? GetSpriteFrame(rune.type) : sharedInstance.spriteFrameEmpty;
		}

		if (root.transform.Find("Background") != null) {
			var background = root.transform.Find("Background").GetComponent<Image>();
			background.sprite = rune != null ? GetSpriteBackground(rune.type) : sharedInstance.spriteBackgroundEmpty;
		}

		if (root.transform.Find("Label") != null) {
			var labelText = root.transform.Find("Label").GetComponent<Text>();
			labelText.text = rune != null ? rune.name : string.Empty;
		}

		// The rune image is required here and hidden rather than cleared when there is no rune.
		var runeImage = root.transform.Find("Rune").GetComponent<Image>();
		runeImage.enabled = rune != null;
		if (rune != null) {
			// An empty icon leaves the image's previous sprite in place. A name missing from the
			// "runes" library assigns null; both cases log an error.
			if (!string.IsNullOrEmpty(rune.icon)) {
				Sprite sprite = SpriteLibrary.GetSprite("runes", rune.icon);
				runeImage.sprite = sprite;
				if (sprite == null) {
					Debug.LogError("Rune sprite " + rune.icon + " not found!");
				}
			} else {
				Debug.LogError("Rune " + rune.id + " has no icon!");
			}
		}
	}
}
