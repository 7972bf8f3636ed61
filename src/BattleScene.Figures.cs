/*
 * Loads, places and animates the battle's creature figures. LoadFigures requests each model
 * asynchronously and fills playerFigures and enemyFigures in the load callbacks; AllFiguresLoaded
 * reports whether every slot holding a creature has its figure yet. AnimateFigureAttack moves one
 * attacker one frame per call along the height and distance tables. At the impact frame it either
 * consumes the target's evade bit or calls ExecuteAttack to compute damage locally, then ShowDeath
 * when health reaches zero. ShowDeath adds a gray-out entry to dying, stops skill players on that
 * figure and retargets attackers still heading for it. IsFigurePendingARevival and
 * CheckForSkillBoxTap read the same figure arrays and Dungeon.Info teams.
 */
using UnityEngine;
using System;
using System.Linq;

public partial class BattleScene : MonoBehaviour
{
	private void LoadFigures(
		BattleTeam playerTeam, BattleTeam enemyTeam)
	{
		Debug.Log("Loading figures");

		// The loading flag is set and the GUI is locked while the models are requested.
		loading = true;
		Zomon.LoadingOverlay.LockGUI("Loading...", false);

		// Destroy any previous figures
		for (int i = 0; i < figures.childCount; ++i) {
			// Figures from an earlier load are removed. Destroy is deferred to the end of the
			// frame, so counting up to childCount still visits every child.
			Destroy(figures.GetChild(i).gameObject);
		}

		// Load Player creature models
		for(int i = 0; i < playerTeam.Creatures.Length; i++)
		{
			// An empty slot is skipped: it gets no bar and no figure, and AllFiguresLoaded does
			// not wait for it.
			BattleTeam.CreatureStats p = playerTeam.Creatures[i];
			if (p == null) {
				continue;
			}

			// Player health bars use indices 0 to 4; enemy bars use 5 to 9.
			healthBars[i] = GetHealthBarStats(p);
			healthBars[i].activableSkill = Dungeon.Info.playerActivableSkill[i];

			// A copy of i is captured because the load callback may run after the loop has moved
			// on. Capturing i itself would see its final value.
			int figureIndex = i;
			Zomon.FigureManager.LoadFigure(
				p.creature.model, p.creature.bundle, p.evolution,
				delegate(GameObject original) {
					Transform playerFigure = CreateFigure(
						original,
						"Player creature " + figureIndex + ": " + p.creature.name,
						true /* player */,
						false /* boss */);

					FigureModelLoaded(playerFigure.GetChild(0).gameObject);

					playerFigure.localEulerAngles =
						new Vector3(90f, 0f, 0f);
					playerFigures[figureIndex] =
						playerFigure.gameObject;

					ShowHealthBar(
						playerFigure.gameObject,
						healthBars[figureIndex]);

					// MinionPosition is the Lerp fraction between the minion slots; for example,
					// 0.25 places the figure a quarter of the way from left to right.
					float position =
						playerTeam.MinionPosition(figureIndex);
					switch(figureIndex)
					{
						// When a helper fills slot 4, the leader takes the left boss slot and the
						// helper the right one. Without a helper, the leader is centered between
						// them.
						case 0:
							if (playerTeam.Creatures[4] != null) {
								playerFigure.localPosition = bossSlotLeft.localPosition;
							} else {
								playerFigure.localPosition = 
									Vector3.Lerp(
									bossSlotLeft.localPosition,
									bossSlotRight.localPosition,
									0.5f);
							}
							break;
						case 1:
						case 2:
						case 3:
							playerFigure.localPosition =
								Vector3.Lerp(
									minionSlotLeft.localPosition,
									minionSlotRight.localPosition,
									position);
							break;
						default:
							playerFigure.localPosition = bossSlotRight.localPosition;
							break;
					}

					// A dead creature still gets a figure, kept hidden, so its slot counts as
					// loaded.
					if (p.currentHealth == 0) {
						playerFigure.gameObject.SetActive(false);
					}
				});
		}

		for(int i = 0; i < enemyTeam.Creatures.Length; i++)
		{
			// Enemy arrays have five slots, with bars at 5 to 9, so extra creatures are logged and
			// ignored.
			if (i >= 5) {
				Debug.LogError("Enemy team has too many creatures (" + enemyTeam.Creatures.Length + ")");
				break;
			}

			BattleTeam.CreatureStats p = enemyTeam.Creatures[i];
			if (p == null) {
				continue;
			}

			healthBars[i+5] = GetHealthBarStats(p);
			healthBars[i+5].activableSkill =
				Dungeon.Info.enemyActivableSkill[i];

			int figureIndex = i;
			Zomon.FigureManager.LoadFigure(
				p.creature.model, p.creature.bundle, p.evolution,
				delegate(GameObject original) {
					// Only the enemy leader in a boss battle is created as a boss figure.
					Transform enemyFigure = CreateFigure(
						original,
						"Enemy creature " + figureIndex + ": " + p.creature.name,
						false /* player */,
						Dungeon.Info.battleIsBoss && figureIndex == 0 /* boss */);

					FigureModelLoaded(enemyFigure.GetChild(0).gameObject);

					enemyFigure.localEulerAngles =
						new Vector3(270f, 180f, 0f);
					enemyFigures[figureIndex] =
						enemyFigure.gameObject;

					ShowHealthBar(
						enemyFigure.gameObject,
						healthBars[figureIndex+5]);
					// The Canvas's local rotation is reset after the figure is turned.
					enemyFigure.Find("Canvas").localEulerAngles = Vector3.zero;

					float position = enemyTeam.MinionPosition(figureIndex);
					switch(figureIndex)
					{
						case 0:
							// The boss leader is centered and scaled by 2; its Charge FX is moved
							// and its particle sizes doubled, and its Canvas is raised. A non-boss
							// leader stands at the back slot.
							if (Dungeon.Info.battleIsBoss)
							{
								enemyFigure.localPosition =
									Vector3.Lerp(
										enemySlotLeft.localPosition,
										enemySlotRight.localPosition,
										0.5f);

								enemyFigure.localScale *= 2f;
								enemyFigure.Find("Charge FX").
									localPosition = new Vector3(0f,-0.51f,-0.022f);
								foreach (ParticleSystem ps in
									enemyFigure.Find("Charge FX").GetComponentsInChildren<ParticleSystem>()) {
									ps.startSize *= 2f;
								}
								enemyFigure.Find("Canvas").localPosition = new Vector3(0f,1.2f,-0.58f);
							} else { 
								enemyFigure.localPosition =
									enemySlotBack.localPosition;
							}
							break;
						case 1:
						case 2:
						case 3:
							enemyFigure.localPosition =
								Vector3.Lerp(
									enemySlotLeft.localPosition,
									enemySlotRight.localPosition,
									position);
							break;
						default:
							// A fifth enemy is logged and placed on the back slot.
							Debug.LogError("Enemy team shouldn't have a second leader! " + figureIndex);
							enemyFigure.localPosition =
								enemySlotBack.localPosition;
							break;
					}

					if (p.currentHealth == 0) {
						enemyFigure.gameObject.SetActive(false);
					}
				});
		}

	}

	public bool AllFiguresLoaded()
	{
		// Every 60th call logs the first figure still missing; for example, calls 60 and 120
		// print, and the counter restarts after each.
		bool warningShown = false;
		if (++loadingFrames == 60) {
			loadingFrames = 0;
			warningShown = true;
		}

		BattleTeam playerTeam = Dungeon.Info.playerTeam;
		BattleTeam enemyTeam = Dungeon.Info.enemyTeam;
		// Returns false at the first slot that has a creature but no figure, checking players
		// first, then enemies.
		for(int i = 0; i < playerTeam.Creatures.Length; i++)
		{
			if (playerTeam.Creatures[i] != null &&
				playerFigures[i] == null) {
				if (warningShown) {
					Debug.Log(
						"Still loading: missing player figure " + i +
						": " + playerTeam.Creatures[i].creature.model);
				}
				return false;
			}
		}
		for(int i = 0; i < enemyTeam.Creatures.Length; i++)
		{
			if (enemyTeam.Creatures[i] != null &&
				enemyFigures[i] == null) {
				if (warningShown) {
					Debug.Log(
						"Still loading: missing enemy figure " + i +
						": " + enemyTeam.Creatures[i].creature.model);
				}
				return false;
			}
		}

		if (warningShown) {
			Debug.Log("Loading finished");
		}
		return true;
	}

	private void HideFigureBase(Transform figure)
	{
		// Hides children named ameba_*, base_*, *_base, Canvas or Charge FX. It descends only into
		// active children that are not hidden and that have children of their own.
		for(int i = 0; i < figure.childCount; ++i)
		{
			GameObject go = figure.GetChild(i).gameObject;
			if (go.name.StartsWith("ameba_") ||
				go.name.StartsWith("base_") ||
				go.name.EndsWith("_base") ||
				go.name == "Canvas" ||
				go.name == "Charge FX") {
				go.SetActive(false);
			}
			else if (go.transform.childCount > 0 &&
				go.activeSelf) {
				HideFigureBase(go.transform);
			}
		}
	}

	private void CreateMaterialInstances(Transform creature)
	{
		MeshRenderer[] meshRenderers =
			creature.GetComponentsInChildren<MeshRenderer>();
		foreach(MeshRenderer meshRenderer in meshRenderers)
		{
			// Materials with an _AddColor property are given their own copies, so later color
			// changes made through ChangeAddColorParameter affect only this figure. The array must
			// be assigned back for the copies to take effect.
			Material[] materials = meshRenderer.materials;
			for(int i = 0; i < materials.Count(); ++i)
			{
				if (materials[i].HasProperty("_AddColor")) {
					materials[i] = 
						(Material)Material.Instantiate(
							materials[i]);
				}
			}
			meshRenderer.materials = materials;
		}
	}

	private void ShowChargeFX(Dice.Type type, bool emit, bool show, Color color)
	{
		Zomon.AudioPlayer.PlayFX("Selection_figure");

		// In PLAYER_DICE_DISAPPEARING the player figures are lit; in any other state the enemy
		// figures are. Only living figures whose first type matches the dice type take part.
		for (int i = 0; i < 5; ++i) {
			GameObject playerFigure;
			BattleTeam.CreatureStats playerStats;
			if (state == State.PLAYER_DICE_DISAPPEARING) {
				playerStats = Dungeon.Info.playerTeam.Creatures[i];
				playerFigure = playerFigures[i];
			}
			else {
				playerStats = Dungeon.Info.enemyTeam.Creatures[i];
				playerFigure = enemyFigures[i];
			}
			if (playerStats == null ||
				playerStats.currentHealth == 0 ||
				playerFigure == null ||
				! Dice.TypeMatches(type, playerStats.creature.firstType)) {
				continue;
			}

			Transform chargeFX = 
				playerFigure.transform.Find("Charge FX");
			if (chargeFX == null) {
				Debug.LogError(
					"Figure " + playerFigure.name +
					" doesn't contain a Charge FX child");
				continue;
			}

			// With show false, the FX is simply hidden. With show true, emit false stops emission,
			// while emit true restarts the particles in the given color.
			chargeFX.gameObject.SetActive(show);
			if (show) {
				ParticleSystem[] ps =
					chargeFX.GetComponentsInChildren<ParticleSystem>();
				foreach(ParticleSystem p in ps) {
					if (! emit) {
						p.enableEmission = false;
					}
					else {
						p.enableEmission = true;
						p.Play();
						p.startColor = color;
					}
				}
			}
		}
	}

	private BattleTeam.CreatureStats ExecuteAttack(
		BattleTeam.CreatureStats attacker,
		BattleTeam.CreatureStats target,
		int[] damageReductions,
		GameObject targetFigure,
		bool critical)
	{
		// A dead attacker is only logged, and the target comes back unchanged.
		if (attacker.currentHealth == 0) {
			Debug.LogError("Figure " + attacker.creature.name + " is death but attacking!");
			return target;
		}

		// All damage math is done in long integers. The type multiplier is scaled by
		// damageMultiplier percent. The log divides it by 32, so 32 prints as multiplier 1.
		long effectiveness = attacker.creature.GetDamageMultiplierAgainst(target.creature);
		effectiveness = effectiveness * attacker.damageMultiplier / 100;
		long atk_factor = (long)attacker.attack * (long)attacker.attack + 1024;
		long def_factor = 0x320L * 0x100000 / (100 + target.defense);
		// Worked example: attack 100, defense 100, multiplier 32, damageMultiplier 100. atk_factor
		// is 100*100+1024 = 11024, and def_factor is 800*1048576/200 = 4194304. Damage is
		// 11024*4194304*32 shifted right by 33, which gives 172.
		long damage = atk_factor * def_factor * effectiveness >> 33; 

		// The tip lists every strong or weak pairing between the attacker's and the target's first
		// and second types. It is used only in the log line.
		string tip = string.Empty;
		if (Creature.StrongAgainst(attacker.creature.firstType, target.creature.firstType)) {
			tip += attacker.creature.firstType + " strong against " + target.creature.firstType + ", ";
		}
		if (Creature.StrongAgainst(attacker.creature.firstType, target.creature.secondType)) {
			tip += attacker.creature.firstType + " strong against " + target.creature.secondType + ", ";
		}
		if (Creature.StrongAgainst(attacker.creature.secondType, target.creature.firstType)) {
			tip += attacker.creature.secondType + " strong against " + target.creature.firstType + ", ";
		}
		if (Creature.StrongAgainst(attacker.creature.secondType, target.creature.secondType)) {
			tip += attacker.creature.secondType + " strong against " + target.creature.secondType + ", ";
		}
		if (Creature.WeakAgainst(attacker.creature.firstType, target.creature.firstType)) {
			tip += attacker.creature.firstType + " weak against " + target.creature.firstType + ", ";
		}
		if (Creature.WeakAgainst(attacker.creature.firstType, target.creature.secondType)) {
			tip += attacker.creature.firstType + " weak against " + target.creature.secondType + ", ";
		}
		if (Creature.WeakAgainst(attacker.creature.secondType, target.creature.firstType)) {
			tip += attacker.creature.secondType + " weak against " + target.creature.firstType + ", ";
		}
		if (Creature.WeakAgainst(attacker.creature.secondType, target.creature.secondType)) {
			tip += attacker.creature.secondType + " weak against " + target.creature.secondType + ", ";
		}
		if (tip != string.Empty) {
			tip = " (" + tip.Substring(0, tip.Length - 2) + ")";
		}

		// A critical hit doubles the damage before reduction.
		if (critical) {
			damage *= 2;
		}

		// Slot 5 applies to every attacker. Slots 0 to 4 are added when the attacker has FIRE,
		// EARTH, AIR, WATER or DARKNESS as either type. For example, slot 5 = 10 and a FIRE/AIR
		// attacker with slot 0 = 20 and slot 2 = 5 give a reduction of 35.
		int damageReduction = damageReductions[5];
		if (attacker.creature.firstType == Creature.Type.FIRE ||
			attacker.creature.secondType == Creature.Type.FIRE) {
			damageReduction += damageReductions[0];
		}
		if (attacker.creature.firstType == Creature.Type.EARTH ||
			attacker.creature.secondType == Creature.Type.EARTH) {
			damageReduction += damageReductions[1];
		}
		if (attacker.creature.firstType == Creature.Type.AIR ||
			attacker.creature.secondType == Creature.Type.AIR) {
			damageReduction += damageReductions[2];
		}
		if (attacker.creature.firstType == Creature.Type.WATER ||
			attacker.creature.secondType == Creature.Type.WATER) {
			damageReduction += damageReductions[3];
		}
		if (attacker.creature.firstType == Creature.Type.DARKNESS ||
			attacker.creature.secondType == Creature.Type.DARKNESS) {
			damageReduction += damageReductions[4];
		}
		
		// Continuing the example, 172*65/100 = 111, plus 1 = 112. The added 1 means a hit deals at
		// least 1 when the reduction is at most 100.
		long afterReduction = damage * (100-damageReduction) / (100);
		afterReduction += 1; // Minimum damage
			
		Debug.LogWarning(
			attacker.creature.name + " vs " + target.creature.name + ": " + afterReduction + " damage" +
			(critical ? " [CRITICAL]" : string.Empty) + 
			"\n" + "Attack " + attacker.attack + " against defense " + target.defense +
			"\n" + "Attacker is " + attacker.creature.firstType + "/" + attacker.creature.secondType + 
			" with " + attacker.currentHealth + " HP, " + attacker.attack + " ATK, " + attacker.defense + " DEF" +
			"\n" + "Target is " + target.creature.firstType + "/" + target.creature.secondType + 
			" with " + target.currentHealth + " HP, " + target.attack + " ATK, " + target.defense + " DEF" +
			"\n" + "Type multiplier: " + (effectiveness / 32f) + tip +
			"\n" + "Damage reduction factor: " + damageReduction + " (" + damage + " damage before reduction)");
		
		// Health is clamped at 0, and the same target object is returned to the caller.
		target.currentHealth -= (int)afterReduction;
		if (target.currentHealth < 0) {
			target.currentHealth = 0;
		}
		
		// The hit point is mapped from screen space to the canvas: x 960 on a 1920-wide screen
		// with an 800-wide rect gives 400. Criticals show at 1.5 times size. The impact is
		// switched off before the update and on again afterwards.
		Vector2 targetpos = mainCamera.WorldToScreenPoint(
			targetFigure.transform.TransformPoint(
				new Vector3(0, 1.0f, 0)));
		impact.gameObject.SetActive(false);
		impact.GetChild(0).gameObject.SetActive(false);
		impact.localScale = Vector3.one * (critical ? 1.5f : 1f);
		impact.GetComponentsInChildren<UnityEngine.UI.Text>(true)[0].text =
			string.Format("{0:n0}", afterReduction);
		Rect rect =
			impact.parent.GetComponent<RectTransform>().rect;
		impact.anchoredPosition = new Vector2(
			targetpos.x/Screen.width * rect.width,
			targetpos.y/Screen.height * rect.height);
		impact.gameObject.SetActive(true);
		impact.GetChild(0).gameObject.SetActive(true);
		
		return target;
	}
	
	private void ChangeShadersToGrayScale(Transform figure)
	{
		Renderer renderer = figure.GetComponent<Renderer>();
		if (renderer != null) {
			foreach(Material material in figure.GetComponent<Renderer>().materials)
			{
				// The grayscale version is the shader in grayscaleShaders named "<shader>
				// Grayscale". A material with no match keeps its shader, and every child is
				// processed the same way.
				string newShaderName = material.shader.name + " Grayscale";
				foreach(Shader grayscale in grayscaleShaders) {
					if (grayscale.name == newShaderName) {
						material.shader = grayscale;
						break;
					}
				}
			}
		}
		
		for(int i = 0; i < figure.childCount; ++i)
		{
			ChangeShadersToGrayScale(figure.GetChild(i));
		}
	}

	private void ChangeGrayScaleParameter(Transform figure, float t)
	{
		Renderer renderer = figure.GetComponent<Renderer>();
		if (renderer != null) {
			foreach(Material material in renderer.materials)
			{
				// t is written as-is to _GrayScale on every material of the figure and its
				// descendants.
				material.SetFloat("_GrayScale", t);
			}
		}
		
		for(int i = 0; i < figure.childCount; ++i)
		{
			ChangeGrayScaleParameter(figure.GetChild(i), t);
		}
	}

	private void ChangeAddColorParameter(Transform figure, Color c)
	{
		Renderer renderer = figure.GetComponent<Renderer>();
		if (renderer != null) {
			foreach(Material material in renderer.materials)
			{
				material.SetColor("_AddColor", c);
			}
		}
		
		for(int i = 0; i < figure.childCount; ++i)
		{
			ChangeAddColorParameter(figure.GetChild(i), c);
		}
	}
	
	private void ShowDeath(bool player, int index)
	{
		// zomons holds the opposite side, the attackers that may be aiming at this figure.
		GameObject go = (player) ? playerFigures[index] : enemyFigures[index];
		BattleTeam.CreatureStats[] zomons = (!player) ?
			Dungeon.Info.playerTeam.Creatures :
			Dungeon.Info.enemyTeam.Creatures;
		
		// There are three guards: a missing figure, a figure whose model is already in dying, and
		// an inactive figure.
		if (go == null) {
			Debug.LogError("No figure " + index + " exists (player=" + player + ")");
			return;
		}
		foreach(DyingAnimation anim in dying) {
			if (anim.figure == go.transform.GetChild(0).gameObject) {
				Debug.LogError("Attempt to kill a hidden figure");
				return;
			}
		}
		if (go.activeSelf == false) {
			Debug.LogError("Attempt to kill a hidden figure");
			return;
		}
		
		// The death FX is created inactive under the figure root.
		GameObject fx = (GameObject)Instantiate(deathFX);
		fx.transform.SetParent(go.transform, false);
		fx.SetActive(false);
		
		DyingAnimation dyingAnimation = new DyingAnimation();
		dyingAnimation.figure = go.transform.GetChild(0).gameObject;
		dyingAnimation.frameCount = 0;
		dyingAnimation.initialPosition = dyingAnimation.figure.transform.localPosition;
		dyingAnimation.initialScale = dyingAnimation.figure.transform.localScale;
		// The entry starts in FADE_TO_GRAY, and the figure's shaders are switched to grayscale
		// right away.
		dyingAnimation.state = DeathState.FADE_TO_GRAY;
		dyingAnimation.isBoss = !player && Dungeon.Info.battleIsBoss && index == 0;
		dyingAnimation.fx = fx;
		dyingAnimation.source = SourceZomonIndexer.For(player, index);
		
		dying.Add(dyingAnimation);

		ChangeShadersToGrayScale(dyingAnimation.figure.transform);

		// The cast maps player index i to source i and enemy index i to i+5. Skill players on this
		// figure are stopped, which applies any pending status, and removed.
		SourceZomon target = (SourceZomon)(player ? index : index+5);
		activeSkillPlayers.ForEach(delegate(SkillPlayer skill) {
			if (skill.target == target)
				skill.Stop();
		});
		activeSkillPlayers.RemoveAll(delegate(SkillPlayer skill) {
			return skill.target == target;
		});
		
		// Living attackers aiming at this figure get a new target, unless they are already at or
		// past LAST_FRAME_FOR_TARGET_CHANGE. With no target left (-1), a waiting attacker is
		// disabled and a moving one runs its animation backwards.
		for(int j = 0; j < 5; ++j)
		{
			if (zomons[j] != null && zomons[j].currentHealth > 0 &&
				creatureTarget[j] == index &&
				creatureState[j] != CreatureState.DISABLED)
			{
				if (creatureState[j] == CreatureState.ANIMATION &&
					creatureFrameCount[j] >= LAST_FRAME_FOR_TARGET_CHANGE) {
					// Don't change this attack or the overlay will be weird
					continue;
				}

				creatureAttackPosition[j] = GetTargetPosition(!player, j, out creatureTarget[j]);
				if (creatureTarget[j] == -1) {
					if (creatureState[j] == CreatureState.WAITING) {
						creatureState[j] = CreatureState.DISABLED;
					} else {
						creatureState[j] = CreatureState.ANIMATION_REVERSE;
					}
				}
			}
		}
	}

	private void ShowDamageOverlay(
		bool player, int index, string text, DamageOverlayMode mode)
	{
		GameObject go = (player) ? playerFigures[index] : enemyFigures[index];
		if (go == null) {
			Debug.LogError(
				"Attempt to show damage overlay in non-existing " +
				(player ? "player" : "enemy") + " figure " + index);
			return;
		}

		Vector2 targetpos = mainCamera.WorldToScreenPoint(
			go.transform.TransformPoint(
				new Vector3(0, 1.0f, 0)));
		// The prefab is chosen by mode. Each call makes its own copy under temporaries, destroyed
		// after 2 seconds, and sets its text and position before activating it.
		RectTransform overlay = floatingText;
		switch(mode)
		{
		case DamageOverlayMode.DAMAGE:
			overlay = impact;
			break;
		case DamageOverlayMode.HEALING:
			overlay = heal;
			break;
		case DamageOverlayMode.TEXT:
			overlay = floatingText;
			break;
		}
		RectTransform overlayInstance =
			Instantiate(overlay.gameObject).GetComponent<RectTransform>();
		overlayInstance.SetParent(temporaries, false);
		overlayInstance.gameObject.AddComponent<AutoDestroy>().destroyAfterSeconds = 2f;
		overlayInstance.gameObject.SetActive(false);
		overlayInstance.GetChild(0).gameObject.SetActive(false);
		overlayInstance.GetComponentsInChildren<UnityEngine.UI.Text>(true)[0].text = text;
		Rect rect = overlayInstance.parent.GetComponent<RectTransform>().rect;
		overlayInstance.anchoredPosition = new Vector2(
			targetpos.x/Screen.width * rect.width,
			targetpos.y/Screen.height * rect.height);
		overlayInstance.gameObject.SetActive(true);
		overlayInstance.GetChild(0).gameObject.SetActive(true);
	}
	
	private bool AnimateFigureAttack(int index)
	{
		// Each call moves one attacker by one frame; reverse mode counts down instead of up.
		bool isPlayerAttack = (state == State.PLAYER_ATTACKS);
		bool inRevivalMode = creatureState[index] == CreatureState.ANIMATION_REVERSE;
		if (inRevivalMode) {
			creatureFrameCount[index]--;
		}
		else {
			creatureFrameCount[index]++;
		}

		// An attacker with no figure is disabled before the switch.
		if (figure[index] == null) {
			creatureState[index] = CreatureState.DISABLED;
		}
		
		switch(creatureState[index])
		{
		// WAITING counts creatureWaitingFrames down, then starts ANIMATION at frame 0.
		case CreatureState.WAITING:
			creatureWaitingFrames[index]--;
			if (creatureWaitingFrames[index] <= 0) {
				creatureState[index] = CreatureState.ANIMATION;
				creatureFrameCount[index] = 0;
			}
			break;
		case CreatureState.ANIMATION:
		case CreatureState.ANIMATION_REVERSE:
			int frame = creatureFrameCount[index];
			// The animation ends at frame 0 in reverse or at distance.Length going forwards, then
			// the attacker is disabled.
			if (frame <= 0 && creatureState[index] == CreatureState.ANIMATION_REVERSE ||
				frame >= distance.Length && creatureState[index] == CreatureState.ANIMATION) {
				creatureState[index] = CreatureState.DISABLED;
				creatureFrameCount[index] = 0;
			}
			else {
				Vector3 o = new Vector3(0, 0, 1);
				// The position is the start point, plus height[frame]/maxHeight upwards, plus a
				// share of the CREATURE_ATTACK_DISTANCE-scaled path to the target given by
				// distance[frame]/maxDistance.
				Vector3 d = (creatureAttackPosition[index] - creaturePosition[index]) * CREATURE_ATTACK_DISTANCE;
				figure[index].transform.localPosition =
					creaturePosition[index] + o * height[frame]/maxHeight + d * distance[frame]/maxDistance;
				
				int target = creatureTarget[index];
				// From CREATURE_WAIT_FOR_REVIVAL_FRAME up to below frame 69, going forwards, the
				// frame step is undone and false is returned while the target awaits a revival, so
				// the attacker holds still.
				if (frame >= CREATURE_WAIT_FOR_REVIVAL_FRAME &&
					! inRevivalMode && frame < 69 &&
					IsFigurePendingARevival(! isPlayerAttack, target)) {
					creatureFrameCount[index]--;
					return false;
				}
				
				if (frame == CREATURE_PUT_DOWN_FRAME) {
					Zomon.AudioPlayer.PlayFX("Creature_down");
				}
				
				// At impact, the target's activable-skill flag takes its after-attack value.
				if (frame == CREATURE_IMPACT_FRAME) {
					if (state == State.ENEMY_ATTACKS) {
						Dungeon.Info.playerActivableSkill[target] =
							Dungeon.Info.playerActivableSkillAfterAttack[target];
					}
					if (state == State.PLAYER_ATTACKS) {
						Dungeon.Info.enemyActivableSkill[target] =
							Dungeon.Info.enemyActivableSkillAfterAttack[target];
					}

					// evade[target] is a bit queue: each hit on the target consumes its lowest
					// bit. For example, 2 (binary 10) lets the first hit land and leaves 1, so the
					// second hit is evaded.
					bool evade = ((Dungeon.Info.evade[target] & 1) != 0);
					Dungeon.Info.evade[target] >>= 1;
					if (evade)
					{
						EvadingAnimation evadingAnimation =
							new EvadingAnimation();

						if (state == State.PLAYER_ATTACKS) {
							evadingAnimation.figure = enemyFigures[target];
						} else {
							evadingAnimation.figure = playerFigures[target];
						}
						
						evadingAnimation.initialPosition =
							evadingAnimation.figure.transform.localPosition;
						evadingAnimation.waitCount = 0;
						evadingAnimation.frameCount = 0;

						evading.Add(evadingAnimation);
						
					} else {

						bool strong = false;
						bool weak = false;
						if (isPlayerAttack)
						{
							// A player attack's damage is computed locally and written into the
							// enemy team.
							BattleTeam.CreatureStats t =
								ExecuteAttack(
									Dungeon.Info.playerTeam[index],
									Dungeon.Info.enemyTeam[target],
									Dungeon.Info.enemyTeam.damageReduction,
									enemyFigures[target],
									Dungeon.Info.critical[index]);
							
							strong =
								Dungeon.Info.playerTeam[index].creature.StrongAgainst(
									Dungeon.Info.enemyTeam[target].creature);
							weak =
								Dungeon.Info.playerTeam[index].creature.WeakAgainst(
									Dungeon.Info.enemyTeam[target].creature);

							Dungeon.Info.enemyTeam[target] = t;
							if (t.currentHealth == 0) {
								ShowDeath(false, target);
							}
						}
						else
						{
							BattleTeam.CreatureStats t =
								ExecuteAttack(
									Dungeon.Info.enemyTeam[index],
									Dungeon.Info.playerTeam[target],
									Dungeon.Info.playerTeam.damageReduction,
									playerFigures[target],
									Dungeon.Info.critical[index]);

							// For an enemy attack, after the last attacker in attackOrder that
							// targets this figure, the local health is checked against
							// playerTeamAfterAttack. A mismatch is replaced by that value, unless
							// the target died and player revivals remain.
							bool lastAttackOnThisTarget = true;
							bool shouldCheckValidity = false; 
							for(int j = 0; j < attackOrder.Length; j++)
							{
								int l = attackOrder[j];
								if (l == index) {
									shouldCheckValidity = true;
								}
								else if (shouldCheckValidity &&
									creatureTarget[l] == target) {
									lastAttackOnThisTarget = false;
								}
							}
							if (lastAttackOnThisTarget)
							{
								if (t.currentHealth != Dungeon.Info.playerTeamAfterAttack[target].currentHealth) 
								{
									if (t.currentHealth > 0 ||
										Dungeon.Info.playerRevivalCount == 0) {
										Debug.LogWarning(
											"Health calculation is wrong on enemy figure " +
											target + ": current health " +
											(t.currentHealth) + " != " +
											(Dungeon.Info.playerTeamAfterAttack[target].currentHealth));
										t = Dungeon.Info.playerTeamAfterAttack[target];
									}
								}
							}

							strong =
								Dungeon.Info.enemyTeam[index].creature.StrongAgainst(
									Dungeon.Info.playerTeam[target].creature);
							weak =
								Dungeon.Info.enemyTeam[index].creature.WeakAgainst(
									Dungeon.Info.playerTeam[target].creature);
							
							// creatureTarget[index] equals target here.
							Dungeon.Info.playerTeam[creatureTarget[index]] = t;
							if (t.currentHealth == 0) {
								ShowDeath(true, target);
							}
						}
						
						Zomon.AudioPlayer.PlayFX(
							"Attack_impact_" + UnityEngine.Random.Range(1, 4));
						
						CameraShake shake = mainCamera.GetComponent<CameraShake>();
						// Priority runs weak over strong over critical over base. A critical hit
						// still gets criticalFX below whatever effect wins.
						int effect = 1;
						if (Dungeon.Info.critical[index]) {
							effect = 3;
						}
						if (strong) {
							effect = 2;
						}
						if (weak) {
							effect = 0;
						}
						switch(effect)
						{
						case 0: // weak
							// no visual effect
							break;
						case 1: //base
							shake.shakeTime = 0.1f;
							shake.shakeAmount = 0.05f;
							shake.enabled = true;

							lowImpactFX.SetActive(false);
							lowImpactFX.transform.localPosition =
								creatureAttackPosition[index];
							lowImpactFX.SetActive(true);
							break;
						case 2: //strong
							shake.shakeTime = 0.3f;
							shake.shakeAmount = 0.2f;
							shake.enabled = true;

							mediumImpactFX.SetActive(false);
							mediumImpactFX.transform.localPosition =
								creatureAttackPosition[index];
							mediumImpactFX.SetActive(true);
							break;
						case 3: //critical
							shake.shakeTime = 0.15f;
							shake.shakeAmount = 0.7f;
							shake.enabled = true;
							
							highImpactFX.SetActive(false);
							highImpactFX.transform.localPosition =
								creatureAttackPosition[index];
							highImpactFX.SetActive(true);
							break;
						}
						if (Dungeon.Info.critical[index])
						{
							criticalFX.SetActive(false);
							criticalFX.transform.localPosition =
								creatureAttackPosition[index] + new Vector3(0,-0.25f,1);  
							criticalFX.SetActive(true);
						}
					}
				}
			}
			break;
		case CreatureState.DISABLED:
			break;
		default:
			Debug.LogError("State " + creatureState[index] + " not implemented");
			creatureState[index] = CreatureState.DISABLED;
			break;
		}

		return true;
	}

	private bool AnyFigureStillAttacking()
	{
		for(int i = 0; i < 5; ++i)
		{
			if (creatureState[i] != CreatureState.DISABLED) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Walks dying sorted by source. Each earlier dying figure on the same side uses up one
	/// remaining revival. For example, with one player revival and both PLAYER_LEADER and PLAYER_1
	/// dying, the leader takes it, and PLAYER_1 counts as pending only once its death state is
	/// REVIVAL.
	/// </summary>
	private bool IsFigurePendingARevival(bool player, int index)
	{
		int remainingRevivalCount =
			(player
				? Dungeon.Info.playerRevivalCount
				: Dungeon.Info.enemyRevivalCount);
		SourceZomon source = SourceZomonIndexer.For(player, index);
		
		if (dying.Count() > 0)
		{
			dying.Sort(delegate(DyingAnimation a, DyingAnimation b) {
				return a.source.CompareTo(b.source);
			});
		}
		foreach(DyingAnimation death in dying) {
			if (death.source == source) {
				if (remainingRevivalCount > 0) {
					return true;
				}
				if (death.state == DeathState.REVIVAL) {
					return true;
				}
				return false;
			}
			if (SourceZomonIndexer.IsPlayer(death.source) == player) {
				remainingRevivalCount--;
			}
		}

		return false;
	}
	
	private bool CheckForSkillBoxTap(Vector2 position)
	{
		bool exists = false;
		SourceZomon tapped = SourceZomon.NONE;
		float distance = 0;
		
		// Picks the visible, living figure whose screen point, one unit above the figure, is
		// closest to the tap, across both teams.
		for(int team = 0; team < 2; team++) {
			BattleTeam.CreatureStats[] p = (team == 0 ? Dungeon.Info.playerTeam.Creatures : Dungeon.Info.enemyTeam.Creatures);
			GameObject[] f = (team == 0 ? playerFigures : enemyFigures);

			for(int i = 0; i < 5; ++i) {
				if (f[i] == null ||
						f[i].gameObject.activeInHierarchy == false) {
					continue;
				}
				if (p[i] == null) {
					continue;
				}
				if (p[i].currentHealth <= 0) {
					continue;
				}
				Vector2 pos = mainCamera.WorldToScreenPoint(
					f[i].transform.TransformPoint(
						new Vector3(0, 1.0f, 0)));
				float d = (position - pos).magnitude;
				if (! exists || distance > d) {
					exists = true;
					tapped = (team == 0 ? SourceZomonIndexer.Player(i) : SourceZomonIndexer.Enemy(i));
					distance = d;
				}
			}
		}

		if (tapped == SourceZomon.NONE) {
			return false;
		}

		// Tapping an enemy selects it as the target and arms showSkillBoxOnHold. Tapping a player
		// figure opens its skill box at once.
		if (SourceZomonIndexer.IsEnemy(tapped)) {
			SelectTarget(tapped);
			showSkillBoxOnHold = true;
			skillBoxSource = tapped;
		} else {
			ShowSkillBox(tapped);
		}

		return true;
	}
}
