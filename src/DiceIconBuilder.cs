/*
 * Fills a UI icon hierarchy from a Dice by finding named children and setting their text and
 * sprites. The sprites are fields on an instance whose constructor stores itself in a static
 * field, and every static member reads that field, so an instance must exist before any call. The
 * three short Update overloads all forward to the four-argument one. There, a null die shows the
 * empty frame, the "empty" sprite, a blank label and hidden rarity, and a count of zero or less
 * hides the count.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class DiceIconBuilder : MonoBehaviour {
	private static DiceIconBuilder sharedInstance;

	public Sprite spriteFrameFire;
	public Sprite spriteFrameWater;
	public Sprite spriteFrameEarth;
	public Sprite spriteFrameAir;
	public Sprite spriteFrameDarkness;
	public Sprite spriteFrameEmpty;

	public Sprite spriteGemFire;
	public Sprite spriteGemWater;
	public Sprite spriteGemEarth;
	public Sprite spriteGemAir;
	public Sprite spriteGemDarkness;
	public Sprite spriteGemMiss;

	public Sprite spriteRarityC;
	public Sprite spriteRarityUC;
	public Sprite spriteRarityR;
	public Sprite spriteRarityL;

	public Sprite spriteCountFrameFire;
	public Sprite spriteCountFrameWater;
	public Sprite spriteCountFrameEarth;
	public Sprite spriteCountFrameAir;
	public Sprite spriteCountFrameDarkness;

	public DiceIconBuilder() {
		sharedInstance = this;
	}

	public static Sprite GetSpriteFrame(Dice.Type type) {
		switch (type) {
		case Dice.Type.FIRE:
			return sharedInstance.spriteFrameFire;
		case Dice.Type.WATER:
			return sharedInstance.spriteFrameWater;
		case Dice.Type.EARTH:
			return sharedInstance.spriteFrameEarth;
		case Dice.Type.AIR:
			return sharedInstance.spriteFrameAir;
		case Dice.Type.DARKNESS:
			return sharedInstance.spriteFrameDarkness;
		}
		return sharedInstance.spriteFrameEmpty;
	}

	/// <summary>
	/// A type with no count frame of its own, such as a miss, falls back to the fire frame.
	/// </summary>
	public static Sprite GetSpriteCountFrame(Dice.Type type) {
		switch (type) {
		case Dice.Type.FIRE:
			return sharedInstance.spriteCountFrameFire;
		case Dice.Type.WATER:
			return sharedInstance.spriteCountFrameWater;
		case Dice.Type.EARTH:
			return sharedInstance.spriteCountFrameEarth;
		case Dice.Type.AIR:
			return sharedInstance.spriteCountFrameAir;
		case Dice.Type.DARKNESS:
			return sharedInstance.spriteCountFrameDarkness;
		}
		return sharedInstance.spriteCountFrameFire;
	}

	/// <summary>
	/// Rarity 0 to 3 picks the four rarity sprites in field order; any other value gets the first
	/// one.
	/// </summary>
	public static Sprite GetSpriteRarity(int rarity) {
		switch (rarity) {
		case 0: return sharedInstance.spriteRarityC;
		case 1: return sharedInstance.spriteRarityUC;
		case 2: return sharedInstance.spriteRarityR;
		case 3: return sharedInstance.spriteRarityL;
		}
		return sharedInstance.spriteRarityC;
	}

	public static void Update(GameObject root, Dice dice) {
		Update(root, dice, 0);
	}

	public static void Update(GameObject root, DiceInstance instance) {
		Update(root, instance.dice, instance.count);
	}

	public static void Update(GameObject root) {
		Update(root, null, 0);
	}

	public static void Update(GameObject root, Dice dice, int count) {
		// The count pair is updated only when a "Count Frame" child exists; a positive count reads
		// dice.type, so it needs a die.
		if (root.transform.Find("Count Frame") != null) {
			var countText = root.transform.Find("Count").GetComponent<Text>();
			var countFrame = root.transform.Find("Count Frame").GetComponent<Image>();
			if (count > 0) {
				countText.text = count.ToString();
				countFrame.sprite = GetSpriteCountFrame(dice.type);
				countFrame.enabled = true;
			} else {
				countText.text = string.Empty;
				countFrame.enabled = false;
			}
		}

		var frame = root.transform.Find("Frame").GetComponent<Image>();
		frame.sprite = dice != null ? GetSpriteFrame(dice.type) : sharedInstance.spriteFrameEmpty;

		// The die image sits on the "Dice" child, or on "Item" in layouts without one.
		Transform diceComponentsParent = root.transform.Find("Dice");
		if (diceComponentsParent == null) {
			diceComponentsParent = root.transform.Find("Item");
		}
		var diceImage = diceComponentsParent.GetComponent<Image>();
		// A die with no icon name logs an error and keeps the previous sprite; a sprite that fails
		// to load is still assigned, as null, and logged.
		if (dice == null || !string.IsNullOrEmpty(dice.icon)) {
			Sprite sprite = Resources.Load<Sprite>("dice/" + (dice != null ? dice.icon : "empty"));
			diceImage.sprite = sprite;
			if (sprite == null) {
				Debug.LogError("Dice sprite " + (dice != null ? dice.icon : "empty") + " not found!");
			}
		} else {
			Debug.LogError("Dice " + dice.code + " has no icon!");
		}

		if (root.transform.Find("Label")) {
			var labelText = root.transform.Find("Label").GetComponent<Text>();
			labelText.text = dice != null ? dice.name : string.Empty;
		}

		if (root.transform.Find("Rarity")) {
			var rarityImage = root.transform.Find("Rarity").GetComponent<Image>();
			rarityImage.gameObject.SetActive(dice != null);
			if (dice != null) {
				rarityImage.sprite = GetSpriteRarity(dice.rarity);
			}
		}

		// Support for Dice prefab
		if (dice != null && root.transform.Find("Dice Icon 1") != null) {
			var icons = new List<Sprite>(6);
			for(int i = 0; i < dice.facesAir; i++) icons.Add(sharedInstance.spriteGemAir);
			for(int i = 0; i < dice.facesFire; i++) icons.Add(sharedInstance.spriteGemFire);
			for(int i = 0; i < dice.facesWater; i++) icons.Add(sharedInstance.spriteGemWater);
			for(int i = 0; i < dice.facesEarth; i++) icons.Add(sharedInstance.spriteGemEarth);
			for(int i = 0; i < dice.facesDarkness; i++) icons.Add(sharedInstance.spriteGemDarkness);
			for(int i = 0; i < dice.facesMiss; i++) icons.Add(sharedInstance.spriteGemMiss);
			for(int i = 0; i < icons.Count; i++) {
				root.transform.Find("Dice Icon " + (i + 1)).GetComponent<Image>().sprite = icons[i];
			}
		}
	}
}
