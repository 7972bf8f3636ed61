/*
 * Runs the prize-machine screen as a state machine driven by `state`. OnEnable enters LOADING and
 * requests the machine list, and MachineListReceived builds one model per machine along local x
 * before moving to SELECT_MACHINE. In that state the drag handlers slide the shared `machines`
 * transform between pages, and a tap in the middle of the screen opens the purchase dialog.
 * PurchaseSucceeded stores the prizes and starts the focus, pull and reveal sequence that Update
 * advances each frame, with a detour through the viewer states for every new creature. Retry and
 * Confirm leave through RESET_TO_PULL or RESET_TO_SELECT, and `currentPage` is always recomputed
 * from the container's x position, so every lookup of the current model depends on that position.
 * FixedUpdate samples drag speed, pushes every ball rigidbody with the device tilt and times two
 * sounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GachaScreen : MonoBehaviour
{
    /// <summary>
    /// EnterState does the one-time setup for each state and Update advances it frame by frame.
    /// SetState only runs that setup when the state actually changes.
    /// </summary>
    private enum State
    {
        LOADING,
        SELECT_MACHINE,
        FOCUS_ON_MACHINE,
        PULL_OUT_BALL,
        SHOWING_PRIZES,
        BUTTONS_CHOICE,
        FADE_TO_VIEWER,
        CREATURE_VIEWER,
        FADE_FROM_VIEWER,
        RESET_TO_SELECT,
        RESET_TO_PULL
    }

    [Header("Animation parameters")]
    public float machineDistance = 1.4f;
    /// <summary>
    /// Converts pointer pixels to local units. A 200 px swipe moves the container 200 * 0.0045 =
    /// 0.9 units.
    /// </summary>
    public float dragSpeed = 0.0045f;
    /// <summary>
    /// The value DragCurve approaches as overscroll past either end grows, so the container can
    /// never pass more than this beyond the first or last page.
    /// </summary>
    public float dragLimit = 0.5f;
    /// <summary>
    /// Minimum accumulated drag length before a flick that stayed on its starting page may still
    /// advance one page in OnEndDrag.
    /// </summary>
    public float minMoveDistance = 0.05f;
    /// <summary>
    /// Per-axis bound of the random force applied to balls after a drag. x and z range over ±bound,
    /// while y only ranges from 0 to the bound, so balls are pushed up, never down.
    /// </summary>
    public Vector3 jumpForce = new Vector3(200f, 200f, 200f);

    [Header("Animation durations")]
    public float selectPageTime = 0.25f;
    public float focusOnMachineTime = 0.25f;
    /// <summary>
    /// Time a prize takes to fly into its slot. itemDelayTime is the pause before the next prize
    /// starts.
    /// </summary>
    public float itemShowTime = 0.5f;
    public float itemDelayTime = 0.25f;
    public float resetTime = 0.5f;
    /// <summary>
    /// Replaces itemDelayTime after a new creature lands, giving the viewer load time before
    /// FADE_TO_VIEWER begins.
    /// </summary>
    public float enterViewerDelayTime = 0.75f;
    /// <summary>
    /// Total duration of both viewer fade states. fadeToBlackTime marks the point in
    /// FADE_FROM_VIEWER where the viewer is destroyed, and the prize slide-in uses the span between
    /// the two values.
    /// </summary>
    public float fadeToViewerTime = 0.5f;
    public float fadeToBlackTime = 0.5f;
    /// <summary>
    /// Multiplier on Input.acceleration, applied as a force to every ball on each fixed step.
    /// </summary>
    public float tiltForce = 10f;

    [Header("GUI Components")]
    public GameObject rotatingIcon;
    public PageDots pageDots;
    public Image fadeRect;
    public Image fadeToWhiteRect;
    public Image fadeToBlackRect;
    public RectTransform prizeContainer;
    public GameObject prizePrefab;
    public GameObject buttons; // RetryButton + ConfirmButton
    public GameObject top;
    public GameObject bottom;
    public GameObject viewerOverlay;
    public Canvas gachaMachineIconsOverlay;
    /// <summary>
    /// Alert icon per machine id. It is filled by AddMachineModel only when an overlay prefab
    /// exists, cleared whenever models are destroyed or rebuilt, and toggled every frame by Update.
    /// </summary>
    private Dictionary<int, Transform> alertIconByMachine = new Dictionary<int, Transform>();

    [Header("3D objects and prefabs")]
    public Transform machines;
    public GameObject defaultMachine;
    public GameObject ballPrefab;

    [Header("Default scenery transform")]
    public Vector3 defaultSceneryPos;
    public Vector3 defaultSceneryAngles;

    private State state;
    /// <summary>
    /// Prizes from the last PurchaseSucceeded, revealed in list order.
    /// </summary>
    private List<Prize> prizesToShow;
    /// <summary>
    /// Index of the prize being animated. CREATURE_VIEWER also reads it, so it must still point at
    /// the new creature while the viewer is open.
    /// </summary>
    private int currentPrizeIndex;
    /// <summary>
    /// Set when a new creature has landed. SHOWING_PRIZES acts on it once the wait runs out.
    /// </summary>
    private bool shouldEnterViewer;
    /// <summary>
    /// Timer shared by FOCUS, SHOWING, RESET and both fade states. Each of those resets it on
    /// entry.
    /// </summary>
    private float elapsed;
    /// <summary>
    /// Countdown in seconds. While it is positive, SHOWING_PRIZES does nothing but decrease it.
    /// </summary>
    private float wait;
    private GameObject currentPrizeObject; // Animation state
    /// <summary>
    /// Snapshot of each prize's local position taken when a reset begins. It is index-aligned with
    /// prizeContainer's children so the fly-out starts from where each prize sat.
    /// </summary>
    private List<Vector3> itemPositions;
    /// <summary>
    /// Set by PurchaseSucceeded and cleared by a tap and by Retry. RESET_TO_PULL holds at its end
    /// until this becomes true.
    /// </summary>
    private bool purchaseDone;
    /// <summary>
    /// Number of fixed steps spent in the "Pull Out" animator state. It is used to time the two
    /// machine sounds.
    /// </summary>
    private int pullOutFrame;
    /// <summary>
    /// Set by MachineListUpdated. The rebuild it requests happens on the next entry into a reset
    /// state.
    /// </summary>
    private bool machineListWasUpdated;
    /// <summary>
    /// Machine and pack of the last purchase, reused by Retry and by the Retry button label.
    /// </summary>
    private Machine lastPurchaseMachine;
    private MachinePack lastPurchasePack;

    private bool dragging;
    private Vector3 dragFrom;
    private Vector3 dragBasePos;
    private Vector3 dragBaseAngles;
    /// <summary>
    /// Smoothed change in container x per fixed step. Its sign gives the swipe direction in
    /// OnEndDrag.
    /// </summary>
    private float dragCurrentSpeed;
    /// <summary>
    /// Sum of absolute container movement during the current drag.
    /// </summary>
    private float dragDistance;
    private float lastDragPosition;
    /// <summary>
    /// While true, Update runs only the page-snap animation and skips alert icons and the state
    /// machine.
    /// </summary>
    private bool animatingAfterDrag;
    private Vector3 startPosition;
    /// <summary>
    /// Snap target x, always a whole page multiple of -machineDistance.
    /// </summary>
    private Vector3 desiredPosition;
    private float elapsedAfterDrag;

    /// <summary>
    /// Repeating the current state is ignored, so EnterState setup such as timer resets never runs
    /// twice in a row.
    /// </summary>
    private void SetState(State newState)
    {
        if (state != newState)
        {
            state = newState;
            EnterState(state);
        }
    }

    private void EnterState(State state)
    {
        switch (state)
        {
            case State.LOADING:
                // Models are torn down and the dots zeroed before the request goes out.
                // MachineListReceived is what leaves this state.
                DestroyMachineModels();
                pageDots.pageCount = 0;
                fadeRect.gameObject.SetActive(true);
                rotatingIcon.SetActive(true);
                new GetGachas().Send();
                break;

            case State.SELECT_MACHINE:
                fadeRect.GetComponent<AutoHide>().Hide();
                break;

            case State.FOCUS_ON_MACHINE:
                elapsed = 0;
                break;

            case State.PULL_OUT_BALL:
                pullOutFrame = 0;
                // Setting Pull starts the machine animation. FixedUpdate times sounds on it, and
                // Update waits for its "Showing Prizes" state.
                machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Pull", true);
                break;

            case State.SHOWING_PRIZES:
                // Starts the reveal at the first prize with no pending wait.
                currentPrizeIndex = 0;
                elapsed = 0;
                wait = 0;
                break;

            case State.BUTTONS_CHOICE:
                {
                    // When the last machine is still listed, Retry is filled with the last pack
                    // and its hint hidden, and Confirm moves to x 200 beside it. Otherwise Confirm
                    // is centred at x 0.
                    bool isMachineAvailable = false;
                    foreach (Machine m in Machine.List)
                    {
                        if (m.id == lastPurchaseMachine.id) // Can't compare references because Machine.List may be reloaded
                        {
                            isMachineAvailable = true;
                        }
                    }

                    if (isMachineAvailable)
                    {
                        Popup.MachineDialog.FillPackButton(buttons.transform.Find("Retry"), lastPurchasePack);
                        buttons.transform.Find("Retry/Hint").gameObject.SetActive(false);
                        buttons.transform.Find("Confirm").localPosition = new Vector3(200, 351, 0);
                    }
                    else
                    {
                        Debug.Log("[EnterState] Last purchased machine is not available");
                        Popup.MachineDialog.FillPackButton(buttons.transform.Find("Retry"), null); // Will mark the button invalid with a warning
                        buttons.transform.Find("Confirm").localPosition = new Vector3(0, 351, 0);
                    }
                }
                // Buttons appear only after all prizes are revealed. The tutorial is told the
                // animation finished at the same moment.
                buttons.GetComponent<AutoHide>().Show();

                if (Tutorial.Active)
                    Tutorial.Instance.GachaAnimationFinished();

                break;

            case State.RESET_TO_SELECT:
            case State.RESET_TO_PULL:
                // Any rebuild requested by MachineListUpdated is done here, once no prize
                // animation uses the models. The flag is cleared first so the rebuild happens only
                // once.
                if (machineListWasUpdated)
                {
                    machineListWasUpdated = false;
                    DestroyMachineModels();
                    CreateMachineModels();
                }

                // Reset is raised and Pull cleared together so the machine animator leaves the
                // pulled pose. Update clears Reset again when the fly-out finishes.
                machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Reset", true);
                machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Pull", false);
                buttons.GetComponent<AutoHide>().Hide();
                elapsed = 0;
                // Positions are captured and emission stopped before the fly-out, so the particles
                // stop spawning while the prizes move.
                itemPositions = new List<Vector3>();
                for (int i = 0; i < prizeContainer.childCount; i++)
                {
                    Transform obj = prizeContainer.GetChild(i);
                    itemPositions.Add(obj.localPosition);
                    foreach (ParticleSystem particleSystem in obj.GetComponentsInChildren<ParticleSystem>())
                    {
                        particleSystem.enableEmission = false;
                    }
                }
                break;

            case State.FADE_TO_VIEWER:
                top.GetComponent<AutoHide>().Hide();
                bottom.GetComponent<AutoHide>().Hide();
                // Top and bottom UI hide while the machine animator enters its viewer pose.
                machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Viewer", true);
                // Deactivating and then reactivating the rect makes its enable-time behaviour run
                // again even if it was already active.
                fadeToWhiteRect.gameObject.SetActive(false);
                fadeToWhiteRect.gameObject.SetActive(true);
                elapsed = 0;
                break;

            case State.CREATURE_VIEWER:
                {
                    viewerOverlay.GetComponent<AutoHide>().Show();
                    // The creature comes from currentPrizeIndex, which SHOWING_PRIZES left on the
                    // new creature instead of advancing it.
                    var creature = prizesToShow[currentPrizeIndex].creature;
                    var type = creature.firstType;

                    var t = viewerOverlay.transform;
                    // Exactly one type badge is active in each of Top and Bottom. A type outside
                    // these five leaves all of them off.
                    t.Find("Top/WATER").gameObject.SetActive(type == Creature.Type.WATER);
                    t.Find("Top/AIR").gameObject.SetActive(type == Creature.Type.AIR);
                    t.Find("Top/DARKNESS").gameObject.SetActive(type == Creature.Type.DARKNESS);
                    t.Find("Top/FIRE").gameObject.SetActive(type == Creature.Type.FIRE);
                    t.Find("Top/EARTH").gameObject.SetActive(type == Creature.Type.EARTH);
                    t.Find("Bottom/WATER").gameObject.SetActive(type == Creature.Type.WATER);
                    t.Find("Bottom/AIR").gameObject.SetActive(type == Creature.Type.AIR);
                    t.Find("Bottom/DARKNESS").gameObject.SetActive(type == Creature.Type.DARKNESS);
                    t.Find("Bottom/FIRE").gameObject.SetActive(type == Creature.Type.FIRE);
                    t.Find("Bottom/EARTH").gameObject.SetActive(type == Creature.Type.EARTH);
                    // "{0:n0}" groups thousands and drops decimals, so 12345 shows as "12,345"
                    // under an en-US culture.
                    t.Find("Bottom/HP").GetComponent<Text>().text = string.Format("{0:n0}", creature.baseHealth);
                    t.Find("Bottom/Atk").GetComponent<Text>().text = string.Format("{0:n0}", creature.baseAttack);
                    t.Find("Bottom/Def").GetComponent<Text>().text = string.Format("{0:n0}", creature.baseDefense);
                    t.Find("Bottom/Cri").GetComponent<Text>().text = string.Format("{0:n0}", creature.baseCritical);
                    t.Find("Bottom/Eva").GetComponent<Text>().text = string.Format("{0:n0}", creature.baseEvade);
                    t.Find("Bottom/Cost").GetComponent<Text>().text = string.Format("{0:n0}", creature.teamCost);
                    // A newly acquired creature is shown at level 1 with the XP bar hidden.
                    t.Find("Bottom/Level").GetComponent<Text>().text = string.Format("{0:n0}", 1);
                    t.Find("Bottom/XPBar").gameObject.SetActive(false);

                    // Each of the four rune slots is reset to a single "EMPTY" text with its rune
                    // image hidden. The inactive-inclusive search finds the rotator even when it
                    // is disabled.
                    for (int i = 1; i <= 4; i++)
                    {
                        var tr = t.Find("Bottom/Rune " + i + "/Stats").GetComponentsInChildren<TimedTextRotator>(true)[0];
                        var image = t.Find("Bottom/Rune " + i + "/Rune").GetComponentsInChildren<Image>(true)[0];
                        if (tr == null)
                        {
                            Debug.LogError("Rune " + i + " has no text rotator");
                        }
                        else
                        {
                            tr.rotatingTexts.Clear();
                            tr.rotatingTexts.Add("EMPTY");
                            tr.Reset();
                            image.gameObject.SetActive(false);
                        }
                    }
                    t.Find("Top/Label").GetComponent<Text>().text = creature.name;
                    t.Find("Bottom/Leader Skill Title").GetComponent<Text>().text = creature.leaderSkillName;
                    t.Find("Bottom/Leader Skill Description").GetComponent<Text>().text = creature.leaderSkillDescription;
                    t.Find("Bottom/Action Skill Title").GetComponent<Text>().text = creature.skillName;
                    t.Find("Bottom/Action Skill Description").GetComponent<Text>().text = creature.skillDescription;
                    CreatureIconBuilder.Update(t.Find("Bottom/Creature").gameObject, creature);
                    break;
                }

            case State.FADE_FROM_VIEWER:
                // Reverses FADE_TO_VIEWER: the overlay hides, the top and bottom UI return, and
                // the black fade restarts through the same off/on toggle.
                viewerOverlay.GetComponent<AutoHide>().Hide();
                top.GetComponent<AutoHide>().Show();
                fadeToBlackRect.gameObject.SetActive(false);
                fadeToBlackRect.gameObject.SetActive(true);
                bottom.GetComponent<AutoHide>().Show();
                elapsed = 0;
                break;

            // Every declared state has a case, so this runs only for values outside the enum.
            default:
                Debug.LogWarning("State " + state + " not implemented yet");
                break;
        }
    }

    /// <summary>
    /// Fixed-step timing keeps speed sampling, tilt forces and the sound frame counts independent
    /// of the render frame rate.
    /// </summary>
    private void FixedUpdate()
    {
        if (dragging)
        {
            UpdateDraggingSpeed();
        }
        TiltBallsWithAccelerometer();

        // Custom checks to perform sound at the right moments
        if (state == State.PULL_OUT_BALL)
        {
            // Steps are counted only while the animator is in "Pull Out". With a 0.02 s fixed
            // step, step 200 comes 4 s after step 1.
            if (machines.GetChild(currentPage).GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Pull Out"))
            {
                pullOutFrame++;
                if (pullOutFrame == 1)
                    Zomon.AudioPlayer.PlayFX("Machine_played");
                if (pullOutFrame == 200)
                    Zomon.AudioPlayer.PlayFX("Ball_opened");
            }
        }
    }

    private void Update()
    {
        // The snap animation takes over the whole frame. State transitions wait until it ends.
        if (animatingAfterDrag)
        {
            UpdateAfterDragAnimation();
            return;
        }

        // Update the alert icon for each machine, independently of the state system
        foreach (var machine in Machine.List)
        {
            Transform tr;
            // Machines with no registered icon, for example when no overlay prefab is set, are
            // skipped.
            if (alertIconByMachine.TryGetValue(machine.id, out tr))
            {
                bool visible = false;

                // An icon is visible only when the machine's kind matches one of three kinds and
                // that kind's alert flag is active. Any other kind keeps its icon hidden.
                if (machine.kind == "event" && Player.IsFlagActive(Player.Flag.ALERT_GACHA_EVENT))
                    visible = true;
                else if (machine.kind == "pal" && Player.IsFlagActive(Player.Flag.ALERT_GACHA_PAL))
                    visible = true;
                else if (machine.kind == "special" && Player.IsFlagActive(Player.Flag.ALERT_GACHA_SPECIAL))
                    visible = true;

                tr.gameObject.SetActive(visible);
            }
        }

        switch (state)
        {
            // t eases as (elapsed / focusOnMachineTime)^2, clamped to 0..1. Neighbours are pushed
            // outward by machineDistance * t while the current machine stays put, so at half time
            // with 1.4 they have moved 0.35. The page dots slide from y -67 to -467, and t
            // reaching 1 starts the pull.
            case State.FOCUS_ON_MACHINE:
                {
                    elapsed += Time.deltaTime;
                    var t = elapsed / focusOnMachineTime;
                    t = Mathf.Pow(Mathf.Clamp01(t), 2f);
                    // Child i of `machines` is taken as the model of list entry i.
                    for (int i = 0; i < Machine.List.Count; ++i)
                    {
                        var machine = this.machines.GetChild(i);
                        var x = 0f;
                        if (i < currentPage) x -= machineDistance * t;
                        else if (i > currentPage) x += machineDistance * t;
                        machine.localPosition = new Vector3(machineDistance * i + x, 0, 0);
                    }
                    this.pageDots.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -67 - 400 * t);
                    if (t >= 1f) SetState(State.PULL_OUT_BALL);
                    break;
                }

            case State.FADE_TO_VIEWER:
            case State.FADE_FROM_VIEWER:
                // This checks that fadeToBlackTime falls inside this frame's step, so the viewer
                // is destroyed and the Viewer flag cleared exactly once per fade.
                if (state == State.FADE_FROM_VIEWER && elapsed <= fadeToBlackTime && elapsed + Time.deltaTime > fadeToBlackTime)
                {
                    Zomon.Instance.DestroyFigureViewer();
                    machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Viewer", false);

                    if (Tutorial.Active)
                        Tutorial.Instance.GachaFigureView(false);


                }

                elapsed += Time.deltaTime;
                if (state == State.FADE_FROM_VIEWER)
                {
                    // The slide-in runs over the span after fadeToBlackTime, easing as (1 -
                    // localT)^2. With fadeToBlackTime 0.3 and fadeToViewerTime 0.5, elapsed 0.4
                    // gives localT 0.5, then 0.25, so the container sits at y -340.
                    var localT = Mathf.Clamp01((elapsed - fadeToBlackTime) / (fadeToViewerTime - fadeToBlackTime));
                    localT = Mathf.Pow(1 - localT, 2f);
                    prizeContainer.anchoredPosition = Vector3.Lerp(Vector3.zero, new Vector3(0, -1360, 0), localT);
                }
                if (elapsed >= fadeToViewerTime)
                {
                    // Snaps the container to its end position: 0 after leaving the viewer, -1360
                    // when entering it.
                    prizeContainer.anchoredPosition = state == State.FADE_FROM_VIEWER ? Vector3.zero : new Vector3(0, -1360, 0);
                    if (state == State.FADE_TO_VIEWER)
                    {

                        // Loading here makes the viewer active for CREATURE_VIEWER. The callback
                        // only starts the light fade-in.
                        Zomon.Instance.LoadFigureViewer(viewer =>
                        {
                            // For some reason Unity doesn't fade on the first load... So we fade manually
                            viewer
                                .GetComponent<LightsFader>()
                                .FadeIn();
                        });

                        SetState(State.CREATURE_VIEWER);

                        if (Tutorial.Active)
                            Tutorial.Instance.GachaFigureView(true);
                    }
                    else
                    {
                        // Assigning `state` directly skips EnterState, which would reset
                        // currentPrizeIndex to 0. Instead the reveal resumes with the prize after
                        // the creature just viewed.
                        currentPrizeIndex++;
                        currentPrizeObject = null;
                        elapsed = 0;
                        wait = 0;
                        state = State.SHOWING_PRIZES;
                    }
                }
                break;

            case State.RESET_TO_SELECT:
            case State.RESET_TO_PULL:
                // Checks that a third of resetTime falls inside this frame's step, so the particle
                // objects are switched off once, partway through the fly-out.
                if (elapsed <= resetTime / 3.0f && elapsed + Time.deltaTime > resetTime / 3.0f)
                {
                    foreach (ParticleSystem particleSystem in prizeContainer.GetComponentsInChildren<ParticleSystem>())
                    {
                        particleSystem.gameObject.SetActive(false);
                    }
                }
                elapsed += Time.deltaTime;
                {
                    // Each prize moves from its snapshot position to (0, 780) and shrinks from
                    // 0.75 to zero. Vector3.Lerp clamps t, so overshooting resetTime holds the end
                    // values.
                    float t = elapsed / resetTime;
                    for (var i = 0; i < prizeContainer.childCount; i++)
                    {
                        var obj = prizeContainer.GetChild(i);
                        obj.localPosition = Vector3.Lerp(itemPositions[i], new Vector3(0, 780, 0), t);
                        obj.localScale = Vector3.Lerp(new Vector3(0.75f, 0.75f, 1), Vector3.zero, t);
                    }

                    // Add a clear transition for the machines next to and back to the camera
                    t = Mathf.Pow(Mathf.Clamp01(1f - t), 2f);

                    // Only a return to selection eases the neighbours back. The reversed t goes
                    // from 1 to 0 as (1 - t)^2, the mirror of FOCUS_ON_MACHINE.
                    if (state == State.RESET_TO_SELECT)
                    {
                        for (int i = 0; i < Machine.List.Count; ++i)
                        {
                            var machine = this.machines.GetChild(i);
                            var x = 0f;
                            if (i < currentPage) x -= machineDistance * t;
                            else if (i > currentPage) x += machineDistance * t;
                            machine.localPosition = new Vector3(machineDistance * i + x, 0, 0);
                        }
                        this.pageDots.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -67 - 400 * t);
                    }

                    // t reaches 0 once elapsed is at least resetTime. RESET_TO_PULL then re-enters
                    // this block every frame until purchaseDone turns true, and the prize
                    // destruction repeats harmlessly on an empty container.
                    if (t <= 0)
                    {
                        machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Reset", false);
                        for (int i = 0; i < prizeContainer.childCount; i++)
                        {
                            // Destroy is deferred to the end of the frame, so the children stay in
                            // place and indexing by i is stable during the loop.
                            Destroy(prizeContainer.GetChild(i).gameObject);
                        }

                        if (state == State.RESET_TO_PULL)
                        {
                            if (purchaseDone)
                            {
                                machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Pull", true);
                                SetState(State.PULL_OUT_BALL);
                            }
                        }
                        else
                        {
                            SetState(State.SELECT_MACHINE);
                        }
                    }
                }
                break;

            case State.PULL_OUT_BALL:
                {
                    // The reveal starts only when the machine animator reaches its "Showing
                    // Prizes" state.
                    var animation = machines.GetChild(currentPage).GetComponent<Animator>().GetCurrentAnimatorStateInfo(0);
                    if (animation.IsName("Showing Prizes")) SetState(State.SHOWING_PRIZES);
                }
                break;

            case State.SHOWING_PRIZES:
                // Branch order matters: a pending wait blocks everything, then a viewer request,
                // then the end of the list, and only then the next prize animation.
                if (wait > 0)
                {
                    wait -= Time.deltaTime;
                }
                else if (shouldEnterViewer)
                {
                    shouldEnterViewer = false;
                    SetState(State.FADE_TO_VIEWER);
                }
                else if (currentPrizeIndex >= prizesToShow.Count)
                {
                    SetState(State.BUTTONS_CHOICE);
                }
                else
                {
                    if (currentPrizeObject == null)
                    {
                        currentPrizeObject = MakePrize(prizesToShow[currentPrizeIndex]);
                    }
                    elapsed += Time.deltaTime;
                    var t = Mathf.Clamp01(elapsed / itemShowTime);
                    // At most five columns, with xoffset centring the row. Three prizes give
                    // xoffset -210, so x values are -210, 0 and 210. Indices 5 and above use the
                    // second row, 260 lower.
                    var count = prizesToShow.Count; if (count < 1) count = 1; if (count > 5) count = 5;
                    var xoffset = -(105f * (count - 1));
                    var line = (currentPrizeIndex > 4) ? 1 : 0;
                    var column = (currentPrizeIndex % 5);

                    currentPrizeObject.GetComponent<CanvasGroup>().alpha = Mathf.Clamp01(t);
                    currentPrizeObject.transform.localScale = Vector3.Lerp(new Vector3(0.4f, 0.4f, 1f), new Vector3(0.75f, 0.75f, 1f), t);
                    // Each prize spins from -960 degrees to 0 while dropping from y 1422 and
                    // fading in.
                    currentPrizeObject.transform.localEulerAngles = new Vector3(0, 0, Mathf.Lerp(-960, 0, t));
                    currentPrizeObject.transform.localPosition = Vector3.Lerp(new Vector3(0, 1422, 0), new Vector3(xoffset + 210 * column, 910 - 260 * line, 0), t);
                    if (t >= 1)
                    {
                        wait = itemDelayTime; elapsed = 0;
                        // For a new creature the index stays put so CREATURE_VIEWER shows it. The
                        // fade back from the viewer advances it later.
                        shouldEnterViewer = prizesToShow[currentPrizeIndex].isNew;
                        if (shouldEnterViewer)
                        {
                            Zomon.AudioPlayer.PlayFX("New_Zomon");
                            Debug.Log("New creature: " + prizesToShow[currentPrizeIndex].creature.name);
                            currentPrizeObject.transform.Find("ViewerFX").gameObject.SetActive(true);

                            var creature = prizesToShow[currentPrizeIndex].creature;

                            // The figure is loaded ahead of time and its viewer kept inactive
                            // until FADE_TO_VIEWER loads it again.
                            Zomon.Instance.LoadFigureViewer(figureViewer =>
                            {
                                Debug.Log("[Tutorial] Figure viewer loaded for creature: " + creature.name);
                                figureViewer.creature = creature;
                                figureViewer.LoadFigure();
                                figureViewer.gameObject.SetActive(false);
                            });

                            wait = enterViewerDelayTime;
                        }
                        else
                        {
                            currentPrizeIndex++;
                            currentPrizeObject = null;
                        }
                    }
                }
                break;
            // The Retry button is refilled every frame while the choice is shown, so it follows
            // reloads of Machine.List. Confirm's position is set only on entry.
            case State.BUTTONS_CHOICE:
                {
                    bool isMachineAvailable = false;
                    foreach (Machine m in Machine.List)
                    {
                        if (m.id == lastPurchaseMachine.id) // Can't compare references because Machine.List may be reloaded
                        {
                            isMachineAvailable = true;
                        }
                    }

                    if (isMachineAvailable)
                    {
                        Popup.MachineDialog.FillPackButton(buttons.transform.Find("Retry"), lastPurchasePack);
                    }
                    else
                    {
                        Popup.MachineDialog.FillPackButton(buttons.transform.Find("Retry"), null); // Will mark the button invalid with a warning
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps the prefab's local layout under
    /// prizeContainer. Only the icon child matching the prize type is activated, a creature of RARE
    /// or higher also gets the BGFX child, and an unknown type comes back with no icon shown.
    /// </summary>
    private GameObject MakePrize(Prize prize)
    {
        var obj = (GameObject)Instantiate(prizePrefab);
        obj.SetActive(true);
        obj.transform.SetParent(prizeContainer, false);
        Zomon.AudioPlayer.PlayFX("Zomon_acquired");
        GameObject icon;
        switch (prize.type)
        {
            case Prize.Type.ZOMON:
                icon = obj.transform.Find("Creature").gameObject;
                CreatureIconBuilder.Update(icon, prize.creature);
                if (prize.creature.rarity >= Creature.Rarity.RARE)
                    obj.transform.Find("BGFX").gameObject.SetActive(true);
                break;
            case Prize.Type.RUNE:
                icon = obj.transform.Find("Rune").gameObject;
                RuneIconBuilder.UpdateWithNoCount(icon, prize.rune);
                break;
            case Prize.Type.DICE:
                icon = obj.transform.Find("Dice").gameObject;
                DiceIconBuilder.Update(icon, prize.dice);
                break;
            default:
                Debug.LogError("Invalid item received from Gacha machine: " + prize);
                return obj;
        }
        icon.SetActive(true);
        return obj;
    }

    /// <summary>
    /// Leftover prizes are cleared and the buttons hidden. Assigning LOADING and calling EnterState
    /// directly makes the loading setup run even if the screen was last left in LOADING, which
    /// SetState would skip.
    /// </summary>
    private void OnEnable()
    {
        if (Zomon.Instance == null || Zomon.OAuth2Client == null)
        {
            return;
        }

        for (int i = 0; i < prizeContainer.childCount; i++)
        {
            Destroy(prizeContainer.GetChild(i).gameObject);
        }
        buttons.gameObject.SetActive(false);
        state = State.LOADING;
        EnterState(state);
    }

    private void OnDisable()
    {
        // Models are torn down whenever the screen is disabled, unless the same Zomon guard as
        // OnEnable returns early.
        if (Zomon.Instance == null || Zomon.OAuth2Client == null)
        {
            return;
        }
        DestroyMachineModels();
    }

    /// <summary>
    /// An unexpected list is logged but still used: models are built and selection starts
    /// regardless of the previous state.
    /// </summary>
    public void MachineListReceived()
    {
        if (state != State.LOADING)
        {
            Debug.LogError("Machine list received while not waiting for it");
        }

        rotatingIcon.SetActive(false);
        CreateMachineModels();
        SetState(State.SELECT_MACHINE);
    }

    public void BackButtonPressed()
    {
        if (state == State.CREATURE_VIEWER)
            SetState(State.FADE_FROM_VIEWER);
    }

    /// <summary>
    /// Returns the first loadable material whose name is "ball &lt;type&gt;" for the given type.
    /// Otherwise it returns the loaded "ball" material, and if that is also absent, a randomly
    /// named one from the list. With {"ball", "ball fire"}, FIRE gives "ball fire" and WATER gives
    /// "ball". Type NONE matches no case, and a null list gives null.
    /// </summary>
    Material FindBestMaterial(string[] materials, Creature.Type type)
    {
        if (materials == null)
            return null;
        Material baseMaterial = null;
        foreach (string name in materials)
        {
            Material m = Resources.Load<Material>("balls/Materials/" + name);
            if (m == null) continue;
            switch (type)
            {
                case Creature.Type.AIR:
                    if (name == "ball air")
                        return m;
                    break;
                case Creature.Type.EARTH:
                    if (name == "ball earth")
                        return m;
                    break;
                case Creature.Type.FIRE:
                    if (name == "ball fire")
                        return m;
                    break;
                case Creature.Type.WATER:
                    if (name == "ball water")
                        return m;
                    break;
                case Creature.Type.DARKNESS:
                    if (name == "ball darkness")
                        return m;
                    break;
            }
            if (name == "ball")
                baseMaterial = m;
        }
        if (baseMaterial == null)
            baseMaterial = Resources.Load<Material>("balls/Materials/" + RandomUtilities.Random(materials));
        return baseMaterial;
    }

    /// <summary>
    /// The ball colour is taken from the single best prize. That is the highest-rarity creature, or
    /// if there is none the highest-evolution rune, or else the highest-rarity dice. Strict
    /// comparisons keep the first prize on ties. Each kind maps to a creature type for
    /// FindBestMaterial, and the material is applied only when both renderers exist.
    /// </summary>
    public void PurchaseSucceeded(Machine machine, MachinePack pack, List<Prize> prizes)
    {
        purchaseDone = true;
        lastPurchaseMachine = machine;
        lastPurchasePack = pack;
        prizesToShow = prizes;

        // Clears any Reset flag left from a previous round, so the animator can take Pull again.
        machines.GetChild(currentPage).GetComponent<Animator>().SetBool("Reset", false);

        Transform prize_ball = machines.GetChild(currentPage).Find("prize_ball");
        Transform ball_cover = machines.GetChild(currentPage).Find("prize_ball/ball_cover");
        if (prize_ball != null && ball_cover != null)
        {
            MeshRenderer mrBall = prize_ball.GetComponent<MeshRenderer>();
            MeshRenderer mrCover = ball_cover.GetComponent<MeshRenderer>();
            if (mrBall != null && mrCover != null)
            {
                // Find a valid prize to use
                Prize bestPrize = null;
                Creature.Type bestType = Creature.Type.NONE;
                // First, look for a creature
                foreach (Prize prize in prizes)
                {
                    if (prize.type == Prize.Type.ZOMON && prize.creature != null)
                    {
                        if (bestPrize == null || bestPrize.creature.rarity < prize.creature.rarity)
                        {
                            bestPrize = prize;
                            bestType = prize.creature.firstType;
                        }
                    }
                }
                if (bestPrize == null)
                {
                    foreach (Prize prize in prizes)
                    {
                        if (prize.type == Prize.Type.RUNE && prize.rune != null)
                        {
                            if (bestPrize == null || bestPrize.rune.evolution < prize.rune.evolution)
                            {
                                bestPrize = prize;
                                bestType = Rune.CreatureTypeFor(prize.rune.type);
                            }
                        }
                    }
                }
                if (bestPrize == null)
                {
                    foreach (Prize prize in prizes)
                    {
                        if (prize.type == Prize.Type.DICE && prize.dice != null)
                        {
                            if (bestPrize == null || bestPrize.dice.rarity < prize.dice.rarity)
                            {
                                bestPrize = prize;
                                bestType = Dice.CreatureTypeFor(prize.dice.type);
                            }
                        }
                    }
                }

                if (bestPrize != null)
                {
                    Material material = FindBestMaterial(machine.materials, bestType);
                    if (material != null)
                    {
                        mrBall.material = material;
                        mrCover.material = material;
                    }
                }
            }
        }

        // Only a purchase made from selection starts the focus. During RESET_TO_PULL, purchaseDone
        // alone lets Update continue into PULL_OUT_BALL.
        if (state == State.SELECT_MACHINE) SetState(State.FOCUS_ON_MACHINE);

    }

    /// <summary>
    /// Sends the same purchase again and starts the reset. purchaseDone is cleared so RESET_TO_PULL
    /// holds until the next PurchaseSucceeded.
    /// </summary>
    public void RetryButtonPressed()
    {
        // This check already happens in the Popup.StartGacha, will leave it here too
        if (!Popup.MachineDialog.CheckPurchase(lastPurchaseMachine, lastPurchasePack))
            return;
        new PurchaseGacha(lastPurchaseMachine, lastPurchasePack).Send();
        SetState(State.RESET_TO_PULL);
        purchaseDone = false;
    }

    public void ConfirmButtonPressed()
    {
        SetState(State.RESET_TO_SELECT);
    }

    /// <summary>
    /// Only raises a flag. The models are rebuilt on the next entry into a reset state.
    /// </summary>
    public void MachineListUpdated()
    {
        machineListWasUpdated = true;
    }

    /// <summary>
    /// The dots and the container are reset to page 0. A machine without a model is skipped, but
    /// the offset still advances, so each model's x stays machineDistance times its list index.
    /// </summary>
    private void CreateMachineModels()
    {
        pageDots.pageCount = Machine.List.Count;
        pageDots.position = 0;

        machines.localPosition = Vector3.zero;
        desiredPosition = Vector3.zero;

        alertIconByMachine.Clear();

        float offset = 0;
        foreach (var machine in Machine.List)
        {
            if (string.IsNullOrEmpty(machine.model))
            {
                Debug.LogWarning("Machine " + machine.id + " has no model assigned");
            }
            else
            {
                AddMachineModel(machine, new Vector3(offset, 0, 0), machine.materials);
            }
            offset += machineDistance;
        }
    }

    /// <summary>
    /// The prefab is loaded from the "events" bundle at "/gacha/&lt;model&gt;", with defaultMachine
    /// as the fallback. The model is filled with balls and, when an overlay is set, gets an icon
    /// canvas whose hidden alert icon is registered by machine id. Dictionary.Add throws on a
    /// repeated id.
    /// </summary>
    private void AddMachineModel(Machine machine, Vector3 position, string[] materials)
    {
        var modelName = machine.model;

        var prefab = AssetManager.GetAssetFromBundle<GameObject>("events", "/gacha/" + modelName);

        if (prefab == null)
        {
            Debug.LogWarning("Machine model \"" + modelName + "\" not found in resources");
            prefab = defaultMachine;
        }
        var machineInstance = (GameObject)Instantiate(prefab);
        machineInstance.transform.SetParent(machines, false);
        machineInstance.transform.localPosition = position;

        AddBallsToMachine(machineInstance.transform, materials);

        // Adding machine type icon
        if (gachaMachineIconsOverlay != null)
        {
            // Create the instance of the overlay
            var canvas = Instantiate(gachaMachineIconsOverlay);
            canvas.name = "IconsCanvas";
            canvas.transform.SetParent(machineInstance.transform, false);
            canvas.gameObject.SetActive(true);

            var alertIcon = canvas.transform.Find("Alert Icon");
            alertIcon.gameObject.SetActive(false);

            alertIconByMachine.Add(machine.id, alertIcon);
        }
    }

    /// <summary>
    /// Destroy is deferred, so the children remain until the end of the frame. The icon map is
    /// cleared immediately so Update stops touching them.
    /// </summary>
    private void DestroyMachineModels()
    {
        alertIconByMachine.Clear();

        for (int i = 0; i < machines.transform.childCount; i++)
        {
            Destroy(machines.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Thirty balls are placed at random inside a box of x ±0.275, y 0.623 to 1.38 and z ±0.172.
    /// Each gets a random material from the list, and the prefab's material is kept when the list
    /// is empty or the load fails.
    /// </summary>
    private void AddBallsToMachine(Transform machineRoot, string[] materials)
    {
        var ballContainer = machineRoot.Find("balls");
        for (int i = 0; i < 30; i++)
        {
            var ball = (GameObject)Instantiate(ballPrefab);
            ball.transform.SetParent(ballContainer, false);
            ball.transform.localPosition = new Vector3(Random.Range(-0.275f, 0.275f), Random.Range(0.623f, 1.38f), Random.Range(-0.172f, 0.172f));
            if (materials != null && materials.Length > 0)
            {
                var m = Resources.Load<Material>("balls/Materials/" + RandomUtilities.Random(materials));
                if (m != null)
                {
                    ball.GetComponent<MeshRenderer>().material = m;
                }
            }
        }
    }

    /// <summary>
    /// The page is the container's x divided by -machineDistance, rounded and clamped. With x -3.0
    /// and spacing 1.4, the ratio 2.14 gives page 2. With an empty list the clamp yields -1.
    /// </summary>
    [HideInInspector]
    public int currentPage
    {
        get
        {
            int i = (int)Mathf.Round(-machines.localPosition.x / machineDistance);
            if (i < 0) i = 0;
            if (i >= Machine.List.Count) i = Machine.List.Count - 1;
            return i;
        }
    }

    /// <summary>
    /// Maps an overshoot d to dragLimit * d / (dragLimit + d). With dragLimit 0.5, an overshoot of
    /// 0.5 becomes 0.25, and large overshoots approach 0.5.
    /// </summary>
    private float DragCurve(float t)
    {
        t /= dragLimit;
        t = 1 - 1 / (1 + t);
        t *= dragLimit;
        return t;
    }

    /// <summary>
    /// Drags are ignored during the tutorial and outside SELECT_MACHINE. Starting a drag cancels
    /// any snap still running.
    /// </summary>
    public void OnBeginDrag(BaseEventData point)
    {
        if (Tutorial.Active)
        {
            return;
        }

        if (state == State.SELECT_MACHINE)
        {
            dragFrom = (point as PointerEventData).position;
            dragBasePos = machines.localPosition;
            dragCurrentSpeed = 0;
            dragDistance = 0;
            lastDragPosition = machines.localPosition.x;
            animatingAfterDrag = false;
            dragging = true;
        }
    }

    /// <summary>
    /// The container follows the pointer from its position at drag start. Overshoot beyond page 0
    /// or the last page at minX is replaced by the DragCurve value, so the edges resist.
    /// </summary>
    public void OnDrag(BaseEventData point)
    {
        if (dragging)
        {
            float d = (point as PointerEventData).position.x - dragFrom.x;
            float minX = -machineDistance * (Machine.List.Count - 1);
            machines.localPosition = dragBasePos + new Vector3(d * dragSpeed, 0, 0);
            if (machines.localPosition.x > 0)
            {
                machines.localPosition = new Vector3(DragCurve(machines.localPosition.x), 0, 0);
            }
            if (machines.localPosition.x < minX)
            {
                machines.localPosition = new Vector3(minX - DragCurve(minX - machines.localPosition.x), 0, 0);
            }
            // Movement is measured against lastDragPosition, which UpdateDraggingSpeed refreshes
            // on fixed steps.
            dragDistance += Mathf.Abs(machines.localPosition.x - lastDragPosition);
            pageDots.position = -machines.localPosition.x / machineDistance;
        }
    }

    /// <summary>
    /// Snaps to the nearest page. If that is still the starting page but the drag was long enough
    /// and still moving, the target moves one page against the movement: negative speed means a
    /// leftward swipe and the next page. The target is clamped to the list, then the snap starts
    /// and the balls are kicked.
    /// </summary>
    public void OnEndDrag(BaseEventData point)
    {
        if (dragging)
        {
            int x = (int)Mathf.Round(-machines.localPosition.x / machineDistance);
            int xx = (int)Mathf.Round(-dragBasePos.x / machineDistance);
            if (xx == x && dragDistance > minMoveDistance && dragCurrentSpeed != 0)
            {
                x += dragCurrentSpeed < 0 ? 1 : -1;
            }
            if (x < 0) x = 0;
            if (x >= Machine.List.Count) x = Machine.List.Count - 1;
            desiredPosition = new Vector3(-machineDistance * x, 0, 0);
            startPosition = machines.localPosition;
            elapsedAfterDrag = 0;
            animatingAfterDrag = true;
            dragging = false;
            MakeBallsJumpAround();
        }
    }

    /// <summary>
    /// Each ball rigidbody gets one random push, bounded per axis by jumpForce.
    /// </summary>
    public void MakeBallsJumpAround()
    {
        foreach (Rigidbody rb in machines.GetComponentsInChildren<Rigidbody>())
        {
            rb.AddForce(new Vector3(
                Random.Range(-jumpForce.x, jumpForce.x),
                Random.Range(0f, jumpForce.y),
                Random.Range(-jumpForce.z, jumpForce.z)));
        }
    }

    /// <summary>
    /// Called every fixed step, so the same scaled tilt vector is applied continuously to every
    /// ball under `machines`.
    /// </summary>
    public void TiltBallsWithAccelerometer()
    {
        Vector3 accel = Input.acceleration;
        accel *= tiltForce;
        foreach (Rigidbody rb in machines.GetComponentsInChildren<Rigidbody>())
        {
            rb.AddForce(accel);
        }
    }

    /// <summary>
    /// In selection, only taps within the middle half of the screen width open the dialog for the
    /// centred machine, and purchaseDone is cleared for that purchase. In the viewer, a tap toggles
    /// the overlay. Taps during a drag are ignored in both states.
    /// </summary>
    public void OnTouch(BaseEventData point)
    {
        if (state == State.SELECT_MACHINE)
        {
            if (dragging) return;

            var x = (point as PointerEventData).position.x;
            if (x >= Screen.width * 0.25f && x <= Screen.width * 0.75f)
            {
                purchaseDone = false;
                Zomon.Popup.ShowMachineDialog(Machine.List[currentPage]);
            }
        }
        else if (state == State.CREATURE_VIEWER)
        {
            if (dragging) return;

            if (viewerOverlay.GetComponent<AutoHide>().IsVisible())
                viewerOverlay.GetComponent<AutoHide>().Hide();
            else
                viewerOverlay.GetComponent<AutoHide>().Show();
        }
    }

    /// <summary>
    /// Half-and-half smoothing: a previous speed of 0.02 and a step of 0.04 give 0.03. Values under
    /// 0.001 are zeroed so a held finger counts as not moving.
    /// </summary>
    private void UpdateDraggingSpeed()
    {
        if (dragging)
        {
            dragCurrentSpeed = dragCurrentSpeed * 0.5f + (machines.localPosition.x - lastDragPosition) * 0.5f;
            lastDragPosition = machines.localPosition.x;
            if (Mathf.Abs(dragCurrentSpeed) < 0.001f)
            {
                dragCurrentSpeed = 0;
            }
        }
    }

    /// <summary>
    /// Ease-out by 1 - (1 - f)^2: at half of selectPageTime the container has covered 75% of the
    /// way. It stops once Clamp01 yields exactly 1.
    /// </summary>
    private void UpdateAfterDragAnimation()
    {
        if (animatingAfterDrag)
        {
            elapsedAfterDrag += Time.deltaTime;
            var factor = Mathf.Clamp01(elapsedAfterDrag / selectPageTime);
            factor = 1 - Mathf.Pow(1 - factor, 2);
            machines.localPosition = Vector3.Lerp(startPosition, desiredPosition, factor);
            pageDots.position = -machines.localPosition.x / machineDistance;
            if (factor == 1)
            {
                animatingAfterDrag = false;
            }
        }
    }

    /// <summary>
    /// Returns null when the index is not below the number of model children.
    /// </summary>
    public GameObject GetMachine(int index)
    {
        if (machines.childCount <= index)
            return null;

        return machines.GetChild(index).gameObject;
    }
}
