/*
 * Sets up and tears down a battle scene component and holds its timing constants, inspector
 * references and per-battle state. On enable it checks for a Zomon instance, saves the main
 * camera's local pose and field of view and copies the battle camera's onto it, hides GUI and FX
 * objects, resets the state machine to FADE_IN, loads both teams' figures and loads dice roll
 * libraries named after each side's dice count. On disable it restores the saved camera pose and
 * destroys spawned figures, fireworks and temporaries. Unless restartingBattle is set, disabling
 * also clears the start-of-battle skills, the background and the active skill players.
 * LoadBackground and UnloadBackground swap the background under backgroundContainer, while
 * CreateFigure and FigureModelLoaded build each figure's container and shadow lock.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

public partial class BattleScene : MonoBehaviour
{
  public const int YOUR_TURN_APPEAR_FRAMES   = 60;
  public const float YOUR_TURN_SCALE_FROM    = 0.25f;
  public const float YOUR_TURN_SCALE_TO      = 1.0f;
  public const int YOUR_TURN_WAITING_FRAMES  = 30;
  public const int YOUR_TURN_DISAPPEAR_FRAMES  = 8;
  public const int DICE_FADE_TO_WHITE_FRAMES = 15;
  public const int DICE_CHARGE_FX_SHOW_FRAME = 7;
  public const int DICE_FADE_OUT_FRAMES      = 5;
  public const int DICE_FADE_OUT_FX_STOP_FRAMES= 10;
  public const int DICE_FADE_OUT_FX_FRAMES   = 12;
  public const int SKILL_BAR_FILL_FRAMES     = 20;
  public const int AFTER_BATTLE_FADE_OUT_FRAMES = 30;
  public const int CREATURE_FRAMES     = 60;
  public const float CREATURE_LIFTING_HEIGHT = 1.0f;
  public const float CREATURE_ATTACK_DISTANCE = 0.85f;
  public const float CREATURE_MIN_LIFT_ANGLE = 5.0f;
  public const float CREATURE_MAX_LIFT_ANGLE = 10.0f;
  /// <summary>
  /// CREATURE_IMPACT_FRAME and LAST_FRAME_FOR_TARGET_CHANGE share the value 69, so changing one
  /// without the other moves them apart.
  /// </summary>
  public const int CREATURE_IMPACT_FRAME  = 69;
  public const int CREATURE_PUT_DOWN_FRAME  = 120;
  public const int CREATURE_WAIT_FOR_REVIVAL_FRAME = 50;
  public const int LAST_FRAME_FOR_TARGET_CHANGE  = 69;
  public const int FADE_TO_GRAY_FRAMES = 30;
  public const int CRUMBLE_WAIT = 20;
  public const int CRUMBLE_FRAMES = 60;
  public const int CRUMBLE_AUDIO_FX = 40;
  public const float CRUMBLE_RANGE = 0.1f;
  public const int REVIVAL_FRAMES = 110;
  public const int REVIVAL_SHOW_FX_FRAME = 20;
  public const int REVIVAL_SHOW_FRAME = 60;
  public const float SKILLBAR_GLOW_PERIOD = 1.0f;
  public const int EVADE_FRAMES = 15;
  public const int MISS_FRAME = 10;
  public const float EVADE_DISTANCE = 0.75f;
  public const float FIREWORKS_RADIUS = 1.0f;

  /// <summary>
  /// The fireworks wait and count constants come in MIN/MAX pairs, 35 to 45 and 2 to 7, and each
  /// MIN must stay no larger than its MAX.
  /// </summary>
  public const int FIREWORKS_WAIT_MIN = 35;
  public const int FIREWORKS_WAIT_MAX = 45;
  public const int FIREWORKS_COUNT_MIN = 2;
  public const int FIREWORKS_COUNT_MAX = 7;
  public const int BLUR_FRAMES = 60;
  public const int CAPTURE_FADE_TO_WHITE_FRAMES = 15;
  public const int CAPTURE_SCALE_DOWN_FRAMES = 10;
  public const float CAPTURE_SCALE_DOWN = 0.01f;
  public const float CAPTURE_BALL_THROW_OPEN_TIME = 0.25f;
  public const float CAPTURE_BALL_GRAB_FX_TIME = 0.125f;
  public const float CAPTURE_BALL_CLOSE_FX_TIME = 0.6f;
  public const float RANK_FADE_IN_TIME = 0.5f;
  public const float RANK_STAR_HIGHLIGHT_TIME = 0.35f;
  public const float RANK_STAR_GAINED_TIME = 0.5f;
  public const float RANK_STAR_LOST_TIME = 0.5f;
  public const float RANK_SWITCH_TIME = 1.0f;
  public const float RANK_SWITCH_START_TIME = 0.5f;
  public const float RANK_SWITCH_SWAP_TIME = 0.75f;
  public const float RANK_FADE_OUT_TIME = 0.25f;
  public const float RANK_SCALE_FROM = 0.25f;
  public const float RANK_SCALE_TO = 1.0f;
  public const int COIN_ANIMATION_FRAMES = 180;
  public const int COIN_YOU_GO_FIRST_FRAME = 90;
  public const int COIN_YOU_GO_FIRST_DISAPPEAR_FRAME = 170;
  public const int COIN_FADE_IN_FRAMES = 90;
  public const int COIN_ROTATION_STOP_WAIT_FRAMES = 30;
  public const int COIN_ROTATION_STOP_FRAMES = 60;
  public const float COIN_ANIMATION_MAX_SPEED = 15.0f;
  public const int COIN_FADE_OUT_FRAMES = 30;
  public const int SKILL_BANNER_FADE_IN_FRAMES = 60;
  public const int SKILL_BANNER_FADE_OUT_FRAMES = 20;

  [Header("Scene components")]
  public List<DiceBehaviour> dice;
  public Transform backgroundsRoot;
  public Transform coin;
  public Transform skillFigureSlot;
  public Transform skillParticles;
  public Transform shadowPlaneReferenceObject;
  public GameObject fireworksContainer;

  [Header("FX")]
  public GameObject skillChargeFX;
  public GameObject skillChargeFX2x;
  public GameObject lowImpactFX;
  public GameObject mediumImpactFX;
  public GameObject highImpactFX;
  public GameObject deathFX;
  public GameObject criticalFX;
  public GameObject fireworksFX;
  public GameObject coinAppearFX;
  public GameObject coinDisappearFX;
  public GameObject coinDimPlane;

  [Header("Figure overlay GUI")]
  public GameObject ballRoot;
  public RectTransform healthBarPrefab;
  public GameObject figureOverlayCanvas;

  [Header("GUI")]
  public RectTransform clickableArea;
  public CanvasGroup yourTurnFrame;
  public RectTransform impact;
  public RectTransform heal;
  public RectTransform floatingText;
  public RectTransform temporaries;
  public RectTransform miss;
  public RectTransform button;
  public Text buttonLabel;
  public Image pauseFadeRect;
  public RectTransform rankFrame;
  public RectTransform youGoFirst;
  public Text youGoFirstLabel;
  public RectTransform skillBanner;

  [Header("GUI Sprites")]
  public List<Sprite> rankBackgrounds;

  [Header("Shaders")]
  public List<Shader> grayscaleShaders;

  [Header("Cameras")]
  public Camera mainCamera;
  public Camera battleCamera;
  public Camera battleCanvasCamera;
  public Canvas guiCanvas;

  [HideInInspector]
  public bool restartingBattle = false;

  [Header("Slots")]
  public Transform minionSlotLeft;
  public Transform minionSlotRight;
  public Transform bossSlotLeft;
  public Transform bossSlotRight;
  public Transform enemySlotLeft;
  public Transform enemySlotRight;
  public Transform enemySlotBack;
  public Transform figures;

  /// <summary>
  /// Each of the positions 0 to 4 appears exactly once, so AttackOrder can map any of them to a
  /// distinct rank.
  /// </summary>
  int[] attackOrder = { 1, 2, 3, 0, 4 };
  int targetEnemy = -1;
  /// <summary>
  /// Linear search that returns the index at which position sits in attackOrder: position 1 gives
  /// 0, position 0 gives 3 and position 4 gives 4. A position missing from the table also returns
  /// 0, so it ranks the same as position 1.
  /// </summary>
  int AttackOrder(int position)
  {
    for (int i = 0; i < attackOrder.Length; ++i)
    {
      if (attackOrder[i] == position)
        return i;
    }
    return 0;
  }

  /// <summary>
  /// Elastic ease-out curve that starts at 0 and settles at 1. With the default period 0.3, t = 0
  /// gives 2^0 * sin(-0.075 * 2π / 0.3) + 1 = sin(-π/2) + 1 = 0. At t = 1 the 2^-10 factor leaves
  /// the result within about 0.001 of 1.
  /// </summary>
  float EaseElasticOut(float t, float period = 0.3f)
  {
    return Mathf.Pow(2.0f, -10.0f * t) * Mathf.Sin((t - period / 4.0f) * (2.0f * Mathf.PI) / period) + 1.0f;
  }

  /// <summary>
  /// Channels are written as 0-255 values divided by 255 because UnityEngine.Color takes 0-1
  /// channels, and alpha stays at the constructor default of 1. diceColors has six entries and
  /// ballColors seven, and they hold several of the same colors in a different order, so an index
  /// into one does not carry over to the other.
  /// </summary>
  Color[] diceColors = {
    new Color(248.0f / 255.0f, 74.0f / 255.0f, 40.0f / 255.0f),
    new Color(105.0f / 255.0f, 201.0f / 255.0f, 215.0f / 255.0f),
    new Color( 32.0f / 255.0f, 83.0f / 255.0f, 102.0f / 255.0f),
    new Color(140.0f / 255.0f, 193.0f / 255.0f, 51.0f / 255.0f),
    new Color(113.0f / 255.0f, 97.0f / 255.0f, 146.0f / 255.0f),
    new Color(112.0f / 255.0f, 112.0f / 255.0f, 112.0f / 255.0f)
  };
  Color[] ballColors = {
    new Color( 32.0f / 255.0f, 83.0f / 255.0f, 102.0f / 255.0f),
    new Color(105.0f / 255.0f, 201.0f / 255.0f, 215.0f / 255.0f),
    new Color(248.0f / 255.0f, 74.0f / 255.0f, 40.0f / 255.0f),
    new Color(140.0f / 255.0f, 193.0f / 255.0f, 51.0f / 255.0f),
    new Color(113.0f / 255.0f, 97.0f / 255.0f, 146.0f / 255.0f),
    new Color(255.0f / 255.0f, 201.0f / 255.0f, 87.0f / 255.0f),
    new Color(192.0f / 255.0f, 192.0f / 255.0f, 192.0f / 255.0f)
  };
  float[] distance = { 0.0f, 0.0f, 0.0f, 0.0001f, 0.0002f, 0.0003f, 0.0005f, 0.0007f, 0.0009f, 0.0012f, 0.0015f, 0.0019f, 0.0022f, 0.0026f, 0.0030f, 0.0035f, 0.0040f, 0.0045f, 0.0050f, 0.0056f, 0.0062f, 0.0068f, 0.0075f, 0.0082f, 0.0089f, 0.0097f, 0.0105f, 0.0113f, 0.0122f, 0.0132f, 0.0141f, 0.0151f, 0.0162f, 0.0173f, 0.0185f, 0.0197f, 0.0209f, 0.0222f, 0.0236f, 0.0251f, 0.0266f, 0.0282f, 0.0298f, 0.0316f, 0.0334f, 0.0353f, 0.0373f, 0.0395f, 0.0417f, 0.0430f, 0.0445f, 0.051f, 0.0683f, 0.1034f, 0.1638f, 0.2561f, 0.3851f, 0.5534f, 0.7608f, 1.0053f, 1.2836f, 1.8831f, 2.9213f, 4.2522f, 5.8014f, 7.5273f, 9.4079f, 11.4408f, 13.7116f, 13.4783f, 13.1617f, 12.7754f, 12.3304f, 11.8357f, 11.2990f, 10.7269f, 10.1253f, 9.4994f, 8.8542f, 8.1943f, 7.5242f, 6.8484f, 6.1714f, 5.4980f, 4.8335f, 4.1835f, 3.5548f, 2.9551f, 2.3941f, 1.8840f, 1.4408f, 1.1381f, 0.9369f, 0.7836f, 0.6601f, 0.5572f, 0.4699f, 0.3948f, 0.3296f, 0.2729f, 0.2232f, 0.1798f, 0.1418f, 0.1086f, 0.0799f, 0.0551f, 0.0339f, 0.0161f, 0.0014f, 0.0104f, 0.0195f, 0.0260f, 0.0301f, 0.0318f, 0.0314f, 0.0287f, 0.0240f, 0.0172f, 0.0087f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f };
  /// <summary>
  /// maxDistance equals the largest entry of distance (13.7116), so it must be updated whenever
  /// that table's peak changes.
  /// </summary>
  float maxDistance = 13.7116f;
  float[] height = { 0.0405f, 0.0405f, 0.0405f, 0.0857f, 0.2223f, 0.4501f, 0.7662f, 1.164f, 1.6321f, 2.1551f, 2.7128f, 3.2825f, 3.8402f, 4.3631f, 4.8313f, 5.229f, 5.5452f, 5.773f, 5.9096f, 5.9547f, 5.9495f, 5.9328f, 5.9033f, 5.8593f, 5.7997f, 5.7241f, 5.6331f, 5.5292f, 5.4166f, 5.3004f, 5.1856f, 5.0764f, 4.9752f, 4.8834f, 4.8014f, 4.7290f, 4.6656f, 4.6106f, 4.5634f, 4.5231f, 4.4893f, 4.4613f, 4.4386f, 4.4208f, 4.4063f, 4.3940f, 4.3843f, 4.3775f, 4.3741f, 4.3747f, 4.3799f, 4.3907f, 4.4082f, 4.4334f, 4.4671f, 4.5086f, 4.5542f, 4.5966f, 4.6284f, 4.6469f, 4.6526f, 4.6528f, 4.6530f, 4.6532f, 4.6535f, 4.6538f, 4.6541f, 4.6545f, 4.6549f, 4.6553f, 4.6557f, 4.6561f, 4.6566f, 4.6571f, 4.6575f, 4.6580f, 4.6585f, 4.6590f, 4.6596f, 4.6601f, 4.6606f, 4.6611f, 4.6617f, 4.6622f, 4.6627f, 4.6633f, 4.6638f, 4.6643f, 4.6648f, 4.6653f, 4.6658f, 4.6663f, 4.6668f, 4.6672f, 4.6676f, 4.6681f, 4.6684f, 4.6688f, 4.6691f, 4.6694f, 4.6697f, 4.6699f, 4.6700f, 4.6701f, 4.6701f, 4.6700f, 4.6699f, 4.6696f, 4.6691f, 4.6685f, 4.6676f, 4.6663f, 4.6645f, 4.6617f, 4.6558f, 4.5862f, 4.4244f, 4.1941f, 3.9089f, 3.5777f, 3.2057f, 2.7960f, 2.3494f, 1.8640f, 1.3329f, 0.7353f, 0.0f };
  /// <summary>
  /// maxHeight equals the largest entry of height (5.9547) and must likewise follow the table.
  /// </summary>
  float maxHeight = 5.9547f;

  Transform minions, bosses;

  HealthBarStatus[] healthBars = new HealthBarStatus[10];

  /// <summary>
  /// diceFrameCount and diceWaitingFrames are parallel seven-slot arrays indexed by the same dice
  /// slot.
  /// </summary>
  int[] diceFrameCount = new int[7];
  int[] diceWaitingFrames = new int[7];

  /// <summary>
  /// Parallel five-slot creature arrays. OnEnable resets creatureTarget and creatureState for all
  /// five slots but leaves the frame counters and positions as they were.
  /// </summary>
  CreatureState[] creatureState = new CreatureState[5];
  GameObject[] figure = new GameObject[5];
  int[] creatureFrameCount = new int[5];
  int[] creatureWaitingFrames = new int[5];
  Vector3[] creaturePosition = new Vector3[5];
  Vector3[] creatureAttackPosition = new Vector3[5];
  int[] creatureTarget = new int[5];

  /// <summary>
  /// playerRolls and enemyRolls can reference the same DiceRollLibrary object, because OnEnable
  /// shares one library when both sides use the same dice count.
  /// </summary>
  DiceRollLibrary playerRolls;
  int playerDiceCount;
  DiceRollLibrary enemyRolls;
  int enemyDiceCount;
  int diceActivationDelay = 0;
  int diceActivationCount = 0;

  ///////////////////////////////////////////////////////////
  // Dying animations
  ///////////////////////////////////////////////////////////
  List<DyingAnimation> dying = new List<DyingAnimation>();

  ///////////////////////////////////////////////////////////
  // Evading animations
  ///////////////////////////////////////////////////////////
  List<EvadingAnimation> evading = new List<EvadingAnimation>();

  ///////////////////////////////////////////////////////////
  // Transitions between battle scene and overworld
  ///////////////////////////////////////////////////////////
  bool rollDiceMessageSent = false;
  bool rollDiceMessageReceived = false;
  bool targetListSent = false;

  ///////////////////////////////////////////////////////////
  // Skill player
  ///////////////////////////////////////////////////////////
  List<SkillPlayer> activeSkillPlayers = new List<SkillPlayer>();
  /// <summary>
  /// OnEnable clears the enemy lists and pendingSkillsAfterActiveSkill. pendingStartOfBattleSkills
  /// and pendingStartOfPlayerTurnSkills are cleared only by OnDisable when restartingBattle is
  /// false, so they carry over a restart.
  /// </summary>
  List<BattleStatus> pendingStartOfBattleSkills = new List<BattleStatus>();
  List<BattleStatus> pendingStartOfPlayerTurnSkills = new List<BattleStatus>();
  List<BattleStatus> pendingEnemySkillsBeforeRoll = new List<BattleStatus>();
  List<BattleStatus> pendingEnemySkillsAfterAttack = new List<BattleStatus>();
  List<BattleStatus> pendingSkillsAfterActiveSkill = new List<BattleStatus>();

  /// <summary>
  /// Created as five-slot arrays in OnEnable and set to null in OnDisable, so they are null
  /// whenever the component is disabled.
  /// </summary>
  GameObject[] playerFigures;
  GameObject[] enemyFigures;

  /// <summary>
  /// Holds the main camera pose that OnEnable saves before overwriting it and that OnDisable writes
  /// back.
  /// </summary>
  Vector3 previousCameraPosition;
  Quaternion previousCameraRotation;
  float previousCameraFieldOfView;

  ///////////////////////////////////////////////////////////
  // Firework animation
  ///////////////////////////////////////////////////////////
  int fireworksWait;
  int fireworksCount;

  ///////////////////////////////////////////////////////////
  // Capture ball
  ///////////////////////////////////////////////////////////
  bool ballCaptureFailedFXPlayed = false;

  ///////////////////////////////////////////////////////////
  // Coin toss animation
  ///////////////////////////////////////////////////////////
  float[] coinAngle;
  bool enemyLeaderActivationShown = false;
  bool playerLeaderActivationShown = false;

  ///////////////////////////////////////////////////////////
  // Pause
  ///////////////////////////////////////////////////////////
  bool paused = false;

  ///////////////////////////////////////////////////////////
  // New implementation of the battle scene
  ///////////////////////////////////////////////////////////

  int frameCount;
  DiceState[] diceState;

  // Rank information
  int previousRank = 0;
  int previousLegend = 0;
  int previousStars = 0;
  RankState rankState;
  /// <summary>
  /// OnEnable does not reset currentStar, rankElapsedTime or the previous rank values, so they keep
  /// whatever the last battle left.
  /// </summary>
  int currentStar = -1;
  float rankElapsedTime = 1.0f;

  // State machine
  State state = State.FADE_IN;
  bool loading = false;
  int loadingFrames;

  ///////////////////////////////////////////////////////////
  // Processing state
  ///////////////////////////////////////////////////////////
  State skillBoxReturnState;
  SourceZomon skillBoxSource;
  bool showSkillBoxOnHold = false;
  bool skillBoxButtonsVisible = false;
  CreatureInstance showingZomon = null;

  ///////////////////////////////////////////////////////////
  // Skill box
  ///////////////////////////////////////////////////////////
  [Header("Skill box")]
  public RectTransform skillBox;

  ///////////////////////////////////////////////////////////
  // Skill activation
  ///////////////////////////////////////////////////////////
  SkillMode skillMode;
  SkillTime skillTime;
  SourceZomon skillUser;
  int skillFXIndex;
  bool statusAlreadyApplied;
  SkillInfo skill;
  BattleStatus statusAfterSkill;
  SkillPlayer currentSkillPlayer;
  bool skillActivationDelayed;

  ///////////////////////////////////////////////////////////
  // Pointer input
  ///////////////////////////////////////////////////////////
  bool pointerDown;
  int pointerDownId;
  int pointerDownTicks;

  ///////////////////////////////////////////////////////////
  // Capture
  ///////////////////////////////////////////////////////////
  bool captureSucceeded;
  bool captureCanRetry;
  bool captureBallThrown;
  CreatureInstance capturedZomon;
  int ballColor;

  void OnEnable()
  {
    // Without Zomon.Instance the component deactivates itself and returns before any camera or
    // state setup. OnDisable has the same guard, so that disable restores nothing.
    if (Zomon.Instance == null)
    {
      gameObject.SetActive(false);
      return;
    }

    pointerDown = false;
    guiCanvas.worldCamera = battleCanvasCamera;
    Debug.Log("Changing camera position to battle mode");
    mainCamera.GetComponent<CameraShake>().enabled = false;
    // The pose must be saved before the battle camera's values are copied in. Reversing the order
    // would save the battle pose, and OnDisable would then restore the battle pose.
    previousCameraPosition = mainCamera.transform.localPosition;
    previousCameraRotation = mainCamera.transform.localRotation;
    previousCameraFieldOfView = mainCamera.fieldOfView;
    mainCamera.transform.localPosition = battleCamera.transform.localPosition;
    mainCamera.transform.localRotation = battleCamera.transform.localRotation;
    mainCamera.fieldOfView = battleCamera.fieldOfView;
    yourTurnFrame.gameObject.SetActive(false);
    youGoFirst.gameObject.SetActive(false);
    skillBanner.gameObject.SetActive(false);
    lowImpactFX.SetActive(false);
    highImpactFX.SetActive(false);
    mediumImpactFX.SetActive(false);
    criticalFX.gameObject.SetActive(false);
    impact.gameObject.SetActive(false);
    miss.gameObject.SetActive(false);
    button.gameObject.SetActive(false);
    ballRoot.gameObject.SetActive(false);
    clickableArea.gameObject.SetActive(true);
    coin.gameObject.SetActive(false);
    skillBanner.gameObject.SetActive(false);
    skillFigureSlot.gameObject.SetActive(false);
    coinAppearFX.SetActive(false);
    coinDisappearFX.SetActive(false);
    skillBox.gameObject.SetActive(false);

    HideDice();
    DestroySkillFigures();

    targetEnemy = -1;

    playerFigures = new GameObject[5];
    enemyFigures = new GameObject[5];

    // Battle state is ready
    state = State.FADE_IN;
    frameCount = 0;
    playerDiceCount = Dungeon.Info.playerDiceCount;
    enemyDiceCount = Dungeon.Info.enemyDiceCount;
    dying = new List<DyingAnimation>();
    evading = new List<EvadingAnimation>();
    playerLeaderActivationShown = false;
    enemyLeaderActivationShown = false;
    showingZomon = null;
    // All five creature slots start DISABLED with target -1, the same value targetEnemy is reset
    // to.
    for (int i = 0; i < 5; ++i)
    {
      creatureTarget[i] = -1;
      creatureState[i] = CreatureState.DISABLED;
    }
    paused = false;
    pauseFadeRect.gameObject.SetActive(false);
    pendingEnemySkillsAfterAttack.Clear();
    pendingEnemySkillsBeforeRoll.Clear();
    pendingSkillsAfterActiveSkill.Clear();

    // Load figures
    LoadFigures(Dungeon.Info.playerTeam, Dungeon.Info.enemyTeam);

    // Load dice rolls
    string playerFileName = "diceRolls" + playerDiceCount;
    if (playerRolls == null)
    {
      playerRolls = new DiceRollLibrary();
    }
    if (playerRolls.FileName != playerFileName)
    {
      playerRolls.Load(playerFileName);
    }
    // With different counts the enemy needs its own library. If enemyRolls is null or still points
    // at playerRolls, a new one is created so the enemy file is not loaded into the object the
    // player uses. With equal counts both fields point to one library.
    if (enemyDiceCount != playerDiceCount)
    {
      if (enemyRolls == null || enemyRolls == playerRolls)
      {
        enemyRolls = new DiceRollLibrary();
      }
      string enemyFileName = "diceRolls" + enemyDiceCount;
      if (enemyRolls.FileName != enemyFileName)
      {
        enemyRolls.Load(enemyFileName);
      }
    }
    else
    {
      enemyRolls = playerRolls;
    }

    Debug.Log("Battle scene is active, state: " + state +
              "\nPlayer revival count: " + Dungeon.Info.playerRevivalCount +
              "-" + Dungeon.Info.playerRevivalSource +
              ". Enemy revival count: " + Dungeon.Info.enemyRevivalCount +
              "-" + Dungeon.Info.enemyRevivalSource + ". ");
  }

  void OnDisable()
  {
    if (Zomon.Instance == null)
      return;
    // Restores the saved pose, turns off CameraShake and PostProcessing, and hands the GUI canvas
    // back to the main camera.
    if (mainCamera != null)
    {
      Debug.Log("Changing camera position to previous position before battle");
      mainCamera.GetComponent<CameraShake>().enabled = false;
      mainCamera.transform.localPosition = previousCameraPosition;
      mainCamera.transform.localRotation = previousCameraRotation;
      mainCamera.fieldOfView = previousCameraFieldOfView;
      mainCamera.GetComponent<PostProcessing>().enabled = false;
      if (guiCanvas != null)
        guiCanvas.worldCamera = mainCamera;
    }

    // Destroy is deferred until after the current frame's update, so children keep their indices
    // while these loops run and every child is visited.
    for (int i = 0; i < figures.childCount; ++i)
    {
      Destroy(figures.GetChild(i).gameObject);
    }
    for (int i = 0; i < fireworksContainer.transform.childCount; ++i)
    {
      Destroy(fireworksContainer.transform.GetChild(i).gameObject);
    }
    if (temporaries != null)
    {
      for (int i = 0; i < temporaries.transform.childCount; ++i)
      {
        Destroy(temporaries.transform.GetChild(i).gameObject);
      }
    }

    DestroySkillFigures();

    // When restartingBattle is set, the start-of-battle and start-of-player-turn skill lists, the
    // background and the active skill players survive one disable/enable pair. The flag is cleared
    // in the else branch so that only this one disable skips the cleanup.
    if (restartingBattle == false)
    {
      pendingStartOfPlayerTurnSkills.Clear();
      pendingStartOfBattleSkills.Clear();
      UnloadBackground();
      // Each skill player is stopped and its visuals destroyed before the list is emptied, so no
      // player keeps running once it is no longer in activeSkillPlayers.
      activeSkillPlayers.ForEach((SkillPlayer player) =>
      {
        player.Stop();
        player.DestroyVisuals();
      });
      activeSkillPlayers.Clear();
    }
    else
    {
      restartingBattle = false;
    }

    playerFigures = null;
    enemyFigures = null;

    // New lists are assigned rather than cleared, so any other reference to the old lists keeps
    // its contents.
    dying = new List<DyingAnimation>();
    evading = new List<EvadingAnimation>();
  }

  [Header("Background prefabs")]
  public Transform backgroundContainer;
  public Transform defaultBackgroundDirectional;
  public Transform defaultBackgroundSpecular;

  /// <summary>
  /// Matching is case-insensitive through ToLower, so "Fire" and "FIRE" both load the Fire prefab
  /// from the "battle" bundle. An unknown name logs an error and returns after UnloadBackground has
  /// already run, which leaves the scene with no background.
  /// </summary>
  public void LoadBackground(string name)
  {
    UnloadBackground();

    GameObject backgroundPrefab;
    switch (name.ToLower())
    {
      case "water":
        backgroundPrefab = AssetManager.GetAssetFromBundle<GameObject>("battle", "Water");
        break;
      case "air":
        backgroundPrefab = AssetManager.GetAssetFromBundle<GameObject>("battle", "Air");
        break;
      case "earth":
        backgroundPrefab = AssetManager.GetAssetFromBundle<GameObject>("battle", "Earth");
        break;
      case "fire":
        backgroundPrefab = AssetManager.GetAssetFromBundle<GameObject>("battle", "Fire");
        break;
      case "darkness":
        backgroundPrefab = AssetManager.GetAssetFromBundle<GameObject>("battle", "Darkness");
        break;
      case "coliseum":
        backgroundPrefab = AssetManager.GetAssetFromBundle<GameObject>("battle", "Coliseum");
        break;
      default:
        Debug.LogError("Unknown battle background " + name);
        return;
    }
    // The variable is rebound to the clone, so the bundle asset itself is never parented or
    // edited. SetParent with worldPositionStays false keeps the prefab's local transform relative
    // to backgroundContainer.
    backgroundPrefab = Instantiate(backgroundPrefab);
    backgroundPrefab.transform.SetParent(backgroundContainer, false);
    var shaderController = backgroundPrefab.GetComponent<ZomonShaderController>();
    // Only lights the prefab leaves unset are filled with the default directional and specular
    // transforms, and values already set on the prefab are kept.
    if (shaderController != null)
    {
      if (shaderController.directional == null)
        shaderController.directional = defaultBackgroundDirectional;
      if (shaderController.specular == null)
        shaderController.specular = defaultBackgroundSpecular;
    }
    // LightsFader is told about the new lights before the background is activated.
    GetComponent<LightsFader>().LightsChanged();
    backgroundPrefab.SetActive(true);
  }

  public void UnloadBackground()
  {
    for (var i = 0; i < backgroundContainer.childCount; ++i)
    {
      Destroy(backgroundContainer.GetChild(i).gameObject);
    }
    // Asks Unity to free assets that nothing references any more, such as a previously loaded
    // background prefab.
    Resources.UnloadUnusedAssets();
  }

  void DestroySkillFigures()
  {
    for (var i = 0; i < skillFigureSlot.childCount; ++i)
    {
      // Only a child named exactly "Dim Plane" is kept, and every other child of skillFigureSlot
      // is destroyed.
      if (skillFigureSlot.GetChild(i).name != "Dim Plane")
      {
        Destroy(skillFigureSlot.GetChild(i).gameObject);
      }
    }
  }

  // Helpers
  Transform CreateFigure(GameObject original, string name, bool playerFigure, bool isBoss)
  {
    // Builds a named empty container under figures that holds the model, a hidden charge FX and a
    // hidden overlay canvas, and returns that container rather than the model.
    // CreateMaterialInstances runs on the container before anything is parented to it.
    GameObject empty = new GameObject();
    CreateMaterialInstances(empty.transform);
    empty.name = name;
    empty.transform.SetParent(figures, false);
    GameObject creature = Instantiate(original);
    creature.transform.SetParent(empty.transform, false);
    // The model sits 0.4 below the container origin, so positioning the container places the
    // model's pivot 0.4 lower.
    creature.transform.localPosition += new Vector3(0.0f, -0.4f, 0.0f);
    // Bosses get the 2x charge FX variant. The local variable shadows the field of the same name,
    // so the fields are read through this.
    GameObject skillChargeFX = Instantiate(isBoss ? this.skillChargeFX2x : this.skillChargeFX);
    skillChargeFX.SetActive(false);
    skillChargeFX.name = "Charge FX";
    skillChargeFX.transform.SetParent(empty.transform, false);

    GameObject healthBarAndOverlay = Instantiate(figureOverlayCanvas);
    // The CanvasGroup starts at alpha 0, so the health bar and overlay stay invisible until
    // something raises the alpha. The crosshair is also switched off.
    healthBarAndOverlay.AddComponent<CanvasGroup>().alpha = 0.0f;
    healthBarAndOverlay.name = "Canvas";
    healthBarAndOverlay.transform.SetParent(empty.transform, false);
    healthBarAndOverlay.transform.Find("Crosshair").gameObject.SetActive(false);
    // Player figures get the overlay at (0, 2.24, 0.52) and enemy figures at (0, 1.78, -0.44) in
    // container space.
    healthBarAndOverlay.transform.localPosition = new Vector3(0.0f, playerFigure ? 2.24f : 1.78f, playerFigure ? 0.52f : -0.44f);
    // Tutorial.Active is tested first, so Tutorial.Instance is only used while a tutorial is
    // active and the skills bar is hidden only when that tutorial says not to show it.
    if (Tutorial.Active && Tutorial.Instance.ShowSkillBars() == false)
    {
      healthBarAndOverlay.transform.Find("SkillsBar").gameObject.SetActive(false);
    }
    return empty.transform;
  }

  void FigureModelLoaded(GameObject figure)
  {
    // Transform.Find with a plain name searches direct children only, so a nested "ameba_improve"
    // is not found and the figure gets the warning instead of a LockPositionToPlane tied to
    // shadowPlaneReferenceObject.
    Transform body = figure.transform.Find("ameba_improve");
    if (body != null)
    {
      body.gameObject.AddComponent<LockPositionToPlane>().referenceObject = shadowPlaneReferenceObject;
    }
    else
    {
      Debug.LogWarning("Figure " + figure.name + " has no shadow!");
    }
  }
}
