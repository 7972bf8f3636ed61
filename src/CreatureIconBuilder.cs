/*
 * Fills a creature icon's UI hierarchy from a creature's data. One scene component holds the
 * frame, subframe, rarity and gem sprites as inspector fields, and static lookups map a type or
 * rarity to one of those sprites. Every public Update overload funnels into one private Update,
 * which finds child objects by name under the given root. A null creature resets the icon to its
 * empty look. Otherwise it sets the frame, subframe, creature image, evolution gems, health bar
 * and rarity badge. The static members read the shared instance directly, so a component must have
 * been constructed before any of them runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreatureIconBuilder : MonoBehaviour
{
	private static CreatureIconBuilder sharedInstance;

	/// <summary>
	/// The instance is recorded in the constructor, so the most recently constructed component
	/// becomes the shared one.
	/// </summary>
	public CreatureIconBuilder()
	{
		sharedInstance = this;
	}

	public static CreatureIconBuilder Instance
	{
		get
		{
			// This only logs when the instance is missing; it still returns null.
			if(sharedInstance == null)
				Debug.LogError("Attempt to access non-existing instance of CreatureIconBuilder");
			return(sharedInstance);
		}
	}
 
	public Sprite spriteFrameFire;
	public Sprite spriteFrameWater;
	public Sprite spriteFrameEarth;
	public Sprite spriteFrameAir;
	public Sprite spriteFrameDarkness;

	public Sprite spriteFrameEmpty;
	public Sprite spriteFrameEmptySemiBoss;

	public Sprite spriteSubframeFire;
	public Sprite spriteSubframeWater;
	public Sprite spriteSubframeEarth;
	public Sprite spriteSubframeAir;
	public Sprite spriteSubframeDarkness;

	public Sprite spriteRarityC;
	public Sprite spriteRarityUC;
	public Sprite spriteRarityR;
	public Sprite spriteRarityL;
	public Sprite spriteRaritySL;

	public Sprite spriteGemFire;
	public Sprite spriteGemWater;
	public Sprite spriteGemEarth;
	public Sprite spriteGemAir;
	public Sprite spriteGemDarkness;

	public static Sprite SpriteFrame(Creature.Type type)
	{
		switch(type)
		{
		case Creature.Type.FIRE:		return(sharedInstance.spriteFrameFire);
		case Creature.Type.WATER:		return(sharedInstance.spriteFrameWater);
		case Creature.Type.EARTH:		return(sharedInstance.spriteFrameEarth);
		case Creature.Type.AIR:			return(sharedInstance.spriteFrameAir);
		case Creature.Type.DARKNESS:	return(sharedInstance.spriteFrameDarkness);
		// Covers NONE and any other value. It logs an error, then falls back to the empty frame.
		default:
			Debug.LogError("Creature assigned NONE as primary type");
			return(sharedInstance.spriteFrameEmpty);
		}
	}

	public static Sprite SpriteSubframe(Creature.Type type)
	{
		switch(type)
		{
		case Creature.Type.FIRE:		return(sharedInstance.spriteSubframeFire);
		case Creature.Type.WATER:		return(sharedInstance.spriteSubframeWater);
		case Creature.Type.EARTH:		return(sharedInstance.spriteSubframeEarth);
		case Creature.Type.AIR:			return(sharedInstance.spriteSubframeAir);
		case Creature.Type.DARKNESS:	return(sharedInstance.spriteSubframeDarkness);
		// Unlike SpriteFrame, a NONE type gives the empty frame quietly, without logging.
		case Creature.Type.NONE:		return(sharedInstance.spriteFrameEmpty);

		default:
			return(sharedInstance.spriteFrameEmpty);
		}
	}

	public static Sprite SpriteRarity(Creature.Rarity rarity)
	{
		switch(rarity)
		{
		case Creature.Rarity.COMMON:		return(sharedInstance.spriteRarityC);
		case Creature.Rarity.UNCOMMON:		return(sharedInstance.spriteRarityUC);
		case Creature.Rarity.RARE:			return(sharedInstance.spriteRarityR);
		case Creature.Rarity.LEGENDARY:		return(sharedInstance.spriteRarityL);
		case Creature.Rarity.SLEGENDARY:	return(sharedInstance.spriteRaritySL);
		// Any unlisted rarity shows the SLEGENDARY badge.
		default:
			return(sharedInstance.spriteRaritySL);
		}
	}

	public static Sprite SpriteGem(Creature.Type firstType, Creature.Type secondType)
	{
		// The gem follows the second type when there is one, else the first: FIRE/WATER gives the
		// water gem, and FIRE/NONE gives the fire gem. Unknown types fall back to the darkness
		// gem.
		Creature.Type type = (secondType == Creature.Type.NONE)? firstType: secondType;
		switch(type)
		{
		case Creature.Type.FIRE:		return(sharedInstance.spriteGemFire);
		case Creature.Type.WATER:		return(sharedInstance.spriteGemWater);
		case Creature.Type.EARTH:		return(sharedInstance.spriteGemEarth);
		case Creature.Type.AIR:			return(sharedInstance.spriteGemAir);
		case Creature.Type.DARKNESS:	return(sharedInstance.spriteGemDarkness);

		default:
		return(sharedInstance.spriteGemDarkness);
		}
	}

	public static void Update(GameObject root, Creature creature)
	{
		Update(root, creature, null);
	}

	public static void UpdateAsEmpty(GameObject root)
	{
		Update(root, null, null);
	}

	/// <summary>
	/// A null instance shows the empty icon. Otherwise the creature is taken from the instance, so
	/// evolution gems and the health bar can be filled.
	/// </summary>
	public static void Update(GameObject root, CreatureInstance instance)
	{
		if(instance == null)
			Update(root, null, null);
		else
			Update(root, instance.Creature, instance);
	}

	public static void Update(GameObject root)
	{
		Update(root, null, null);
	}

	private static void Update(GameObject root, Creature creature, CreatureInstance instance)
	{
		// These four children must exist under root, because GetComponent is called on the Find
		// result with no null check. "Health Bar" is optional.
		Image 	iconImage 	= root.transform.Find("Creature").GetComponent<Image>();
		Image 	frameImage 	= root.transform.Find("Frame").GetComponent<Image>();
		Image 	subimage 	= root.transform.Find("Subframe").GetComponent<Image>();
		Image 	rarityImage 	= root.transform.Find("Rarity").GetComponent<Image>();
		Transform 	healthbar	= root.transform.Find("Health Bar");

		if(creature == null)
		{
			frameImage.sprite				= sharedInstance.spriteFrameEmpty;
			// The creature image uses the "empty" sprite from the "zomons/pack-0" bundle, not the
			// frame's empty sprite.
			iconImage.sprite 				= AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "empty");
			rarityImage.gameObject.SetActive(false);

			// The "Dead" child is only looked up when a health bar exists, so icons without a
			// health bar need no "Dead" child.
			if(healthbar != null)
			{
				healthbar.gameObject.SetActive(false);
				Transform deadImage = root.transform.Find("Dead");
				deadImage.gameObject.SetActive(false);
			}

			Transform paper = root.transform.Find("Paper");
			Transform label = root.transform.Find("Label");
			if(paper != null) paper.gameObject.SetActive(false);
			if(label != null) label.gameObject.SetActive(false);

			if(subimage != null)
				subimage.gameObject.SetActive(false);

			// Reset enhanced icons
			for(int i = 0; i < 5; ++i)
			{
				// Gems are named "Enhance Gem 1" to "Enhance Gem 5"; any that are missing are
				// skipped.
				Transform gem = root.transform.Find("Enhance Gem "+(i+1));
				if(!gem)
					continue;

				GameObject go = gem.gameObject;
				if(go.activeSelf)
					go.SetActive(false);
			}
		}
		else
		{
			frameImage.sprite	 			= SpriteFrame(creature.firstType);

			// The subframe is shown only for creatures with a second type.
			if(creature.secondType != Creature.Type.NONE)
			{
				if(!subimage.gameObject.activeSelf)
					subimage.gameObject.SetActive(true);
				
				subimage.sprite 			= SpriteSubframe(creature.secondType);
			}
			else if(subimage.gameObject.activeSelf)
				subimage.gameObject.SetActive(false);

			if(string.IsNullOrEmpty(creature.icon))
			{
				iconImage.sprite = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "empty");
			}
			else
			{
				iconImage.sprite = AssetManager.GetAssetFromBundle<Sprite>(creature.bundle, creature.icon);
				// A failed bundle lookup logs the icon and creature name, then shows the empty
				// sprite.
				if(iconImage.sprite == null)
				{
					Debug.LogError("Creature icon icons/"+creature.icon+" ("+creature.name+") not found");
					iconImage.sprite = AssetManager.GetAssetFromBundle<Sprite>("zomons/pack-0", "empty");
				}
			}

			// Reset and enhanced icons
			float evolStartX = -((creature.maxEvolve-1) * 55f)/2f;
			// evolStartX centres the gems 55 units apart around 0. For maxEvolve 3 it starts at
			// -55, so the gems sit at -55, 0 and 55.
			int i = 0;
			// The loop stops early at the first missing gem, except for the fifth, so at most five
			// gems are placed.
			while(i < creature.maxEvolve)
			{
				RectTransform gem = root.transform.Find("Enhance Gem "+(i+1)) as RectTransform;
				if(!gem)
				{
					// If "Enhance Gem 5" is missing, "Enhance Gem 4" is cloned under the same
					// parent and renamed, so a root with four gems can still show five. If the
					// fourth is also missing, the loop ends.
					if(i == 4)
					{
						gem = root.transform.Find("Enhance Gem "+i) as RectTransform;
						if(gem != null)
						{
							GameObject clone = (GameObject)Instantiate(gem.gameObject);
							clone.transform.SetParent(gem.parent, false);
							clone.name = "Enhance Gem "+(i+1);
							gem = clone.transform as RectTransform;
						}
						else break;
					}
					else break;
				}

				// Only x is changed; the gem keeps its own y.
				gem.anchoredPosition = new Vector2(evolStartX, gem.anchoredPosition.y);

				GameObject go = gem.gameObject;

				if(!go.activeSelf)
					go.SetActive(true);

				Image im = gem.GetComponent<Image>();
				im.sprite = SpriteGem(creature.firstType, creature.secondType);

				// The gem's first child marks a reached evolution step. It is lit for indexes
				// below instance.evolution, so evolution 2 lights gems 1 and 2. Without an
				// instance, none are lit.
				go = gem.GetChild(0).gameObject;
                if (instance != null && instance.evolution > i)
				{
					if(!go.activeSelf)
						go.SetActive(true);
				}
				else if(go.activeSelf)
					go.SetActive(false);

				evolStartX += 55;
				++i;
			}

			// i continues from where the loop stopped, so gems beyond maxEvolve, or beyond a
			// break, are hidden.
			for(; i < 5; ++i)
			{
				Transform gem = root.transform.Find("Enhance Gem "+(i+1));
				if(!gem)
					continue;

				GameObject go = gem.gameObject;
				if(go.activeSelf)
					go.SetActive(false);
			}

			if(healthbar != null)
			{
				Transform deadImage = root.transform.Find("Dead");

				// The bar shows only when currentHealth is at least 0 and max health is positive.
				// The positive check also keeps the division below from dividing by zero.
				if(instance != null && instance.currentHealth > -1 && instance.health > 0)
				{
					RectTransform healthbarRt = healthbar.gameObject.GetComponent<RectTransform>();
					RectTransform healthbarMaskRt = healthbar.Find("Health Bar Mask").gameObject.GetComponent<RectTransform>();
					// Mask width is the health fraction times the full bar width; for example, 30
					// of 120 health on a 200-wide bar gives 50.
					healthbarMaskRt.sizeDelta = new Vector2((float)instance.currentHealth/(float)instance.health*healthbarRt.sizeDelta.x, healthbarMaskRt.sizeDelta.y);
					
					healthbar.gameObject.SetActive(true);
					// The dead marker shows exactly when current health is 0.
					deadImage.gameObject.SetActive(instance.currentHealth == 0);
				}
				else
				{
					healthbar.gameObject.SetActive(false);
					deadImage.gameObject.SetActive(false);
				}
			}

			rarityImage.sprite				= SpriteRarity(creature.rarity);
			
			if(!rarityImage.gameObject.activeSelf)
				rarityImage.gameObject.SetActive(true);
		}
	}
}
