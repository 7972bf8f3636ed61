/*
 * Drives the screen where a rune is charmed by sacrificing duplicate runes of the same kind.
 * Assigning Target checks that the rune can evolve, gathers up to runesToEvolve - 1 duplicates not
 * attached to a zomon as sacrifices, picks a Mode and redraws the widgets. Charm checks soft coins
 * and the rune count, then sends an EvolveRune request. CharmSucceeded starts a timed animation,
 * and Update plays it frame by frame: each sacrifice flies inward and fades, the target glows, and
 * at the end the results popup opens, a new target is chosen and the GUI unlocks.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class CharmScreen : MonoBehaviour
{
	public float distanceToSprites = 260;
	public GameObject selectorModeWidgets;
	public GameObject availableModeWidgets;
	public GameObject missingModeWidgets;
	public Image targetRuneSprite;
	public Image targetRuneOverdraw;
	public Transform targetRuneFX;
	public List<Image> runeSprites;
	public List<Transform> runeFX;
	public Text missingTextLabel;
	public Text costLabel;
	public enum Mode
	{
		SELECT_TARGET,
		CHARM_AVAILABLE,
		RUNES_MISSING,
		CHARM_DONE
	}
	[HideInInspector]
	public Mode mode;
	RuneInstance m_Target;
	public RuneInstance Target
	{
		get
		{
			return m_Target;
		}
		set
		{
			// A rune without a definition, or with runesToEvolve of 0, cannot be charmed and is
			// treated as no target, which leads to SELECT_TARGET.
			if (value != null)
			{
				if (value.rune == null || value.rune.runesToEvolve == 0)
				{
					value = null;
				}
			}
			m_Target = value;
			if (value != null)
			{
				available = 0;
				// The target counts as one of the runes, so with runesToEvolve of 4, three
				// sacrifices are needed.
				required = value.rune.runesToEvolve - 1;
				sacrifices.Clear();
				// sacrifices MUST have a zomonId == 0 otherwise an error in the server occurs
				foreach (RuneInstance rune in Player.RuneInventory.Values)
				{
					if (rune.runeId == value.runeId && rune.id != value.id && rune.zomonInstanceId == 0)
					{
						sacrifices.Add (rune);
						available++;
						if (available == required)
						{
							break;
						}
					}
				}
				// In the tutorial, the target itself is added as padding until the count is met,
				// so the tutorial never lands in RUNES_MISSING.
				if (Tutorial.Active)
				{
					while (available < required)
					{
						sacrifices.Add (value);
						available++;
					}
				}
				if (available >= required)
				{
					mode = Mode.CHARM_AVAILABLE;
				}
				else
				{
					mode = Mode.RUNES_MISSING;
					// For example, with required 3 and available 1, the label reads "2 <name>
					// runes missing!".
					missingTextLabel.text = (required - available) + " " + value.rune.name + " runes missing!";
				}
			}
			else
			{
				mode = Mode.SELECT_TARGET;
			}
			// While hidden, the redraw is left to OnEnable.
			if (gameObject.activeInHierarchy)
			{
				UpdateContents ();
			}
		}
	}
	List<RuneInstance> sacrifices = new List<RuneInstance> ();
	public float showFXDelay = 0.5f;
	public float moveFXDelay = 1.0f;
	public float moveFXTime = 0.5f;
	public float fadeRuneTime = 0.25f;
	public float endDelay = 1;
	public float movementAngleVariance = 5;

	public void CharmFailed()
	{
		Target = null;
	}

	RuneInstance charmedTarget;
	bool animationActive;
	float animationTimeElapsed;
	int required, count, available;
	/// <summary>
	/// Keeps the result and count for the results popup, restarts the animation clock and locks the
	/// GUI until Update reaches the end of the animation.
	/// </summary>
	public void CharmSucceeded (RuneInstance runeInstance, int count)
	{
		this.charmedTarget = runeInstance;
		this.count = count;
		animationActive = true;
		animationTimeElapsed = 0;
		Zomon.LoadingOverlay.LockGUIWithoutMessage ();
		if (Tutorial.Active)
		{
			Tutorial.Instance.CharmSucceeded ();
		}
	}

	void OnEnable ()
	{
		UpdateContents ();
	}

	void UpdateContents ()
	{
		missingModeWidgets.SetActive (mode == Mode.RUNES_MISSING);
		availableModeWidgets.SetActive (mode == Mode.CHARM_AVAILABLE);
		selectorModeWidgets.SetActive (mode == Mode.SELECT_TARGET);

		if (Target == null)
		{
			targetRuneSprite.gameObject.SetActive (false);
			foreach (Image image in runeSprites)
			{
				image.transform.parent.gameObject.SetActive (false);
			}
		}
		else
		{
			costLabel.text = string.Format("{0:n0}", Target.rune.evolutionPrice);
			Sprite sprite = SpriteLibrary.GetSprite ("runes", Target.rune.icon);
			if (sprite == null)
			{
				Debug.LogError ("Rune sprite runes/" + Target.rune.icon + " not found");
			}
			targetRuneSprite.sprite = sprite;
			targetRuneOverdraw.sprite = sprite;
			targetRuneSprite.gameObject.SetActive (true);
			targetRuneOverdraw.gameObject.SetActive (false);
			// A runesToEvolve of 1 gives required 0, which would make the division below infinite,
			// so four slots are shown instead. The new value also persists into Update.
			if (required == 0)
			{
				Debug.LogError ("Rune " + Target.rune.name + " (id " + Target.rune.id + " requires 0 runes to evolve!");
				required = 4;
			}
			int i = 0;
			float angle = 0;
			// Slots are spread evenly on a circle of radius distanceToSprites; with required 4
			// they sit at 0°, 90°, 180° and 270°. Slot frames appear for i < required, but rune
			// images only for i < available, so missing runes show as empty slots.
			float segment = Mathf.PI * 2 / required;
			foreach (Image image in runeSprites)
			{
				RectTransform rt = image.transform.parent as RectTransform;
				rt.gameObject.SetActive (i < required);
				image.gameObject.SetActive (i < available);
				rt.anchoredPosition = new Vector2 (Mathf.Cos (angle) * distanceToSprites, Mathf.Sin (angle) * distanceToSprites);
				image.sprite = sprite;
				image.color = Color.white;

				angle += segment;
				i++;
			}

			Color systemColor = Target.rune.GetColor ();
			foreach (Transform fx in runeFX)
			{
				ParticleSystem ps = fx.GetComponent<ParticleSystem> ();
				ps.startColor = systemColor;
			}

			targetRuneFX.GetComponent<ParticleSystem> ().startColor = systemColor;
			targetRuneFX.GetComponent<Renderer>().sortingOrder = 11;
			targetRuneFX.gameObject.SetActive (false);
		}
	}

	public void Charm ()
	{
		// Presses are ignored while the animation plays.
		if (animationActive)
			return;
		Zomon.AudioPlayer.PlayFX (AudioPlayer.FX.BUTTON);
		if (Player.SoftCoins < Target.rune.evolutionPrice)
		{
			Zomon.Popup.NotEnoughSoftCoins ();
		}
		else if (Player.RuneCount (Target.rune.id) > 2 * (Target.rune.runesToEvolve +  1))
		{
			Zomon.Popup.ShowCharmMultiple (Target.rune);
		}
		else
		{
			var runes = new List<RuneInstance> ();
			runes.Add (Target);
			new EvolveRune (runes, sacrifices).Send ();
		}
	}

	void Update ()
	{
		if (animationActive)
		{
			// TE1 and TE2 bound this frame's slice of animation time; a one-off event fires when
			// its moment falls inside (TE1, TE2], so it fires once whatever the frame rate.
			float TE1 = animationTimeElapsed;
			float TE2 = animationTimeElapsed + Time.deltaTime;

			// Timed from the first sacrifice's flight; with the defaults the overdraw fades in
			// from 1.0 s to 1.25 s, and the target effect starts at 1.0 s.
			float overdrawStart = moveFXDelay + moveFXTime - 2 * fadeRuneTime;
			float overdrawEnd = overdrawStart + fadeRuneTime;
			if (TE2 >= overdrawStart && TE2 <= overdrawEnd)
			{
				targetRuneOverdraw.gameObject.SetActive (true);
				targetRuneOverdraw.color = new Color (1, 1, 1, (TE2 - overdrawStart) / (overdrawEnd - overdrawStart));
			}
			if (TE1 < overdrawStart && TE2 >= overdrawStart)
			{
				targetRuneFX.gameObject.SetActive (true);
				targetRuneFX.GetComponent<ParticleSystem> ().Play ();
			}
			// runeFX and runeSprites must hold at least available entries. With the defaults,
			// sacrifice 1 appears at 0.5 s, its sprite fades from 1.25 s to 1.5 s, and it flies
			// from 1.5 s to 2.0 s.
			for (int i = 0 ; i < available ; i ++)
			{
				float startShow = showFXDelay * i;
				float startMove = startShow + moveFXDelay;
				float endMove = startMove + moveFXTime;
				float startFade = startMove - fadeRuneTime;
				float endFade = startFade + fadeRuneTime;
				var runeFXTransform = runeFX [i];
				var runeSprite = runeSprites [i];
				if (TE1 <= startShow && TE2 > startShow)
				{
					runeFXTransform.localPosition = Vector2.zero;
					runeFXTransform.gameObject.SetActive (true);
					runeFXTransform.GetComponent<ParticleSystem> ().Play ();
					runeFXTransform.GetComponent<ParticleSystem> ().enableEmission = true;
					runeFXTransform.GetComponent<Renderer> ().sortingOrder = 11;
					Zomon.AudioPlayer.PlayFX ("Charm_2");
				}
				if (TE1 <= endMove && TE2 > endMove)
				{
					runeFXTransform.GetComponent<ParticleSystem> ().enableEmission = false;
					runeFXTransform.gameObject.SetActive (false);
				}
				else if (TE2 >= startMove)
				{
					// The offset grows from zero to distanceToSprites in the direction opposite
					// the slot angle. The angle bends by up to movementAngleVariance degrees at
					// mid-flight (sin peaks at factor 0.5), which curves the path.
					float angle = Mathf.PI * 2 * i / required; // hack
					float factor = Mathf.Min (1, (TE2 - startMove) / (endMove - startMove));
					angle -= Mathf.Sin (factor * Mathf.PI) * (movementAngleVariance * Mathf.PI / 180);
					runeFXTransform.localPosition = new Vector2 (-Mathf.Cos (angle) * factor * distanceToSprites, -Mathf.Sin (angle) * factor * distanceToSprites);
				}
				if (TE2 >= startFade && TE2 <= endFade)
				{
					float factor = Mathf.Min (1, (TE2 - startFade) / (endFade - startFade));
					runeSprite.color = new Color (1, 1, 1, 1 - factor);
				}
				if (TE1 <= endFade && TE2 > endFade)
				{
					Zomon.AudioPlayer.PlayFX ("Charm_1");
				}
			}
			// With the defaults and 3 sacrifices, the animation finishes at 1.5 + 1.0 + 0.5 + 1 =
			// 4.0 s.
			float finish = showFXDelay * available + moveFXDelay + moveFXTime + endDelay;
			if (TE1 < finish && TE2 >= finish)
			{
				targetRuneFX.gameObject.SetActive (false);
				targetRuneOverdraw.gameObject.SetActive (true);
				Zomon.Popup.ShowCharmResults (Target, charmedTarget, count);
				
				// update target can point to another system
				bool targetChanged = false;
				// Another owned rune of the same kind becomes the new target if one exists;
				// otherwise the charmed result does. Each assignment recomputes sacrifices and
				// mode.
				foreach (var rune in Player.RuneInventory.Values)
				{
					if (rune.id != Target.id && rune.runeId == Target.runeId)
					{
						targetChanged = true;
						Target = rune;
						break;
					}
				}
				if (!targetChanged)
				{
					Target = charmedTarget;
				}
				animationActive = false;
				Zomon.LoadingOverlay.UnlockGUI ();
				UpdateContents ();
				if (Tutorial.Active)
				{
					Tutorial.Instance.CharmAnimationFinished ();
				}
			}
			// The clock is advanced only after all checks, so this frame's TE2 becomes the next
			// frame's TE1 and no threshold is crossed twice.
			animationTimeElapsed = TE2;
		}
	}
}
