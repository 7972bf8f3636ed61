
public partial class BattleScene : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Moves the battle to newState. Asking for the state already active returns at once, so
	/// nothing is reset. Otherwise LeaveState cleans up the old state, the state is stored, the
	/// matching case sets up the new one, and the shared frame counters are zeroed. Several cases
	/// call SetState again to skip or chain into another state, so the field can end on a different
	/// state than the one requested.
	/// </summary>
	private void SetState(State newState)
	{
		if (newState == state)
		{
			return;
		}

		// LeaveState switches on the current value of state, so it has to run before state is
		// overwritten below.
		LeaveState();

		UnityEngine.Debug.Log("Entering state " + newState);

		state = newState;

		switch (state)
		{
		case State.COIN_TOSS:
			// Builds the whole coin spin one angle per frame. It spins at COIN_ANIMATION_MAX_SPEED
			// degrees per frame and wraps at 360. After COIN_ROTATION_STOP_WAIT_FRAMES the speed
			// falls linearly to zero over COIN_ROTATION_STOP_FRAMES. For example, with a wait of
			// 30 and a stop span of 60, frame 60 gives coef 0.5 and half speed.
			coinAngle = new float[COIN_ANIMATION_FRAMES];
			float coinAngleIndex = 0;
			float animationSpeed = COIN_ANIMATION_MAX_SPEED;

			for (int i = 0; i < COIN_ANIMATION_FRAMES; i++)
			{
				coinAngle[i] = coinAngleIndex;

				coinAngleIndex += animationSpeed;

				if (coinAngleIndex > 360)
				{
					coinAngleIndex -= 360;
				}

				if (i > COIN_ROTATION_STOP_WAIT_FRAMES)
				{
					float coef = (i - COIN_ROTATION_STOP_WAIT_FRAMES) / (float)COIN_ROTATION_STOP_FRAMES;

					// Clamping keeps the speed at zero once the slowdown span is over, instead of
					// going negative and spinning backwards.
					if (coef > 1)
					{
						coef = 1;
					}

					animationSpeed = COIN_ANIMATION_MAX_SPEED * (1 - coef);
				}
			}

			// The coin must come to rest on the winner's face. rotDiff shifts every precomputed
			// angle so that the accumulated end angle lands on 180 or 0, and the spin keeps its
			// shape.
			float finalRotation = (Dungeon.Info.battleCoinTossWinner) ? 180 : 0;
			float rotDiff = finalRotation - coinAngleIndex;

			// coinAngleIndex ends in 0..360 and finalRotation is 0 or 180, so rotDiff lies in
			// -360..180. Each shifted angle therefore falls in -360..540, and one add or subtract
			// of 360 brings it back into range.
			for (int i = 0; i < COIN_ANIMATION_FRAMES; i++)
			{
				coinAngle[i] += rotDiff;

				if (coinAngle[i] > 360)
				{
					coinAngle[i] -= 360;
				}
				else if (coinAngle[i] < 0)
				{
					coinAngle[i] += 360;
				}
			}

			coin.gameObject.SetActive(true);
			coin.GetComponent<UnityEngine.MeshRenderer>().material.SetColor("_Colorize", new UnityEngine.Color(1, 1, 1, 0));
			coin.GetComponent<UnityEngine.MeshRenderer>().material.SetColor("_AddColor", new UnityEngine.Color(1, 1, 0.46f, 0));
			// Turning the appear effect off and then on again restarts it even if it was still
			// active from a previous toss.
			coinAppearFX.SetActive(false);
			coinDisappearFX.SetActive(false);
			coinAppearFX.SetActive(true);
			coinDimPlane.SetActive(true);
			// The dim plane starts fully transparent.
			coinDimPlane.GetComponent<UnityEngine.MeshRenderer>().material.SetColor("_Color", UnityEngine.Color.clear);
			// The "first" banner starts hidden. Only its label text is prepared here.
			youGoFirst.gameObject.SetActive(false);
			youGoFirstLabel.text = (Dungeon.Info.battleCoinTossWinner) ? "You go first" : "Enemy goes first";

			Zomon.AudioPlayer.PlayFX("Init_Battle_Coin");

			break;

		case State.SKILL_ACTIVATION:

			// The enemy and player leader presentations are each shown at most once per battle,
			// through their flags. A leader at zero health skips straight to the animation. The
			// ally leader in playerTeam slot 4 is only checked for health and has no once-only
			// flag.
			if (skillMode == SkillMode.ENEMY_LEADER_PRESENTATION)
			{
				if (Dungeon.Info.enemyTeam[0].currentHealth == 0 || enemyLeaderActivationShown)
				{
					SetState(State.SKILL_ANIMATION);
					return;
				}

				enemyLeaderActivationShown = true;
			}
			else if (skillMode == SkillMode.PLAYER_LEADER_PRESENTATION)
			{
				if (Dungeon.Info.playerTeam[0].currentHealth == 0 || playerLeaderActivationShown)
				{
					SetState(State.SKILL_ANIMATION);
					return;
				}

				playerLeaderActivationShown = true;
			}
			else if (skillMode == SkillMode.ALLY_LEADER_PRESENTATION)
			{
				if (Dungeon.Info.playerTeam[4].currentHealth == 0)
				{
					SetState(State.SKILL_ANIMATION);
					return;
				}
			}

			// Normal attacks have no activation screen. They go directly to the animation state.
			if (skill.type == SkillType.NORMAL_ATTACK)
			{
				SetState(State.SKILL_ANIMATION);
				return;
			}

			EnterSkillActivationState();

			break;

		case State.SKILL_ANIMATION:

			EnterSkillAnimationState();

			break;

		case State.YOUR_TURN:
			Zomon.AudioPlayer.PlayFX("Your_turn");

			// One frame serves turn, win and lose banners. Each entry picks one child and hides
			// the other two.
			yourTurnFrame.transform.localScale = new UnityEngine.Vector3(YOUR_TURN_SCALE_FROM, YOUR_TURN_SCALE_FROM);

			yourTurnFrame.gameObject.SetActive(true);
			yourTurnFrame.transform.Find("Your Turn").gameObject.SetActive(true);
			yourTurnFrame.transform.Find("You Win").gameObject.SetActive(false);
			yourTurnFrame.transform.Find("You Lose").gameObject.SetActive(false);
			// The true argument includes inactive children, so index 0 resolves even while child
			// objects are hidden.
			yourTurnFrame.GetComponentsInChildren<UnityEngine.UI.Text>(true)[0].text = "YOUR TURN";

			yourTurnFrame.alpha = 1;

			break;

		case State.PLAYER_ROLL_BUTTON:

			// The roll and end-turn states share one button. Both reset the roll message handshake
			// flags so that a new request can be sent.
			buttonLabel.text = "Roll";
			rollDiceMessageSent = false;
			rollDiceMessageReceived = false;

			clickableArea.gameObject.SetActive(true);

			break;

		case State.PLAYER_END_OF_TURN_BUTTON:

			buttonLabel.text = "End Turn";
			rollDiceMessageSent = false;
			rollDiceMessageReceived = false;

			clickableArea.gameObject.SetActive(true);

			break;

		case State.PLAYER_DICE_ROLLING:
			// A pre-recorded roll library is loaded per dice count under "diceRolls" plus the
			// count. It is reloaded only when the count differs from the cached one. Player and
			// enemy keep separate caches.
			if (playerDiceCount != Dungeon.Info.playerDiceCount)
			{
				UnityEngine.Debug.Log(string.Format("Player dice count has changed ({0} => {1}), loading new library", playerDiceCount, Dungeon.Info.playerDiceCount));

				playerDiceCount = Dungeon.Info.playerDiceCount;

				playerRolls = new DiceRollLibrary();
				playerRolls.Load("diceRolls" + playerDiceCount);
			}

			ShowDice(playerRolls, playerDiceCount, false);
			break;

		case State.ENEMY_DICE_ROLLING:
			if (enemyDiceCount != Dungeon.Info.enemyDiceCount)
			{
				UnityEngine.Debug.Log(string.Format("Enemy dice count has changed ({0} => {1}), loading new library", enemyDiceCount, Dungeon.Info.enemyDiceCount));

				enemyDiceCount = Dungeon.Info.enemyDiceCount;

				enemyRolls = new DiceRollLibrary();
				enemyRolls.Load("diceRolls" + enemyDiceCount);
			}

			ShowDice(enemyRolls, enemyDiceCount, true);
			break;

		// Sets up one attack wave. Slots are visited in attackOrder. A figure takes part only if
		// it exists, is alive and some roll matches its first type. Player figures always get a
		// target. Enemy figures need a server target other than -1.
		case State.PLAYER_ATTACKS:
		case State.ENEMY_ATTACKS:
			bool isPlayer = (state == State.PLAYER_ATTACKS);
			int waitingWindow = 0;
			creatureState = new CreatureState[5];
			targetListSent = false;

			// A missing roll reports a connection error, but the setup below still runs.
			if (Dungeon.Info.roll == null)
			{
				UnityEngine.Debug.LogError("Invalid server roll message: no rolls returned");
				Zomon.Instance.ConnectionError("Internal Server Error");
			}

			for (int i = 0; i < 5; i++)
			{
				int j = attackOrder[i];

				BattleTeam.CreatureStats zomon = (isPlayer) ? Dungeon.Info.playerTeam[j] : Dungeon.Info.enemyTeam[j];

				UnityEngine.GameObject fig = (isPlayer) ? playerFigures[j] : enemyFigures[j];

				if (fig != null
					&& zomon != null
					&& zomon.currentHealth > 0
					&& AnyRollForFigure(zomon.creature.firstType)
				)
				{
					// The home position is kept so the figure can return after its attack.
					creaturePosition[j] = fig.transform.localPosition;

					if (isPlayer || Dungeon.Info.targets[j] != -1)
					{
						creatureAttackPosition[j] = GetTargetPosition(isPlayer, j, out creatureTarget[j]);

						creatureState[j] = CreatureState.WAITING;
						// Attackers are staggered by 60 frames each, in the order they qualify.
						// For example, the third qualifying creature waits 120 frames.
						creatureWaitingFrames[j] = 60 * waitingWindow;
						figure[j] = fig;

						waitingWindow++;
					}
					else
					{
						creatureTarget[j] = -1;
						figure[j] = null;

						creatureState[j] = CreatureState.DISABLED;
					}
				}
				else
				{
					creatureTarget[j] = -1;
					figure[j] = null;

					creatureState[j] = CreatureState.DISABLED;
				}
			}

			break;

		// Splits the rolled dice into those matched by some living creature's first type and those
		// that fade out. Only the first count dice are inspected. Slots beyond count stay
		// DISABLED.
		case State.PLAYER_DICE_DISAPPEARING:
		case State.ENEMY_DICE_DISAPPEARING:
			int count = playerDiceCount;
			BattleTeam.CreatureStats[] zomons = Dungeon.Info.playerTeam.Creatures;

			if (state == State.ENEMY_DICE_DISAPPEARING)
			{
				count = enemyDiceCount;
				zomons = Dungeon.Info.enemyTeam.Creatures;
			}

			diceState = new DiceState[] { DiceState.DISABLED , DiceState.DISABLED , DiceState.DISABLED , DiceState.DISABLED , DiceState.DISABLED , DiceState.DISABLED , DiceState.DISABLED };

			bool[] toBeRemoved = new bool[7];

			for (int i = 0; i < count; i++)
			{
				Dice.Type face = dice[i].resultingFaceType;

				for (int j = 0; j < 5; j++)
				{
					BattleTeam.CreatureStats zomon = zomons[j];

					if (zomon == null || zomon.currentHealth <= 0)
					{
						continue;
					}

					if (Dice.TypeMatches(face, zomon.creature.firstType))
					{
						toBeRemoved[i] = true;
					}
				}
			}

			int index = 0;

			// Groups matched dice by face type 0..5. Each type that has at least one matched die
			// gets the next group index, and its dice wait index*15 frames. For example, matched
			// faces of type 1 and type 4 give delays of 0 and 15 frames.
			for (int i = 0; i < 6; i++)
			{
				bool anyInThatType = false;

				for (int j = 0; j < 7; j++)
				{
					if (!toBeRemoved[j])
					{
						continue;
					}

					if ((int)dice[j].resultingFaceType == i)
					{
						anyInThatType = true;
						diceState[j] = DiceState.WAITING;
						diceWaitingFrames[j] = index * 15;
					}
				}

				if (anyInThatType)
				{
					index++;
				}
			}

			for (int i = 0; i < count; i++)
			{
				if (!toBeRemoved[i])
				{
					diceState[i] = DiceState.FADE_OUT;
					continue;
				}

				// A matched die still DISABLED here has a face type outside 0..5, so it is hidden
				// instead of animated.
				if (diceState[i] == DiceState.DISABLED)
				{
					dice[i].gameObject.SetActive(false);
					continue;
				}

			}

			break;

		case State.RANK_ANIMATION:

			// The rank display only runs for PVP battles. Other battle types mark it finished
			// immediately.
			if (Dungeon.Info.battleType != DungeonInfo.BattleType.PVP)
			{
				rankState = RankState.FINISHED;
				break;
			}

			rankState = RankState.FADE_IN;
			rankElapsedTime = 0;
			currentStar = 0;

			// The frame first shows the rank held before the battle. AnimateRank then moves it
			// toward the player's current rank.
			FillRank(previousRank, previousLegend, previousStars);

			rankFrame.GetComponent<UnityEngine.CanvasGroup>().alpha = 1;

			break;

		case State.YOU_WIN:
			yourTurnFrame.transform.localScale = UnityEngine.Vector3.zero;

			yourTurnFrame.gameObject.SetActive(true);
			yourTurnFrame.transform.Find("Your Turn").gameObject.SetActive(false);
			yourTurnFrame.transform.Find("You Win").gameObject.SetActive(true);
			yourTurnFrame.transform.Find("You Lose").gameObject.SetActive(false);

			// A boss that survives a failed capture counts as an escape, even though the state is
			// YOU_WIN. Fireworks are only scheduled for a real win.
			if (Dungeon.Info.battleIsBoss && captureBallThrown && !captureSucceeded)
			{
				Zomon.AudioPlayer.PlayFX("You_LOOSE");
				yourTurnFrame.GetComponentInChildren<UnityEngine.UI.Text>().text = "BOSS ESCAPED";
			}
			else
			{
				Zomon.AudioPlayer.PlayFX("You_WIN");
				yourTurnFrame.GetComponentInChildren<UnityEngine.UI.Text>().text = "YOU WIN";

				fireworksWait = UnityEngine.Random.Range(FIREWORKS_WAIT_MIN, FIREWORKS_WAIT_MAX);
				fireworksCount = UnityEngine.Random.Range(FIREWORKS_COUNT_MIN, FIREWORKS_COUNT_MAX);
			}

			yourTurnFrame.alpha = 1;

			EnablePostProcessing();

			clickableArea.gameObject.SetActive(true);

			break;

		case State.YOU_LOSE:
			Zomon.AudioPlayer.PlayFX("You_LOOSE");

			yourTurnFrame.transform.localScale = UnityEngine.Vector3.zero;

			yourTurnFrame.gameObject.SetActive(true);
			yourTurnFrame.transform.Find("Your Turn").gameObject.SetActive(false);
			yourTurnFrame.transform.Find("You Win").gameObject.SetActive(false);
			yourTurnFrame.transform.Find("You Lose").gameObject.SetActive(true);

			yourTurnFrame.GetComponentInChildren<UnityEngine.UI.Text>().text = "YOU LOSE";
			yourTurnFrame.alpha = 1;

			EnablePostProcessing();

			clickableArea.gameObject.SetActive(true);

			break;

		case State.AFTER_BATTLE:

			yourTurnFrame.gameObject.SetActive(false);
			clickableArea.gameObject.SetActive(false);

			break;

		case State.CAPTURE_DIALOG:
			clickableArea.gameObject.SetActive(false);

			Zomon.Popup.ShowCaptureDialog(Dungeon.Info.enemyTeam.Creatures[0].creature);

			break;

		case State.CAPTURE_BALL_THROWN:
			Zomon.AudioPlayer.PlayFX("Throw_ball");

			ballRoot.transform.localPosition = UnityEngine.Vector3.zero;
			ballRoot.gameObject.SetActive(false);

			break;

		case State.PLAYER_WAITING_FOR_DICE:
		case State.ENEMY_WAITING_FOR_DICE:
			button.gameObject.SetActive(false);
			break;

		case State.CAPTURE_FAILURE:
			ballRoot.transform.localPosition = UnityEngine.Vector3.zero;
			ballRoot.gameObject.SetActive(false);

			// A failed capture either reopens the capture dialog or ends the battle as a win,
			// depending on captureCanRetry.
			if (captureCanRetry)
			{
				SetState(State.CAPTURE_DIALOG);
			}
			else
			{ 
				SetState(State.YOU_WIN);
			}

			break;

		case State.CAPTURE_SUCCESS:
			ballRoot.transform.localPosition = UnityEngine.Vector3.zero;
			ballRoot.gameObject.SetActive(false);

			clickableArea.gameObject.SetActive(false);

			// The captured creature is recorded before moving on to the after-battle state.
			showingZomon = capturedZomon;

			SetState(State.AFTER_BATTLE);

			break;

		case State.FADE_IN:
			break;

		case State.WAITING_SKILL_DATA:
			break;

		case State.SKILL_BOX:
			clickableArea.gameObject.SetActive(true);
			break;

		case State.DEBUG_ROLLS:
			for (int i = 0 ; i < 7 ; i++)
			{
				dice[i].gameObject.SetActive(true);
			}
			break;

		// An unhandled state logs a warning and falls back to FADE_IN.
		default:
			UnityEngine.Debug.LogWarning("State " + state + " not supported yet");
			SetState(State.FADE_IN);
			break;
		}

		// Counters are reset after the setup, for the scene, for the 5 creature slots and for the
		// 7 dice slots. Per-frame animations therefore start counting from zero in the new state.
		frameCount = 0;

		for (int i = 0; i < 5; i++)
		{
			creatureFrameCount[i] = 0;
		}

		for (int i = 0; i < 7; i++)
		{
			diceFrameCount[i] = 0;
		}
	}

	/// <summary>
	/// Undoes visibility changes made when entering the outgoing state. CAPTURE_DIALOG hides the
	/// clickable area on entry, so it is restored here. States with no case need no cleanup.
	/// </summary>
	private void LeaveState()
	{
		switch (state)
		{
		case State.YOUR_TURN:
			yourTurnFrame.gameObject.SetActive(false);
			break;

		case State.PLAYER_ROLL_BUTTON:
		case State.PLAYER_END_OF_TURN_BUTTON:
			button.gameObject.SetActive(false);
			break;

		case State.CAPTURE_DIALOG:
			clickableArea.gameObject.SetActive(true);
			break;

		default:
			break;
		}
	}

	/// <summary>
	/// Horizontal offset of the rank container, chosen by how many stars the rank holds (3, 4 or
	/// 5). Any other star count uses -176.
	/// </summary>
	UnityEngine.Vector2 RankPosition(int rank)
	{
		switch (Player.StarsForRank(rank))
		{
		case 3:
			return new UnityEngine.Vector2(-29, 0);
		case 4:
			return new UnityEngine.Vector2(-76, 0);
		case 5:
			return new UnityEngine.Vector2(-125, 0);
		default:
			return new UnityEngine.Vector2(-176, 0);
		}
	}

	/// <summary>
	/// Draws a rank into the frame. Legend players and rank 0 show no stars. Of the six star slots,
	/// the first `stars` are shown, with effects off and highlight alpha cleared. A background
	/// sprite is set only if one exists for that rank index. Rank 0 shows the legend text instead
	/// of a number, formatted with group separators, so 12345 becomes "Legend rank 12,345" in an
	/// English culture.
	/// </summary>
	void FillRank(int rank, int rankLegend, int stars)
	{
		if (rankLegend > 0 || rank == 0)
		{
			stars = 0;
		}

		rankFrame.Find("Container").GetComponent<UnityEngine.RectTransform>().anchoredPosition = RankPosition(rank);

		for (int i = 0; i < 6; i++)
		{
			rankFrame.Find("Container/Right/Contents/Star" + i).gameObject.SetActive(stars > i);
			rankFrame.Find("Container/Right/Contents/Star" + i + "/FX").gameObject.SetActive(false);

			rankFrame.Find("Container/Right/Contents/Star" + i).GetComponent<UnityEngine.UI.Image>().color = UnityEngine.Color.white;
			rankFrame.Find("Container/Right/Contents/Star" + i).GetChild(0).GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(1, 1, 1, 0);
		}

		if (rankBackgrounds.Count > rank)
		{
			rankFrame.Find("Container/Right/Contents/Background").GetComponent<UnityEngine.UI.Image>().sprite = rankBackgrounds[rank];
			rankFrame.Find("Container/Left/Contents/Background").GetComponent<UnityEngine.UI.Image>().sprite = rankBackgrounds[rank];
		}

		rankFrame.Find("Container/Legend FX").gameObject.SetActive(rank == 0);

		rankFrame.Find("Container/Right/Contents/Label").GetComponent<UnityEngine.UI.Text>().text = (rank > 0) ? rank.ToString() : string.Empty;
		rankFrame.Find("Container/Left/Contents/Label").GetComponent<UnityEngine.UI.Text>().text = (rank > 0) ? rank.ToString() : string.Empty;

		rankFrame.Find("Container/Right/Contents/Legend Rank").GetComponent<UnityEngine.UI.Text>().text = (rank == 0) ? string.Format("Legend rank {0:n0}", rankLegend) : string.Empty;
	}

	/// <summary>
	/// Advances the rank animation by one fixed step. Every path that changes rankState resets
	/// rankElapsedTime and returns early. The first call in a new state therefore sees 0, and the
	/// second sees exactly fixedDeltaTime, which the sound triggers below test for. A smaller rank
	/// number counts as a promotion.
	/// </summary>
	void AnimateRank()
	{
		switch (rankState)
		{
		case RankState.FADE_IN:
			float progress = UnityEngine.Mathf.Clamp01(rankElapsedTime / RANK_FADE_IN_TIME);
			// Elastic ease-out of the scale, multiplied by 0.75 and offset by RANK_SCALE_FROM.
			float coef = EaseElasticOut(progress, 0.3f) * 0.75f + RANK_SCALE_FROM;

			if (!rankFrame.gameObject.activeSelf)
			{
				rankFrame.gameObject.SetActive(true);
			}

			rankFrame.transform.localScale = new UnityEngine.Vector3(coef, coef);

			if (progress == 1)
			{
				// Picks what follows the fade-in. Stars already held are highlighted first when
				// the player moved up. A same-rank loss plays STAR_LOST, since promotions are
				// taken by the branch above. A gain from zero stars plays STAR_GAINED. A rank or
				// legend change plays LEVEL_SWITCH. Otherwise it waits for a tap.
				if (previousStars > 0 && (Player.PVPRank < previousRank || (Player.PVPRank == previousRank && Player.PVPRankStars > previousStars)))
				{
					rankState = RankState.HIGHLIGHT_SEQUENCE;
				}
				else if (previousStars > 0 && (Player.PVPRank < previousRank || (Player.PVPRank == previousRank && previousStars > Player.PVPRankStars)))
				{
					rankState = RankState.STAR_LOST;
					currentStar = previousStars - 1;
				}
				else if (previousStars < Player.StarsForRank(previousRank) && (Player.PVPRank < previousRank || (Player.PVPRank == previousRank && previousStars < Player.PVPRankStars)))
				{
					rankState = RankState.STAR_GAINED;
					currentStar = previousStars;
				}
				else if (Player.PVPRank != previousRank || Player.PVPLegendRank != previousLegend)
				{
					rankState = RankState.LEVEL_SWITCH;
					Zomon.AudioPlayer.PlayFX("Darkness_attack_to_el_piasa");
				}
				else
				{
					rankState = RankState.WAIT_FOR_TAP;
				}

				rankElapsedTime = 0;
				return;
			}
			break;

		case RankState.FADE_OUT:
			progress = UnityEngine.Mathf.Clamp01(rankElapsedTime / RANK_FADE_OUT_TIME);

			// Quadratic shrink. Progress 0.5 gives a scale of 0.25.
			coef = UnityEngine.Mathf.Pow(1f - progress, 2) * 1f;
			rankFrame.transform.localScale = new UnityEngine.Vector3(coef, coef);

			if (progress == 1)
			{
				rankFrame.gameObject.SetActive(false);
				rankState = RankState.DISABLED;
			}
			break;

		case RankState.HIGHLIGHT_SEQUENCE:

			if (rankElapsedTime == UnityEngine.Time.fixedDeltaTime)
			{
				Zomon.AudioPlayer.PlayFX("Star");
			}
			progress = UnityEngine.Mathf.Clamp01(rankElapsedTime / RANK_STAR_HIGHLIGHT_TIME);
			UnityEngine.Transform star = rankFrame.Find("Container/Right/Contents/Star" + currentStar);
			UnityEngine.Transform image = star.GetChild(0);
			// Triangle pulse. Alpha rises from 0 to 1 over the first half and falls back to 0, so
			// progress 0.75 gives 0.5.
			coef = (progress > 0.5f) ? (2 - 2 * progress) : (2 * progress);
			image.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(1, 1, 1, coef);

			if (progress == 1)
			{
				currentStar++;

				// Once every previously held star has flashed, the sequence continues with gaining
				// stars, a rank switch or the final wait.
				if (currentStar >= previousStars)
				{
					if (previousStars < Player.StarsForRank(previousRank) && (Player.PVPRank < previousRank || (Player.PVPRank == previousRank && previousStars < Player.PVPRankStars)))
					{
						rankState = RankState.STAR_GAINED;
						currentStar = previousStars;
					}
					else if (Player.PVPRank != previousRank)
					{
						rankState = RankState.LEVEL_SWITCH;
						Zomon.AudioPlayer.PlayFX("Darkness_attack_to_el_piasa");
					}
					else
					{
						rankState = RankState.WAIT_FOR_TAP;
					}
				}

				rankElapsedTime = 0;
				return;
			}
			break;

		case RankState.STAR_GAINED:
			progress = UnityEngine.Mathf.Clamp01(rankElapsedTime / RANK_STAR_GAINED_TIME);

			star = rankFrame.Find("Container/Right/Contents/Star" + currentStar);

			// On its first tick a new star is switched on with its effect and sound, then its
			// image fades in over RANK_STAR_GAINED_TIME.
			if (!star.gameObject.activeSelf)
			{
				star.gameObject.SetActive(true);
				star.Find("FX").gameObject.SetActive(true);
				Zomon.AudioPlayer.PlayFX("Capture_completed");
			}

			star.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(1, 1, 1, progress);

			if (progress == 1)
			{
				currentStar++;

				// A star that completes the old rank leads to the switch. If neither test holds,
				// the state stays STAR_GAINED and the next star animates.
				if (currentStar == Player.StarsForRank(previousRank) && Player.PVPRank != previousRank)
				{
					rankState = RankState.LEVEL_SWITCH;
					Zomon.AudioPlayer.PlayFX("Darkness_attack_to_el_piasa");
				}
				else if (Player.PVPRank == previousRank && Player.PVPRankStars <= currentStar)
				{
					rankState = RankState.WAIT_FOR_TAP;
				}

				rankElapsedTime = 0;
				return;
			}
			break;

		case RankState.STAR_LOST:
			if (rankElapsedTime == UnityEngine.Time.fixedDeltaTime)
			{
				Zomon.AudioPlayer.PlayFX("Charm_2");
			}
			progress = UnityEngine.Mathf.Clamp01(rankElapsedTime / RANK_STAR_LOST_TIME);
			star = rankFrame.Find("Container/Right/Contents/Star" + currentStar);

			image = star.GetChild(0);
			coef = (progress > 0.5f) ? (2 - 2 * progress) : (2 * progress);
			image.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(1, 1, 1, coef);

			// The star image itself only starts fading in the second half of the flash.
			if (progress > 0.5f)
			{
				star.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(1, 1, 1, 2 - 2 * progress);
			}

			if (progress == 1)
			{
				// Works downward from the top held star. For example, going from 3 to 1 star at
				// the same rank animates star 2, then decrements, animates star 1, and stops
				// because 1 equals PVPRankStars.
				if (currentStar == 0 && Player.PVPRank != previousRank)
				{
					rankState = RankState.LEVEL_SWITCH;
					Zomon.AudioPlayer.PlayFX("Darkness_attack_to_el_piasa");
				}
				else if (Player.PVPRank == previousRank && Player.PVPRankStars == currentStar)
				{
					rankState = RankState.WAIT_FOR_TAP;
				}
				else
				{
					currentStar--;
				}

				rankElapsedTime = 0;
				return;
			}
			break;

		case RankState.LEVEL_SWITCH:
			UnityEngine.ParticleSystem particleSystem = rankFrame.Find("Container/Switch FX").GetComponent<UnityEngine.ParticleSystem>();

			progress = UnityEngine.Mathf.Clamp01(rankElapsedTime / RANK_SWITCH_TIME);

			// On the second tick the switch effect is restarted by toggling it, and emission is
			// turned on for it and every child particle system.
			if (rankElapsedTime == UnityEngine.Time.fixedDeltaTime)
			{
				particleSystem.gameObject.SetActive(false);
				particleSystem.gameObject.SetActive(true);
				particleSystem.enableEmission = true;
				UnityEngine.ParticleSystem[] subSystems = particleSystem.GetComponentsInChildren<UnityEngine.ParticleSystem>();

				foreach (UnityEngine.ParticleSystem subSystem in subSystems)
				{
					subSystem.enableEmission = true;
				}
			}

			// True for exactly one tick, the one that crosses RANK_SWITCH_SWAP_TIME. The new rank
			// is drawn there with no stars after a promotion and full stars after a demotion, so
			// the star states that follow can animate from that point.
			if (rankElapsedTime <= RANK_SWITCH_SWAP_TIME && rankElapsedTime + UnityEngine.Time.fixedDeltaTime > RANK_SWITCH_SWAP_TIME)
			{
				FillRank(Player.PVPRank, Player.PVPLegendRank, (Player.PVPRank < previousRank) ? 0 : Player.StarsForRank(Player.PVPRank));

				particleSystem.enableEmission = false;
				UnityEngine.ParticleSystem[] subSystems = particleSystem.GetComponentsInChildren<UnityEngine.ParticleSystem>();

				foreach (UnityEngine.ParticleSystem subSystem in subSystems)
				{
					subSystem.enableEmission = false;
				}
			}

			// From RANK_SWITCH_START_TIME, both panels slide in over 0.25 s up to the swap, then
			// slide back over the next 0.25 s.
			if (rankElapsedTime >= RANK_SWITCH_START_TIME)
			{
				if (rankElapsedTime <= RANK_SWITCH_SWAP_TIME)
				{
					coef = UnityEngine.Mathf.Clamp01((rankElapsedTime - RANK_SWITCH_START_TIME) / 0.25f);
				}
				else
				{
					coef = 1f - UnityEngine.Mathf.Clamp01((rankElapsedTime - RANK_SWITCH_SWAP_TIME) / 0.25f); 
				}

				rankFrame.Find("Container/Left/Contents").GetComponent<UnityEngine.RectTransform>().anchoredPosition = UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(0, 0), new UnityEngine.Vector2(258, 0), coef);
				rankFrame.Find("Container/Right/Contents").GetComponent<UnityEngine.RectTransform>().anchoredPosition = UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(178, 0), new UnityEngine.Vector2(-438, 0), coef);
			}

			if (progress == 1)
			{
				// After a promotion with stars, they are gained from star 0. After a demotion to
				// fewer than full stars, they are lost from the top star. previousRank is updated
				// so the later star checks compare against the new rank.
				if (Player.PVPRankStars > 0 && Player.PVPRank < previousRank && Player.PVPRank > 0)
				{
					currentStar = 0;
					rankState = RankState.STAR_GAINED;
					previousRank = Player.PVPRank;
				}
				else if (Player.PVPRankStars < Player.StarsForRank(Player.PVPRank) && Player.PVPRank > previousRank)
				{
					currentStar = Player.StarsForRank(Player.PVPRank) - 1;
					rankState = RankState.STAR_LOST;
					previousRank = Player.PVPRank;
				}
				else
				{
					rankState = RankState.WAIT_FOR_TAP;
				}

				rankElapsedTime = 0;
				return;
			}
			break;
		}

		rankElapsedTime += UnityEngine.Time.fixedDeltaTime;
	}
}
