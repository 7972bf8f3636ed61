/*
 * Runs a fixed, step-by-step onboarding as a state machine over State, where NextStep moves to the
 * next enum value, so the declaration order is the tutorial order. Other game code calls the
 * public hooks (screen changes, board taps, battle phases, popups, server replies), which can
 * refuse an action by returning false and can move the tutorial forward. Update also polls screens
 * and popups every frame to detect when a step is done. Each change goes through SetState:
 * LeaveState, ResetSettings, EnterState, then UpdateContents, which draws the overlay. The overlay
 * is four dark panels around a highlighted hole, a hand pointer, a message frame, and a touch area
 * that catches taps. The leaving and waitUntilScreenAppears flags delay drawing until the old
 * message has hidden or the next screen has appeared.
 */
using UnityEngine;
using UnityEngine.UI;
using Facebook;

public class Tutorial : MonoBehaviour
{
    /// <summary>
    /// Order matters: NextStep adds 1 to the current value, and ShowSkillBars, ShowSpecialsButton
    /// and SkillsBoxShown compare states with &gt;=, so inserting or moving a member changes both
    /// the flow and those checks.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Starting value that LaunchFromCheckpoint resets to, so its first SetState always differs
        /// from the current state and runs in full.
        /// </summary>
        NONE,
        WELCOME_POPUP,
        /// <summary>
        /// Has no EnterState case; DungeonInfoReceived and DungeonHelpersListReceived chain server
        /// requests in this step and leave it once EnterDungeon has been sent.
        /// </summary>
        WELCOME_ENTERING_DUNGEON,
        
        DUNGEON_1_WELCOME,
        DUNGEON_1_TAP_BLOCK,
        DUNGEON_1_TAP_YOUR_ZOMONS,
        DUNGEON_1_TAP_BLOCK_2,
        DUNGEON_1_ENEMY_APPEARS,
        DUNGEON_1_BATTLE_1_WELCOME,
        DUNGEON_1_BATTLE_1_COIN_TOSS,
        DUNGEON_1_BATTLE_1_ROLL_HELP,
        DUNGEON_1_BATTLE_1_DICE_HELP,
        DUNGEON_1_BATTLE_1_YOU_WON,
        DUNGEON_1_KEY,
        DUNGEON_1_DOOR,
        DUNGEON_1_BOSS_APPEARS,
        DUNGEON_1_BOSS_BATTLE,
        DUNGEON_1_BOSS_CAPTURE,
        DUNGEON_1_FINISHED,
        DUNGEON_1_REWARDS,

        TEAM_EDIT_HELP,
        TEAM_EDIT_SELECT_TEAM,
        TEAM_EDIT_TEAM_HELP,
        TEAM_EDIT_SELECT_SLOT,
        TEAM_EDIT_SELECT_NEW_ZOMON,
        TEAM_EDIT_CONFIRM_ZOMON,
        TEAM_EDIT_FINISHED,

        DUNGEON_2_WELCOME,
        DUNGEON_2_INFO,
        DUNGEON_2_TEAM_SELECT,
        DUNGEON_2_HELPER_SELECT,
        DUNGEON_2_HELPER_SELECT_2,
        DUNGEON_2_TAP_COINS,
        DUNGEON_2_BOSS_CAPTURE,
        DUNGEON_2_FINISHED,
        DUNGEON_2_REWARDS,

        ENHANCE_HELP,
        ENHANCE_SELECT_ENHANCE,
        ENHANCE_SELECT_LEADER,
        ENHANCE_DO_IT,
        ENHANCE_DONE,

        DUNGEON_3_WELCOME,
        DUNGEON_3_INFO,
        DUNGEON_3_TEAM_SELECT,
        DUNGEON_3_HELPER_SELECT,
        DUNGEON_3_TAP_RUNE,
        DUNGEON_3_BATTLE_1_COIN_TOSS,
        DUNGEON_3_BATTLE_1_SKILLS_HELP,
        DUNGEON_3_BATTLE_1_SKILLS_POPUP,
        DUNGEON_3_BATTLE_1_SKILL_LAUNCH,
        DUNGEON_3_BATTLE_1_YOU_WIN,
        DUNGEON_3_BATTLE_1_HELP,
        DUNGEON_3_BOSS_CAPTURE,
        DUNGEON_3_GAMEPLAY,
        DUNGEON_3_REWARDS,

        ENGRAVE_HELP,
        ENGRAVE_SELECT_ENGRAVE,
        ENGRAVE_SELECT_LEADER,
        ENGRAVE_SELECT_RUNE_SLOT,
        ENGRAVE_SELECT_RUNE,
        ENGRAVE_CONFIRM_RUNE,

        CHARM_HELP,
        CHARM_SELECT_CHARM,
        CHARM_SELECT_ENGRAVED,
        CHARM_SELECT_LEADER,
        CHARM_SELECT_LEADER_RUNE,
        CHARM_CONFIRM_RUNE,
        CHARM_PRESS_CHARM,
        CHARM_ANIMATION,
        CHARM_FINISHED,

        VERSUS_HELP,
        VERSUS_UPDATING_RIVALS,
        VERSUS_SELECT_RIVAL,
        VERSUS_BATTLE,
        VERSUS_RANK_HELP,
        VERSUS_FINISHED,

        GACHA_HELP,
        GACHA_SELECT_MACHINE,
        GACHA_SELECT_PACK,
        GACHA_ANIMATION,
        GACHA_ZOMON_VIEWER_HELP,
        GACHA_ZOMON_VIEWER,
        GACHA_ANIMATION_CONTINUES,
        GACHA_FINISHED,

        FACEBOOK_HELP,
        FACEBOOK_SELECTION,
        FACEBOOK_FINISH,

        FINISH
    }

    /// <summary>
    /// CENTER, TOP and BOTTOM are fixed spots set in UpdateContents; HAND is placed in UpdateHand
    /// relative to the hand pointer, so it needs a hand target.
    /// </summary>
    public enum MessagePosition
    {
        CENTER,
        TOP,
        BOTTOM,
        HAND
    }

    /// <summary>
    /// Master switch: UpdateContents returns early when false, and the static Active property reads
    /// it.
    /// </summary>
    public bool active;
    /// <summary>
    /// While set, UpdateContents turns the touch area on even before its other early returns, so
    /// the scene gets no input during animations or server waits.
    /// </summary>
    public bool disableInput;
    /// <summary>
    /// While set, UpdateContents darkens the whole screen and hides the hand and touch area, and
    /// UpdateHand does nothing; only ScreenAppears clears it.
    /// </summary>
    public bool waitUntilScreenAppears;
    /// <summary>
    /// FrameTouched advances only when this is set; it also turns on the touch area and, with no
    /// hand target, dims the whole screen.
    /// </summary>
    public bool tapToContinue;
    /// <summary>
    /// Object to highlight; several states fetch it again in Update each frame because board cells,
    /// inventory cells and popup buttons appear after the step starts.
    /// </summary>
    public GameObject handTarget;
    /// <summary>
    /// Forces the bounds-based path in UpdateHand even if the target has a RectTransform.
    /// </summary>
    public bool handTargetIs3D;
    /// <summary>
    /// Selects the world-map path in UpdateHand, which converts the icon position with fixed canvas
    /// proportions and uses a fixed 400x500 hole.
    /// </summary>
    public bool handTargetIsDungeon;
    /// <summary>
    /// The hole and HAND message placement still follow the target; only the pointer image stays
    /// hidden.
    /// </summary>
    public bool handShouldBeInvisible;
    public string message;
    public MessagePosition messagePosition;

    [Header("Components")]
    public Camera mainCamera;
    /// <summary>
    /// Kept active to catch taps over the scene; UpdateContents switches it by tapToContinue,
    /// disableInput and waitUntilScreenAppears.
    /// </summary>
    public GameObject touchArea;
    public Transform zomonsMenu;
    public Text messageLabel;
    public RectTransform messageFrame;
    public RectTransform hand;
    /// <summary>
    /// Four dark panels that together cover everything except the highlighted rectangle;
    /// UpdateRectLimits sizes them and UpdateRectAlpha tints them together.
    /// </summary>
    public RectTransform blockTop;
    public RectTransform blockLeft;
    public RectTransform blockRight;
    public RectTransform blockBottom;
    public Map mainMap;
    public RectTransform mainCanvas;

    /// <summary>
    /// Set in Start and again in LaunchFromCheckpoint; the static Active property and Finish read
    /// through it.
    /// </summary>
    public static Tutorial Instance;
    private State currentState;
    /// <summary>
    /// True while the previous message frame is hiding; UpdateContents returns early and Update
    /// does nothing else until the frame becomes inactive.
    /// </summary>
    private bool leaving = false;

    /// <summary>
    /// Hole centre and size from the last UpdateRectLimits call, stored before its corner shift;
    /// UpdateHand reads them to trim the hole, and HAND message placement uses rectHeight.
    /// </summary>
    private float rectX, rectY, rectWidth, rectHeight;

    void Start()
    {
        // Makes this component reachable from other code through Tutorial.Instance and the static
        // Active property.
        Instance = this;
    }

    public static bool Active
    {
        // False when no instance exists yet, so callers can test this before the tutorial object
        // has started.
        get { return Instance == null ? false : Instance.active; }
    }

    void OnEnable()
	{
        // Redraws whenever the object is switched on, such as by the SetActive(true) at the end of
        // LaunchFromCheckpoint.
        UpdateContents();
    }

    /// <summary>
    /// Puts every per-step field back to its default so each EnterState case only sets what
    /// differs; active, currentState and leaving are left alone.
    /// </summary>
    void ResetSettings()
    {
        message = string.Empty;
        handTarget = null;
        tapToContinue = false;
        handTargetIs3D = false;
        handTargetIsDungeon = false;
        handShouldBeInvisible = false;
        messagePosition = MessagePosition.CENTER;
        waitUntilScreenAppears = false;
        disableInput = false;
    }

    /// <summary>
    /// Does nothing when asked for the current state. Otherwise the order is fixed: run exit work
    /// for the old state, reset fields, fade out any visible message, store the new state,
    /// configure it, draw. EnterState can itself call NextStep, which nests a full SetState before
    /// this call's UpdateContents runs.
    /// </summary>
    void SetState(State state)
    {
        if (currentState != state)
        {
            Debug.Log("[TUTORIAL] Entering state " + state + " (from: " + currentState + ")");
            LeaveState(currentState);
            ResetSettings();

            // A visible message is faded through AutoHide instead of being replaced at once;
            // leaving holds back drawing until Update sees the frame inactive, and the touch area
            // stays on so taps during the fade go nowhere.
            if (messageFrame.GetComponent<AutoHide>().IsVisible())
            {
                messageFrame.GetComponent<AutoHide>().Hide();
                leaving = true;
                HideRect();
                hand.gameObject.SetActive(false);
                touchArea.gameObject.SetActive(true);
            }

            currentState = state;
            EnterState(state);
            UpdateContents();
        }
    }

    /// <summary>
    /// Configures the new step's message, target and flags. States with no case keep the defaults:
    /// no message, no hand, touch area off, so the player acts freely while Update or a hook waits
    /// for the step's exit condition.
    /// </summary>
    void EnterState(State state)
    {
        switch (state)
        {
            case State.WELCOME_POPUP:
                tapToContinue = true;
                message = "You have been choosen to lead a Zomon team through dangerous dungeons! Let's do this!";
                break;

            case State.DUNGEON_1_WELCOME:
                messagePosition = MessagePosition.BOTTOM;
                tapToContinue = true;
                message = "Your first dungeon! What kind of secrets will you find under those blocks?";
                break;

            case State.DUNGEON_1_TAP_BLOCK:
                messagePosition = MessagePosition.HAND;
                message = "Tap any highlighted block near the door to reveal its contents!";
                // Only the first pick; Update fetches it again each frame, and DungeonBoardTap
                // accepts only a tap on this same block model.
                handTarget = Zomon.DungeonBoard.GetAnyInteractiveBlock();
                break;



            case State.DUNGEON_1_TAP_YOUR_ZOMONS:
                tapToContinue = true;
                messagePosition = MessagePosition.HAND;
                message = "This is your Zomons team! Keep an eye on their health bars while you're inside a dungeon!";
                // With the hand hidden and tapToContinue on, the hole frames the team area and any
                // tap moves on.
                handTarget = Zomon.DungeonBoard.transform.Find("ZomonsArea").gameObject;
                handShouldBeInvisible = true;
                break;

            case State.DUNGEON_1_TAP_BLOCK_2:
                messagePosition = MessagePosition.HAND;
                message = "Keep exploring! You need to find a key in order to unlock this floor's door!";
                handTarget = Zomon.DungeonBoard.GetAnyInteractiveBlock();
                break;

            case State.DUNGEON_1_ENEMY_APPEARS:
                messagePosition = MessagePosition.HAND;
                message = "An enemy Zomon team! Guarding treasure, perhaps? Only one way to find out! Let's fight!";
                handTarget = Zomon.DungeonBoard.GetAnyEnemyMonster();
                handTargetIs3D = true;
                break;

            case State.DUNGEON_1_BATTLE_1_ROLL_HELP:
                // The roll button; BattleShouldAdvance clears this target and advances when the
                // battle reports PLAYER_ROLL_BUTTON.
                handTarget = Zomon.BattleScene.button.gameObject;
                messagePosition = MessagePosition.HAND;
                message = "In battles, you will attack using your battle dice. Click here to roll!";
                break;

            case State.DUNGEON_1_KEY:
                messagePosition = MessagePosition.HAND;
                message = "The door key! You can now unlock the exit doors. Click the key to do it!";
                handTarget = Zomon.DungeonBoard.GetPickableKey();
                break;

            case State.DUNGEON_1_DOOR:
                messagePosition = MessagePosition.HAND;
                message = "The door is open! You can now progress to the next board. Go for it!";
                handTarget = Zomon.DungeonBoard.GetPickableDoor();
                break;

            case State.DUNGEON_1_BOSS_APPEARS:
                messagePosition = MessagePosition.HAND;
                message = "The dungeon boss! Defeat her to conquer the dungeon and claim all your loot!";
                handTarget = Zomon.DungeonBoard.GetAnyEnemyMonster();
                handTargetIs3D = true;
                break;

            case State.DUNGEON_1_BOSS_CAPTURE:
                messagePosition = MessagePosition.TOP;
                message = "You have a chance to capture bosses to add them to your team! Throw this ball now!";
                // The button path only resolves once the capture dialog is up; the previous step,
                // DUNGEON_1_BOSS_BATTLE, advances only when Update sees a CaptureDialog.
                handTarget = Zomon.Popup.frame.Find("Capture/Buttons/Master").gameObject;
                break;

            case State.TEAM_EDIT_HELP:
                message = "Congratulations! You got a new Zomon! Let's add it to your team!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Zomons").gameObject;
                break;

            case State.TEAM_EDIT_SELECT_TEAM:
                // The screen stays dark until ScreenAppears reports the Zomons menu, and only then
                // is the hole cut around the Team button.
                handTarget = zomonsMenu.Find("Bottom/Team").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.TEAM_EDIT_TEAM_HELP:
                messagePosition = MessagePosition.TOP;
                message = "This is your team configuration! You can have up to 4 Zomons in a team.";
                tapToContinue = true;
                break;

            case State.TEAM_EDIT_SELECT_SLOT:
                messagePosition = MessagePosition.HAND;
                message = "You have a free slot, let's tap it and select your new captured Zomon for it!";
                // The fourth slot of the first team; LaunchFromCheckpoint treats a nonzero
                // Teams[0].members[3] as proof that this part was done.
                handTarget = Zomon.Instance.teamEditor.transform.Find("Container/Scroller/Inside/Content/Team0/Team Slot3").gameObject;                
                break;

            case State.TEAM_EDIT_SELECT_NEW_ZOMON:
                // No target here; Update points the hand at the first creature not in a team each
                // frame, once the inventory screen has appeared.
                waitUntilScreenAppears = true;
                break;

            case State.TEAM_EDIT_FINISHED:
                message = "You now have a full team! Dungeons should be no problem for you. Let's try it!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Quest").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.DUNGEON_2_WELCOME:
                // The target is set in Update from mainMap.GetDungeon(1), and the near-transparent
                // panels there leave the map visible.
                message = "The world map! More will be shown as you conquer the main path's dungeons. Try this one!";
                messagePosition = MessagePosition.HAND;
                waitUntilScreenAppears = true;
                break;

            case State.DUNGEON_2_INFO:
                handTarget = Zomon.Popup.frame.Find("DungeonInfo/Layout/Buttons/Start").gameObject;
                break;

            case State.DUNGEON_2_TEAM_SELECT:
                handTarget = Zomon.Instance.teamEditor.transform.Find("Container/Scroller/Inside/Content/Team0/Button").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.DUNGEON_2_HELPER_SELECT:
                // Shows the message on a dark screen once the helper list appears; a tap moves to
                // the second helper step.
                message = "You know what? You can bring a friend to your dungeons, and you both get rewards!";
                tapToContinue = true;
                waitUntilScreenAppears = true;
                break;

            case State.DUNGEON_2_HELPER_SELECT_2:
                // Update sets the target to the first helper each frame; ScreenTransition refuses
                // the figure viewer in this step and advances on entering the dungeon.
                message = "If a friend is not available, you can always choose anyone nearby. Try this one fellow!";
                break;

            case State.DUNGEON_2_TAP_COINS:
                messagePosition = MessagePosition.HAND;
                message = "So lucky! Some coins! If you survive the dungeon and keep them, those will prove useful!";
                break;

            case State.ENHANCE_HELP:
                message = "You have enough money to level up your Zomons! Let's go to the Enhance room!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Zomons").gameObject;
                break;

            case State.ENHANCE_SELECT_ENHANCE:
                handTarget = zomonsMenu.Find("Bottom/Enhance").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.ENHANCE_DO_IT:
                messagePosition = MessagePosition.TOP;
                message = "Enhancing a Zomon requires coins. Hold the Level Up button until you expend enough!";
                // CreatureEnhanced advances only once the creature's level is above 1.
                handTarget = Zomon.EnhanceScreen.transform.Find("Bottom/NextLevel Button").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.ENHANCE_DONE:
                messagePosition = MessagePosition.TOP;
                message = "Excellent!\nThe next dungeon should be no problem for you!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Quest").gameObject;
                break;

            case State.DUNGEON_3_INFO:
                handTarget = Zomon.Popup.frame.Find("DungeonInfo/Layout/Buttons/Start").gameObject;
                break;

            case State.DUNGEON_3_TEAM_SELECT:
                handTarget = Zomon.Instance.teamEditor.transform.Find("Container/Scroller/Inside/Content/Team0/Button").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.DUNGEON_3_TAP_RUNE:
                messagePosition = MessagePosition.HAND;
                message = "A rune! Grab it for later! Engraving runes to your Zomons gives them a huge stats boost!";
                break;

            case State.DUNGEON_3_BATTLE_1_SKILLS_HELP:
                messagePosition = MessagePosition.HAND;
                // The player leader's battle figure; SkillsBoxShown advances only when the
                // leader's skill box opens.
                handTarget = Zomon.BattleScene.GetFigure(SourceZomon.PLAYER_LEADER).gameObject;
                message = "Look! You have a full skill bar! Tap your leader in order to launch their skills!";
                break;

            case State.DUNGEON_3_BATTLE_1_SKILLS_POPUP:
                messagePosition = MessagePosition.TOP;
                message = "From now on, skill bars will fill up for each dice matching a Zomon's type! Try it!";
                break;

            case State.DUNGEON_3_BATTLE_1_HELP:
                message = "You now know everything about battles! Let's see if you can finish this dungeon on your own!";
                messagePosition = MessagePosition.TOP;
                tapToContinue = true;
                break;

            case State.ENGRAVE_HELP:
                message = "You now have a rune! Let's engrave it to your leader for a huge boost!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Zomons").gameObject;
                break;

            case State.ENGRAVE_SELECT_ENGRAVE:
                handTarget = zomonsMenu.Find("Bottom/Engrave").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.ENGRAVE_SELECT_RUNE_SLOT:
                // Advanced by Update once the rune inventory screen is current.
                message = "Each Zomon has slots for four runes, but be careful! You can't remove them later!";
                messagePosition = MessagePosition.HAND;
                handTarget = Zomon.Instance.engraveScreen.transform.Find("Bottom/Engrave Slot 1").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.ENGRAVE_SELECT_RUNE:
                message = "This is your rune inventory. Select the rune you just got in the dungeon!";
                messagePosition = MessagePosition.HAND;
                waitUntilScreenAppears = true;
                break;

            case State.ENGRAVE_CONFIRM_RUNE:
                handTarget = Zomon.Popup.frame.Find("ConfirmEngrave/Bottom/Button 2").gameObject;
                break;

            case State.CHARM_HELP:
                message = "Nice rune! You know what? It gets better! Let's go to the Charm table!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Zomons").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.CHARM_SELECT_CHARM:
                handTarget = zomonsMenu.Find("Bottom/Charm").gameObject;
                waitUntilScreenAppears = true;
                break;

            // ScreenTransition accepts only the inventory opened in engraved-rune-for-charm mode.
            case State.CHARM_SELECT_ENGRAVED:                
                messagePosition = MessagePosition.HAND;
                message = "The art of charm fuses several identical runes and produces better one!";
                handTarget = Zomon.Instance.charmScreen.transform.Find("Top/Selector/Engraved Button").gameObject;
                waitUntilScreenAppears = true;
                break;

            case State.CHARM_PRESS_CHARM:
                message = "I just gave you some spare runes so you can try this! It's on the house!";
                handTarget = Zomon.Instance.charmScreen.transform.Find("Top/Available/Charm Button").gameObject;
                break;

            case State.CHARM_ANIMATION:
                // Input stays blocked until CharmAnimationFinished advances.
                disableInput = true;
                break;

            case State.VERSUS_HELP:
                message = "You should be strong enough to face other players! Let's go to the current League!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("League").gameObject;
                break;

            case State.VERSUS_UPDATING_RIVALS:
                // Input stays blocked until PVPOpponentsReceived advances.
                disableInput = true;
                break;

            case State.VERSUS_SELECT_RIVAL:
                message = "Three rivals have been selected for you! This one looks strong! Let's go for it!";
                handTarget = Zomon.PVPScreen.transform.Find("Bottom/Contents/Inside/PVP Foe/Button").gameObject;
                break;

            case State.VERSUS_RANK_HELP:
                message = "As you win league battles, your rank will improve, and you'll receive better daily rewards!";
                break;

            case State.GACHA_HELP:
                message = "You have now enough money to try your luck at the Gacha machines! Let's go!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Gacha").gameObject;
                break;

            case State.GACHA_SELECT_PACK:
                // Update advances once the machine popup has closed, leading into the pack
                // animation.
                handTarget = Zomon.Popup.frame.Find("Machine/Buttons/2").gameObject;
                break;

            case State.GACHA_ANIMATION:
                disableInput = true;
                break;

            case State.GACHA_ZOMON_VIEWER_HELP:
                message = "Amazing! A Legendary Zomon has strong skills and an incredible growth potential!";
                tapToContinue = true;
                break;

            case State.GACHA_ANIMATION_CONTINUES:
                disableInput = true;
                break;

            case State.GACHA_FINISHED:
                message = "We're almost done! It is time for you to explore on your own. Just one more thing!";
                handTarget = Zomon.Instance.mainMenuToggle.transform.Find("Quest").gameObject;
                break;

            case State.FACEBOOK_HELP:
                // Both kinds of user see this step; only the wording depends on GuestUser.
                if (!Zomon.Instance.GuestUser)
                {
                    message = "There is a special place waiting for you! Legend says incredible treasures await!";
                }
                else
                {
                    message = "There is special place waiting for you! However, only a selected few can enter!";
                }
                handTarget = mainCanvas.parent.Find("Map Overlay/Special Dungeons Toggle").gameObject;
                handShouldBeInvisible = true;
                tapToContinue = true;
                break;

            case State.FACEBOOK_SELECTION:
                // A non-guest skips straight to FACEBOOK_FINISH through a nested SetState; a guest
                // gets the connect dialog, and Update advances once no popup is visible or
                // pending.
                if (!Zomon.Instance.GuestUser)
                {
                    NextStep();
                }
                else
                {
                    Zomon.Popup.ShowFacebookOrGuestDialog(false);
                    message = "Connect your game to Facebook to access the special land and protect your account!";
                    messagePosition = MessagePosition.TOP;
                }
                break;

            case State.FACEBOOK_FINISH:
                message = "Now, the world of Zomon lays ahead! Build your team strong, and remember to have fun!";
                tapToContinue = true;
                break;


            case State.FINISH:
                // Ends the tutorial from inside the flow: deactivates it, returns to the quests
                // screen, reports completion to the server, and logs the completion event only if
                // the Facebook SDK is initialized.
                active = false;
                Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS, null);
                gameObject.SetActive(false);
                Debug.Log("[TUTORIAL] Finished");
                new FinishTutorial().Send();

                if (FB.IsInitialized)
                {
                    FB.AppEvents.LogEvent("fb_mobile_tutorial_completion", null, null);
                }
                break;
        }
    }

    /// <summary>
    /// Ends the tutorial from outside the state machine, and only while it is active; unlike the
    /// FINISH state it neither changes screen nor logs the Facebook event.
    /// </summary>
    public static void Finish()
    {
        if (Active)
        {
            Tutorial.Instance.active = false;
            Tutorial.Instance.gameObject.SetActive(false);
            new FinishTutorial().Send();
        }
    }

    /// <summary>
    /// Only WELCOME_POPUP has exit work. It locks the GUI and asks for info on dungeon 5000
    /// (TrainingDungeon(0)); DungeonInfoReceived and DungeonHelpersListReceived carry on, and the
    /// EnterDungeon callback unlocks the GUI.
    /// </summary>
    void LeaveState(State state)
    {
        switch (state)
        {
            case State.WELCOME_POPUP:
                Zomon.LoadingOverlay.LockGUI(null, true);
                new GetDungeonInfo(5000).Send();
                break;
        }
    }

    /// <summary>
    /// False only for a level 2 player with fewer than 4 creatures in the inventory; for example
    /// level 2 with 3 gives false, level 3 with 1 gives true.
    /// </summary>
    public bool IsUserValid()
    {
        if (Player.Level == 2 && Player.Inventory.Count < 4)
        {
            return false;
        }
        else
        {
            return true;
        }
    }
    /// <summary>
    /// Resumes the tutorial from the player's saved progress. currentState is forced to NONE and
    /// the overlay is cleared first, so the SetState below always runs a full entry. The step is
    /// picked from Player.Level and inventory, team and rune data.
    /// </summary>
    public void LaunchFromCheckpoint()
    {
        Instance = this;
        active = true;
        currentState = State.NONE;
        ResetSettings();
        UpdateContents();

        // Level 4 resumes at the Gacha part when HardCoins is at least 300, otherwise at the
        // Facebook part; for example 299 gives FACEBOOK_HELP.
        if (Player.Level == 4)
        {
            Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS, null);

            if (Player.HardCoins >= 300)
            {
                SetState(State.GACHA_HELP);
            }
            else
            {
                SetState(State.FACEBOOK_HELP);
            }

        }
        else if (Player.Level == 3)
        {
            Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS, null);

            // A team leader still at level 1 means the enhance lesson is not done.
            if (Player.Inventory[Player.Teams[0].members[0]].level == 1)
            {
                SetState(State.ENHANCE_HELP);
            }
            else
            {
                bool hasRuneInventory = false;
                bool hasEngraved = false;
                bool hasCharmed = false;

                // One pass sets three flags: any rune means dungeon 3 was cleared, a rune with
                // zomonInstanceId above 0 means one was engraved, and evolution above 0 means one
                // was charmed. An empty inventory leaves all three false and resumes at dungeon 3.
                foreach (RuneInstance rune in Player.RuneInventory.Values)
                {
                    hasRuneInventory = true;
                    if (rune.zomonInstanceId > 0)
                    {
                        hasEngraved = true;
                    }
                    if (rune.rune.evolution > 0)
                    {
                        hasCharmed = true;
                    }
                }

                if (!hasRuneInventory)
                {
                    SetState(State.DUNGEON_3_WELCOME);
                }
                else if (!hasEngraved)
                {                    
                    SetState(State.ENGRAVE_HELP);
                }
                else if (!hasCharmed)
                {
                    SetState(State.CHARM_HELP);
                }
                else
                {
                    SetState(State.VERSUS_HELP);
                }
            }
        }
        else if (Player.Level == 2)
        {
            Zomon.Instance.ShowScreen(Zomon.Screen.QUESTS, null);

            // A nonzero fourth member of the first team means the team-edit lesson is done.
            if (Player.Teams[0].members[3] > 0)
            {
                SetState(State.DUNGEON_2_WELCOME);
            }
            else
            {
                SetState(State.TEAM_EDIT_HELP);
            }
        }
        else
        {
            // Any other level, including 1 or anything above 4, starts from the first popup.
            SetState(State.WELCOME_POPUP);
        }

        // Switching the object on triggers OnEnable, which redraws with the state just chosen.
        gameObject.SetActive(true);
    }

	void Update()
	{
        // While the old message fades, nothing else runs; the frame after it becomes inactive,
        // leaving is cleared and the new step is drawn once.
        if (leaving)
        {
            if (!messageFrame.gameObject.activeSelf)
            {
                leaving = false;
                UpdateContents();
            }
            else
            {
                return;
            }
        }

        // Per-state polling: some cases fetch the target again because the board or screen
        // changed, and others check the exit condition and call NextStep.
        switch (currentState)
        {
            case State.DUNGEON_1_TAP_BLOCK:
                handTarget = Zomon.DungeonBoard.GetAnyInteractiveBlock();
                UpdateContents();
                break;

            case State.DUNGEON_1_ENEMY_APPEARS:
            case State.DUNGEON_1_BOSS_APPEARS:
                handTarget = Zomon.DungeonBoard.GetAnyEnemyMonster();
                UpdateContents();
                break;

            // The board reactivating after the battle marks the win, so the tutorial moves on to
            // the key.
            case State.DUNGEON_1_BATTLE_1_YOU_WON:
                if (Zomon.DungeonBoard.gameObject.activeSelf)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_1_KEY:
                handTarget = Zomon.DungeonBoard.GetPickableKey();
                UpdateContents();
                break;

            case State.DUNGEON_1_DOOR:
                handTarget = Zomon.DungeonBoard.GetPickableDoor();
                UpdateContents();
                break;

            case State.DUNGEON_1_BOSS_BATTLE:
                // The boss battle is over once the capture dialog is visible.
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.CaptureDialog)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_1_FINISHED:
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.DungeonInfoDialog)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_1_REWARDS:
                // Needs both the quests screen and no visible or pending popup, so every reward
                // popup is closed before team editing starts.
                if (Zomon.CurrentScreen == Zomon.Screen.QUESTS && !Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.TEAM_EDIT_SELECT_NEW_ZOMON:
                // Targets the first creature not in a team; any popup, such as the creature's
                // detail popup, ends this step.
                handTarget = Zomon.InventoryScreen.GetCellForCreatureId(Player.GetFirstNonEquippedCreatureID());
                UpdateContents();
                if (Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.TEAM_EDIT_CONFIRM_ZOMON:
                // Points at the popup's confirm button; once the popup is gone, team editing is
                // taken as finished.
                handTarget = Zomon.Popup.frame.Find("Creature/Buttons/Right").gameObject;
                UpdateContents();
                if (!Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.TEAM_EDIT_FINISHED:
                if (Zomon.CurrentScreen == Zomon.Screen.QUESTS)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_2_WELCOME:
                // Points at the second dungeon on the map. The alpha is set after UpdateContents
                // because UpdateContents applies 0.5 whenever there is a target, and 0.001
                // overrides it.
                handTarget = mainMap.GetDungeon(1);
                handTargetIsDungeon = true;
                UpdateContents();
                UpdateRectAlpha(0.001f);

                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.DungeonInfoDialog)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_2_HELPER_SELECT_2:
                // No UpdateContents here; the UpdateHand call at the end of Update moves the hole
                // and hand.
                handTarget = Zomon.UserListScreen.GetFirstHelper();
                break;

            case State.DUNGEON_2_TAP_COINS:
                handTarget = Zomon.DungeonBoard.GetAnyPickable(Prize.Type.SOFT_COINS);
                UpdateContents();
                break;

            case State.DUNGEON_2_BOSS_CAPTURE:
                // The empty-message test makes this run once: ResetSettings cleared the message on
                // entry, and setting it here stops later frames from repeating the block.
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.CaptureDialog && string.IsNullOrEmpty(message))
                {
                    messagePosition = MessagePosition.TOP;
                    message = "Normal balls have a low chance of capture, but they are always free. Let's try one!";
                    handTarget = Zomon.Popup.frame.Find("Capture/Buttons/Basic").gameObject;
                    UpdateContents();
                }
                break;

            case State.DUNGEON_2_FINISHED:
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.DungeonInfoDialog)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_2_REWARDS:
                if (!Zomon.Popup.IsVisibleOrPending() && Zomon.CurrentScreen == Zomon.Screen.QUESTS)
                {
                    NextStep();
                }
                break;

            case State.ENHANCE_SELECT_LEADER:
                handTarget = Zomon.InventoryScreen.GetCellForCreatureId(Player.Teams[0].members[0]);
                UpdateContents();
                break;

            case State.DUNGEON_3_WELCOME:
                handTarget = mainMap.GetDungeon(2);
                handTargetIsDungeon = true;
                UpdateContents();
                UpdateRectAlpha(0.001f);

                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.DungeonInfoDialog)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_TEAM_SELECT:
                if (Zomon.CurrentScreen == Zomon.Screen.USER_LIST)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_HELPER_SELECT:
                handTarget = Zomon.UserListScreen.GetFirstHelper();
                if (Zomon.CurrentScreen == Zomon.Screen.DUNGEON)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_TAP_RUNE:
                handTarget = Zomon.DungeonBoard.GetAnyPickable(Prize.Type.RUNE);
                handTargetIs3D = true;
                UpdateContents();
                break;

            case State.DUNGEON_3_BOSS_CAPTURE:
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.CaptureDialog && string.IsNullOrEmpty(message))
                {
                    // No message is set in this state, so the test stays true and the button is
                    // found again each frame while the dialog is up.
                    handTarget = Zomon.Popup.frame.Find("Capture/Buttons/Basic").gameObject;
                    UpdateContents();
                }
                break;

            case State.DUNGEON_3_GAMEPLAY:
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.DungeonInfoDialog)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_REWARDS:
                // Any visible or pending popup holds the step; the rewards are done once all are
                // closed.
                if (!Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_BATTLE_1_YOU_WIN:
                if (Zomon.DungeonBoard.gameObject.activeSelf)
                {
                    NextStep();
                }
                break;

            case State.ENGRAVE_SELECT_LEADER:
                handTarget = Zomon.InventoryScreen.GetCellForCreatureId(Player.Teams[0].members[0]);
                UpdateContents();
                if (Zomon.CurrentScreen == Zomon.Screen.ENGRAVE)
                {
                    NextStep();
                }
                break;

            case State.ENGRAVE_SELECT_RUNE_SLOT:
                if (Zomon.CurrentScreen == Zomon.Screen.RUNE_INVENTORY)
                {
                    NextStep();
                }
                break;

            case State.ENGRAVE_SELECT_RUNE:
                // Follows the first available rune cell; the engrave confirm dialog ends the step.
                handTarget = Zomon.RuneInventoryScreen.GetCellForFirstAvailableRune();
                UpdateContents();

                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.ConfirmEngraveDialog)
                {
                    NextStep();
                }
                break;

            case State.ENGRAVE_CONFIRM_RUNE:
                if (!Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.CHARM_SELECT_LEADER:
                // Only the target is set; EngravedRunesShown advances once the leader's runes are
                // shown.
                handTarget = Zomon.InventoryScreen.GetCellForCreatureId(Player.Teams[0].members[0]);                
                break;

            case State.CHARM_SELECT_LEADER_RUNE:
                // The target comes from EngravedRunesShown, set after its NextStep, so this state
                // only redraws each frame.
                UpdateContents();
                break;


            case State.CHARM_CONFIRM_RUNE:
                if (Zomon.CurrentScreen == Zomon.Screen.CHARM)
                {
                    NextStep();
                }
                break;

            case State.CHARM_FINISHED:
                if (!Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.VERSUS_HELP:
                if (Zomon.CurrentScreen == Zomon.Screen.PVP)
                {
                    NextStep();
                }
                break;

            case State.VERSUS_SELECT_RIVAL:
                if (Zomon.CurrentScreen == Zomon.Screen.BATTLE)
                {
                    NextStep();
                }
                break;

            case State.VERSUS_FINISHED:
                if (Zomon.CurrentScreen == Zomon.Screen.PVP && !Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;


            case State.GACHA_HELP:
                if (Zomon.CurrentScreen == Zomon.Screen.GACHA)
                {
                    NextStep();
                }
                break;

            case State.GACHA_SELECT_MACHINE:
                // Targets the first machine; opening its dialog ends the step.
                handTarget = Zomon.GachaScreen.GetMachine(0);
                if (Zomon.Popup.IsVisible() && Zomon.Popup.GetCurrentDialog() is Popup.MachineDialog)
                {
                    NextStep();
                }
                break;

            case State.GACHA_SELECT_PACK:
                if (!Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;

            case State.FACEBOOK_SELECTION:
                if (!Zomon.Popup.IsVisibleOrPending())
                {
                    NextStep();
                }
                break;
        }
        // Runs every frame so the hole and hand follow moving or resized targets; it returns early
        // with no target, an inactive target, or while waiting for a screen.
        UpdateHand();
    }

    /// <summary>
    /// Projects a world point through the main camera and rescales it to this overlay's rect, with
    /// the origin at the centre. For example, a 1080x1920 pixel camera and point (810, 480) give
    /// (0.25, -0.25), and on a 1080x1920 overlay that is (270, -480).
    /// </summary>
    Vector2 GetPosition2D(Vector3 worldPos)
    {
        Vector3 screenPos = mainCamera.WorldToScreenPoint(worldPos);
        float x = screenPos.x / mainCamera.pixelWidth - 0.5f; // Now they are in the range [-0.5, 0.5]
        float y = screenPos.y / mainCamera.pixelHeight - 0.5f;

        float w = GetComponent<RectTransform>().rect.width;
        float h = GetComponent<RectTransform>().rect.height;

        Vector2 res = new Vector2(x * w, y * h);
        return res;
    }

	// This is used for screens that require an user tap before continuing, for example
	void FillScreenWithRect()
	{
        // Only the top panel is used, stretched to the full height with the other three hidden, so
        // the screen is dimmed at alpha 0.5 with no hole.
        float h = GetComponent<RectTransform>().rect.height;

		blockTop.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
		blockTop.gameObject.SetActive(true);
		blockBottom.gameObject.SetActive(false);
		blockLeft.gameObject.SetActive(false);
		blockRight.gameObject.SetActive(false);

        UpdateRectAlpha(0.5f);
    }

    /// <summary>
    /// Hides all four panels, leaving the scene undimmed.
    /// </summary>
    void HideRect()
    {
        blockTop.gameObject.SetActive(false);
        blockLeft.gameObject.SetActive(false);
        blockRight.gameObject.SetActive(false);
        blockBottom.gameObject.SetActive(false);
    }

    /// <summary>
    /// x and y are the hole centre in overlay coordinates, with the origin at the centre and y up.
    /// The stored values are the centre, and the shift that follows turns x and y into the top-left
    /// corner. For a 1080x1920 overlay and a 400x500 hole at (0,0): top 710, bottom 710, left 340,
    /// right 340. Nothing clamps, so a hole reaching past an edge gives a negative size.
    /// </summary>
    void UpdateRectLimits(float x, float y, float w, float h)
    {
        float fullWidth = GetComponent<RectTransform>().rect.width;
        float fullHeight = GetComponent<RectTransform>().rect.height;

        rectX = x;
        rectY = y;
        rectWidth = w;
        rectHeight = h;

        // Hack
        x -= w / 2f;
        y += h / 2f;

        // Heights run down from the top edge, which is why the side and bottom panels use negative
        // y offsets of topH and topH + h.
        float topH = (fullHeight / 2f) - (y);
        float bottomH = fullHeight - topH - h;
        float leftW = (fullWidth / 2f) + x;
        float rightW = fullWidth - leftW - w;

        blockTop.gameObject.SetActive(true);
        blockTop.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, topH);

        blockLeft.gameObject.SetActive(true);
        blockLeft.anchoredPosition = new Vector2(0, -topH);
        blockLeft.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, leftW);
        blockLeft.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);

        blockRight.gameObject.SetActive(true);
        blockRight.anchoredPosition = new Vector2(leftW + w, -topH);
        blockRight.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rightW);
        blockRight.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);

        blockBottom.gameObject.SetActive(true);
        blockBottom.anchoredPosition = new Vector2(0, -topH - h);
        blockBottom.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bottomH);
    }

    /// <summary>
    /// All four panels share one black tint; the alpha alone controls how dark the area outside the
    /// hole is.
    /// </summary>
    void UpdateRectAlpha(float alpha)
    {
        blockTop.GetComponent<Image>().color = new Color(0, 0, 0, alpha);
        blockLeft.GetComponent<Image>().color = new Color(0, 0, 0, alpha);
        blockRight.GetComponent<Image>().color = new Color(0, 0, 0, alpha);
        blockBottom.GetComponent<Image>().color = new Color(0, 0, 0, alpha);
    }

    /// <summary>
    /// Places the hole and hand for handTarget by one of three paths: a world-map dungeon icon, a
    /// target measured by its bounds, or a plain UI rect. After that comes HAND message placement.
    /// </summary>
    void UpdateHand()
    {
        if (handTarget == null)
            return;

        // activeSelf checks only the target's own flag, not its parents.
        if (!handTarget.gameObject.activeSelf)
            return;

        if (waitUntilScreenAppears)
            return;

        RectTransform r2d = handTarget.GetComponent<RectTransform>();

        if (handTargetIsDungeon)
        {
            // Converts the icon into the map canvas's local space, then rescales by the fixed
            // ratios below to the 1080 width and the main canvas height.
            Vector3 absolutePos = r2d.position;

            // The canvas must be set to World Space, configured to the exact size of the board,
            // at 0.1 scale,DungeonBackground at 98, and the camera at Orthographic with 1315.2 Size
            Canvas canvas = mainMap.GetComponentsInChildren<Canvas>(true)[0];
			Vector3 relativePos = canvas.transform.InverseTransformPoint(absolutePos);
			relativePos.x /= 664;
            relativePos.x *= 1080;
			relativePos.y /= 1329;
            relativePos.y *= mainCanvas.rect.height;

            // Common dungeon offset lower because subtitles (?)
            relativePos.y += 140 * ((mainCanvas.rect.height / mainCanvas.rect.width) / (16f / 9f));            

            // The hole is a fixed 400x500 around the icon; the hand is then drawn 200 above its
            // centre.
            UpdateRectLimits(relativePos.x, relativePos.y, 400, 500);

            relativePos.y += 200;

            hand.localPosition = relativePos;
            hand.gameObject.SetActive(!handShouldBeInvisible);
        }
        else if (r2d == null || handTargetIs3D)
        {
            // Bounds come from the target's own Renderer, else from its rect, else from the union
            // of its child renderers. With none of these it logs and returns, leaving the previous
            // hole and hand as they were.
            Bounds bounds;

            if (handTarget.GetComponent<Renderer>() != null)
            {
                bounds = handTarget.GetComponent<Renderer>().bounds;
            }
            else if (r2d != null)
            {
                // Each axis gets half the rect's diagonal times localScale; for example a 300x400
                // rect at scale 1 gives a size of 250 on each axis.
                bounds = new Bounds(r2d.position, (r2d.rect.max - r2d.rect.min).magnitude * r2d.localScale * 0.5f);
            }
            else if (handTarget.GetComponentsInChildren<Renderer>().Length > 0)
            {
                Renderer[] renderers = handTarget.GetComponentsInChildren<Renderer>();
                bounds = renderers[0].bounds;
                foreach (Renderer renderer in renderers)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            else
            {
                Debug.LogError("Hand target " + handTarget.name + " is no renderable");
                return;
            }

            // Both corners are projected, and Max/Min are taken because projection can swap which
            // corner is lower or further left.
            Vector2 limit1 = GetPosition2D(bounds.min);
            Vector2 limit2 = GetPosition2D(bounds.max);

            float w = Mathf.Max(limit1.x, limit2.x) - Mathf.Min(limit1.x, limit2.x);
            float h = Mathf.Max(limit1.y, limit2.y) - Mathf.Min(limit1.y, limit2.y);

            Vector2 objectCenter = Vector2.Lerp(limit1, limit2, 0.5f);

            // Yes, this is a hack
            if (Zomon.DungeonBoard.gameObject.activeSelf)
            {
                // Applies to every bounds-based target while the dungeon board is shown, shrinking
                // the hole height to 75%.
                h *= 0.75f;
            }

            if (currentState == State.DUNGEON_1_DOOR)
            {
                // Together with the next line, this keeps the hole's top edge in place and lifts
                // its bottom edge by 90.
                objectCenter.y += 45;
                h -= 90;
            }

            if (currentState == State.GACHA_SELECT_MACHINE)
            {
                // Widens the machine's hole by 100 and heightens it by 50 around the same centre.
                w += 100;
                h += 50;
            }

            hand.gameObject.SetActive(!handShouldBeInvisible);
            // The hand sits at the top edge of the hole, centred horizontally.
            hand.localPosition = new Vector2(objectCenter.x, objectCenter.y + (h / 2f));
            UpdateRectLimits(objectCenter.x, objectCenter.y, w, h);
		}
        else
        {
            hand.gameObject.SetActive(!handShouldBeInvisible);
            // The target's rect size expressed in the hand's local space, so the hole and offsets
            // are measured in the same units as the hand's position.
            Vector3 relativeScale = hand.InverseTransformVector (r2d.TransformVector(new Vector3(r2d.rect.width, r2d.rect.height)));
            hand.position = r2d.position;
            float pivotX = r2d.pivot.x;
            float pivotY = r2d.pivot.y;
            // The hand is first moved to the target's pivot; adding size times (0.5 - pivot) gives
            // the rect centre. For a 200x100 rect with pivot (0,0) at (0,0), the hole centre is
            // (100,50).
            UpdateRectLimits(hand.localPosition.x + relativeScale.x * (0.5f - pivotX), hand.localPosition.y + relativeScale.y * (0.5f - pivotY), relativeScale.x, relativeScale.y);
            // Moves the hand from the pivot to the top-centre of the rect; in the same example it
            // ends at (100,100).
            hand.localPosition += new Vector3(relativeScale.x * (0.5f - pivotX), relativeScale.y * (-pivotY + 1), 0);

            if (currentState == State.ENHANCE_SELECT_ENHANCE || currentState == State.ENGRAVE_SELECT_ENGRAVE)
            {
                // Reuses the values just stored: moving the centre left 75 and narrowing by 150
                // keeps the left edge and pulls the right edge in by 150.
                UpdateRectLimits(rectX - 75, rectY, rectWidth-150, rectHeight);
                hand.localPosition += new Vector3(-75, 0, 0);
            }

            if (currentState == State.CHARM_SELECT_CHARM)
            {
                // The mirror of the case above: the right edge stays and the left edge moves in by
                // 150.
                UpdateRectLimits(rectX + 75, rectY, rectWidth - 150, rectHeight);
                hand.localPosition += new Vector3(75, 0, 0);
            }
        }

		if (messagePosition == MessagePosition.HAND)
		{
            // The frame goes 500 above the hand, or 200 when the hand is hidden. If that passes
            // 35% of the height above centre, it goes below the hole instead. For example, with
            // height 1920 the limit is 672, so a hand at 300 puts the frame at 300 minus the hole
            // height minus 200.
            float h = GetComponent<RectTransform>().rect.height;
            Vector3 newPos = messageFrame.localPosition;            
			newPos.y = hand.transform.localPosition.y + (handShouldBeInvisible ? 200 : 500);
            if (newPos.y > h * 0.35f)
                newPos.y = hand.transform.localPosition.y - rectHeight - 200;
			messageFrame.localPosition = newPos;
            // Shows the frame and plays the sound only on first appearance, since this runs every
            // frame.
            if (!messageFrame.gameObject.activeSelf)
            {
                Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.TUTORIAL);
                messageFrame.gameObject.SetActive(true);
            }
		}

        // The control of tutorial input must be handled by the scene
	}

    /// <summary>
    /// Draws the overlay from the current fields. It exits early when inactive, while the old
    /// message fades, or while waiting for a screen, in which case it only darkens everything.
    /// </summary>
    void UpdateContents()
	{
        // Runs before the early returns, so blocking input takes effect even while the tutorial is
        // inactive or a message is fading.
        if (disableInput)
        {
            // Avoid any input on scene
            touchArea.SetActive(true);
        }

        if (!active)
            return;

        if (leaving)
            return;

        if (waitUntilScreenAppears)
        {
            FillScreenWithRect();
            touchArea.SetActive(false);
            hand.gameObject.SetActive(false);
            return;
        }

        float h = GetComponent<RectTransform>().rect.height;        

        // The touch area is on only when a tap is awaited or input is blocked; in every other
        // step, taps reach the scene through the hole.
        if (tapToContinue || disableInput)
        {
            touchArea.SetActive(true);
        }
        else
        {
            touchArea.SetActive(false);
        }

		// With no target, a tap-to-continue step dims the whole screen and every other step shows
		// nothing dark at all.
		if (handTarget == null)
		{
            if (tapToContinue)
            {
                FillScreenWithRect();
            }
            else
            {
                blockTop.gameObject.SetActive(false);
                blockBottom.gameObject.SetActive(false);
                blockLeft.gameObject.SetActive(false);
                blockRight.gameObject.SetActive(false);
            }

            hand.gameObject.SetActive(false);
		}
		else
		{
			// Cuts the hole and places the hand, then applies the usual 0.5 dimming; callers that
			// want a lighter overlay set the alpha again afterwards.
			UpdateHand();
            UpdateRectAlpha(0.5f);
		}

        // An empty message hides the frame, which is also how steps without text keep it off.
        if (string.IsNullOrEmpty(message))
        {
            messageFrame.gameObject.SetActive(false);
        }
		else
		{
            messageLabel.text = message;

			if (messagePosition == MessagePosition.CENTER)
			{
                messageFrame.localPosition = new Vector2(0, 0);                

                if (!messageFrame.gameObject.activeSelf)
                {
                    messageFrame.gameObject.SetActive(true);
                    Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.TUTORIAL);
                }
            }
            else if (messagePosition == MessagePosition.BOTTOM)
			{
                // 35% of the height below centre; for a height of 1920 that is -672. TOP uses the
                // same offset upwards.
                messageFrame.localPosition = new Vector2(0, -h * 0.35f);

                if (!messageFrame.gameObject.activeSelf)
                {
                    messageFrame.gameObject.SetActive(true);
                    Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.TUTORIAL);
                }
            }
            else if (messagePosition == MessagePosition.TOP)
			{
                messageFrame.localPosition = new Vector2(0, h * 0.35f);

                if (!messageFrame.gameObject.activeSelf)
                {
                    messageFrame.gameObject.SetActive(true);
                    Zomon.AudioPlayer.PlayFX(AudioPlayer.FX.TUTORIAL);
                }
            }
            else if (messagePosition == MessagePosition.HAND)
            {
                // HAND messages are only hidden here when there is no target; showing and placing
                // them happens in UpdateHand.
                if (handTarget == null)
                {
                    messageFrame.gameObject.SetActive(false);
                }
            }
		}
    }

    /// <summary>
    /// Moves to the next declared state through enum arithmetic, so it depends entirely on the
    /// State declaration order.
    /// </summary>
    public void NextStep()
    {
        SetState(currentState + 1);
    }

	/// <summary>
	/// Advances only in tap-to-continue steps; taps during any other step do nothing here.
	/// </summary>
	public void FrameTouched()
	{
		if (tapToContinue)
		{
            NextStep();
		}
	}

    /// <summary>
    /// Only in WELCOME_ENTERING_DUNGEON does this enter dungeon 0 with the first listed helper and
    /// return false; in every other state it returns true. The sent callback unlocks the GUI locked
    /// in LeaveState and moves on.
    /// </summary>
    public bool DungeonHelpersListReceived()
    {
        switch (currentState)
        {
            case State.WELCOME_ENTERING_DUNGEON:
                Message m = new EnterDungeon(Dungeon.Helpers[0], 0);
				m.MessageSent += () => { Zomon.LoadingOverlay.UnlockGUI(); NextStep(); };
				m.Send();
                return false;
        }

        return true;
    }

    /// <summary>
    /// During the scripted entry it continues the chain by asking for helpers; in any other state
    /// the received info goes straight to the dungeon info popup.
    /// </summary>
    public void DungeonInfoReceived()
    {
        switch (currentState)
        {
            case State.WELCOME_ENTERING_DUNGEON:
                new GetDungeonHelpers().Send();
                break;
            default:
                Zomon.Popup.ShowDungeonInfo();
                break;
        }
    }

    /// <summary>
    /// Returns whether a board tap should go ahead. Most states let every tap through and only use
    /// it to advance, while the first block steps accept only the highlighted block.
    /// </summary>
    public bool DungeonBoardTap(DungeonBoard.Block block)
    {
        switch (currentState)
        {
            case State.DUNGEON_1_TAP_BLOCK:
            case State.DUNGEON_1_TAP_BLOCK_2:
                // Compares against the block's model, since that is the object
                // GetAnyInteractiveBlock gives as the target.
                if (handTarget == block.model)
                    NextStep();
                else
                    return false;
                break;

            case State.DUNGEON_1_ENEMY_APPEARS:
            case State.DUNGEON_1_BOSS_APPEARS:
                // With no enemy left on the board, taps are never held back in these steps.
                if (Zomon.DungeonBoard.GetAnyEnemyMonster() == null)
                    return true;

                if (block.state == DungeonBoard.BlockState.MONSTER)
                {
                    NextStep();
                    return true;
                }

                break;

            case State.DUNGEON_1_KEY:
                // Any tap is allowed; only picking up the key advances.
                if (block.state == DungeonBoard.BlockState.PICKABLE && block.prize.type == Prize.Type.KEY)
                {
                    NextStep();
                }
                return true;

            case State.DUNGEON_1_DOOR:
                if (block.state == DungeonBoard.BlockState.OPEN_STAIRS)
                {
                    NextStep();
                }
                return true;

            case State.DUNGEON_2_TAP_COINS:
                // Collecting the coins advances; monster blocks are refused in this step, and
                // other blocks are allowed.
                if (block.state == DungeonBoard.BlockState.PICKABLE && block.prize.type == Prize.Type.SOFT_COINS)
                {
                    NextStep();
                }
                if (block.state == DungeonBoard.BlockState.MONSTER)
                {
                    return false;
                }

                break;

            case State.DUNGEON_3_TAP_RUNE:
                if (block.state == DungeonBoard.BlockState.PICKABLE && block.prize.type == Prize.Type.RUNE)
                {
                    NextStep();
                }
                if (block.state == DungeonBoard.BlockState.MONSTER)
                {
                    return false;
                }

                break;
        }        

        return true;
    }

    /// <summary>
    /// Returns whether the battle may move past the given phase; false holds it there. The first
    /// battle runs welcome, coin toss, roll help, dice help, with a tap needed to release each held
    /// message.
    /// </summary>
    public bool BattleShouldAdvance(BattleScene.State state)
    {
        switch (currentState)
        {
            case State.DUNGEON_1_BATTLE_1_WELCOME:
                if (state == BattleScene.State.FADE_IN)
                {
                    // The empty-message test sets the text only once; the battle stays held at
                    // fade-in until the tap advances to the coin-toss step.
                    if (string.IsNullOrEmpty(message))
                    {
                        message = "Your first real battle! Who will attack first? Only chance will decide it.";
                        tapToContinue = true;
                        UpdateContents();
                    }
                    return false;
                }

                break;

            case State.DUNGEON_1_BATTLE_1_COIN_TOSS:
                if (state == BattleScene.State.COIN_TOSS)
                {
                    NextStep();
                    return true;
                }
                break;

            case State.DUNGEON_1_BATTLE_1_ROLL_HELP:
                if (state == BattleScene.State.PLAYER_ROLL_BUTTON)
                {
                    // The target is cleared and drawn before advancing, so the roll button's hole
                    // is gone before the dice step begins.
                    handTarget = null;
                    UpdateContents();
                    NextStep();
                }
                return true;

            case State.DUNGEON_1_BATTLE_1_DICE_HELP:
                if (state == BattleScene.State.PLAYER_DICE_ROLLING)
                {
                    // Shows the dice rule once and holds the rolling phase until the player taps.
                    if (string.IsNullOrEmpty(message))
                    {
                        message = "Zomons will attack when you roll at least one die matching their type (fire, earth, water or air).";
                        messagePosition = MessagePosition.TOP;
                        tapToContinue = true;
                        UpdateContents();
                    }
                    return false;
                }
                break;

            case State.DUNGEON_3_BATTLE_1_COIN_TOSS:
                if (state == BattleScene.State.COIN_TOSS)
                {
                    NextStep();
                    return true;
                }
                break;

            case State.DUNGEON_3_BATTLE_1_SKILL_LAUNCH:
                if (state == BattleScene.State.SKILL_ANIMATION)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_BATTLE_1_SKILLS_HELP:
                if (state == BattleScene.State.PLAYER_ROLL_BUTTON)
                {
                    // Holds the battle at the roll button so the player must use the leader's
                    // skill, which SkillsBoxShown detects.
                    return false;
                }
                break;

            case State.VERSUS_BATTLE:
                if (state == BattleScene.State.RANK_ANIMATION)
                {
                    // The first rank animation switches to the rank help message and is held; the
                    // next report of the same phase, in VERSUS_RANK_HELP, advances again and lets
                    // it run.
                    NextStep();
                    return false;
                }
                break;

            case State.VERSUS_RANK_HELP:
                if (state == BattleScene.State.RANK_ANIMATION)
                {
                    NextStep();
                }
                return true;
        }
        return true;
    }

    /// <summary>
    /// Any ball type counts; in the three boss-capture steps any throw advances.
    /// </summary>
    public void Capture(Item.Type ballType)
    {
        switch (currentState)
        {
            case State.DUNGEON_1_BOSS_CAPTURE:
            case State.DUNGEON_2_BOSS_CAPTURE:
            case State.DUNGEON_3_BOSS_CAPTURE:
                NextStep();
                break;

        }
    }

    public void EngravedRunesShown(Transform cell)
    {
        if (currentState == State.CHARM_SELECT_LEADER)
        {
            NextStep();
            // Set after NextStep because SetState's ResetSettings would otherwise clear it.
            handTarget = cell.gameObject;
            Debug.Log(cell.name);
        }
    }

    public void RunePopupShown(Transform runePopup)
    {
        if (currentState == State.CHARM_SELECT_LEADER_RUNE)
        {
            NextStep();
            // Same order as EngravedRunesShown: the target must be set after the state change
            // resets it.
            handTarget = runePopup.Find("Button").gameObject;
        }
    }

    public void CharmSucceeded()
    {
        if (currentState == State.CHARM_PRESS_CHARM)
        {
            NextStep();
        }
    }

    public void CharmAnimationFinished()
    {
        if (currentState == State.CHARM_ANIMATION)
        {
            NextStep();
        }
    }

    public void PVPOpponentsReceived()
    {
        if (currentState == State.VERSUS_UPDATING_RIVALS)
        {
            NextStep();
        }
    }

    /// <summary>
    /// Returns true for destinations the current step accepts and false for those it refuses.
    /// Strict steps refuse every destination but the expected one, while others only advance on the
    /// expected one or block the figure viewer. Only accepted transitions are logged.
    /// </summary>
    public bool ScreenTransition(Zomon.Screen from, Zomon.Screen destination)
	{
		switch (currentState)
		{
            case State.TEAM_EDIT_HELP:
                if (destination == Zomon.Screen.ZOMONS)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.TEAM_EDIT_SELECT_TEAM:
                if (destination == Zomon.Screen.TEAM_EDITOR)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.TEAM_EDIT_SELECT_SLOT:
                // Any other destination is still allowed here; only the inventory advances.
                if (destination == Zomon.Screen.INVENTORY)
                {
                    NextStep();
				}
                break;

            case State.DUNGEON_2_INFO:
                if (destination == Zomon.Screen.TEAM_EDITOR)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_2_TEAM_SELECT:
                if (destination == Zomon.Screen.USER_LIST)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_2_HELPER_SELECT_2:
                if (destination == Zomon.Screen.DUNGEON)
                {
                    NextStep();
                }
                else if (destination == Zomon.Screen.FIGURE_VIEWER)
                {
                    return false;
                }                
                break;

            case State.ENHANCE_HELP:
                if (destination == Zomon.Screen.ZOMONS)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.ENHANCE_SELECT_ENHANCE:
                // Both the screen and the inventory mode must match, so opening the inventory in
                // another mode is refused.
                if (destination == Zomon.Screen.INVENTORY && Zomon.InventoryScreen.mode == InventoryScreen.Mode.ENHANCE)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.ENHANCE_SELECT_LEADER:
                if (destination == Zomon.Screen.ENHANCE)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.ENHANCE_DONE:
                if (destination == Zomon.Screen.QUESTS)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.DUNGEON_3_INFO:
                if (destination == Zomon.Screen.TEAM_EDITOR)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_TEAM_SELECT:
                if (destination == Zomon.Screen.USER_LIST)
                {
                    NextStep();
                }
                break;

            case State.DUNGEON_3_HELPER_SELECT:
                if (destination == Zomon.Screen.DUNGEON)
                {
                    NextStep();
                }
                else if (destination == Zomon.Screen.FIGURE_VIEWER)
                {
                    return false;
                }
                break;

            case State.DUNGEON_3_TAP_RUNE:
                if (destination == Zomon.Screen.BATTLE)
                {
                    NextStep();
                }
                break;

            case State.ENGRAVE_SELECT_LEADER:
                if (destination == Zomon.Screen.FIGURE_VIEWER)
                {
                    return false;
                }
                break;

            case State.CHARM_HELP:
                if (destination == Zomon.Screen.ZOMONS)
                {
                    NextStep();
                }
                break;

            case State.CHARM_SELECT_LEADER:
                if (destination == Zomon.Screen.FIGURE_VIEWER)
                {
                    return false;
                }
                break;

            case State.CHARM_SELECT_CHARM:
                if (destination == Zomon.Screen.CHARM)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.CHARM_SELECT_ENGRAVED:
                if (destination == Zomon.Screen.INVENTORY && Zomon.InventoryScreen.mode == InventoryScreen.Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.ENGRAVE_HELP:
                if (destination == Zomon.Screen.ZOMONS)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.ENGRAVE_SELECT_ENGRAVE:
                if (destination == Zomon.Screen.INVENTORY && Zomon.InventoryScreen.mode == InventoryScreen.Mode.ENGRAVE)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;

            case State.GACHA_FINISHED:
                if (destination == Zomon.Screen.QUESTS)
                {
                    NextStep();
                }
                else
                {
                    return false;
                }
                break;
        }

        Debug.Log("[Tutorial] Screen transition in state " + currentState + ": " + from + " -> " + destination);
        return true;
    }

    public void ScreenAppears()
    {
        // Ends a waitUntilScreenAppears pause and redraws, so the hole and hand appear only once
        // the target's screen is on.
        if (waitUntilScreenAppears)
        {
            waitUntilScreenAppears = false;
            UpdateContents();
        }
    }

    public int TrainingDungeon(int id)
    {
        // Training dungeons use ids offset by 5000; for example 0 gives 5000, the id requested
        // when the welcome popup closes.
        return id + 5000;
    }

    /// <summary>
    /// Handles the gacha reveal loop. Showing a figure during the animation opens the viewer help,
    /// and hiding it in the viewer moves to the continuing animation. Each further figure shown
    /// sends the flow back to the viewer state, until GachaAnimationFinished moves on.
    /// </summary>
    public void GachaFigureView(bool visible)
    {
        if (currentState == State.GACHA_ANIMATION && visible)
        {
            NextStep();
        }
        else if (currentState == State.GACHA_ZOMON_VIEWER && !visible)
        {
            NextStep();
        }
        else if (currentState == State.GACHA_ANIMATION_CONTINUES && visible)
        {
            SetState(State.GACHA_ZOMON_VIEWER);
        }
    }

    public void GachaAnimationFinished()
    {
        // Finishing before any figure was shown skips the viewer steps entirely. The two checks
        // run one after the other, but the first sets GACHA_FINISHED, so the second cannot also
        // match.
        if (currentState == State.GACHA_ANIMATION)
        {
            SetState(State.GACHA_FINISHED);
        }

        if (currentState == State.GACHA_ANIMATION_CONTINUES)
        {
            NextStep();
        }
    }

    public void CreatureEnhanced(CreatureInstance instance)
    {
        if (currentState == State.ENHANCE_DO_IT)
        {
            // Only a real level gain counts; an enhance event that leaves the level at 1 keeps the
            // step.
            if (instance.level > 1)
            {
                NextStep();
            }
        }
    }

    public bool ShowSkillBars()
    {
        // True from the third dungeon's welcome onward, including every later step and FINISH.
        return currentState >= State.DUNGEON_3_WELCOME;
    }

    public int GetDungeonBlockCount()
    {
        // A constant 5 whatever the current state.
        return 5;
    }

    /// <summary>
    /// In the skills-help step only the leader's box counts: it advances to the skills popup and
    /// points the hand at the box's Yes button, set after the reset that NextStep causes. Before
    /// SKILL_LAUNCH it returns false in every other state, including the popup step itself, and
    /// true from SKILL_LAUNCH onward.
    /// </summary>
    public bool SkillsBoxShown(Transform skillBox, SourceZomon source)
    {
        if (currentState == State.DUNGEON_3_BATTLE_1_SKILLS_HELP)
        {
            if (source != SourceZomon.PLAYER_LEADER) return false; // Only leader can be pressed

            NextStep();
            // Handtarget is reset before because state switch
            handTarget = skillBox.Find("Buttons/Yes").gameObject;
            UpdateContents();

            return true;
        } 
        else if (currentState >= State.DUNGEON_3_BATTLE_1_SKILL_LAUNCH)
        {
            return true;
        }

        return false;

    }

    public void SkillLaunched()
    {
        // Launching the skill moves to SKILL_LAUNCH, and BattleShouldAdvance moves on again when
        // the skill animation phase arrives.
        if (currentState == State.DUNGEON_3_BATTLE_1_SKILLS_POPUP)
        {
            NextStep();
        }
    }

    public bool ShowSpecialsButton()
    {
        Debug.Log("Show Specials at " + currentState);
        // True from GACHA_FINISHED onward, covering the Facebook steps and FINISH.
        return currentState >= State.GACHA_FINISHED;
    }

}
