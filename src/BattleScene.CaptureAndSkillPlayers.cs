/*
 * Handles the battle's server-driven capture and skill events, plus the skill FX players. Capture
 * sends the request and spawns a ball. CaptureFailed, CaptureSucceeded or CaptureSkipped later
 * move the state machine on. Skill messages are queued by UseSkillReceived according to the
 * current State, or played through UseSkillSucceeded and RunSkills, which create SkillPlayer
 * objects kept in activeSkillPlayers. Each SkillPlayer reaches the scene through Zomon.BattleScene
 * and copies per-figure stats from its BattleStatus into the Dungeon.Info teams, which starts
 * death animations for figures whose health drops to zero. The skill box shows a tapped figure's
 * stats and, for a player figure with an activable skill, sends UseSkill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Main controller of a battle scene, including specific inputs and outputs.
/// </summary>
public partial class BattleScene : MonoBehaviour {

	/// <summary>
	/// Called when we receive a roll number from a remote enemy.
	/// It means we can start rolling the dice.
	/// </summary>
	public void EnemyDiceRolled() {
		// The unexpected state is only logged; the queued skill or the dice roll still goes ahead.
		if (state != State.ENEMY_WAITING_FOR_DICE) {
			Debug.LogError("Enemy dice roll response received while not waiting for it!");
		}

		// Enemy skills queued with beforeRoll are played one at a time, oldest first, before the
		// roll. Each is removed here, so a later call moves on to the next skill or, once the
		// queue is empty, to ENEMY_DICE_ROLLING.
		if (pendingEnemySkillsBeforeRoll.Count > 0) {
			skillTime = SkillTime.ENEMY_BEFORE_ROLL;
			skillMode = SkillMode.ENEMY_ACTIVE_SKILL;
			skill = pendingEnemySkillsBeforeRoll[0].skillInfo;
			skillUser = skill.sourceZomon;
			statusAfterSkill = pendingEnemySkillsBeforeRoll[0];
			pendingEnemySkillsBeforeRoll.RemoveAt(0);
			SetState(State.SKILL_ACTIVATION);
		} else {
			SetState(State.ENEMY_DICE_ROLLING);
		}
	}

	/// <summary>
	/// Called when player wants to attempt capturing the boss.
	/// </summary>
	/// <param name="ballType">Type of ball to use to capture.</param>
	/// This tells the server to see if a capture succeeds. (Server has authority)
	/// It does not change any state so the enemy still appears on battlefield.
	/// Once it succeeds the gameobject is replaced by the actual ball which moves 
	/// away from the misplaced enemy.
	public void Capture(Item.Type ballType) {

		// The tutorial hears about the throw before the request goes out.
		if (Tutorial.Active) {
			Tutorial.Instance.Capture(ballType);
		}

		// The server decides the outcome, and its answer arrives later through CaptureSucceeded or
		// CaptureFailed. Nothing in the battle state changes here.
		new CaptureZomon(ballType).Send();

		// Remove balls created in the past
		for (int i = 0; i < ballRoot.transform.childCount; i++) {
			// Destroy only takes effect at the end of the frame, so childCount and child indices
			// stay stable while this loop removes old balls. Children named FX are kept; only
			// their own children are switched off.
			GameObject go = ballRoot.transform.GetChild(i).gameObject;
			if (go.name == "FX") {
				// Hide particles, but don't destroy
				for (int childIndex = 0; childIndex < go.transform.childCount; childIndex++) {
					go.transform.GetChild(childIndex).gameObject.SetActive(false);
				}
				go.SetActive(true);
			} else {
				Destroy(go);
			}
		}

		// Each ball type sets ballColor and picks a prefab under Resources. For example, BALL_F
		// gives ballColor 2 and ball_fire. Any other type gets ballColor 6 and the plain ball
		// prefab.
		GameObject ball;
		switch (ballType) {
		case Item.Type.BALL_M:
			ballColor = 5;
			ball = Resources.Load<GameObject>("balls/prefabs/ball_master");
			break;
		case Item.Type.BALL_A:
			ballColor = 1;
			ball = Resources.Load<GameObject>("balls/prefabs/ball_air");
			break;
		case Item.Type.BALL_D:
			ballColor = 4;
			ball = Resources.Load<GameObject>("balls/prefabs/ball_darkness");
			break;
		case Item.Type.BALL_W:
			ballColor = 0;
			ball = Resources.Load<GameObject>("balls/prefabs/ball_water");
			break;
		case Item.Type.BALL_F:
			ballColor = 2;
			ball = Resources.Load<GameObject>("balls/prefabs/ball_fire");
			break;
		case Item.Type.BALL_E:
			ballColor = 3;
			ball = Resources.Load<GameObject>("balls/prefabs/ball_earth");
			break;
		default:
			ballColor = 6;
			ball = Resources.Load<GameObject>("balls/prefabs/ball");
			break;
		}
		// A missing prefab is only logged. No ball appears, but the capture request has already
		// been sent.
		if (ball == null) {
			Debug.LogError("No model found for ball " + ballType);
		} else {
			// The prefab is cloned, renamed "ball", shrunk to 0.025 and placed under ballRoot
			// keeping its local transform. The next Capture call therefore destroys it as a non-FX
			// child.
			ball = Instantiate(ball);
			ball.name = "ball";
			ball.transform.localScale = new Vector3(0.025f, 0.025f, 0.025f);
			ball.transform.SetParent(ballRoot.transform, false);
		}
	}

	/// <summary>
	/// Called when an alert dialog is dismissed after a capture failed event.
	/// No need to disallow "yes" response, because once an error is displayed,
	/// the scene is restarted.
	/// </summary>	
	public void CaptureDialogDismissed() {
		// Retry is switched off whatever value CaptureFailed stored before entering
		// CAPTURE_FAILURE.
		captureCanRetry = false;
		SetState(State.CAPTURE_FAILURE);
	}

	/// <summary>
	/// Called when a boss capture animation ball is ready to capture/miss.
	/// </summary>
	/// <param name="canRetry">If capture can be retried (e.g., connection lost, need to retry).</param>
	public void CaptureFailed(bool canRetry = false) {
		// Sets the same flags as CaptureSucceeded, but with no captured zomon. canRetry is stored
		// for whatever handles CAPTURE_BALL_THROWN.
		captureBallThrown = true;
		captureSucceeded = false;
		captureCanRetry = canRetry;
		capturedZomon = null;
		Zomon.Popup.Hide();
		SetState(State.CAPTURE_BALL_THROWN);
	}

	/// <summary>
	/// Called when a boss capture animation ball is ready to capture/miss.
	/// </summary>
	/// <param name="instance">The zomon instance if capture succeeds.</param>
	public void CaptureSucceeded(CreatureInstance instance) {
		// Semi-boss and boss captures go to separate flags. The captured zomon's id is also kept
		// in Dungeon.Info.
		if (Dungeon.Info.battleIsSemiBoss) {
			Dungeon.Info.semiBossWasCaptured = true;
		} else {
			Dungeon.Info.bossWasCaptured = true;
		}

		captureBallThrown = true;
		captureSucceeded = true;
		captureCanRetry = false;
		capturedZomon = instance;
		Dungeon.Info.lastCapturedZomonId = instance.zomonId;
		Zomon.Popup.Hide();
		SetState(State.CAPTURE_BALL_THROWN);
	}

	/// <summary>
	/// Returns the zomon instance if capture succeeded.
	/// </summary>
	/// <value>The captured zomon.</value>
	public CreatureInstance CapturedZomon {
		get {
			return capturedZomon;
		}
	}

	/// <summary>
	/// Called when player chooses to skip boss capture.
	/// </summary>
	public void CaptureSkipped() {
		// captureBallThrown is cleared so YOU_WIN is reached with no ball marked as thrown.
		captureBallThrown = false;
		Zomon.Popup.Hide();
		SetState(State.YOU_WIN);
	}

	/// <summary>
	/// Called when currently requested skill is authorized.
	/// Requesting skills go through the server, so it is mandatory to
	/// wait for a roundtrip to apply effects.
	/// </summary>
	public void UseSkillSucceeded(BattleStatus status) {
		Debug.Log("Executing player active skill (direct use): " + status.skillInfo.ToString());
		// The skill comes from the server's reply. skillUser and skillTime keep the values set
		// when the request was sent from the skill box.
		skill = status.skillInfo;
		skillMode = SkillMode.PLAYER_ACTIVE_SKILL;
		statusAfterSkill = status;
		SetState(State.SKILL_ACTIVATION);
		// Refreshes the activable flags on the health bars. Player slots use index i and enemy
		// slots 5+i; empty figure slots are skipped.
		for (int i = 0; i < 5; ++i) {
			if (playerFigures [i] != null) {
				healthBars [i].activableSkill = Dungeon.Info.playerActivableSkill [i];
			}
			if (enemyFigures [i] != null) {
				healthBars [5 + i].activableSkill = Dungeon.Info.enemyActivableSkill [i];
			}
		}
	}

	/// <summary>
	/// Called when we receive notification from server the skill has been activated and it must be
	/// processed.
	/// </summary>
	public void UseSkillReceived(BattleStatus status, bool player = false, bool beforeRoll = false, bool forceReplay = false) {
		// A message is routed by state. While the scene object is inactive, it waits for the start
		// of battle. While waiting for the enemy dice, player skills wait for the player's turn
		// and enemy skills for before the roll or after the attack. During a skill, it queues
		// behind that skill. During a restart, it waits for the player's turn. Otherwise only
		// forceReplay keeps it, and anything else is logged and dropped.
		if (!this.gameObject.activeSelf) {
			Debug.Log("Received skill usage at start of battle");
			pendingStartOfBattleSkills.Add(status);
		} else if (state == State.ENEMY_WAITING_FOR_DICE) {
			if (player) {
				pendingStartOfPlayerTurnSkills.Add(status);
			} else {
				if (beforeRoll) {
					pendingEnemySkillsBeforeRoll.Add(status);
				} else {
					pendingEnemySkillsAfterAttack.Add(status);
				}
			}
		} else if (state == State.WAITING_SKILL_DATA || state == State.SKILL_ACTIVATION) {
			pendingSkillsAfterActiveSkill.Add(status);
		} else if (state == State.AFTER_BATTLE && restartingBattle) {
			pendingStartOfPlayerTurnSkills.Add(status);
		} else if (forceReplay) {
			pendingStartOfBattleSkills.Add(status);
		} else {
			Debug.LogError("Skill usage received from server in state " + state);
		}
	}

	/// <summary>
	/// Runs skills for a certain battle time.
	/// </summary>
	/// <param name="status">Battle status holding the skill to run.</param>
	public void RunSkills(BattleStatus status) {
		// A status without skill info is only logged, and nothing is applied.
		if (status.skillInfo == null) {
			Debug.LogError("Attempt to run a null skill");
		} else {
			Debug.Log("Running immediate skills (" + status.stepType + ", " + (status.skillInfo.fx == null ? 0 : status.skillInfo.fx.Length) + " fx)");
			Debug.Log("Player team at skill usage: " + Dungeon.Info.playerTeam.ToString() 
				+ "\nEnemy team at skill usage: " + Dungeon.Info.enemyTeam.ToString());
			// A null fx list becomes an empty array, so this loop and later readers can iterate
			// it.
			if (status.skillInfo.fx == null) {
				status.skillInfo.fx = new SkillFX[0];
			}
			bool fxPlayerStarted = false;
			foreach (SkillFX fx in status.skillInfo.fx) {
				// A disable entry stops every active player sharing its skillUseId, then removes
				// those players from the list. Stop applies each player's pending status first.
				if (fx.disable) {
					Debug.Log("Disabling any skill with user id " + fx.skillUseId);
					activeSkillPlayers.ForEach(
						delegate(SkillPlayer player) {
							if (player.fx.skillUseId == fx.skillUseId) {
								player.Stop();
							}
						});
					activeSkillPlayers.RemoveAll(
						delegate(SkillPlayer player) {
							return player.fx.skillUseId == fx.skillUseId;
						});
				} else {
					// Started players stay in activeSkillPlayers until a disable entry or a figure
					// death removes them.
					SkillPlayer fxPlayer = CreateSkillPlayer(fx, status, status.skillInfo.sourceZomon);
					fxPlayer.Start();
					activeSkillPlayers.Add(fxPlayer);
					fxPlayerStarted = true;
				}
			}
			// When no player started, for example an empty fx list or only disable entries, the
			// whole status is applied at once so the teams still change.
			if (!fxPlayerStarted) {
				SkillPlayer.ApplyStatus(status);
			}
		}
	}

	/// <summary>
	/// The arguments arrive as rank, legend, stars, and each goes to its matching previous field.
	/// </summary>
	public void SetPreviousPlayerPVPStats(int rank, int legend, int stars)
	{
		previousRank = rank;
		previousStars = stars;
		previousLegend = legend;
	}

	private void EnablePostProcessing()
	{
		PostProcessing pp = mainCamera.GetComponent<PostProcessing>();
		pp.enabled = true;
		pp.blur = 0;
		pp.grayScale = 0;
		pp.dim = 1;
	}

	private void ShowSkillBox(SourceZomon source) {
		// In the tutorial, the box opens only when both ShowSkillBars and SkillsBoxShown allow it.
		if (Tutorial.Active) {
			if (!Tutorial.Instance.ShowSkillBars()) {
				return;
			}
			if (!Tutorial.Instance.SkillsBoxShown(skillBox, source)) {
				return;
			}
		}
		BattleTeam.CreatureStats stats = GetFigureStats(source);
		// Only the icon matching the creature's first type stays on.
		skillBox.Find("WATER").gameObject.SetActive(stats.creature.firstType == Creature.Type.WATER);
		skillBox.Find("EARTH").gameObject.SetActive(stats.creature.firstType == Creature.Type.EARTH);
		skillBox.Find("FIRE").gameObject.SetActive(stats.creature.firstType == Creature.Type.FIRE);
		skillBox.Find("DARKNESS").gameObject.SetActive(stats.creature.firstType == Creature.Type.DARKNESS);
		skillBox.Find("AIR").gameObject.SetActive(stats.creature.firstType == Creature.Type.AIR);
		skillBox.Find ("Creature Name/Text").GetComponent<Text> ().text = stats.creature.name;
		skillBox.Find ("Rarity").GetComponent<Image> ().sprite = CreatureIconBuilder.SpriteRarity (stats.creature.rarity);
		CreatureIconBuilder.Update (skillBox.Find ("Creature").gameObject, stats.creature);
		skillBox.Find ("Creature/Rarity").gameObject.SetActive (false);
		skillBox.Find ("Stats/Block/1/Atk").GetComponent<Text> ().text = string.Format ("{0:n0}", stats.attack);
		skillBox.Find ("Stats/Block/1/Def").GetComponent<Text> ().text = string.Format ("{0:n0}", stats.defense);
		skillBox.Find ("Stats/Block/2/Eva").GetComponent<Text> ().text = string.Format ("{0:n0}", stats.evade);
		skillBox.Find ("Stats/Block/2/Cri").GetComponent<Text> ().text = string.Format ("{0:n0}", stats.critical);
		skillBox.Find ("Stats/HP").GetComponent<Text> ().text = string.Format ("HP: {0:n0}/{1:n0}", stats.currentHealth, stats.maxHealth);
		skillBox.Find ("Name/Text").GetComponent<Text> ().text = stats.creature.skillName;
		skillBox.Find ("Description/Text").GetComponent<Text> ().text = stats.creature.skillDescription;
		// Only a player figure with its playerActivableSkill entry set counts as activable.
		// Enemies always get the read-only view with stats.
		bool isPlayer = SourceZomonIndexer.IsPlayer(source);
		bool isActivable = false;
		if (isPlayer && Dungeon.Info.playerActivableSkill != null && Dungeon.Info.playerActivableSkill [(int)source]) {
			isActivable = true;
		}
		skillBox.Find ("Charges/Text").GetComponent<Text> ().text = string.Format ("Charges: {0}/{1}", stats.skillBar, stats.maxSkillBar);
		// For an activable figure, the Yes/No buttons replace the name and stats. Otherwise the
		// stats show and skillBoxButtonsVisible is cleared. Charges are visible in both cases.
		if (isPlayer && isActivable) {
			skillBox.Find ("Creature Name").gameObject.SetActive (false);
			skillBox.Find ("Stats").gameObject.SetActive (false);
			skillBox.Find ("Buttons Separator").gameObject.SetActive (true);
			skillBox.Find ("Buttons").gameObject.SetActive (true);
			skillBox.Find ("Charges").gameObject.SetActive (isPlayer);
			skillBoxButtonsVisible = true;
		} else {
			skillBox.Find ("Creature Name").gameObject.SetActive (true);
			skillBox.Find ("Stats").gameObject.SetActive (true);
			skillBox.Find ("Buttons Separator").gameObject.SetActive (false);
			skillBox.Find ("Buttons").gameObject.SetActive (false);
			skillBox.Find ("Charges").gameObject.SetActive (true);
			skillBoxButtonsVisible = false;
		}
		// The current state is saved so that hiding the box returns to it and the Yes button can
		// derive the skill timing from it.
		skillBoxSource = source;
		skillBoxReturnState = state;
		SetState (State.SKILL_BOX);

		skillBox.GetComponent<AutoHide>().Show ();
	}

	private void HideSkillBox() {
		// The earlier state is restored only when the hide animation calls back.
		skillBox.GetComponent<AutoHide>().Hide (delegate() {
			SetState (skillBoxReturnState);
		});
	}

	public void SkillBoxNoButtonPressed() {
		HideSkillBox ();
	}

	public void SkillBoxYesButtonPressed() {
		if (Tutorial.Active) {
			Tutorial.Instance.SkillLaunched();
		}
		// Everything happens in the hide callback, after the box has gone. The request carries the
		// figure index and targetEnemy. WAITING_SKILL_DATA lasts until the server's reply arrives
		// through UseSkillSucceeded.
		skillBox.GetComponent<AutoHide>().Hide (delegate() {
			skillMode = SkillMode.PLAYER_ACTIVE_SKILL;
			skillUser = skillBoxSource;
			// A box opened from PLAYER_ROLL_BUTTON means the skill runs before the roll; any other
			// saved state means after the attack.
			skillTime = skillBoxReturnState == State.PLAYER_ROLL_BUTTON ? SkillTime.PLAYER_BEFORE_ROLL : SkillTime.PLAYER_AFTER_ATTACK;
			new UseSkill((int) skillBoxSource, targetEnemy).Send();
			SetState(State.WAITING_SKILL_DATA);
		});
	}

	/// <summary>
	/// Animation data of a dying figure.
	/// </summary>
	private class DyingAnimation {
		/// <summary>
		/// This is the model child (child 0) of the figure root. ShowDeath compares against it to
		/// spot a figure that is already dying.
		/// </summary>
		public GameObject figure;
		public DeathState state;
		public int frameCount;
		public Vector3 initialPosition;
		public Vector3 targetPosition;
		public Vector3 initialScale;
		public GameObject fx;
		/// <summary>
		/// Set only for the enemy leader in a boss battle.
		/// </summary>
		public bool isBoss;
		/// <summary>
		/// IsFigurePendingARevival sorts the dying list by this value.
		/// </summary>
		public SourceZomon source;
	}

	/// <summary>
	/// Animation data of an evading figure.
	/// </summary>
	private class EvadingAnimation {
		public GameObject figure;
		public int frameCount;
		public int waitCount;
		public Vector3 initialPosition;
	}

	/// <summary>
	/// Base class of every skill FX player.
	/// </summary>
	public abstract class SkillPlayer {
		/// <summary>
		/// The FX entry this player shows. Its zomons and textOverlays decide which figures
		/// ApplyStatus updates.
		/// </summary>
		public SkillFX fx;
		/// <summary>
		/// This status is copied into the Dungeon.Info teams when the FX applies it; null means no
		/// change.
		/// </summary>
		public BattleStatus statusAfterSkill;
		public SourceZomon user;
		public SourceZomon target;
		public float launchTime;
		public bool finished;
		/// <summary>
		/// When set, ApplyStatus does nothing for this player.
		/// </summary>
		public bool dontApplyStatus;
		public bool applyStatusOnlyToZomonsInList;
		public bool doubleSize;
		/// <summary>
		/// Makes the status apply at most once per player, even when Start and Stop both call
		/// ApplyStatus.
		/// </summary>
		protected bool statusApplied;

		public abstract void Update(float t);

		public abstract void Start();

		public virtual void DestroyVisuals() {
		}

		/// <summary>
		/// The default Stop applies any status not yet applied, then marks the player finished.
		/// </summary>
		public virtual void Stop() {
			this.ApplyStatus();
			finished = true;
		}

		/// <summary>
		/// Compares each of the five slots before and after an update. A figure whose health went
		/// from above zero to exactly zero gets its death animation; slots already at zero are
		/// skipped.
		/// </summary>
		private static void ShowDeathAnimations(BattleTeam previous, BattleTeam current, bool player) {
			for (int i = 0; i < 5; i++) {
				if (previous.currentHealth [i] > 0 && current.currentHealth [i] == 0) {
					Zomon.BattleScene.ShowDeath(player, i);
				}
			}
		}

		/// <summary>
		/// Overlay texts have the form kind/value: "damage/120" shows 120 as damage, "healing/50"
		/// shows +50, and "text/Miss" shows Miss. Only the part up to the next slash is used. Empty
		/// text or an unknown kind shows nothing.
		/// </summary>
		private static void ShowOverlay(SourceZomon source, string text) {
			if (string.IsNullOrEmpty(text)) {
				return;
			}
			bool isPlayer = SourceZomonIndexer.IsPlayer(source);
			int figureIndex = SourceZomonIndexer.FigureIndex(source);
			if (text.StartsWith("damage/")) {
				Zomon.BattleScene.ShowDamageOverlay(isPlayer, figureIndex, text.Split('/')[1], DamageOverlayMode.DAMAGE);
			} else if (text.StartsWith("healing/")) {
				Zomon.BattleScene.ShowDamageOverlay(isPlayer, figureIndex, "+" + text.Split('/')[1], DamageOverlayMode.HEALING);
			} else if (text.StartsWith("text/")) {
				Zomon.BattleScene.ShowDamageOverlay(isPlayer, figureIndex, text.Split('/')[1], DamageOverlayMode.TEXT);
			}
		}

		public void ApplyStatus() {
			if (statusApplied) {
				return;
			}
			if (dontApplyStatus) {
				return;
			}
			Debug.Log("Applying status change after FX " + (fx != null ? fx.ToString() : string.Empty) + " " + GetType()
				+ " -> only to zomons in list: " + applyStatusOnlyToZomonsInList);
			// Which figures get the status depends on fx. If fx is null, the whole status applies.
			// In listed-only mode, the listed zomons get it with their overlays, and the user also
			// gets it, without an overlay, if not already listed. If both lists are present, the
			// listed zomons get it. Otherwise the whole status applies and no overlays show,
			// because no zomon list reaches the static method.
			if (fx == null) {
				ApplyStatus(null, null, statusAfterSkill);
			} else if (applyStatusOnlyToZomonsInList) {
				if (fx.zomons != null) {
					ApplyStatus(fx.zomons, fx.textOverlays, statusAfterSkill);
				}
				if (fx.zomons == null || !Array.Exists(fx.zomons, delegate(SourceZomon zomon) { return zomon == user; })) {
					ApplyStatus(new SourceZomon[] { user }, null, statusAfterSkill);
				}
			} else if (fx.textOverlays != null && fx.zomons != null) {
				ApplyStatus(fx.zomons, fx.textOverlays, statusAfterSkill);
			} else {
				ApplyStatus(null, fx.textOverlays, statusAfterSkill);
			}
			// The overlays are cleared from fx, so a later application of the same entry does not
			// show them again.
			statusApplied = true;
			if (fx != null) {
				fx.textOverlays = null;
			}
		}

		public static void ApplyStatus(BattleStatus statusAfterSkill) {
			ApplyStatus(null, null, statusAfterSkill);
		}

		/// <summary>
		/// The teams are captured before any update, so ShowDeathAnimations can compare health
		/// before and after. If the overlay count differs from the zomon count, the overlays are
		/// dropped but the stats are still applied.
		/// </summary>
		public static void ApplyStatus(SourceZomon[] zomons, string[] textOverlays, BattleStatus statusAfterSkill) {
			if (statusAfterSkill == null) {
				return;
			}
			BattleTeam previousPlayerTeam = new BattleTeam(Dungeon.Info.playerTeam);
			BattleTeam previousEnemyTeam = new BattleTeam(Dungeon.Info.enemyTeam);
			if (textOverlays != null && zomons != null && textOverlays.Length != zomons.Length) {
				Debug.LogError("Invalid overlays for zomons list");
				textOverlays = null;
			}
			// A null or empty list copies all stats for both teams.
			if (zomons == null || zomons.Length == 0) {
				Debug.Log("Applying status to all zomons\nPlayer status: " + statusAfterSkill.playerTeam.ToString()
					+ "\nEnemy status: " + statusAfterSkill.enemyTeam.ToString());
				Dungeon.Info.enemyTeam.CopyStatsFrom(statusAfterSkill.enemyTeam);
				Dungeon.Info.playerTeam.CopyStatsFrom(statusAfterSkill.playerTeam);
			} else {
				Debug.Log("Applying status to zomons: " + string.Join(", ", Array.ConvertAll(zomons, delegate(SourceZomon zomon) { return zomon.ToString(); }))
					+ "\nPlayer status: " + statusAfterSkill.playerTeam.ToString()
					+ "\nEnemy status: " + statusAfterSkill.enemyTeam.ToString());
				for (int i = 0; i < zomons.Length; i++) {
					SourceZomon zomon = zomons [i];
					if (textOverlays != null) {
						ShowOverlay(zomon, textOverlays [i]);
					}
					// Each source maps to one team slot: leader 0, members 1 to 3, and player
					// helper 4. Sources not listed here change nothing.
					switch (zomon) {
					case SourceZomon.ENEMY_LEADER:
						Dungeon.Info.enemyTeam.CopyStatsFrom(statusAfterSkill.enemyTeam, 0);
						break;
					case SourceZomon.ENEMY_1:
						Dungeon.Info.enemyTeam.CopyStatsFrom(statusAfterSkill.enemyTeam, 1);
						break;
					case SourceZomon.ENEMY_2:
						Dungeon.Info.enemyTeam.CopyStatsFrom(statusAfterSkill.enemyTeam, 2);
						break;
					case SourceZomon.ENEMY_3:
						Dungeon.Info.enemyTeam.CopyStatsFrom(statusAfterSkill.enemyTeam, 3);
						break;
					case SourceZomon.PLAYER_LEADER:
						Dungeon.Info.playerTeam.CopyStatsFrom(statusAfterSkill.playerTeam, 0);
						break;
					case SourceZomon.PLAYER_1:
						Dungeon.Info.playerTeam.CopyStatsFrom(statusAfterSkill.playerTeam, 1);
						break;
					case SourceZomon.PLAYER_2:
						Dungeon.Info.playerTeam.CopyStatsFrom(statusAfterSkill.playerTeam, 2);
						break;
					case SourceZomon.PLAYER_3:
						Dungeon.Info.playerTeam.CopyStatsFrom(statusAfterSkill.playerTeam, 3);
						break;
					case SourceZomon.PLAYER_HELPER:
						Dungeon.Info.playerTeam.CopyStatsFrom(statusAfterSkill.playerTeam, 4);
						break;
					}
				}
			}
			ShowDeathAnimations(previousPlayerTeam, Dungeon.Info.playerTeam, true);
			ShowDeathAnimations(previousEnemyTeam, Dungeon.Info.enemyTeam, false);
		}

		/// <summary>
		/// These helpers read the live scene through Zomon.BattleScene. activeSkillPlayers is the
		/// same list that RunSkills and ShowDeath modify.
		/// </summary>
		protected Vector3 GetFigurePosition(SourceZomon source) {
			return Zomon.BattleScene.GetFigurePosition(source);
		}

		protected Transform skillParticles {
			get {
				return Zomon.BattleScene.skillParticles;
			}
		}

		protected List<SkillPlayer> activeSkillPlayers {
			get {
				return Zomon.BattleScene.activeSkillPlayers;
			}
		}
	}

	/// <summary>
	/// Skill FX that only waits.
	/// </summary>
	public class SkillDelay : SkillPlayer {
		/// <summary>
		/// Shows nothing; its status is applied only when Stop runs.
		/// </summary>
		public override void Start() {
		}

		public override void Update(float t) {
		}
	}

	/// <summary>
	/// Skill FX that shakes the main camera.
	/// </summary>
	public class SkillShake : SkillPlayer {
		public override void Start() {
			// A magnitude of 0 is written back into fx as 1. Time and amount scale with it; for
			// example, magnitude 2 gives shakeTime 2.5 and shakeAmount 0.5.
			if (fx.magnitude == 0f) {
				fx.magnitude = 1f;
			}
			CameraShake shake = Zomon.BattleScene.mainCamera.GetComponent<CameraShake>();
			shake.shakeTime = fx.magnitude * 1.25f;
			shake.shakeAmount = fx.magnitude * 0.25f;
			shake.enabled = true;
		}

		public override void Update(float t) {
		}
	}

	/// <summary>
	/// Skill FX that plays a sound, optionally from a bundle ("bundle/sound").
	/// </summary>
	public class SkillSound : SkillPlayer {
		public override void Start() {
			// "ui/click" plays click from the bundle ui. Text without a slash is played as a plain
			// sound name.
			string[] parts = fx.image.Split('/');
			if (parts.Length > 1) {
				Zomon.AudioPlayer.PlayBundleFX(parts [1], parts [0]);
			} else {
				Zomon.AudioPlayer.PlayFX(fx.image);
			}
		}

		public override void Update(float t) {
		}
	}

	/// <summary>
	/// Skill FX that applies the battle status right away.
	/// </summary>
	public class SkillUpdateStats : SkillPlayer {
		private bool legacyVersion;

		public SkillUpdateStats(bool legacyVersion) {
			this.legacyVersion = legacyVersion;
		}

		public override void Start() {
			// Non-legacy entries update only the listed zomons plus the user; legacy ones fall
			// back to the other rules in ApplyStatus.
			if (!legacyVersion) {
				applyStatusOnlyToZomonsInList = true;
			}
			this.ApplyStatus();
		}

		public override void Update(float t) {
		}

		/// <summary>
		/// Stop does nothing here: the status was applied in Start, and finished is left unchanged.
		/// </summary>
		public override void Stop() {
		}
	}

	/// <summary>
	/// Skill FX that shows an object over the target figure.
	/// </summary>
	public class SkillMesh : SkillPlayer {
		protected GameObject mesh;
		protected bool disappearing;

		public override void Start() {
			Debug.Log("[Skill] Creating object " + fx.image + " for skill " + fx);
			applyStatusOnlyToZomonsInList = true;
			// The target is the first listed zomon, or the user if none is listed. An enemy leader
			// in a boss battle asks for a doubled object.
			if (fx.zomons != null && fx.zomons.Length > 0) {
				target = fx.zomons [0];
			} else {
				target = user;
			}
			if (target == SourceZomon.ENEMY_LEADER && Dungeon.Info.battleIsBoss) {
				doubleSize = true;
			}
			// Only one object is shown per image and target. If another active SkillMesh already
			// shows it, this one returns early without creating an object or applying its status.
			if (fx.zomons != null && fx.zomons.Length > 0) {
				foreach (SkillPlayer player in activeSkillPlayers) {
					if (player is SkillMesh && player.target == target && player.fx.image == fx.image) {
						Debug.LogWarning("Object FX " + fx.image + " ignored, an active one is already present in " + target);
						return;
					}
				}
			}
			Transform particle = null;
			// A ready-made "_2x" object is preferred, and when one is found no scaling is done.
			// Otherwise the normal object's scale and particle start sizes are both doubled below.
			if (doubleSize) {
				particle = skillParticles.Find(fx.image + "_2x");
				if (particle != null) {
					doubleSize = false;
				}
			}
			if (particle == null) {
				particle = skillParticles.Find(fx.image);
				if (particle == null) {
					Debug.LogError("Unable to find particle " + fx.image);
				}
			}
			if (particle != null) {
				// The clone sits under skillParticles and is named after the image and skillUseId.
				// Update keeps it on the target's position.
				mesh = Object.Instantiate(particle.gameObject);
				mesh.transform.SetParent(skillParticles, false);
				mesh.name = "object " + fx.image + " [Skill " + fx.skillUseId + "]";
				if (doubleSize) {
					mesh.transform.localScale *= 2f;
					foreach (ParticleSystem particleSystem in mesh.GetComponentsInChildren<ParticleSystem>(true)) {
						particleSystem.startSize *= 2f;
					}
				}
				mesh.gameObject.SetActive(true);
				mesh.transform.position = GetFigurePosition(target);
			}
			this.ApplyStatus();
		}

		public override void Stop() {
			// If another SkillMesh with the same target and image has no object, the visible
			// object is handed to it and Stop returns without calling base.Stop. Otherwise the
			// object is destroyed at once, or faded through AutoHide and destroyed in its
			// callback. The disappearing flag prevents a second hide.
			if (mesh != null && !disappearing) {
				foreach (SkillPlayer player in activeSkillPlayers) {
					if (player is SkillMesh && player.target == target && player.fx.image == fx.image) {
						SkillMesh other = player as SkillMesh;
						if (other.mesh == null) {
							// Hand the visible object over to the other player showing the same FX
							mesh.name = "object " + player.fx.image + " [Skill " + player.fx.skillUseId + "]";
							other.mesh = mesh;
							return;
						}
					}
				}
				AutoHide autoHide = mesh.GetComponent<AutoHide>();
				if (autoHide == null) {
					Object.Destroy(mesh);
					mesh = null;
				} else {
					autoHide.Hide(delegate() {
						Object.Destroy(mesh);
					});
					disappearing = true;
				}
			}
			base.Stop();
		}

		public override void DestroyVisuals() {
			if (mesh != null) {
				Object.Destroy(mesh);
			}
		}

		/// <summary>
		/// Keeps the object over its figure, which moves during attacks.
		/// </summary>
		public override void Update(float t) {
			if (mesh != null) {
				mesh.transform.position = GetFigurePosition(target);
			}
		}
	}

	/// <summary>
	/// Skill FX that plays a particle system.
	/// </summary>
	public partial class SkillParticle : SkillPlayer {
		protected GameObject skillParticle;
	}
}
