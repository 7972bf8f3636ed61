/*
 * Runs the battle screen frame by frame and turns touches and button presses into battle progress.
 * FixedUpdate first advances the shared animations (pause overlay, dice reveal, dying and evading
 * figures, health bars, skill effects, light fade, long-press timing), then runs one step of the
 * phase held in `state`, timed by `frameCount`, which grows by one at the end of each unpaused
 * tick. The input handlers and the dice and target reply handlers read and change the same fields
 * and call SetState to move between phases. A tutorial can hold a phase by returning early, which
 * also skips the `frameCount` increment and so freezes that phase's timeline.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Linq;

public partial class BattleScene : MonoBehaviour 
{

	/// <summary>
	/// While paused, only the pause overlay and the dice pause flags are updated, so no phase
	/// timer, animation or state advances until `paused` is cleared.
	/// </summary>
	void FixedUpdate()
	{
		if (paused)
		{
			// The roll and end-of-turn phases set the button back to `!paused` on every tick, so
			// it reappears on its own after unpausing.
			button.gameObject.SetActive(false);
			foreach (DiceBehaviour db in dice)
			{
				db.paused = true;
			}
			// Starting from clear alpha makes the first pause fade in from zero rather than from
			// the overlay's last colour.
			if (!pauseFadeRect.gameObject.activeSelf)
			{
				pauseFadeRect.color = Color.clear;
				pauseFadeRect.gameObject.SetActive(true);
			}
			// Lerp with factor 0.1 closes 10% of the remaining gap per tick: 0, 0.05, 0.095, and
			// so on towards 0.5.
			pauseFadeRect.color = new Color(0f, 0f, 0f, Mathf.Lerp(pauseFadeRect.color.a, .5f, 0.1f));
		}
		else
		{
			foreach (DiceBehaviour db in dice)
			{
				db.paused = false;
			}
			if (pauseFadeRect.gameObject.activeSelf)
			{
				pauseFadeRect.color = new Color(0f, 0f, 0f, Mathf.Lerp(pauseFadeRect.color.a, 0f, 0.1f));
				// The lerp never reaches zero, so a threshold ends the fade; from 0.5 at 10% per
				// tick that takes about 44 ticks (0.5 × 0.9^44 ≈ 0.0049).
				if (pauseFadeRect.color.a < .005f)
				{
					pauseFadeRect.gameObject.SetActive(false);
				}
			}
			if (diceActivationDelay > 0)
			{
				// The pre-decrement reveals the dice on the tick the counter reaches exactly zero,
				// and only the first `diceActivationCount` entries are shown.
				if ((--diceActivationDelay) == 0)
				{
					for (int i = 0; i < diceActivationCount; i++)
					{
						dice[i].gameObject.SetActive(true);
					}
				}
			}
	
			if (dying.Count > 0)
			{
				foreach (DyingAnimation da in dying)
				{
					AnimateDyingFigure(da);
				}
				// Pruning happens after the foreach into a new list, so the list is not changed
				// while it is being enumerated; disabled and revived entries are dropped.
				dying = dying
					.Where(d => d.state != DeathState.DISABLED && d.state != DeathState.REVIVED)
						.ToList();
			}
			if (evading.Count > 0)
			{
				foreach (EvadingAnimation da in evading)
				{
					AnimateEvasion(da);
				}
				// An evasion is removed once its own frame counter reaches EVADE_FRAMES.
				evading = evading
					.Where(d => d.frameCount < EVADE_FRAMES)
						.ToList();
			}
			// Slots 0–4 on each side; `healthBars` keeps player bars at 0–4 and enemy bars at 5–9.
			for (int i = 0; i < 5; i++)
			{
				// Bars for the player creatures
				if (playerFigures[i] != null)
				{
					HealthBarStatus status = GetHealthBarStats(Dungeon.Info.playerTeam.GetCreatureStats(i));
					// A figure waiting for revival keeps its bar frozen unless its health is
					// already zero or less.
					if (!IsFigurePendingARevival(true, i) || status.health <= 0f)
					{
						status.activableSkill = Dungeon.Info.playerActivableSkill[i];
						healthBars[i] = AnimateHealthBar(playerFigures[i], healthBars[i], status);
					}
				}
				// Bars for the enemy creatures
				if (enemyFigures[i] != null)
				{
					HealthBarStatus status = GetHealthBarStats(Dungeon.Info.enemyTeam.GetCreatureStats(i));
					if (IsFigurePendingARevival(false, i) && status.health > 0f)
					{
						// `continue` only skips the rest of this enemy slot, since the enemy block
						// is the last work in the loop body.
						continue;
					}
					status.activableSkill = Dungeon.Info.enemyActivableSkill[i];
					// A queued activation for this enemy turns the skill indicator on even when
					// the stored flag is false.
					if (AnyPendingSkillActivation(SourceZomonIndexer.Enemy(i)))
					{
						status.activableSkill = true;
					}
					healthBars[5 + i] = AnimateHealthBar(enemyFigures[i], healthBars[5 + i], status);
				}
			}
			// Animating skill fxs
			if (activeSkillPlayers.Count > 0)
			{
				foreach (SkillPlayer player in activeSkillPlayers)
				{
					float elapsedTime = Time.time - player.launchTime;
					// With a positive duration the player gets progress from 0 to 1, e.g. 1 s into
					// a 2 s effect gives 0.5; a permanent effect keeps receiving 1 and is never
					// marked finished here.
					if (player.fx.duration > 0f)
					{
						player.Update(Mathf.Clamp01(elapsedTime / player.fx.duration));
						if (elapsedTime > player.fx.duration && !player.fx.permanent)
						{
							player.finished = true;
						}
					}
					else
					{
						// With zero or negative duration the player receives raw elapsed seconds
						// and is not marked finished by this loop.
						player.Update(elapsedTime);
					}
				}
				activeSkillPlayers.RemoveAll(player => player.finished);
			}
			// Lights fading
			LightsFader lightsFader = GetComponent<LightsFader>();
			// During a light fade every CanvasGroup under `figures` takes the fader's intensity as
			// its alpha.
			if (lightsFader.state == LightsFader.Mode.FADE_IN || lightsFader.state == LightsFader.Mode.FADE_OUT)
			{
				CanvasGroup[] groups = figures.GetComponentsInChildren<CanvasGroup>();
				foreach (CanvasGroup group in groups)
				{
					group.alpha = lightsFader.intensity;
				}
			}
			// Manage the down touch processing
			if (pointerDown)
			{
				pointerDownTicks++;
				// A press counts as a hold after 25 unpaused fixed ticks (about half a second at
				// Unity's default 0.02 s step); clearing `pointerDown` makes UserHold fire only
				// once per press.
				if (pointerDownTicks == 25)
				{
					UserHold();
					pointerDown = false;
				}
			}
			
			// Each case runs one step of the current phase; a case that returns early skips the
			// `frameCount` increment at the bottom.
			switch (state)
			{
			case State.COIN_TOSS:
				if (frameCount == COIN_YOU_GO_FIRST_FRAME)
				{
					youGoFirst.gameObject.SetActive(true);
				}
				if (frameCount <= COIN_FADE_IN_FRAMES)
				{
					// Over the fade-in the dim plane rises to half opacity and the coin colourise
					// alpha to full.
					float intensity = frameCount / (float)COIN_FADE_IN_FRAMES;
					coinDimPlane.GetComponent<MeshRenderer>().material.SetColor("_Color", new Color(0f, 0f, 0f, intensity / 2f));
					coin.GetComponent<MeshRenderer>().material.SetColor("_Colorize", new Color(1f, 1f, 1f, intensity));
					// This remap keeps the add colour at its start value for the first half, then
					// ramps it; at intensity 0.75 it gives 0.5, so the add colour is (0.5, 0.5,
					// 0.23).
					intensity = Mathf.Clamp01(2f * intensity - 1f);
					coin.GetComponent<MeshRenderer>().material.SetColor("_AddColor", new Color(1f - intensity, 1f - intensity, Mathf.Lerp(0.46f, 0f, intensity), 0f));
				}
				if (frameCount >= 150)
				{
					if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
					{
						return;
					}

					// The value falls to 0 at COIN_ANIMATION_FRAMES; above 0.5 it is remapped by 2
					// − 2x (1 → 0, 0.5 → 1) to brighten the add colour, and below 0.5 the coin and
					// dim plane fade out.
					float intensity = (COIN_ANIMATION_FRAMES - frameCount) / (float)COIN_FADE_OUT_FRAMES;
					if (intensity > 0.5f)
					{
						intensity = 2.0f - 2.0f * intensity;
						coin.GetComponent<MeshRenderer>().material.SetColor("_AddColor", new Color(intensity, intensity, Mathf.Lerp(0f, 0.46f, intensity), 0f));
					}
					else
					{
						coin.GetComponent<MeshRenderer>().material.SetColor("_Colorize", new Color(1f, 1f, 1f, 2f * intensity));
						if (!coinDisappearFX.gameObject.activeSelf)
						{
							coinDisappearFX.SetActive(true);
						}
						coinDimPlane.GetComponent<MeshRenderer>().material.SetColor("_Color", new Color(0f, 0f, 0f, intensity));
					}
				}
				if (frameCount >= COIN_ANIMATION_FRAMES)
				{
					coin.gameObject.SetActive(false);
					coinDimPlane.gameObject.SetActive(false);

					// Each start-of-battle skill is taken from the front of the queue and runs
					// through SKILL_ACTIVATION, with its queue entry stored as the status to apply
					// after it.
					if (pendingStartOfBattleSkills.Count > 0)
					{
						Debug.Log("Executing skill at start of battle (" + pendingStartOfBattleSkills.Count + " remaining)");
						skillTime = SkillTime.COIN_TOSS;
						skill = pendingStartOfBattleSkills[0].skillInfo;
						skillUser = skill.sourceZomon;
						skillMode = SourceZomonIndexer.IsPlayer(skillUser) ? SkillMode.PLAYER_ACTIVE_SKILL : SkillMode.ENEMY_ACTIVE_SKILL;
						statusAfterSkill = pendingStartOfBattleSkills[0];
						pendingStartOfBattleSkills.RemoveAt(0);
						SetState(State.SKILL_ACTIVATION);
					}
					else if (!Dungeon.Info.battleCoinTossWinner)
					{
						// A lost toss asks for the enemy roll and waits for the dice.
						new RollDiceEnemy().Send();
						SetState(State.ENEMY_WAITING_FOR_DICE);
					}
					else
					{
						SetState(State.PLAYER_ROLL_BUTTON);
					}
				}
				else
				{
					// `coinAngle` is indexed by frame, so it needs an entry for every frame before
					// COIN_ANIMATION_FRAMES.
					coin.localEulerAngles = new Vector3(coinAngle[frameCount], 0f, 180f);
				}
				break;
			case State.YOUR_TURN:
				if (frameCount <= YOUR_TURN_APPEAR_FRAMES)
				{
					float intensity = frameCount / (float)YOUR_TURN_APPEAR_FRAMES;
					float max = 0.75f;
					// The elastic ease grows the banner from YOUR_TURN_SCALE_FROM by up to 0.75
					// over the appear frames.
					float scale = EaseElasticOut(intensity, 0.3f) * max + YOUR_TURN_SCALE_FROM;
					yourTurnFrame.transform.localScale = new Vector3(scale, scale);
				}
				else if (frameCount <= 90)
				{
					// Wait for the user to touch the screen. This is processed in UserTap()
					
				}
				else if (frameCount <= 98)
				{
					// The banner alpha falls as `frameCount` moves past the appear and waiting
					// spans.
					float i = (frameCount - YOUR_TURN_WAITING_FRAMES - YOUR_TURN_APPEAR_FRAMES) / (float)YOUR_TURN_DISAPPEAR_FRAMES;
					yourTurnFrame.alpha = 1f - i;
				}
				else
				{
					// Start-of-turn skills are taken from the front of their queue one at a time
					// before the roll button appears.
					if (pendingStartOfPlayerTurnSkills.Count > 0)
					{
						Debug.Log("Executing skill at start of player turn (" + pendingStartOfPlayerTurnSkills.Count + " remaining)");
						skillTime = SkillTime.PLAYER_START_OF_TURN;
						skill = pendingStartOfPlayerTurnSkills[0].skillInfo;
						skillUser = skill.sourceZomon;
						skillMode = SourceZomonIndexer.IsPlayer(skillUser) ? SkillMode.PLAYER_ACTIVE_SKILL : SkillMode.ENEMY_ACTIVE_SKILL;
						statusAfterSkill = pendingStartOfPlayerTurnSkills[0];
						pendingStartOfPlayerTurnSkills.RemoveAt(0);
						SetState(State.SKILL_ACTIVATION);
					}
					else
					{
						SetState(State.PLAYER_ROLL_BUTTON);
					}
				}
				break;
			case State.SKILL_ANIMATION:
				UpdateSkillAnimationState();
				break;
			case State.SKILL_ACTIVATION:
				UpdateSkillActivationState();
				break;
			case State.PLAYER_END_OF_TURN_BUTTON:
				button.gameObject.SetActive(!paused);
				// All enemies gone ends the battle: a boss battle that allows capture opens the
				// capture dialog, otherwise the win phase starts.
				if (!AnyEnemyFigureAlive())
				{
					if (Dungeon.Info.battleIsBoss && IsCaptureAllowed())
					{
						SetState(State.CAPTURE_DIALOG);
					}
					else
					{
						SetState(State.YOU_WIN);
					}
				}
				break;
			case State.PLAYER_ROLL_BUTTON:
				button.gameObject.SetActive(!paused);
				// `rollDiceMessageReceived` is set by PlayerDiceRolled; both checks run on the
				// same tick, so a win found afterwards overrides the roll transition.
				if (rollDiceMessageReceived)
				{
					SetState(State.PLAYER_DICE_ROLLING);
				}
				if (!AnyEnemyFigureAlive())
				{
					if (Dungeon.Info.battleIsBoss && IsCaptureAllowed())
					{
						SetState(State.CAPTURE_DIALOG);
					}
					else
					{
						SetState(State.YOU_WIN);
					}
				}
				break;
			case State.RANK_ANIMATION:
				// The banner fades out over 8 frames, then AnimateRank runs each tick until the
				// rank sequence is finished or disabled.
				if (frameCount <= 8)
				{
					float intensity = frameCount / 8f;
					yourTurnFrame.alpha = 1f - intensity;
				}
				else
				{
					yourTurnFrame.gameObject.SetActive(false);
					AnimateRank();
					if (rankState == RankState.FINISHED || rankState == RankState.DISABLED)
					{
						SetState(State.AFTER_BATTLE);
					}
				}
				break;
			case State.YOU_LOSE:
			case State.YOU_WIN:
				if (frameCount <= 60)
				{
					float intensity = frameCount / 60f;
					float max = 0.75f;
					// The banner pops in over 60 frames, its scale easing from 0.25 towards 1.0.
					float scale = EaseElasticOut(intensity, 0.3f) * max + 0.25f;
					yourTurnFrame.transform.localScale = new Vector3(scale, scale);
				}
				// Blur and grayscale ramp from 0 to 1 over BLUR_FRAMES while dim drops from 1 to
				// 0.5.
				float blurAmount = Mathf.Clamp01(frameCount / (float)BLUR_FRAMES);
				PostProcessing effect = mainCamera.GetComponent<PostProcessing>();
				effect.blur = blurAmount;
				effect.grayScale = blurAmount;
				effect.dim = 1f - blurAmount * 0.5f;

				// While the wait counts down, each tick has a 1 in 50 chance of a whistle; at zero
				// one firework spawns at a random offset inside a cube and a new wait is drawn.
				if (state == State.YOU_WIN && fireworksCount > 0)
				{
					if (fireworksWait > 0)
					{
						fireworksWait--;
						if (UnityEngine.Random.Range(0, 50) == 0)
						{
							Zomon.AudioPlayer.PlayFX("Firework_Whistle");
						}
					}
					else
					{
						fireworksCount--;
						// The int overload of Random.Range excludes its upper bound, so this picks
						// sound 1 to 4.
						Zomon.AudioPlayer.PlayFX("Firework_" + UnityEngine.Random.Range(1, 5));
						GameObject fwfx = (GameObject)GameObject.Instantiate(fireworksFX);
						fwfx.transform.SetParent(fireworksContainer.transform, true);
						fwfx.transform.localPosition += new Vector3(UnityEngine.Random.Range(-FIREWORKS_RADIUS, FIREWORKS_RADIUS), UnityEngine.Random.Range(-FIREWORKS_RADIUS, FIREWORKS_RADIUS), UnityEngine.Random.Range(-FIREWORKS_RADIUS, FIREWORKS_RADIUS));
						fwfx.SetActive(true);
						fireworksWait = UnityEngine.Random.Range(FIREWORKS_WAIT_MIN, FIREWORKS_WAIT_MAX);
					}
				}
				break;
			case State.AFTER_BATTLE:
				if (Dungeon.Info.battleType == DungeonInfo.BattleType.PVP)
				{
					if (frameCount <= AFTER_BATTLE_FADE_OUT_FRAMES)
					{
                        var i = frameCount / (float)AFTER_BATTLE_FADE_OUT_FRAMES;
						rankFrame.GetComponent<CanvasGroup>().alpha = 1f - i;
					}
				}
				else
				{
					if (frameCount <= AFTER_BATTLE_FADE_OUT_FRAMES)
					{
                        var i = frameCount / (float)AFTER_BATTLE_FADE_OUT_FRAMES;
						yourTurnFrame.alpha = 1f - i;
					}
				}
				// The post-processing fades back over the fade-out frames: blur and grayscale from
				// 1 to 0, dim from 0.5 to 0.
				float globalBlurAmount = Mathf.Clamp01(frameCount / (float)AFTER_BATTLE_FADE_OUT_FRAMES);
				PostProcessing postprocess = mainCamera.GetComponent<PostProcessing>();
				postprocess.blur = 1f - globalBlurAmount;
				postprocess.grayScale = 1f - globalBlurAmount;
				postprocess.dim = 0.5f - globalBlurAmount * 0.5f;

				// The equality test makes the exit run once; a set `showingZomon` opens the
				// creature viewer and is cleared instead of reporting the result.
				if (frameCount == AFTER_BATTLE_FADE_OUT_FRAMES)
				{
					if (showingZomon != null)
					{
						Zomon.Instance.ShowCreatureViewer(showingZomon, false, Dungeon.Info.battleType == DungeonInfo.BattleType.EVENT);
						showingZomon = null;
					}
					else
					{
						if (Dungeon.Info.battleType == DungeonInfo.BattleType.PVP)
						{
							if (Dungeon.Info.battleWon)
								Zomon.Instance.PVPBattleWon();
							else
								Zomon.Instance.PVPBattleLost();
						}
						else if (Dungeon.Info.battleType == DungeonInfo.BattleType.COLISEUM)
						{
							if (Dungeon.Info.battleWon)
								Zomon.Instance.ColiseumBattleWon();
							else
								Zomon.Instance.ColiseumBattleLost();
						}
						else if (Dungeon.Info.battleType == DungeonInfo.BattleType.EVENT)
						{
							Zomon.Instance.EventBattleFinished();
						}
						else
						{
							if (Dungeon.Info.battleWon)
							{
								// The last argument is true only for a full boss, not a semi-boss.
								Zomon.Instance.DungeonBattleWon(Dungeon.Info.battleBlock, Dungeon.Info.battlePrize,
								                                Dungeon.Info.battleIsBoss && !Dungeon.Info.battleIsSemiBoss);
							}
							else
							{
								Zomon.Instance.DungeonBattleLost(Dungeon.Info.battleBlock);
							}
						}
					}
				}
				break;
			case State.FADE_IN:
				// The phase waits until every figure is loaded; the first tick after that starts
				// the light fade and unlocks the GUI, and later ticks wait for the fader to stop
				// before picking the opening phase.
				if (!AllFiguresLoaded())
				{
					break;
				}
				if (loading)
				{
					GetComponent<LightsFader>().FadeIn();
					loading = false;
					Zomon.LoadingOverlay.UnlockGUI();
					Debug.Log("All figures loaded");
				}
				else
				{
					if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
					{
						return;
					}

					if (GetComponent<LightsFader>().state == LightsFader.Mode.STOP)
					{
						if (Zomon.DebugRolls)
						{
							SetState(State.DEBUG_ROLLS);
						}
						else if(Dungeon.Info.battleCoinToss)
						{
							SetState(State.COIN_TOSS);
						}
						else if (Dungeon.Info.battleCoinTossWinner)
						{
							SetState(State.YOUR_TURN);
						}
						else
						{
							new RollDiceEnemy().Send();
							SetState(State.ENEMY_WAITING_FOR_DICE);
						}
					}
				}
				break;
			case State.PLAYER_DICE_ROLLING:
			case State.ENEMY_DICE_ROLLING:
				// At least 10 frames pass before the rolling check, and `state + 1` moves to the
				// next enum member, so the enum's declaration order defines the phase sequence.
				if (frameCount < 10 || AnyDiceStillRolling())
				{
					break;
				}
				if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
				{
					return;
				}
				SetState(state + 1);
				break;
			case State.PLAYER_DICE_DISAPPEARING:
			case State.ENEMY_DICE_DISAPPEARING:
				// All seven dice slots are checked; only active dice are animated.
				for (int i = 0; i < 7; i++)
				{
					if (dice[i].gameObject.activeSelf)
						AnimateDisappearingDice(i);
				}
				if (AnyDiceStillDisappearing())
				{
					break;
				}
				if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
				{
					return;
				}
				SetState(state + 1);
				break;
			case State.PLAYER_ATTACKS:
			case State.ENEMY_ATTACKS:
				bool deathOutsideAttackList = false;
				bool[] attackingList = new bool[5];
				// Figures already animating attacks go first; a false return stops this tick's
				// animation of every remaining figure, including the second pass.
				for (int i = 0; i < 5; i++)
				{
					if (creatureState[i] == CreatureState.ANIMATION)
					{
						attackingList[i] = true;
						if (!AnimateFigureAttack(i))
						{
							deathOutsideAttackList = true;
							break;
						}
					}
				}
				if (!deathOutsideAttackList)
				{
					for (int i = 0; i < 5; i++)
					{
						if (!attackingList[i])
						{
							AnimateFigureAttack(i);
						}
					}
				}
				if (AnyFigureStillAttacking())
				{
					break;
				}

				if (state == State.PLAYER_ATTACKS)
				{
					// Once all attacks finish, HitTargets is sent once; this phase makes no
					// further transition itself, and PlayerTargetsAcknowledged holds the follow-up
					// moves.
					if (!targetListSent)
					{
						Debug.Log("Enemy team after player attacks: " + Dungeon.Info.enemyTeam.ToString());
						targetListSent = true;
						new HitTargets().Send();
					}
				}
				else
				{
					// After enemy attacks the order is: loss if no player figure is alive, then a
					// queued enemy skill, then the player's turn.
					if (!AnyPlayerFigureAlive())
					{
						Dungeon.Info.battleWon = false;
						SetState(State.YOU_LOSE);
					}
					else if (pendingEnemySkillsAfterAttack.Count > 0)
					{
						Debug.Log("Executing enemy active skill after attacks");
						skillTime = SkillTime.ENEMY_AFTER_ATTACK;
						skillMode = SkillMode.ENEMY_ACTIVE_SKILL;
						skill = pendingEnemySkillsAfterAttack[0].skillInfo;
						skillUser = skill.sourceZomon;
						statusAfterSkill = pendingEnemySkillsAfterAttack[0];
						pendingEnemySkillsAfterAttack.RemoveAt(0);
						SetState(State.SKILL_ACTIVATION);
					}
					else
					{
						Debug.Log("No pending enemy skills after attacks, jumping to your turn");
						SetState(State.YOUR_TURN);
					}
				}
				break;

			case State.CAPTURE_BALL_THROWN:
				if (!ballRoot.gameObject.activeSelf)
				{
					// The ball appears only after any popup closes; until then the phase idles and
					// figures waiting for a decision stay as they are.
					if (!Zomon.Popup.isActiveAndEnabled)
					{
						ballRoot.gameObject.SetActive(true);
						foreach (DyingAnimation da in dying)
						{
							if (da.state == DeathState.WAIT_FOR_DECISION)
							{
								da.state = DeathState.FADE_TO_COLOR;
								da.frameCount = 0;
							}
						}
					}
					else
					{
						break;
					}
				}
				Animator ba = ballRoot.GetComponent<Animator>();
				// The Failure flag is set on every tick so the animator branches on the capture
				// result.
				ba.SetBool("Failure", !captureSucceeded);

				if (ba.GetCurrentAnimatorStateInfo(0).IsName("Finished"))
				{
					if (captureSucceeded)
					{
						Zomon.AudioPlayer.PlayFX("Capture_completed");

						// Each effect is set up once, since its colour is set only while it is
						// still inactive.
						Transform captureFX = ballRoot.transform.Find("FX/Capture");
						if (!captureFX.gameObject.activeSelf)
						{
							captureFX.GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							captureFX.GetChild(0).GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							captureFX.gameObject.SetActive(true);
						}
						SetState(State.CAPTURE_SUCCESS);
					}
					else
					{
						ballCaptureFailedFXPlayed = false;
						SetState(State.CAPTURE_FAILURE);
					}
				}
				else if (ba.GetCurrentAnimatorStateInfo(0).IsName("Ball Throw"))
				{
					// Normalized time of the throw clip triggers the grab, close and open moments
					// at their thresholds.
					float throwAnimationTime = ba.GetCurrentAnimatorStateInfo(0).normalizedTime;
					if (throwAnimationTime > CAPTURE_BALL_GRAB_FX_TIME)
					{
						Transform grabFX = ballRoot.transform.Find("FX/Grab");
						if (!grabFX.gameObject.activeSelf)
						{
							grabFX.gameObject.SetActive(true);
						}
					}
					if (throwAnimationTime > CAPTURE_BALL_CLOSE_FX_TIME)
					{
						Transform closeFX = ballRoot.transform.Find("FX/Close");
						if (!closeFX.gameObject.activeSelf)
						{
							closeFX.GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							closeFX.GetChild(0).GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							closeFX.gameObject.SetActive(true);
						}
					}
					if (throwAnimationTime > CAPTURE_BALL_THROW_OPEN_TIME)
					{
						foreach (DyingAnimation da in dying)
						{
							if (da.state == DeathState.WAIT_FOR_BALL)
							{
								da.state = DeathState.FADE_TO_WHITE;
								da.frameCount = 0;
							}
							else if (da.state == DeathState.WAIT_FOR_DECISION)
							{
								da.state = DeathState.FADE_TO_COLOR;
								da.frameCount = 0;
							}
						}
					}
				}
				else if (ba.GetCurrentAnimatorStateInfo(0).IsName("Ball Capture Failure"))
				{
					// The flag plays the failure sound only once while the clip runs.
					if (!ballCaptureFailedFXPlayed)
					{
						ballCaptureFailedFXPlayed = true;
						Zomon.AudioPlayer.PlayFX("Capture_Failed");
					}
					float failAnimationTime = ba.GetCurrentAnimatorStateInfo(0).normalizedTime;
					if (failAnimationTime > 0f)
					{
						Transform explodeFX = ballRoot.transform.Find("FX/Escape");
						if (!explodeFX.gameObject.activeSelf)
						{
							explodeFX.transform.localPosition = ballRoot.transform.GetChild(1).localPosition + new Vector3(0f, 0.00495f, -0.00113f);
							explodeFX.GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							explodeFX.GetChild(0).GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							explodeFX.GetChild(1).GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							explodeFX.GetChild(2).GetComponent<ParticleSystem>().startColor = ballColors[ballColor];
							explodeFX.gameObject.SetActive(true);
						}
					}
					// A quarter of the way into the failure clip, escaping figures reappear and
					// scale back from the ball position.
					if (failAnimationTime > .25f)
					{
						foreach (DyingAnimation da in dying)
						{
							if (da.state == DeathState.WAIT_FOR_ESCAPE)
							{
								da.figure.SetActive(true);
								da.state = DeathState.SCALE_BACK;
								// The ball's world position is turned into the figure parent's
								// local space so the figure scales back from where the ball is.
								da.targetPosition = da.figure.transform.parent.worldToLocalMatrix.MultiplyPoint(ballRoot.transform.GetChild(1).position);
								da.frameCount = 0;
							}
						}
					}
				}
				break;
			case State.CAPTURE_SUCCESS:
				// Success waits for any popup to close before starting the win phase.
				if (!Zomon.Popup.isActiveAndEnabled)
				{
					SetState(State.YOU_WIN);
				}
				break;
			}
			frameCount++;
		}
	}


	/// <summary>
	/// Only the pointer that started the tracked press can end it.
	/// </summary>
	public void PointerUp(BaseEventData data)
	{
		PointerEventData ped = data as PointerEventData;
		if (pointerDownId == ped.pointerId)
		{
			pointerDown = false;
		}
	}

	/// <summary>
	/// Called from FixedUpdate when a press lasts long enough; only the roll and end-of-turn phases
	/// show the skill box.
	/// </summary>
	public void UserHold()
	{
		switch (state)
		{
		case State.PLAYER_ROLL_BUTTON:
		case State.PLAYER_END_OF_TURN_BUTTON:
			if (showSkillBoxOnHold)
				ShowSkillBox(skillBoxSource);
			break;
		default:
			break;
		}
	}

	public void UserTap(BaseEventData data)
	{
		PointerEventData ped = data as PointerEventData;
		// A new press is tracked only when none is active, so a second finger does not restart the
		// hold count.
		if (!pointerDown)
		{
			pointerDown = true;
			pointerDownId = ped.pointerId;
			pointerDownTicks = 0;
		}
		Debug.Log("User tap received in state " + state);
		switch (state)
		{
		case State.YOUR_TURN:
			// A tap during the wait sets the frame to 90; the next tick still waits, then the fade
			// starts.
			if (frameCount >= YOUR_TURN_APPEAR_FRAMES && frameCount <= 90)
			{
				// We advance directly at the last part of the fadeIn animation
				frameCount = 90;
			}
			else if (frameCount < YOUR_TURN_APPEAR_FRAMES)
			{
				// We advance to the last part of the fadeIn when pressed at the beginning
				float intensity = frameCount / (float)YOUR_TURN_APPEAR_FRAMES;
				// A tap during the appear animation skips into the fade in proportion to progress,
				// e.g. 25% in gives 90 + (int)(8 × 0.75) = 96.
				frameCount = 90 + (int)(8f * (1f - intensity));
			}
			else
			{
				SelectClosestTarget(ped.position);
			}
			break;
		case State.SKILL_BOX:
			// While an active skill is casting the box has no buttons, so a tap only hides it.
			if (!skillBoxButtonsVisible)
			{
				// Active skill is currently casting, just hide the box
				HideSkillBox();
			}
			else
			{
				SelectClosestTarget(ped.position);
			}
			break;
		case State.PLAYER_ROLL_BUTTON:
		case State.PLAYER_END_OF_TURN_BUTTON:
			CheckForSkillBoxTap(ped.position);
			break;
		case State.PLAYER_DICE_ROLLING:
		case State.PLAYER_DICE_DISAPPEARING:
		case State.PLAYER_ATTACKS:
		case State.ENEMY_DICE_ROLLING:
		case State.ENEMY_DICE_DISAPPEARING:
		case State.ENEMY_ATTACKS:
			SelectClosestTarget(ped.position);
			break;
		case State.RANK_ANIMATION:
			// A tap only works once the rank sequence waits for it, starting its fade-out from
			// time zero.
			if (rankState == RankState.WAIT_FOR_TAP)
			{
				if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
				{
					return;
				}
				
				rankState = RankState.FADE_OUT;
				rankElapsedTime = 0f;
			}
			break;
		case State.YOU_LOSE:
		case State.YOU_WIN:
			if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
			{
				return;
			}
			// PVP battles show the rank animation before the after-battle phase.
			if (Dungeon.Info.battleType == DungeonInfo.BattleType.PVP)
			{
				SetState(State.RANK_ANIMATION);
			}
			else
			{
				SetState(State.AFTER_BATTLE);
			}
			break;
		default:
			break;
		}
	}

	/// <summary>
	/// Tutorials cannot pause; unpausing is always allowed, but pausing only in phases ordered
	/// before YOUR_TURN in the enum.
	/// </summary>
	public void Pause()
	{
		if (Tutorial.Active)
		{
			return;
		}
		if (!paused && state >= State.YOUR_TURN)
		{
			// Do not allow to pause during battle
			return;
		}
		paused = !paused;
		if (paused)
		{
			if (Dungeon.Info.battleType == DungeonInfo.BattleType.SOLO)
			{
				Zomon.Popup.ShowDungeonPauseDialog();
			}
			else
			{
				Zomon.Popup.ShowBattlePauseDialog();
			}
		}
		else
		{
			Zomon.Popup.Hide();
		}
	}

	/// <summary>
	/// Only unpauses, reusing Pause's toggle and popup hiding.
	/// </summary>
	public void Resume()
	{
		// Only if it's paused
		if (paused)
		{
			Pause();
		}
	}

	/// <summary>
	/// `rollDiceMessageSent` stops repeated presses from sending a second roll request; the roll
	/// button asks for the player's dice and the end-of-turn button for the enemy's.
	/// </summary>
	public void ButtonPressed()
	{
		Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		if (state == State.PLAYER_ROLL_BUTTON)
		{
			if (!rollDiceMessageSent && AnyEnemyFigureAlive())
			{
				if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
				{
					return;
				}
				rollDiceMessageSent = true;
				new RollDice().Send();
				SetState(State.PLAYER_WAITING_FOR_DICE);
			}
		}
		else if (state == State.PLAYER_END_OF_TURN_BUTTON)
		{
			if (!rollDiceMessageSent && AnyEnemyFigureAlive())
			{
				if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
				{
					return;
				}
				rollDiceMessageSent = true;
				new RollDiceEnemy().Send();
				SetState(State.ENEMY_WAITING_FOR_DICE);
			}
		}
	}

	/// <summary>
	/// Returns the field itself, so callers share the same array instance.
	/// </summary>
	public int[] GetTargets()
	{
		return creatureTarget;
	}

	/// <summary>
	/// The state is forced to rolling even when a reply arrives unexpectedly; the mismatch is only
	/// logged.
	/// </summary>
	public void PlayerDiceRolled()
	{
		rollDiceMessageReceived = true;
		if (state != State.PLAYER_WAITING_FOR_DICE)
		{
			Debug.LogError("Player dice roll response received while not waiting for it!");
		}
		SetState(State.PLAYER_DICE_ROLLING);
	}

	/// <summary>
	/// After the hit targets are acknowledged, an emptied enemy side ends or captures, a full skill
	/// bar gives the player the end-of-turn button to use it, and otherwise the enemy roll is
	/// requested.
	/// </summary>
	public void PlayerTargetsAcknowledged()
	{
		if (!AnyEnemyFigureAlive())
		{
			if (Dungeon.Info.battleIsBoss && IsCaptureAllowed())
			{
				SetState(State.CAPTURE_DIALOG);
			}
			else
			{
				SetState(State.YOU_WIN);
			}
		}
		else if (AnyPlayerFigureWithFullSkillBar())
		{
			SetState(State.PLAYER_END_OF_TURN_BUTTON);
		}
		else
		{
			new RollDiceEnemy().Send();
			SetState(State.ENEMY_WAITING_FOR_DICE);
		}
	}
}
