using UnityEngine;
using UnityEngine.UI;

public class TopBar : MonoBehaviour {
	/// <summary>
	/// Currency values above this are displayed as the cap.
	/// </summary>
	private const int CurrencyMaxValue = 99999999;

	public Text playerNameLabel;
	public Text playerLevelLabel;
	public Text energyLabel;
	public Text goldLabel;
	public Text jewelsLabel;
	public Text emeraldsLabel;
	public float energyMaskFullWidth = 520f;
	public float xpMaskFullWidth = 520f;
	public RectTransform energyMask;
	public RectTransform xpMask;
	public Image zomonImage;
	public Image zomonGreyFrame;
	public Image zomonFrame;
	public Image zomonSubFrame;
	public Image vipFrame;
	public Text vipLabel;

	public Sprite vipFrameEarth;
	public Sprite vipFrameWater;
	public Sprite vipFrameFire;
	public Sprite vipFrameAir;
	public Sprite vipFrameDarkness;

	public float animationDuration = 0.5f;

	/// <summary>
	/// Starts true, so the first Update shows real values without animating from zero.
	/// </summary>
	private bool forceNextUpdate = true;
	private float animationStep = 0f;
	private Information shown;
	private Information original;
	private Information target;
	private Information current;
	private bool animationFinished = true;

	// -----------------------------------------------------------------
	private void UpdateLabels(Information i) {
		this.playerLevelLabel.text = string.Format("Lv.{0:n0}", i.level);
		this.energyLabel.text = string.Format("{0:n0}/{1:n0}", i.energy, i.energyMax);
		this.goldLabel.text = string.Format("{0:n0}", Mathf.Min(CurrencyMaxValue, i.gold));
		this.emeraldsLabel.text = string.Format("{0:n0}", Mathf.Min(CurrencyMaxValue, i.emeralds));
		this.jewelsLabel.text = string.Format("{0:n0}", Mathf.Min(CurrencyMaxValue, i.jewels));
		float energyPorcentage = 0;
		if (i.energyMax != 0) {
			// Both fields are floats, so the ratio is fractional. For example, 30/60 = 0.5 fills
			// 260 of 520.
			energyPorcentage = Mathf.Clamp(i.energy / i.energyMax, 0f, 1f);
		}
		this.energyMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, this.energyMaskFullWidth * energyPorcentage);
		float xpPorcentage = Mathf.Clamp(i.progress, 0f, 1f);
		this.xpMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, this.xpMaskFullWidth * xpPorcentage);
	}
	// -----------------------------------------------------------------
	public void UpdatePlayerName() {
		this.playerNameLabel.text = Player.Name;

		CreatureInstance zomon = null;
		// The portrait uses the first member of team 0. Without one, only the grey frame is shown.
		if (Player.Teams != null && Player.Teams[0] != null) {
			Player.Inventory.TryGetValue(Player.Teams[0].members[0], out zomon);
		}
		if (zomon == null) {
			this.zomonImage.gameObject.SetActive(false);
			this.zomonGreyFrame.gameObject.SetActive(true);
			this.zomonFrame.gameObject.SetActive(false);
			this.zomonSubFrame.gameObject.SetActive(false);
		} else {
			Creature c = zomon.Creature;
			this.zomonImage.gameObject.SetActive(true);
			this.zomonImage.sprite = AssetManager.GetAssetFromBundle<Sprite>(c.bundle, c.icon);

			// VIP 0 shows the grey frame and hides the VIP badge. Otherwise the badge sprite
			// follows the creature's first type, and a type not listed here keeps the previous
			// sprite.
			if (Player.VIP == 0) {
				this.vipFrame.gameObject.SetActive(false);
				this.zomonGreyFrame.gameObject.SetActive(true);
				this.zomonFrame.gameObject.SetActive(false);
				this.zomonSubFrame.gameObject.SetActive(false);
			} else {
				this.vipFrame.gameObject.SetActive(true);
				this.vipLabel.text = Player.VIP.ToString();
				switch (c.firstType) {
				case Creature.Type.EARTH:
					this.vipFrame.sprite = this.vipFrameEarth;
					break;
				case Creature.Type.DARKNESS:
					this.vipFrame.sprite = this.vipFrameDarkness;
					break;
				case Creature.Type.FIRE:
					this.vipFrame.sprite = this.vipFrameFire;
					break;
				case Creature.Type.AIR:
					this.vipFrame.sprite = this.vipFrameAir;
					break;
				case Creature.Type.WATER:
					this.vipFrame.sprite = this.vipFrameWater;
					break;
				}

				this.zomonGreyFrame.gameObject.SetActive(false);
				this.zomonFrame.gameObject.SetActive(true);
				this.zomonFrame.sprite = CreatureIconBuilder.SpriteFrame(c.firstType);
				// The sub-frame appears only for creatures that have a second type.
				this.zomonSubFrame.gameObject.SetActive(c.secondType != Creature.Type.NONE);
				if (c.secondType != Creature.Type.NONE) {
					this.zomonSubFrame.sprite = CreatureIconBuilder.SpriteSubframe(c.secondType);
				}
			}
		}
	}
	// -----------------------------------------------------------------
	public void ForceNextUpdate() {
		this.forceNextUpdate = true;
	}
	// -----------------------------------------------------------------
	void Update() {
		this.current.level = Player.Level;
		this.current.energy = Player.Energy;
		this.current.energyMax = Player.EnergyMax;
		this.current.jewels = Player.HardCoins;
		this.current.emeralds = Player.PalCoins;
		this.current.gold = Player.SoftCoins;
		// Example: XP 250 with NextLevelXP 750 gives a bar at 0.25.
		this.current.progress = (float)Player.XP / (float)(Player.XP + Player.NextLevelXP);
		// If team 0 is missing, zomonId keeps its last value.
		if (Player.Teams != null && Player.Teams[0] != null) {
			this.current.zomonId = Player.Teams[0].members[0];
		}
		if (this.forceNextUpdate) {
			//No target set
			this.target.SetTo(this.current);
			this.shown.SetTo(this.current);
			this.UpdateLabels(this.target);
			this.forceNextUpdate = false;
			this.animationStep = 1f;
			this.animationFinished = true;
			this.UpdatePlayerName();
		} else if (!this.target.IsEqual(this.current)) {
			//Change target
			this.target.SetTo(this.current);
			// The animation starts from whatever is currently shown, so a change in the middle of
			// an animation continues from the partly tweened numbers. Labels next change on the
			// following frame.
			this.original.SetTo(this.shown);
			this.animationStep = 0f;
			this.animationFinished = false;
		} else if (!this.animationFinished){
			//Animating to target
			this.animationStep += Time.deltaTime / this.animationDuration;
			if (this.animationStep >= 1f) {
				//Target reached
				this.animationStep = 1f;
				this.animationFinished = true;
				// The portrait catches up only after the numbers settle.
				this.UpdatePlayerName();
				this.shown.SetTo(this.target);
			} else {
				this.shown.SetToLerp(this.original, this.target, this.animationStep);
			}
			this.UpdateLabels(this.shown);
		}
	}
	// -----------------------------------------------------------------
	public void ZomonFaceClicked() {
		Zomon.Popup.ShowVIPLevels();
	}
	// -----------------------------------------------------------------
	private struct Information {
		public float level;

		public float energy;
		public float energyMax;

		public int jewels;
		public int emeralds;
		public int gold;

		public float progress;

		public long zomonId;

		public bool IsEqual(Information i) {
			// Exact comparison, float progress included, so any change at all starts a new
			// animation.
			return this.level == i.level &&
				this.energy == i.energy &&
				this.energyMax == i.energyMax &&
				this.jewels == i.jewels &&
				this.emeralds == i.emeralds &&
				this.gold == i.gold &&
				this.progress == i.progress &&
				this.zomonId == i.zomonId;
		}

		public void SetToLerp(Information a, Information b, float step) {
			// Quartic ease-out. Step 0.5 gives t = 0.9375. Values are floored so counters show
			// whole numbers; for example, gold going from 100 to 200 shows 193 at that step.
			float t = Mathf.Clamp(step, 0f, 1f);
			t = 1f - Mathf.Pow(1f - t, 4f);
			this.level = Mathf.Floor(Mathf.Lerp(a.level, b.level, t));
			this.energy = Mathf.Floor(Mathf.Lerp(a.energy, b.energy, t));
			this.energyMax = Mathf.Floor(Mathf.Lerp(a.energyMax, b.energyMax, t));
			this.jewels = Mathf.FloorToInt(Mathf.Lerp(a.jewels, b.jewels, t));
			this.emeralds = Mathf.FloorToInt(Mathf.Lerp(a.emeralds, b.emeralds, t));
			this.gold = Mathf.FloorToInt(Mathf.Lerp(a.gold, b.gold, t));
			this.progress = Mathf.Lerp(a.progress, b.progress, t);
			// The creature id is not tweened and jumps straight to the target.
			this.zomonId = b.zomonId;
		}

		public void SetTo(Information a) {
			this.level = a.level;
			this.energy = a.energy;
			this.energyMax = a.energyMax;
			this.jewels = a.jewels;
			this.emeralds = a.emeralds;
			this.gold = a.gold;
			this.progress = a.progress;
			this.zomonId = a.zomonId;
		}

		public void ShowDebug(string tag) {
			// Writes every field of the snapshot to the Unity log under the given tag.
			Debug.Log(string.Format("[TopBar] {0}: level={1}, energy={2}, energyMax={3}, jewels={4}, emeralds={5}, gold={6}, progress={7}, zomonId={8}",
				tag, this.level, this.energy, this.energyMax, this.jewels, this.emeralds, this.gold, this.progress, this.zomonId));
		}
	}
}
