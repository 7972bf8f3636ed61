/*
 * Runs a skill's effect list as a timeline, then picks the next battle state, and handles the
 * skill banner, leader-skill chain and dice replay. Skill flow moves from SKILL_ACTIVATION, where
 * the banner and a copy of the user's figure are shown, to SKILL_ANIMATION, where each entry of
 * skill.fx gets a SkillPlayer. When the list ends, queued skills are popped one at a time from the
 * list that matches skillTime, until a turn state is reached. Dice show a randomly chosen recorded
 * roll, forced to the faces in Dungeon.Info.roll. Each die then fades out on its own through
 * diceState, and skill bars are charged along the way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class BattleScene : MonoBehaviour
{
	/// <summary>
	/// Called each frame while skill effects play. Nothing moves forward while any figure with zero
	/// health in statusAfterSkill is still pending a revival.
	/// </summary>
	private void UpdateSkillAnimationState()
	{
		for (int slot = 0; slot < 5; slot++)
		{
			if (statusAfterSkill.enemyTeam.currentHealth[slot] == 0 && enemyFigures[slot] != null && IsFigurePendingARevival(false, slot))
			{
				return;
			}
			if (statusAfterSkill.playerTeam.currentHealth[slot] == 0 && playerFigures[slot] != null && IsFigurePendingARevival(true, slot))
			{
				return;
			}
		}

		// An entry is finished once frameCount passes its duration in seconds times 60; for
		// example, a duration of 1.5 ends after frame 90. Index -1 means no entry has started yet,
		// and the short-circuit keeps skill.fx[-1] from being read.
		if (skillFXIndex == -1 || skillFXIndex >= skill.fx.Length || frameCount > skill.fx[skillFXIndex].duration * 60f)
		{
			if (currentSkillPlayer != null)
			{
				currentSkillPlayer.Stop();
				currentSkillPlayer = null;
			}

			// Stops the finished non-permanent player before moving on; permanent players stay in
			// activeSkillPlayers.
			skillFXIndex++;
			if (skillFXIndex >= skill.fx.Length)
			{
				// Skills deferred during this active skill are run once its effects are done, and
				// the list is then cleared so they run only once.
				if (pendingSkillsAfterActiveSkill.Count > 0)
				{
					foreach (BattleStatus pending in pendingSkillsAfterActiveSkill)
					{
						RunSkills(pending);
					}
					pendingSkillsAfterActiveSkill.Clear();
				}

				// A tutorial can hold the battle here, and this check runs again on each later
				// frame.
				if (Tutorial.Active && !Tutorial.Instance.BattleShouldAdvance(state))
				{
					return;
				}

				// Losing is checked before winning, so if both sides are wiped out the result is a
				// loss.
				if (!AnyPlayerFigureAlive())
				{
					SetState(State.YOU_LOSE);
					return;
				}

				if (!AnyEnemyFigureAlive())
				{
					if (IsCaptureAllowed())
					{
						SetState(State.CAPTURE_DIALOG);
					}
					else
					{
						SetState(State.YOU_WIN);
					}
					return;
				}

				switch (skillTime)
				{
				// Each queued-skill case takes the head of its list, sets skill, user, mode and
				// status from it, and goes back to SKILL_ACTIVATION. So this method returns here
				// once per queued skill until the list is empty.
				case SkillTime.COIN_TOSS:
					if (pendingStartOfBattleSkills.Count > 0)
					{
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
						new RollDiceEnemy().Send();
						SetState(State.ENEMY_WAITING_FOR_DICE);
					}
					else
					{
						SetState(State.PLAYER_ROLL_BUTTON);
					}
					break;
				case SkillTime.PLAYER_START_OF_TURN:
					if (pendingStartOfPlayerTurnSkills.Count > 0)
					{
						skillTime = SkillTime.PLAYER_START_OF_TURN;
						skill = pendingStartOfPlayerTurnSkills[0].skillInfo;
						skillUser = skill.sourceZomon;
						skillMode = SourceZomonIndexer.IsPlayer(skillUser) ? SkillMode.PLAYER_ACTIVE_SKILL : SkillMode.ENEMY_ACTIVE_SKILL;
						statusAfterSkill = pendingStartOfPlayerTurnSkills[0];
						pendingStartOfPlayerTurnSkills.RemoveAt(0);
						SetState(State.SKILL_ACTIVATION);
						return;
					}
					SetState(State.PLAYER_ROLL_BUTTON);
					break;
				case SkillTime.PLAYER_BEFORE_ROLL:
					SetState(State.PLAYER_ROLL_BUTTON);
					break;
				case SkillTime.PLAYER_AFTER_ATTACK:
					SetState(State.PLAYER_END_OF_TURN_BUTTON);
					break;
				case SkillTime.ENEMY_BEFORE_ROLL:
					if (pendingEnemySkillsBeforeRoll.Count > 0)
					{
						skillTime = SkillTime.ENEMY_BEFORE_ROLL;
						skillMode = SkillMode.ENEMY_ACTIVE_SKILL;
						skill = pendingEnemySkillsBeforeRoll[0].skillInfo;
						skillUser = skill.sourceZomon;
						statusAfterSkill = pendingEnemySkillsBeforeRoll[0];
						pendingEnemySkillsBeforeRoll.RemoveAt(0);
						SetState(State.SKILL_ACTIVATION);
					}
					else
					{
						SetState(State.ENEMY_DICE_ROLLING);
					}
					break;
				case SkillTime.ENEMY_AFTER_ATTACK:
					if (pendingEnemySkillsAfterAttack.Count > 0)
					{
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
						SetState(State.YOUR_TURN);
					}
					break;
				}
				return;
			}

			// A new entry restarts the frame clock, so each entry's timing counts from its own
			// start.
			frameCount = 0;
			// A disable entry stops every permanent player that shares its skillUseId and drops
			// them from the list.
			if (skill.fx[skillFXIndex].disable)
			{
				activeSkillPlayers.ForEach(player =>
				{
					if (player.fx.skillUseId == skill.fx[skillFXIndex].skillUseId)
					{
						player.Stop();
					}
				});
				activeSkillPlayers.RemoveAll(player => player.fx.skillUseId == skill.fx[skillFXIndex].skillUseId);
			}
			else
			{
				SkillPlayer skillPlayer = CreateSkillPlayer(skill.fx[skillFXIndex], statusAfterSkill, skillUser);
				if (skillPlayer != null)
				{
					// Status goes on the board once per skill. Stat-update and mesh players mark
					// it as applied, earlier entries never apply it, and the last entry applies it
					// only if nothing did so before.
					if (skillPlayer is SkillUpdateStats || skillPlayer is SkillMesh)
					{
						statusAlreadyApplied = true;
					}
					else if (skillFXIndex < skill.fx.Length - 1)
					{
						skillPlayer.dontApplyStatus = true;
					}
					else if (statusAlreadyApplied)
					{
						skillPlayer.dontApplyStatus = true;
					}

					skillPlayer.Start();
					// Permanent players outlive this entry and apply their status right away.
					// Others become the current player that is updated each frame.
					if (skillPlayer.fx.permanent)
					{
						activeSkillPlayers.Add(skillPlayer);
						skillPlayer.ApplyStatus();
					}
					else
					{
						currentSkillPlayer = skillPlayer;
					}
				}
			}
		}

		// Progress runs 0 to 1 over the entry's duration; for example, frame 30 of a 2-second
		// entry gives 30/60/2 = 0.25. A zero duration skips the update so there is no divide by
		// zero.
		if (currentSkillPlayer != null && currentSkillPlayer.fx.duration > 0f)
		{
			currentSkillPlayer.Update(frameCount / 60f / currentSkillPlayer.fx.duration);
		}
	}

	/// <summary>
	/// Sets up the banner and figure copy for the current skillUser and skillMode. If a revival is
	/// pending, it only sets skillActivationDelayed, and UpdateSkillActivationState calls it again
	/// each frame.
	/// </summary>
	private void EnterSkillActivationState()
	{
		// The user's skill bar is emptied before the revival check, so a delayed call empties it
		// again when retried.
		if (skillMode == SkillMode.ENEMY_ACTIVE_SKILL || skillMode == SkillMode.PLAYER_ACTIVE_SKILL)
		{
			BattleTeam.CreatureStats userStats = GetFigureStats(skillUser);
			Debug.Log("Setting figure " + skillUser + " skill bar to zero since she's using an active skill\nSkill mode: " + skillMode + " time: " + skillTime);
			if (userStats != null)
			{
				userStats.skillBar = 0;
			}
		}

		for (int slot = 0; slot < 5; slot++)
		{
			if (statusAfterSkill.enemyTeam.currentHealth[slot] == 0 && enemyFigures[slot] != null && IsFigurePendingARevival(false, slot))
			{
				skillActivationDelayed = true;
				return;
			}
			if (statusAfterSkill.playerTeam.currentHealth[slot] == 0 && playerFigures[slot] != null && IsFigurePendingARevival(true, slot))
			{
				skillActivationDelayed = true;
				return;
			}
		}

		skillActivationDelayed = false;
		Debug.Log("Entering skill banner activation state for " + skillUser + " in mode " + skillMode + "\n" + skill.ToString());

		// The sound clip name is the model name plus "02" for active skills, or "01" for leader
		// presentations.
		if (skillMode == SkillMode.PLAYER_ACTIVE_SKILL || skillMode == SkillMode.ENEMY_ACTIVE_SKILL)
		{
			Zomon.AudioPlayer.PlayBundleFX(GetModelName(skillUser) + "02", GetModelBundle(skillUser));
		}
		else
		{
			Zomon.AudioPlayer.PlayBundleFX(GetModelName(skillUser) + "01", GetModelBundle(skillUser));
		}

		DestroySkillFigures();
		// The figure is shown as a copy with its own material instances, so the black add colour
		// and new transform leave the battlefield figure untouched.
		GameObject figureCopy = UnityEngine.Object.Instantiate<GameObject>(GetFigure(skillUser).gameObject);
		CreateMaterialInstances(figureCopy.transform);
		ChangeAddColorParameter(figureCopy.transform, Color.black);
		figureCopy.transform.SetParent(skillFigureSlot, false);
		figureCopy.transform.localEulerAngles = Vector3.zero;
		// Figures with flip set are turned -70 degrees about Y. All others face straight ahead.
		if (GetFigureStats(skillUser).creature.flip)
		{
			figureCopy.transform.localEulerAngles = new Vector3(0f, -70f, 0f);
		}
		figureCopy.transform.localPosition = new Vector3(0f, 0.25f, 0f);
		figureCopy.transform.localScale = Vector3.one;
		HideFigureBase(figureCopy.transform);

		skillFigureSlot.GetComponent<AutoHide>().Show();
		skillBanner.GetComponent<AutoHide>().Show();

		switch (skillMode)
		{
		case SkillMode.PLAYER_LEADER_PRESENTATION:
		case SkillMode.ENEMY_LEADER_PRESENTATION:
		case SkillMode.ALLY_LEADER_PRESENTATION:
			skillBanner.GetComponentInChildren<Text>().text = GetCreature(skillUser).leaderSkillName;
			break;
		case SkillMode.PLAYER_ACTIVE_SKILL:
		case SkillMode.ENEMY_ACTIVE_SKILL:
			skillBanner.GetComponentInChildren<Text>().text = GetCreature(skillUser).skillName;
			break;
		}
	}

	/// <summary>
	/// Banner timeline: it hides at frame 60, and at frame 80 the next step is chosen from
	/// skillMode.
	/// </summary>
	private void UpdateSkillActivationState()
	{
		if (skillActivationDelayed)
		{
			EnterSkillActivationState();
			if (skillActivationDelayed)
			{
				return;
			}
			// After a delayed activation succeeds, the clock restarts so the 60 and 80 frame marks
			// count from when the banner appeared.
			frameCount = 0;
		}

		if (frameCount == SKILL_BANNER_FADE_IN_FRAMES)
		{
			skillBanner.GetComponent<AutoHide>().Hide();
			skillFigureSlot.GetComponent<AutoHide>().Hide();
		}
		else if (frameCount >= 80)
		{
			// Leader presentations chain in this order: player leader, then helper if slot 4 holds
			// a figure, then enemy leader when the player won the toss. Otherwise the enemy rolls
			// first. The enemy leader goes first when the enemy won, and after that comes the
			// player leader.
			switch (skillMode)
			{
			case SkillMode.ENEMY_LEADER_PRESENTATION:
				if (Dungeon.Info.battleCoinTossWinner)
				{
					SetState(State.YOUR_TURN);
				}
				else
				{
					Debug.Log("Executing player leader skill presentation");
					skillUser = SourceZomon.PLAYER_LEADER;
					skillMode = SkillMode.PLAYER_LEADER_PRESENTATION;
					// Assigning state directly before SetState means the move into
					// SKILL_ACTIVATION starts from WAITING_SKILL_DATA rather than from
					// SKILL_ACTIVATION itself.
					state = State.WAITING_SKILL_DATA;
					SetState(State.SKILL_ACTIVATION);
				}
				break;
			case SkillMode.PLAYER_LEADER_PRESENTATION:
				if (playerFigures[4] != null)
				{
					Debug.Log("Executing helper leader skill presentation");
					skillUser = SourceZomon.PLAYER_HELPER;
					skillMode = SkillMode.ALLY_LEADER_PRESENTATION;
					state = State.WAITING_SKILL_DATA;
					SetState(State.SKILL_ACTIVATION);
				}
				else if (Dungeon.Info.battleCoinTossWinner)
				{
					Debug.Log("Executing enemy leader skill presentation");
					skillUser = SourceZomon.ENEMY_LEADER;
					skillMode = SkillMode.ENEMY_LEADER_PRESENTATION;
					state = State.WAITING_SKILL_DATA;
					SetState(State.SKILL_ACTIVATION);
				}
				else
				{
					new RollDiceEnemy().Send();
					SetState(State.ENEMY_WAITING_FOR_DICE);
				}
				break;
			case SkillMode.ALLY_LEADER_PRESENTATION:
				if (Dungeon.Info.battleCoinTossWinner)
				{
					Debug.Log("Executing enemy leader skill presentation");
					skillUser = SourceZomon.ENEMY_LEADER;
					skillMode = SkillMode.ENEMY_LEADER_PRESENTATION;
					state = State.WAITING_SKILL_DATA;
					SetState(State.SKILL_ACTIVATION);
				}
				else
				{
					new RollDiceEnemy().Send();
					SetState(State.ENEMY_WAITING_FOR_DICE);
				}
				break;
			case SkillMode.PLAYER_ACTIVE_SKILL:
			case SkillMode.ENEMY_ACTIVE_SKILL:
				SetState(State.SKILL_ANIMATION);
				break;
			default:
				Debug.LogError("Invalid skill mode: " + skillMode);
				break;
			}
		}
	}

	/// <summary>
	/// Replays a random recorded throw from library on the first diceCount dice, which must be at
	/// most seven. The faces are forced to the server's result in Dungeon.Info.roll.
	/// </summary>
	private void ShowDice(DiceRollLibrary library, int diceCount, bool doFlip)
	{
		int rollIndex = UnityEngine.Random.Range(0, library.Count);
		DiceRoll roll = library[rollIndex];
		Debug.Log("Roll " + rollIndex + " selected (" + roll.values.Length + " values, " + roll.diceCount + " dice)");

		for (int i = 0; i < diceCount; i++)
		{
			dice[i].trick = true;
			// If the server sent fewer results than diceCount, the missing dice land on MISS.
			if (Dungeon.Info.roll.Length <= i)
			{
				Debug.LogWarning("Not enough dice in roll (" + Dungeon.Info.roll.Length + ", " + diceCount + " expected)");
				dice[i].desiredResult = Dice.Type.MISS;
			}
			else
			{
				dice[i].desiredResult = Dungeon.Info.roll[i];
			}
			dice[i].flip = doFlip;
			dice[i].record = new List<DiceBehaviour.State>(roll.frameCount[i]);

			// Each frame takes six floats from roll.values starting at valueIndex[i]; for example,
			// an index of 120 with 3 frames reads values 120 to 137.
			int valueIndex = roll.valueIndex[i];
			for (int frame = 0; frame < roll.frameCount[i]; frame++)
			{
				DiceBehaviour.State diceFrame = new DiceBehaviour.State();
				diceFrame.x = roll.values[valueIndex++];
				diceFrame.y = roll.values[valueIndex++];
				diceFrame.z = roll.values[valueIndex++];
				diceFrame.a = roll.values[valueIndex++];
				diceFrame.b = roll.values[valueIndex++];
				diceFrame.c = roll.values[valueIndex++];
				dice[i].record.Add(diceFrame);
			}

			dice[i].resultingFace = roll.resultingFace[i];
			dice[i].CheckAnimation();
			dice[i].die = Dungeon.Info.dice[i];
			dice[i].Reset();
			dice[i].Replay();
		}

		// All seven dice are made inactive, including the ones just prepared. diceActivationCount
		// and diceActivationDelay then record that diceCount of them are still to be shown.
		for (int i = 0; i < 7; i++)
		{
			dice[i].gameObject.SetActive(false);
		}

		diceActivationCount = diceCount;
		diceActivationDelay = 2;
	}

	private void HideDice()
	{
		for (int i = 0; i < 7; i++)
		{
			dice[i].gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Inactive dice are ignored, so this is false before any die has been shown.
	/// </summary>
	private bool AnyDiceStillRolling()
	{
		foreach (DiceBehaviour die in dice)
		{
			if (die.gameObject.activeSelf && !die.stopped)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True if any die in the server roll matches the given creature type under Dice.TypeMatches.
	/// </summary>
	private bool AnyRollForFigure(Creature.Type type)
	{
		foreach (Dice.Type rolled in Dungeon.Info.roll)
		{
			if (Dice.TypeMatches(rolled, type))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Stays true until every one of the seven dice has reached DISABLED, so it also covers dice
	/// that are still waiting.
	/// </summary>
	private bool AnyDiceStillDisappearing()
	{
		for (int i = 0; i < 7; i++)
		{
			if (diceState[i] != DiceState.DISABLED)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Runs one frame of a die's exit: WAITING, then FADE_TO_WHITE, then FADE_OUT, then DISABLED.
	/// </summary>
	private void AnimateDisappearingDice(int index)
	{
		switch (diceState[index])
		{
		case DiceState.WAITING:
			// The decrement happens after the check, so a count of 3 switches on the fourth call.
			if (diceWaitingFrames[index]-- <= 0)
			{
				diceFrameCount[index] = 0;
				diceState[index] = DiceState.FADE_TO_WHITE;
			}
			break;
		case DiceState.FADE_TO_WHITE:
		{
			Color faceColor = diceColors[(int)dice[index].resultingFaceType];
			// The glow is the face colour doubled with zero alpha. Because the frame counter is
			// read before it is increased, progress goes 0, 1/15, up to 14/15.
			Vector4 addColor = new Vector4(faceColor.r, faceColor.g, faceColor.b, 0f) * 2f;
			float progress = diceFrameCount[index]++ / (float)DICE_FADE_TO_WHITE_FRAMES;
			dice[index].GetComponent<MeshRenderer>().material.SetVector("_AddColor", Vector4.Lerp(Vector4.zero, addColor, progress));

			if (diceFrameCount[index] == 1)
			{
				Zomon.AudioPlayer.PlayFX("Dice_dissapear");
			}
			if (diceFrameCount[index] == DICE_CHARGE_FX_SHOW_FRAME)
			{
				ShowChargeFX(dice[index].resultingFaceType, true, true, faceColor);
			}
			if (diceFrameCount[index] >= DICE_FADE_TO_WHITE_FRAMES)
			{
				Color fxColor = new Color(addColor.x, addColor.y, addColor.z);
				diceFrameCount[index] = 0;
				Transform fx = dice[index].transform.Find("FX");
				if (fx == null)
				{
					Debug.LogError("Dice " + dice[index].gameObject.name + " doesn't have a child named FX");
				}
				else
				{
					fx.gameObject.SetActive(true);
					fx.GetChild(0).GetComponent<ParticleSystem>().startColor = fxColor;
					fx.GetChild(1).GetComponent<ParticleSystem>().startColor = fxColor;
					// Charges the side whose dice are fading (player in PLAYER_DICE_DISAPPEARING,
					// otherwise enemy). Each slot whose creature's first type matches this face
					// gets its skill bar set from rollSkillBars.
					for (int slot = 0; slot < 5; slot++)
					{
						BattleTeam.CreatureStats stats = state == State.PLAYER_DICE_DISAPPEARING ? Dungeon.Info.playerTeam[slot] : Dungeon.Info.enemyTeam[slot];
						if (stats != null && Dice.TypeMatches(dice[index].resultingFaceType, stats.creature.firstType))
						{
							stats.skillBar = Dungeon.Info.rollSkillBars[slot];
						}
					}
				}
				diceState[index] = DiceState.FADE_OUT;
			}
			break;
		}
		case DiceState.FADE_OUT:
		{
			// The die is fully transparent after five frames, but it stays active until
			// DICE_FADE_OUT_FX_FRAMES so the FX and the frame-10 charge effect can play.
			float fade = diceFrameCount[index]++ / (float)DICE_FADE_OUT_FRAMES;
			if (fade > 1f)
			{
				fade = 1f;
			}
			if (diceFrameCount[index] == DICE_FADE_OUT_FX_STOP_FRAMES)
			{
				ShowChargeFX(dice[index].resultingFaceType, false, true, Color.white);
			}
			if (diceFrameCount[index] >= DICE_FADE_OUT_FX_FRAMES)
			{
				// Colorize, add colour and shadow ramp are put back to their fade-0 values so the
				// die can be reused in a later roll.
				dice[index].transform.Find("Shadow").GetComponent<MeshRenderer>().material.SetFloat("_Ramp", 1f);
				dice[index].GetComponent<MeshRenderer>().material.SetColor("_AddColor", Color.black);
				dice[index].GetComponent<MeshRenderer>().material.SetColor("_Colorize", Color.white);
				dice[index].gameObject.SetActive(false);
				diceState[index] = DiceState.DISABLED;
				Transform fx = dice[index].transform.Find("FX");
				if (fx != null)
				{
					fx.gameObject.SetActive(false);
				}
			}
			else
			{
				dice[index].GetComponent<MeshRenderer>().material.SetColor("_Colorize", Color.Lerp(Color.white, new Color(1f, 1f, 1f, 0f), fade));
				dice[index].transform.Find("Shadow").GetComponent<MeshRenderer>().material.SetFloat("_Ramp", 1f - fade);
			}
			break;
		}
		case DiceState.DISABLED:
			return;
		}
	}
}
