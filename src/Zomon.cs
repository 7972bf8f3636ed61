/*
 * Acts as the scene's single controller: Start hides every screen, replays server tables cached in
 * PlayerPrefs and calls Connect, which picks a sign-in path from the stored "connection" value.
 * Every successful path ends in Connected, which requests tables, and then StartGame, which loads
 * the inventory and opens the first screen. Navigation always runs through ShowScreen. It asks
 * HideCurrentScreen to animate the old screen out and builds the new one in that completion
 * callback, so currentScreen changes only once the new screen is up. Update polls each frame for
 * deferred Facebook login, push registration, local energy regeneration and menu alert icons.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Facebook;
using MiniJSON;

/// <summary>
/// Only one instance is expected. Start overwrites the static Instance, and every static accessor
/// below dereferences it, so those accessors throw if used before Start has run.
/// </summary>
public class Zomon : MonoBehaviour {
	/// <summary>
	/// Static, so it outlives any single controller. It is set to true just before each FB.Init
	/// call rather than in the init callback, which keeps later paths from starting a second
	/// FB.Init while the first is still pending. FB.IsInitialized, not this flag, tells whether the
	/// SDK is ready.
	/// </summary>
	public static bool FacebookIsInitialized = false;
	/// <summary>
	/// Set by ConnectUsingFacebook when FB.Init was already requested but no session exists. Update
	/// keeps polling it until FB.IsInitialized is true, then clears it and calls FB.Login at most
	/// once. FacebookLoggedIn also clears it so a login that succeeded elsewhere does not prompt
	/// again.
	/// </summary>
	private bool performFacebookLogin = false;

	public OAuth2Client oauth2Client;
	/// <summary>
	/// Permission scope string handed unchanged to every FB.Login call in this class.
	/// </summary>
	public string FacebookScope;

	public static OAuth2Client OAuth2Client {
		get {
			return Instance.oauth2Client;
		}
	}

	/// <summary>
	/// Looked up with GetComponent on every access, so FigureManager must sit on the same
	/// GameObject as this controller. The AudioPlayer accessor below works the same way; the other
	/// accessors return fields assigned in the inspector.
	/// </summary>
	public static FigureManager FigureManager {
		get { return Instance.GetComponent<FigureManager>(); }
	}
	public static Popup Popup {
		get { return Instance.popup; }
	}
	public static CharmScreen CharmScreen {
		get { return Instance.charmScreen; }
	}
	public static EngraveScreen EngraveScreen {
		get { return Instance.engraveScreen; }
	}
	public static EvolveScreen EvolveScreen {
		get { return Instance.evolveScreen; }
	}
	public static EnhanceScreen EnhanceScreen {
		get { return Instance.enhanceScreen; }
	}
	public static InventoryScreen InventoryScreen {
		get { return Instance.inventoryScreen; }
	}
	public static RuneInventoryScreen RuneInventoryScreen {
		get { return Instance.runeInventoryScreen; }
	}
	public static DiceInventoryScreen DiceInventoryScreen {
		get { return Instance.diceInventoryScreen; }
	}
	public static ItemInventoryScreen ItemInventoryScreen {
		get { return Instance.itemInventoryScreen; }
	}
	public static UserListScreen UserListScreen {
		get { return Instance.userListScreen; }
	}
	public static SpecializedShopScreen SpecializedShopScreen {
		get { return Instance.specializedShopScreen; }
	}
	public static ShopScreen ShopScreen {
		get { return Instance.shopScreen; }
	}
	public static GiftsScreen GiftsScreen {
		get { return Instance.giftsScreen; }
	}
	public static HelpTopicsScreen HelpTopicsScreen {
		get { return Instance.helpTopicsScreen; }
	}
	public static HelpContentsScreen HelpContentsScreen {
		get { return Instance.helpContentsScreen; }
	}
	public static DungeonBoard DungeonBoard {
		get { return Instance.dungeonBoard; }
	}
	public static BattleScene BattleScene {
		get { return Instance.battleScene; }
	}
	public static GachaScreen GachaScreen {
		get { return Instance.gachaScreen; }
	}
	public static PVPScreen PVPScreen {
		get { return Instance.pvpScreen; }
	}
	public static PVPLeaderboardsScreen PVPLeaderboardsScreen {
		get { return Instance.pvpLeaderboardsScreen; }
	}
	public static PVPRewardsScreen PVPRewardsScreen {
		get { return Instance.pvpRewardsScreen; }
	}
	public static EventRewardsScreen EventRewardsScreen {
		get { return Instance.eventRewardsScreen; }
	}
	public static EventLeaderboardScreen EventLeaderboardsScreen {
		get { return Instance.eventLeaderboardsScreen; }
	}
	public static ColiseumScreen ColiseumScreen {
		get { return Instance.coliseumScreen; }
	}
	public static MailboxScreen MailboxScreen {
		get { return Instance.mailboxScreen; }
	}
	public static IMConversationsScreen IMConversationsScreen {
		get { return Instance.imConversationsScreen; }
	}
	public static IMMessagesScreen IMMessagesScreen {
		get { return Instance.imMessagesScreen; }
	}
	public static LoadingOverlay LoadingOverlay {
		get { return Instance.loadingOverlay; }
	}
	public static AudioPlayer AudioPlayer {
		get { return Instance.GetComponent<AudioPlayer>(); }
	}
	public static TeamEditorScreen TeamEditorScreen {
		get { return Instance.teamEditor; }
	}
	public static Credits Credits {
		get { return Instance.credits; }
	}
	public static Tutorial Tutorial {
		get { return Instance.tutorial; }
	}
	/// <summary>
	/// True only while the debugRolls object is active. Start turns it off and only the editor F2
	/// key turns it back on.
	/// </summary>
	public static bool DebugRolls {
		get { return Instance.debugRolls.activeSelf;}
	}
	public static void PlayFX(AudioPlayer.FX fx) {
		AudioPlayer.PlayFX(fx);
	}
	#region Monobehaviour messages
	[Header("Sprite libraries")]
	// Sprite libraries
	public GameObject spriteLibraries;

	[Header("Top-level GUI")]
	// Background
	public Canvas background;
	public Canvas background2;
	public Canvas foreground;
	public Canvas battleCanvas;
	// Popups
	public Popup popup;
	// Top bar
	public TopBar topBar;
	// Bottom bar
	public GameObject bottomBar;
	/// <summary>
	/// Refilled by ShowHintsForScreen from the hints table whenever ShowScreen runs for a screen
	/// that has an entry there.
	/// </summary>
	public AutoScroller hintsScroller;
	// Top-right buttons
	public Button giftsButton;
	public Button mailboxButton;
	// Alert Icons
	public Image zomonsAlert;
	/// <summary>
	/// This icon and the other alert images are recomputed every frame in Update from Player flags,
	/// so any SetActive made elsewhere only lasts until the next frame.
	/// </summary>
	public Image questAlert;
	public Image pvpAlert;
	public Image gachaAlert;
	public Image friendsAlert;
	public Image dailyRewardsAlertIcon;
	public Image mailboxAlert;
	public Image imAlert;
	public Image dailyMissionsAlert;
	public Image specialsButtonAlert;

	[Header("Map")]
	public GameObject mapRoot;
	/// <summary>
	/// Holds the "Normal Dungeons Toggle" and "Special Dungeons Toggle" children that MapModeChange
	/// and the QUESTS case of ShowScreen find by name and switch.
	/// </summary>
	public GameObject mapOverlay;
	/// <summary>
	/// Map shown when mapModeSpecials is true; mapRoot is the one shown otherwise, and
	/// HideCurrentScreen hides whichever of the two is in use.
	/// </summary>
	public GameObject backgroundMapRoot;

	[Header("Debug GUI")]
	public Text debugTitle;
	public GameObject debugHelp;
	public GameObject debugRolls;
	/// <summary>
	/// DebugChangeUser reads this field as either a numeric user id or a 36-character access token,
	/// and ShowGODModeDialog fills it with the current token.
	/// </summary>
	public InputField debugUser;

	[Header("2D Screens")]
	// 2D Screens
	public GameObject zomonsMenuOverlay;
	public TeamEditorScreen teamEditor;
	public InventoryScreen inventoryScreen;
	public RuneInventoryScreen runeInventoryScreen;
	public DiceInventoryScreen diceInventoryScreen;
	public ItemInventoryScreen itemInventoryScreen;
	public CharmScreen charmScreen;
	public EnhanceScreen enhanceScreen;
	public EvolveScreen evolveScreen;
	public EngraveScreen engraveScreen;
	public UserListScreen userListScreen;
	public SpecializedShopScreen specializedShopScreen;
	public ShopScreen shopScreen;
	public GiftsScreen giftsScreen;
	public HelpTopicsScreen helpTopicsScreen;
	public HelpContentsScreen helpContentsScreen;
	public PVPScreen pvpScreen;
	public PVPLeaderboardsScreen pvpLeaderboardsScreen;
	public PVPRewardsScreen pvpRewardsScreen;
	public EventLeaderboardScreen eventLeaderboardsScreen;
	public EventRewardsScreen eventRewardsScreen;
	public ColiseumScreen coliseumScreen;
	public MailboxScreen mailboxScreen;
	public IMConversationsScreen imConversationsScreen;
	public IMMessagesScreen imMessagesScreen;
	public GameObject dungeonOverlay;
	public GameObject battleOverlay;
	public GameObject gachaOverlay;
	public LoadingOverlay loadingOverlay;
	public Credits credits;
	public SelectStartupTeam selectStartupTeam;
	public Tutorial tutorial;
	/// <summary>
	/// Passed to each FigureViewer right after it is instantiated from the asset bundle, because
	/// the prefab cannot hold references to this scene's canvases.
	/// </summary>
	public RectTransform figureViewerOverlay;
	public RectTransform figureViewerOverlayHidden;

	/// <summary>
	/// Instantiated on demand by LoadTeamViewScreen when ZOMONS opens and destroyed in
	/// HideCurrentScreen after the ZOMONS overlay finishes hiding, so it is null whenever another
	/// screen is showing.
	/// </summary>
	private TeamViewScreen teamViewScreen;
	/// <summary>
	/// Created by LoadFigureViewer and destroyed when FIGURE_VIEWER is left, so callers such as the
	/// drag forwarders below need it to be loaded.
	/// </summary>
	private FigureViewer figureViewer;

	[Header("3D Screens")]
	// 3D Screens
	public DungeonBoard dungeonBoard;
	public BattleScene battleScene;
	public GachaScreen gachaScreen;
	/// <summary>
	/// The three altar roots are instantiated from the "scenes" bundle on each ENHANCE, EVOLVE or
	/// ENGRAVE visit and destroyed again in HideCurrentScreen. They are null between visits, and
	/// the matching screen's scene references are cleared together with them.
	/// </summary>
	private Transform engraveAltar;
	private Transform evolveAltar;
	private Transform enhanceAltar;

	// Read internally by the GUI
	[HideInInspector] public bool GuestUser;

	void Start() {
		// Assigned first because the static accessors used further down, and every other class
		// reaching this controller, go through Instance.
		Instance = this;

		// In the editor the specials-map hack is forced on, which lets MapModeChange switch guest
		// users to the special dungeons map without the Facebook prompt.
		if (Application.isEditor) {
			GODModeSpecialsMapHack.isOn = true;
		}

		// Game Manager
		gameManager = GameManager.instance;
		// The configuration is copied from GameManager's singleton, so GameManager.instance must
		// already exist when this Start runs.
		configuration = gameManager.configuration;

		// We need to register the sprite libraries before anything else really...
		foreach (SpriteLibrary spriteLibrary in spriteLibraries.GetComponents<SpriteLibrary>()) {
			spriteLibrary.Register();
		}

		// Both background canvases start inactive; HideCurrentScreen and ShowScreen bring them
		// back through their AutoHide components according to the screen type.
		background.gameObject.SetActive(false);
		background2.gameObject.SetActive(false);

		// The foreground 2D canvas goes straight in front of the 3D camera
		foreground.gameObject.SetActive(true);
		foreground.GetComponent<Canvas> ().sortingOrder = 1;
		
		// The battle
		battleCanvas.gameObject.SetActive(true);
		// Every screen and overlay starts inactive and becomes visible only through the AutoHide
		// or LightsFader calls made by ShowScreen, so nothing shows until the first ShowScreen
		// after sign-in.
		popup.gameObject.SetActive(false);
		mapRoot.gameObject.SetActive (false);
		backgroundMapRoot.gameObject.SetActive (false);
		mapOverlay.SetActive (false);
		zomonsMenuOverlay.SetActive(false);
		
		inventoryScreen.gameObject.SetActive (false);
		runeInventoryScreen.gameObject.SetActive(false);
		diceInventoryScreen.gameObject.SetActive(false);
		itemInventoryScreen.gameObject.SetActive(false);
		charmScreen.gameObject.SetActive(false);
		enhanceScreen.gameObject.SetActive(false);
		evolveScreen.gameObject.SetActive(false);
		teamEditor.gameObject.SetActive (false);
		bottomBar.SetActive (false);
		topBar.gameObject.SetActive (false);
		debugHelp.SetActive(false);

		dungeonBoard.gameObject.SetActive (false);
		dungeonOverlay.gameObject.SetActive (false);
		userListScreen.gameObject.SetActive (false);
		specializedShopScreen.gameObject.SetActive (false);
		shopScreen.gameObject.SetActive (false);
		giftsScreen.gameObject.SetActive (false);
		helpTopicsScreen.gameObject.SetActive (false);
		helpContentsScreen.gameObject.SetActive (false);

		battleScene.gameObject.SetActive (false);
		battleOverlay.gameObject.SetActive (false);
		gachaScreen.gameObject.SetActive (false);
		gachaOverlay.gameObject.SetActive (false);
		pvpScreen.gameObject.SetActive (false);
		pvpLeaderboardsScreen.gameObject.SetActive (false);
		eventLeaderboardsScreen.gameObject.SetActive (false);
		pvpRewardsScreen.gameObject.SetActive (false);
		eventRewardsScreen.gameObject.SetActive (false);
		coliseumScreen.gameObject.SetActive (false);
		mailboxScreen.gameObject.SetActive (false);
		imConversationsScreen.gameObject.SetActive (false);
		imMessagesScreen.gameObject.SetActive (false);

		// The loading overlay is left active because Connect runs below; the sign-in paths lock
		// and unlock it around their network calls.
		loadingOverlay.gameObject.SetActive (true);

		giftsButton.gameObject.SetActive(false);
		mailboxButton.gameObject.SetActive(false);
		dailyRewardsAlertIcon.gameObject.SetActive (false);
		credits.gameObject.SetActive (false);
		tutorial.gameObject.SetActive (false);
		selectStartupTeam.gameObject.SetActive (false);

		debugRolls.gameObject.SetActive(false);

		// Starting from NONE makes the first HideCurrentScreen take the NONE branch, which runs
		// its completion callback at once because there is nothing to animate out.
		currentScreen = Screen.NONE;

		// The hold gesture opens the same debug panel as F1; ShowGODModeDialog itself does nothing
		// outside the editor.
		if (GODModeHoldButton != null) {
			GODModeHoldButton.onHold += () => {
				ShowGODModeDialog();
			};
	    }

		// The stored flag is 1 or 0 as written by GODModeSkillBarHackChanged, and a missing key
		// reads as 0, which leaves the toggle off.
		GODModeSkillBarHack.isOn = PlayerPrefs.GetInt("skill_bar_hack") != 0;
		// Cached tables are replayed before Connect so GameVar, GameStrings and the content lists
		// are filled from the previous session before any server reply. Update and
		// UpdateLocalNotifications read GameVar.Instance once the game is running.
		LoadStaticTables ();

		Connect();
	}

	/// <summary>
	/// Set in Start; all static accessors and the callbacks in other classes use this reference.
	/// </summary>
	public static Zomon Instance;

	[HideInInspector]
	public Configuration configuration;

	/*
	 * Game status
	 */
	GameManager gameManager;
	/// <summary>
	/// Set to true only at the end of StartGame's success callback and cleared by StopGame. It
	/// gates energy regeneration in Update, the refreshes triggered by table updates, and whether
	/// FacebookLoggedIn links the account or signs in with it.
	/// </summary>
	bool gameStarted = false;
	/// <summary>
	/// Set only by the editor F5 key. Once true, Connect returns immediately and ConnectionError
	/// and ReachedMaxConnectionRetries only reset the overlay, so the game keeps running without a
	/// server session.
	/// </summary>
	bool ignoreConnectionErrors = false;
	/// <summary>
	/// Static and never reset, so the push registration block in Update runs once per process, on
	/// the first frame with a connected client, even across later logouts.
	/// </summary>
	static bool tokenSent = false;
	bool processedPreviousBundleVersion = false;
	/// <summary>
	/// Holds the BundleVersion stored by the previous session. It is captured once, before Update
	/// overwrites the stored value with the current one.
	/// </summary>
	string previousBundleVersion;

	#endregion
	#region Update

	void Update() {
		// Deferred login requested by ConnectUsingFacebook; the flag is cleared before FB.Login so
		// the call is made once even if FB.IsInitialized stays true on later frames.
		if (performFacebookLogin) {
			if (FB.IsInitialized) {
				performFacebookLogin = false;
				if (!FB.IsLoggedIn) {
					FB.Login(FacebookScope, FacebookLoginResults);
				}
			}
		}

		// Editor keys: F9 wipes all settings, F10 fakes a connection error, F2 opens the battle
		// screen with debug rolls, F5 starts the game while ignoring connection errors, and F1
		// toggles the debug panel.
		if (Application.isEditor) {
			// F9 Wipes all connection information, going back to the beginning
			if (Input.GetKeyDown (KeyCode.F9)) {
				// ConnectionError runs before DeleteAll, so the "ask" value written next survives.
				// The error dialog's retry button then calls Connect, which finds "ask" and offers
				// the Facebook or guest choice.
				ConnectionError ("All settings have been deleted, restarting connection");
				PlayerPrefs.DeleteAll ();
				PlayerPrefs.SetString ("connection", "ask");
			}
			if (Input.GetKeyDown (KeyCode.F10)) {
				ConnectionError("Simulating a connection error");
			}
			if (Input.GetKeyDown(KeyCode.F2)) {
				// The debug rolls object is turned on before the screen change, so DebugRolls
				// already reads true while the battle screen opens.
				debugRolls.gameObject.SetActive(true);
				ShowScreen(Screen.BATTLE);
			}
			// F5 Jumps to start of game, ignoring any connection errors
			if (Input.GetKeyDown (KeyCode.F5)) {
				// The flag is raised before StartGame so that any connection failure during the
				// inventory request is swallowed by ConnectionError.
				ignoreConnectionErrors = true;
				StartGame ();
			}
			if (Input.GetKeyDown(KeyCode.F1)) {
				ShowGODModeDialog();
			}
		}

		// Update main menu toggle
		if (pendingScreen != Screen.NONE) {
			// A queued screen is shown after pendingScreenWait further frames. With a wait of 2,
			// the counter drops to 1 and then to 0 on the next two frames, and ShowScreen runs on
			// the third.
			if (pendingScreenWait > 0) {
				pendingScreenWait--;
			} else {
				Screen screen = pendingScreen;
				pendingScreen = Screen.NONE;
				ShowScreen (screen);
			}
		}

		// Bundle version check
		if (!processedPreviousBundleVersion) {

			// Understand if there was an data update since the last login
			previousBundleVersion = PlayerPrefs.GetString ("BundleVersion");
			// Runs once per launch. The stored BundleVersion is read into previousBundleVersion
			// before it is overwritten, so the push check below can compare against the previous
			// session's value.
			TrackedBundleVersionInfo bundleVersionInfo = new TrackedBundleVersion ().current;
			PlayerPrefs.SetString ("BundleVersion", bundleVersionInfo.version);
			
			Debug.Log(string.Format("Current BundleVersion: {0}, previousBundleVersion: {1}", bundleVersionInfo.version, previousBundleVersion));
			processedPreviousBundleVersion = true;
		}
		// Runs on the first frame where the OAuth client reports a connection, which happens after
		// one of the sign-in paths succeeds.
		if (oauth2Client.Connected && !tokenSent) {
			// Calculate if we need to process/update the device token
			bool deviceNeedsRegistration = false;
			string gcmRegistrationId = PlayerPrefs.GetString ("GCMRegistrationId");
			// A missing or empty stored registration id always forces a new registration.
			if (String.IsNullOrEmpty (gcmRegistrationId)) {
				Debug.Log (String.Format ("[Cloud Messaging] Device pending registration"));
				deviceNeedsRegistration = true;
			}
			if(!deviceNeedsRegistration) {
				// Calculate the bundle version of the app (for testing with different android package names)
				TrackedBundleVersionInfo bundleVersionInfo = new TrackedBundleVersion ().current;
				if (bundleVersionInfo != previousBundleVersion) {
					Debug.Log (String.Format ("[Cloud Messaging] Detected change in version, from {0} to {1}", previousBundleVersion, bundleVersionInfo));
					deviceNeedsRegistration = true;
				}
			}
			if (deviceNeedsRegistration) {
				Debug.Log ("[Cloud Messaging] Registering device");
				Prime31.GoogleCloudMessaging.register ("YOUR_GCM_SENDER_ID");
			} else {
				Debug.Log (string.Format ("[Cloud Messaging] Device already registered with id {0}", gcmRegistrationId));
			}
			// Always check for notifications, to clear Android notification area
			Prime31.GoogleCloudMessaging.checkForNotifications ();
			// Set whether or not registration was requested, so neither registration nor the
			// notification check repeats during this process.
			tokenSent = true;
		}

		if (oauth2Client.Connected && gameStarted) {
			// In case the client is of, recalculate local energy by time offset
			float secondsElapsed = (int)(DateTime.Now - lastPlayerEnergyUpdate).TotalSeconds;
			float energyTimeout = 1f / GameVar.Instance.energyPerSecond;
			if (Player.Energy < Player.EnergyMax && secondsElapsed > energyTimeout) {
				int toAdd = (int)(secondsElapsed / energyTimeout);
				Player.Energy += toAdd;
				// Energy is clamped to EnergyMax, but the timestamp still advances by the full
				// number of points computed, including any that were cut off.
				if (Player.Energy > Player.EnergyMax) {
					Player.Energy = Player.EnergyMax;
				}
				lastPlayerEnergyUpdate = lastPlayerEnergyUpdate.AddSeconds(toAdd * energyTimeout);
			}
		}
		
		// Menu alerts
		// Zomons Page
		friendsAlert.gameObject.SetActive (Player.IsFlagActive (Player.Flag.ALERT_FRIEND_REQUESTS) && Zomon.Instance.currentScreen != Screen.USER_LIST);

		// League Page
		pvpAlert.gameObject.SetActive (Player.IsFlagActive (Player.Flag.ALERT_PVP_REWARDS) && Zomon.Instance.currentScreen != Screen.PVP);

		// Gacha Page
		gachaAlert.gameObject.SetActive (!Tutorial.Active && Zomon.Instance.currentScreen != Screen.GACHA && (
			Player.IsFlagActive (Player.Flag.ALERT_GACHA_EVENT)
			|| Player.IsFlagActive (Player.Flag.ALERT_GACHA_SPECIAL)
			|| Player.IsFlagActive (Player.Flag.ALERT_GACHA_PAL)
		));

		// Daily Missions
		dailyMissionsAlert.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive ((Player.Flag.ALERT_DAILY_MISSIONS)));

		// Quests Page
		questAlert.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive(Player.Flag.ALERT_SPECIAL_SHOP) && this.currentScreen != Screen.QUESTS);
		// specialsButtonAlert appears only on QUESTS while the normal map is showing, and
		// questAlert only away from QUESTS, so the special shop flag lights at most one of them at
		// a time.
		specialsButtonAlert.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive(Player.Flag.ALERT_SPECIAL_SHOP) && !mapModeSpecials && this.currentScreen == Screen.QUESTS);

		// Zomons alert
		zomonsAlert.gameObject.SetActive(!Tutorial.Active
		                                 && Zomon.Instance.currentScreen != Screen.ZOMONS 
		                                 && (
											Player.IsFlagActive(Player.Flag.ALERT_DAILY_REWARDS)
											|| Player.IsFlagActive(Player.Flag.ALERT_DAILY_MISSIONS)
		                                 	|| Player.IsFlagActive(Player.Flag.ALERT_GIFTS) 
		                                    || Player.IsFlagActive(Player.Flag.ALERT_MAILBOX)
		                                  	|| (Player.IsFlagActive(Player.Flag.ALERT_IM) && !IsMenuTabOn("Zomon"))
		                                    ));

		// Others Icons
		giftsButton.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive(Player.Flag.ALERT_GIFTS));
		// Unlike the other icons, the mailbox button is not hidden during the tutorial; it follows
		// its flag alone.
		mailboxButton.gameObject.SetActive(Player.IsFlagActive(Player.Flag.FLAG_SHOW_MAILBOX));
		dailyRewardsAlertIcon.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive(Player.Flag.ALERT_DAILY_REWARDS));
		mailboxAlert.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive(Player.Flag.ALERT_MAILBOX));
		imAlert.gameObject.SetActive(!Tutorial.Active && Player.IsFlagActive(Player.Flag.ALERT_IM));
	}

	#endregion
	#region Configuration

	/// <summary>
	/// Static tables are indexed in the order they were first received, the same order persisted in
	/// "static_tables".
	/// </summary>
	public static int GetStaticTableCount() {
		return Instance.staticTables.Count;
	}
	
	public static string GetStaticTableName(int index) {
		return Instance.staticTables [index];
	}

	public static int GetStaticTableVersion(int index) {
		// Versions are stored per table under "<name>_version". A table never received, or one
		// whose cache failed to load, reads as 0 because PlayerPrefs.GetInt defaults to 0.
		return PlayerPrefs.GetInt (Instance.staticTables [index] + "_version");
	}
	
	/// <summary>
	/// A single global version stored under "version", separate from the per-table versions.
	/// </summary>
	public static int GetGlobalTableVersion() {
		return PlayerPrefs.GetInt ("version");
	}
	
	public static void SetGlobalTableVersion(int version) {
		PlayerPrefs.SetInt ("version", version);
	}

	/// <summary>
	/// Names of all tables ever cached, persisted as JSON. LoadStaticTables replaces this list with
	/// the stored one at startup.
	/// </summary>
	List<string> staticTables = new List<string>();

	/// <summary>
	/// Turns raw rows into typed objects according to the table name and stores them in each type's
	/// static holder. Unknown table names are ignored. The method runs both for fresh server tables
	/// and for cached ones at startup, where gameStarted is still false and no follow-up request is
	/// sent.
	/// </summary>
	static void ProcessStaticTable(string tableName, List<string> fields, List<object> rows) {
		switch (tableName) {
		case "dungeons":
			Dungeon.List = Message.BuildObjects<Dungeon>(fields, rows);
			// Only while a game is running does a new dungeon list trigger a GetDungeons refresh
			// whose callback makes both maps rebuild; at startup the list is only stored.
			if (Instance.gameStarted) {
				// It happens when static tables update outside game start, i.e. we are still in splash
				new GetDungeons(false, () => {
					Instance.mapRoot.GetComponent<Map>().DungeonListReceived();
					Instance.backgroundMapRoot.GetComponent<Map>().DungeonListReceived();
				}).Send();
			}
			break;
		case "game_variables":
			// Each row is a variable name and value. The pairs are folded into one dictionary and
			// built into a single GameVar object. A repeated variable name makes Dictionary.Add
			// throw, which stops processing of this table.
			List<GameVar.Variable> vars = Message.BuildObjects<GameVar.Variable>(fields, rows);
			Dictionary<string, object> varData = new Dictionary<string, object>();
			foreach (GameVar.Variable v in vars) {
				varData.Add(v.variable, v.value);
			}
			GameVar.Instance = Message.BuildObject<GameVar>(varData);
			break;
		case "game_strings":
			// Same name-to-value folding as game_variables, producing the single GameStrings
			// instance.
			List<GameStrings.Variable> strings = Message.BuildObjects<GameStrings.Variable>(fields, rows);
			Dictionary<string, object> stringsData = new Dictionary<string, object>();
			foreach (GameStrings.Variable s in strings) {
				stringsData.Add(s.variable, s.value);
			}
			GameStrings.Instance = Message.BuildObject<GameStrings>(stringsData);
			break;
		case "zomons":
			Creature.List = Message.BuildObjects<Creature>(fields, rows);
			// When creature definitions change during play, the inventory is requested again,
			// unless a GetInventory request is already pending; the runes case does the same.
			if (Instance.gameStarted && !GetInventory.Pending) {
				new GetInventory().Send();
			}
			break;
		case "dice":
			Dice.List = Message.BuildObjects<Dice>(fields, rows);
			break;
		case "runes":
			Rune.List = Message.BuildObjects<Rune>(fields, rows);
			if (Instance.gameStarted && !GetInventory.Pending) {
				new GetInventory().Send();
			}
			break;
		case "store_products":
			StoreProduct.List = Message.BuildObjects<StoreProduct>(fields, rows);
			// The product data is recomputed from the new list, and the in-app purchase component
			// is told only if it already exists.
			StoreProduct.updateProductData();
			if (ZomonIAP.Instance != null) {
				ZomonIAP.Instance.StoreProductsListReceived();
			}
			break;
		case "help_texts":
			HelpText.List = Message.BuildObjects<HelpText>(fields, rows);
			break;
		case "goodies":
			Goodie.setData(Message.BuildObjects<Goodie>(fields, rows));
			break;
		case "items":
			Item.List = Message.BuildObjects<Item>(fields, rows);
			break;
		case "pvp_legend_daily":
			// The four league reward tables are stored separately: daily and final prizes for the
			// legend and ladder ranks.
			RankRewards.legendDaily = Message.BuildObjects<RankRewards.Entry>(fields, rows);
			break;
		case "pvp_ladder_daily":
			RankRewards.ladderDaily = Message.BuildObjects<RankRewards.Entry>(fields, rows);
			break;
		case "pvp_legend_final":
			RankRewards.legendFinal = Message.BuildObjects<RankRewards.Entry>(fields, rows);
			break;
		case "pvp_ladder_final":
			RankRewards.ladderFinal = Message.BuildObjects<RankRewards.Entry>(fields, rows);
			break;
		case "event_prizes":
			EventRankRewards.List = Message.BuildObjects<EventRankRewards.Entry>(fields, rows);
			break;
		case "zomons_xp":
			ZomonXp.List = Message.BuildObjects<ZomonXp>(fields, rows);
			break;
		case "vip":
			VIPLevel.List = Message.BuildObjects<VIPLevel>(fields, rows);
			break;
		}
	}
	
	/// <summary>
	/// Caches a table received from the server and applies it. For a table "dice" with version 7,
	/// the fields and rows are serialised to "dice_fields" and "dice_rows", and "dice_version"
	/// becomes 7. The cache is written before processing, so the data is stored even if building
	/// the objects fails.
	/// </summary>
	public static void StaticTableReceived(string tableName, int version, List<string> fields, List<object> rows) {
		Debug.Log ("Table " + tableName + " version " + version + " received: " + String.Join (",", fields.ToArray ()));
		PlayerPrefs.SetString (tableName + "_fields", Json.Serialize(fields));
		PlayerPrefs.SetString (tableName + "_rows", Json.Serialize(rows));
		PlayerPrefs.SetInt (tableName + "_version", version);

		// A name is appended only the first time it is seen, and the name list is re-serialised
		// only then, so repeated updates of one table leave the list unchanged.
		if (!Instance.staticTables.Contains (tableName)) {
			Instance.staticTables.Add (tableName);
			PlayerPrefs.SetString("static_tables", Json.Serialize(Instance.staticTables));
		}

		ProcessStaticTable (tableName, fields, rows);
	}

	/// <summary>
	/// Rebuilds every cached table at startup. When nothing has been cached yet, the stored list
	/// does not deserialise to a List and no table is loaded.
	/// </summary>
	void LoadStaticTables() {
		List<object> names = Json.Deserialize(PlayerPrefs.GetString("static_tables")) as List<object>;
		if (names != null) {
			staticTables = names.ConvertAll(delegate(object i) { return i.ToString(); });
			foreach (string name in staticTables) {
				List<object> fieldObjects = Json.Deserialize(PlayerPrefs.GetString(name + "_fields")) as List<object>;
				List<object> rows = Json.Deserialize(PlayerPrefs.GetString(name + "_rows")) as List<object>;
				// A table whose fields or rows cannot be read back loses its stored version, which
				// then reads as 0; its name stays in staticTables.
				if (fieldObjects == null || rows == null) {
					Debug.LogError ("Static table " + name + " can't be recovered from PlayerPrefs");
					PlayerPrefs.DeleteKey (name + "_version");
				} else {
					List<string> fields = fieldObjects.ConvertAll (delegate(object i) {
						return i.ToString ();
					});
					// Cached tables go through the same processing as fresh ones; gameStarted is
					// still false here, so no dungeon or inventory request is sent.
					ProcessStaticTable (name, fields, rows);
				}
			}
		}
	}


	#endregion
	#region Connection

	/// <summary>
	/// FB.Init callback for the explicit Facebook sign-in. It fails with an error dialog if the SDK
	/// did not initialise, signs in directly with an existing session, or asks for a Facebook login
	/// whose result goes to FacebookLoginResults.
	/// </summary>
	void FacebookInitialized_Login() {
		Debug.Log ("[FB] Initialized: " + FB.IsInitialized + ", LoggedIn: " + FB.IsLoggedIn);
		if (!FB.IsInitialized) {
			ConnectionError ("Facebook is not available at this moment, please try again later");
		} else if(FB.IsLoggedIn) {
			FacebookLoggedIn();
		} else {
			FB.Login(FacebookScope, FacebookLoginResults);
		}
	}

	/// <summary>
	/// FB.Init callback used after a guest has connected. It only links the guest account when a
	/// Facebook session already exists and never prompts for a login.
	/// </summary>
	void FacebookInitialized_CheckGuestLogin() {
		Debug.Log ("[FB] Initialized after a guest login: " + FB.IsInitialized + ", LoggedIn: " + FB.IsLoggedIn);
		if (FB.IsInitialized && FB.IsLoggedIn) {
			new LinkFacebookAccount(FB.AccessToken).Send();
		}
	}
	/// <summary>
	/// FB.Init callback for the "new-user" state. An existing Facebook session signs in through it;
	/// otherwise the player is sent to pick a startup team, which leads to a guest account.
	/// </summary>
	void FacebookInitialized_NewUser() {
		Debug.Log ("[FB] Initialized after a new user created: " + FB.IsInitialized + ", LoggedIn: " + FB.IsLoggedIn);
		if (FB.IsInitialized && FB.IsLoggedIn) {
			FacebookLoggedIn();
		} else {
			ShowScreen (Screen.SELECT_STARTUP_TEAM);
		}
	}
	/// <summary>
	/// FB.Init callback for a first launch or after logout. It signs in with an existing session,
	/// otherwise it shows the Facebook-or-guest choice.
	/// </summary>
	void FacebookInitialized_Ask() {
		Debug.Log ("[FB] Initialized after an 'ask' dialog: " + FB.IsInitialized + ", LoggedIn: " + FB.IsLoggedIn);
		if (FB.IsInitialized && FB.IsLoggedIn) {
			FacebookLoggedIn();
		} else {
			popup.ShowFacebookOrGuestDialog(false);
		}
	}

	/// <summary>
	/// Requests the player's Facebook friends and uploads their ids with SyncFacebookFriends. It is
	/// called only after a successful Facebook sign-in. A request error, a non-JSON reply or a
	/// reply without "data" is only logged, and an empty list sends nothing.
	/// </summary>
	void GetFacebookFriends() {
		FB.API ("/me/friends?fields=id,name,email,picture", HttpMethod.GET, delegate(FBResult r) {
			if(r.Error != null) {
				Debug.Log ("[FB] Facebook friend lists call failed with error " + r.Error);
				return;
			}

			var dict = Json.Deserialize(r.Text) as Dictionary<string, object>;
			if(dict == null) {
				Debug.LogError("[FB] Malformed friends list received from Facebook (not a JSON)\n" + r.Text);
			} else {
				// Upload the friends list to the game.
				// In order to sync with friends after the app is connected back the received IDs are persisted into the app
				Dictionary<string, object> summary = null;
				List<object> data = null;
				if(dict.ContainsKey("summary")) {
					summary = dict["summary"] as Dictionary<string, object>;
				}
				if(dict.ContainsKey("data")) {
					data = dict["data"] as List<object>;
				}
				if(data != null) {
					if(data.Count > 0) {
						if(summary != null) {
							// The summary is used only for this log line; the ids sent to the
							// server come from "data".
							Debug.Log ("User has " + summary["total_count"] + " Facebook friends");
						}
						List<string> validIds = new List<string>();
						// Entries without an "id" key are skipped silently, and entries whose id
						// is not a string are logged and left out.
						foreach(Dictionary<string, object> user in data) {
							// The user could be playing the game
							if(!user.ContainsKey("id")) {
								continue;
							}
							string id = user["id"] as string;
							if(id != null) {
								validIds.Add(id);
							} else {
								Debug.Log ("WARNING: Facebook returned user with no ID: " + Json.Serialize(user));
							}
						}
						new SyncFacebookFriends(validIds).Send();
					} else {
						Debug.Log ("User currently has no Facebook friends playing the game");
					}
				} else {
					Debug.LogError("[FB] Malformed friends list received from Facebook (no 'data' key found)\n" + String.Join(", ", Array.ConvertAll(Enumerable.ToArray(dict.Keys), n => n.ToString())) + "\n" + r.Text);
				}
			}
		}, null);
	}

	/// <summary>
	/// Two outcomes. Inside a running game, the Facebook token links the current account.
	/// Otherwise, an OAuth assertion grant is built from the token, its expiry and the client
	/// version, and used to sign in. The expiry is formatted with the pattern shown, where T and Z
	/// are copied as literal characters.
	/// </summary>
	private void FacebookLoggedIn() {
		// Clearing the deferred-login flag keeps Update from calling FB.Login after a session
		// already exists.
		performFacebookLogin = false;
		if (gameStarted) {
			new LinkFacebookAccount(FB.AccessToken).Send();
		} else {
			Dictionary<string, object> assertion = new Dictionary<string, object>();
			assertion ["fb_access_token"] = FB.AccessToken;
			assertion ["expiration_date"] = FB.AccessTokenExpiresAt.ToString ("yyyy-MM-ddTHH:mm:ssZ");
			AddClientVersionToAssertion (assertion);
			oauth2Client.AssertionTypeURI = "urn:fbaccesstoken";
			oauth2Client.AssertionData = assertion;
			oauth2Client.Flow = OAuth2Client.FlowType.AssertionGrant;
			oauth2Client.Login (delegate(OAuth2Client sender) {
				if (sender.Connected) {
					// Friends are fetched only on a successful sign-in, and Connected then
					// requests the tables that lead to StartGame.
					GetFacebookFriends ();
					Connected ();
				} else {
					// Whatever happens, this is not the screen we go back to
					loadingOverlay.UnlockGUI ();
					// The server answers "invalid_assertion" with "Account not found" when no game
					// account matches this Facebook user. The player then picks a startup team
					// instead of seeing an error; any other failure goes to ConnectionError.
					if (sender.Error.Equals ("invalid_assertion") && sender.ErrorDescription.Equals ("Account not found")) {
						// Instead, the user will be forced to choose a startup team
						ShowScreen (Screen.SELECT_STARTUP_TEAM);
						popup.Hide ();
					} else {
						ConnectionError (sender.ErrorDescription);
					}
				}
			});
		}
	}
	
	/// <summary>
	/// Handles the FB.Login result. On failure before the game has started, everything is reset to
	/// the "ask" state and Connect runs again, which shows the Facebook-or-guest choice. On failure
	/// inside a running game, such as a link attempt, only the overlay is unlocked.
	/// </summary>
	void FacebookLoginResults(FBResult result) {
		if (!FB.IsLoggedIn) {
			loadingOverlay.UnlockGUI ();
			Debug.LogWarning ("[FB] Facebook login failed: " + result.Error + "\n" + result.Text);
			if (!gameStarted) {
				LoadingOverlay.ResetGUI();
				StopGame();
				oauth2Client.Disconnect();
				PlayerPrefs.SetString ("connection", "ask");
				Connect ();
			}
		}
		else {
			// We got the permissions that we wanted -- tummy rub and toooo excited
			FB.API ("/me/permissions", HttpMethod.GET, delegate(FBResult response) {
				Debug.Log ("[FB] Facebook is logged in. Permissions: " + response.Text);
			});
			
			FacebookLoggedIn();
		}
	}

	/// <summary>
	/// Picks the sign-in path from the stored "connection" value: "guest" reuses the stored token,
	/// "facebook" signs in through Facebook, "new-user" waits for Facebook or team selection, and
	/// any other value, including "ask" or no value, offers the choice dialog.
	/// </summary>
	public void Connect() {
		// A running game is stopped first, so a reconnect always starts from a cleared screen
		// state.
		if (gameStarted) {
			Debug.LogError("Attempt to connect when a game is already started");
			StopGame();
		}
		if (ignoreConnectionErrors) {
			return;
		}
		// The 2D background is shown behind the sign-in popups while no game screen is active.
		background.GetComponent<AutoHide> ().Show ();
		// https://developers.facebook.com/docs/unity/reference/current/FB.Init

		string lastConnection = PlayerPrefs.GetString("connection");
		Debug.Log ("Last connection: " + lastConnection);

		if (lastConnection == "guest") {
			loadingOverlay.LockGUI (null, true);
			try {
				GuestUser = true;
				string accessToken = PlayerPrefs.GetString ("access_token");
				string expirationString = PlayerPrefs.GetString ("token_expires");
				DateTime expiration;
				if (!DateTime.TryParse (expirationString, out expiration)) {
					expiration = DateTime.Now.AddDays (1);
				}
				// The stored token and expiry are handed to Reopen, and the session is then put to
				// use by the GetTables request that Connected sends.
				oauth2Client.Reopen (accessToken, expiration);
				Debug.Log ("Reusing stored access token");
				Connected();
			} catch (Exception ex) {
				Debug.Log ("WARNING: Unhandled exception " + ex.ToString());
				ConnectionError("There was a problem connecting to the game server");
				loadingOverlay.UnlockGUI();
			}
		} else if (lastConnection == "facebook") {
			ConnectUsingFacebook();
		} else if (lastConnection == "new-user") {
			// FB.Init is requested at most once per process; its callback decides between a
			// Facebook sign-in and team selection. On later calls the session state is checked
			// directly.
			if (!FacebookIsInitialized) {
				FacebookIsInitialized = true;
				FB.Init(FacebookInitialized_NewUser);
			} else if (FB.IsLoggedIn) {
				FacebookLoggedIn();
			} else {
				ShowScreen(Screen.SELECT_STARTUP_TEAM);
			}
		} else {
			if (!FacebookIsInitialized) {
				FacebookIsInitialized = true;
				FB.Init(FacebookInitialized_Ask);
			} else if (FB.IsLoggedIn) {
				FacebookLoggedIn();
			} else {
				popup.ShowFacebookOrGuestDialog(true);
			}
		}
	}

	/// <summary>
	/// Requests the static tables once the OAuth client is connected. Failures whose text starts
	/// with "50" or "40", such as "404 Not Found", return false from the handler; any other
	/// failure, such as a timeout message, shows the connection error dialog and returns true.
	/// </summary>
	private void Connected() {
		// When connected, fetch static tables if their versions mismatch
		GetTables message = new GetTables ();
		message.MessageFailed += delegate(string error) {
			if(!error.StartsWith("50") && !error.StartsWith("40")) {
				ConnectionError(error);
				return true;
			}
			return false;
		};
		// Runs after the tables arrive. It saves how the player signed in, so the next Connect
		// skips the choice, and then starts the game.
		message.MessageSent += delegate {
			// Remember sign in type for faster connection next time (don't ask which one)
			PlayerPrefs.SetString ("connection", GuestUser ? "guest" : "facebook");
			// Link anonymous account to Facebook account
			if (GuestUser) {
				// Guests get a link attempt with any existing Facebook session: FB.Init is started
				// once with the guest-link callback, or a link is sent if a session already
				// exists.
				if (!FacebookIsInitialized) {
					Debug.Log("[FB] Initializing Facebook");
					FacebookIsInitialized = true;
					FB.Init(FacebookInitialized_CheckGuestLogin);
				} else if(FB.IsLoggedIn) {
					new LinkFacebookAccount(FB.AccessToken).Send();
				} else {
					// These two keys are what the "guest" branch of Connect reads back on the next
					// launch.
					PlayerPrefs.SetString ("access_token", oauth2Client.AccessToken);
					PlayerPrefs.SetString ("token_expires", oauth2Client.AccessTokenExpires.ToString());
				}
			}
			
			// StartGame runs on every successful table fetch, regardless of which linking branch
			// ran above.
			StartGame ();
		};
		message.Send ();
	}

	/// <summary>
	/// Serves both the first sign-in and linking from inside a running game. The sound, GuestUser
	/// reset and overlay lock apply only before a game has started, and FacebookLoggedIn later
	/// decides between sign-in and linking.
	/// </summary>
	public void ConnectUsingFacebook() {
		Debug.Log("[FB] Connecting using Facebook");
		if (!gameStarted) {
			AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
			GuestUser = false;
			loadingOverlay.LockGUI (null, true);
		}
		if (!FacebookIsInitialized) {
			Debug.Log("[FB] Initializing Facebook");
			FacebookIsInitialized = true;
			FB.Init (FacebookInitialized_Login);
		} else if (FB.IsLoggedIn) {
			FacebookLoggedIn();
		} else {
			// The SDK init has already been requested, so the login is left to Update, which waits
			// for FB.IsInitialized.
			performFacebookLogin = true;
		}
	}

	/// <summary>
	/// Creates a guest account through an OAuth assertion grant. The "type" field is the first
	/// character of the startup team type chosen on the selection screen, so a type whose name
	/// starts with W is sent as "W". On success the usual Connected path follows.
	/// </summary>
	public void CreateNewUser() {
		AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		GuestUser = true;
		// Hiding the selection screen first lets the connection flow start from a screen-less
		// state.
		ShowScreen (Screen.NONE);
		loadingOverlay.LockGUI (null, true);
		Dictionary<string, object> assertion = new Dictionary<string, object>();
		assertion ["type"] = selectStartupTeam.selectedType.ToString().Substring(0, 1);
		AddClientVersionToAssertion (assertion);
		oauth2Client.AssertionTypeURI = "urn:localuser";
		oauth2Client.AssertionData = assertion;
		oauth2Client.Flow = OAuth2Client.FlowType.AssertionGrant;
		oauth2Client.Login (delegate(OAuth2Client sender) {
			if (sender.Connected) {
				Connected();
			} else {
				ConnectionError (sender.ErrorDescription);
			}
		});
	}

	/// <summary>
	/// Only opens startup team selection. The guest account itself is created later by
	/// CreateNewUser, which reads the team chosen there.
	/// </summary>
	public void ConnectAsGuest() {
		AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		Popup.Hide ();
		if (!gameStarted) {
			ShowScreen (Screen.SELECT_STARTUP_TEAM);
		}
	}

	/// <summary>
	/// Called once a message has exhausted its retries. It offers to resend that message unless
	/// connection errors are being ignored.
	/// </summary>
	public void ReachedMaxConnectionRetries(Message pendingMessage) {
		LoadingOverlay.ResetGUI();
		if (ignoreConnectionErrors) {
			return;
		}
		popup.ShowRetrySendMessageDialog (pendingMessage);
	}

	/// <summary>
	/// Stops the game and shows a connection error with a retry button that calls Connect. Known
	/// prefixes are replaced by friendly text: "401..." becomes the invalid-account message and
	/// also resets the stored connection to "ask", so the retry offers the sign-in choice again.
	/// </summary>
	public void ConnectionError(string errorDescription) {
		LoadingOverlay.ResetGUI();
		Debug.LogWarning("Connection error reported: " + errorDescription);
		if (ignoreConnectionErrors) {
			return;
		}
		if (gameStarted && errorDescription != null && errorDescription.StartsWith("404")) {
			Debug.LogError ("404 Error with game started ignored (message not supported?)");
			return;
		}
		StopGame();
		background.GetComponent<AutoHide> ().Show ();
		if (errorDescription != null) {
			if (errorDescription.StartsWith("401")) {
				errorDescription = "Your user account is not valid or no longer exists";
				PlayerPrefs.SetString ("connection", "ask");
			} else if (errorDescription.StartsWith("404")) {
				errorDescription = "There was an issue connecting to the game server.";
			} else if (errorDescription.StartsWith("500")) {
				errorDescription = "Sorry, there was an internal error with your request.";
			} else if (errorDescription.StartsWith("client_not_supported")) {
				errorDescription = "A newer Zomon app version is available. Please, update it.";
			}
		}
		// Null or empty descriptions become "Internal Error". Only the first character is
		// upper-cased, so "timeout" is shown as "Timeout".
		if (String.IsNullOrEmpty(errorDescription)) {
			errorDescription = "Internal Error";
		}
		popup.ShowErrorDialog ("Connection Error", Char.ToUpper(errorDescription [0]) + errorDescription.Substring (1), Connect);
		// The client is disconnected after the dialog is queued, so the retry always starts from a
		// disconnected client.
		oauth2Client.Disconnect ();
	}

	public void AbortConnection() {
		ConnectionError ("Aborted by the user");
	}

	/// <summary>
	/// Signs out of Facebook and the game. The stored BundleVersion is kept across DeleteAll, and
	/// "connection" is set to "ask" so the next Connect offers the choice. Save flushes the
	/// preferences at once, push notifications are unregistered, and the choice dialog is shown
	/// directly.
	/// </summary>
	public void Logout() {
		if (FB.IsInitialized && FB.IsLoggedIn) {
			FB.Logout ();
		}
		StopGame ();
		background.GetComponent<AutoHide> ().Show ();
		string bundleVersion = PlayerPrefs.GetString ("BundleVersion");
		PlayerPrefs.DeleteAll ();
		PlayerPrefs.SetString ("connection", "ask");
		PlayerPrefs.SetString ("BundleVersion", bundleVersion);
		PlayerPrefs.Save ();
		oauth2Client.Disconnect ();
		Prime31.GoogleCloudMessaging.unRegister ();
		popup.ShowFacebookOrGuestDialog (true);
	}

	/// <summary>
	/// Every assertion grant carries the client API version; ConnectionError turns a
	/// "client_not_supported" answer into the update prompt.
	/// </summary>
	private void AddClientVersionToAssertion(Dictionary<string, object> assertion) {
		assertion ["client_version"] = Message.ClientAPIVersion;
	}

	/// <summary>
	/// Accepts a push notification only if its "user_id" matches the signed-in player. A missing
	/// key, a value of zero or less, or another player's id returns false. A value such as "42"
	/// goes through Convert.ToInt32, which throws for non-numeric text.
	/// </summary>
	private bool IsRemoteNotificationForCurrentUser(IDictionary<string, object> notification) {
		object tmp;
		if (!notification.TryGetValue ("user_id", out tmp)) {
			Debug.LogError ("[Remote Notifications] Could not find user_id!");
			return false;
		}
		int userId = Convert.ToInt32(tmp);
		if (userId <= 0) {
			Debug.LogError ("[Remote Notifications] Invalid user_id received!");
			return false;
		}
		if (userId != Player.ID) {
			Debug.Log (string.Format("[Remote Notifications] Skipped notification as it was for user {0} instead of current player {1}!", userId, Player.ID));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Only "chat" notifications are handled. They are turned into an IMMessage and handed to
	/// IMConversation. A notification without "type" is ignored silently, and other types are
	/// logged.
	/// </summary>
	public void ProcessRemoteNotification(IDictionary<string, object> notification) {
		if (notification.ContainsKey ("type")) {
			string type = notification["type"].ToString();
			if (type == "chat") {
				
				// The user check runs before any field is read, so a chat meant for another
				// account that signed in on this device is dropped.
				if (!IsRemoteNotificationForCurrentUser (notification)) {
					return;
				}

				IMMessage message = new IMMessage();
				object tmp;
				// Missing chat fields are only logged. The message keeps its default values for
				// them, and the sender name stays "UNDEFINED".
				if (!notification.TryGetValue ("message_id", out tmp)) {
					Debug.LogWarning ("[Remote Notifications] Could not find chat:message_id!");
				} else {
					message.id = Convert.ToInt32(tmp);
				}

				if (notification.TryGetValue ("sender", out tmp)) {
					message.sender = Convert.ToInt32(tmp);
				} else {
					Debug.LogWarning ("[Remote Notifications] Could not find chat:sender!");
				}

				string gcmSenderName = "UNDEFINED";
				if (!notification.TryGetValue ("senderName", out tmp)) {
					Debug.LogWarning ("[Remote Notifications] Could not find chat:senderName!");
				} else {
					gcmSenderName = tmp.ToString();
				}

				if (!notification.TryGetValue ("message", out tmp)) {
					Debug.LogWarning ("[Remote Notifications] Could not find chat:message!");
				} else {
					message.content = tmp.ToString();
				}

				if (!notification.TryGetValue ("sentAt", out tmp)) {
					Debug.LogWarning ("[Remote Notifications] Could not find chat:sentAt!");
				} else {
					// sentAt is read as a whole number of seconds, converted with
					// ToDateTimeFromEpoch and then shifted to local time.
					long seconds = Convert.ToInt64(tmp);
					message.date = seconds.ToDateTimeFromEpoch().ToLocalTime();
				}

				IMConversation.MessageReceivedFromPushNotification (message, gcmSenderName);

			} else {
				Debug.LogWarning (String.Format ("[Remote Notifications] Unknown notifiation type received: {0}", type));
			}
		}
	}

	#endregion
	#region Game start

	/// <summary>
	/// Begins a session after sign-in. It unlocks the overlay, refreshes product data and requests
	/// the inventory. If the request fails, the connection error dialog is shown. On success, the
	/// player continues in the tutorial or on the ZOMONS screen, friends and dungeons are
	/// requested, and gameStarted becomes true.
	/// </summary>
	public void StartGame() {
		LoadingOverlay.UnlockGUI ();
		StoreProduct.updateProductData ();

		topBar.ForceNextUpdate ();
		Message message = new GetInventory();
		message.MessageFailed += delegate(string error) {
			ConnectionError(error);
			return true;
		};
		message.MessageSent += () => {
			bool validPlayer = Tutorial.IsUserValid();
			// When the tutorial reports the account as unusable, the session is dropped and a new
			// guest account is created from the startup team type currently selected.
			if (!validPlayer) {
				Debug.LogWarning("The user is not valid: creating a new one");
				oauth2Client.Disconnect();
				CreateNewUser();
				return;
			}
			popup.Hide(() => {
				if (Player.InTutorial) {
					Tutorial.LaunchFromCheckpoint();
				} else {
					// Each bar's first AutoHide in its hierarchy, inactive ones included, is shown
					// directly, because the bars were hidden by StopGame or never shown.
					topBar.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Show();
					bottomBar.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Show();
					ShowScreen(Screen.ZOMONS);
					// The menu toggles are synced after the screen change so the ZOMONS tab shows
					// as selected.
					UpdateToggleStatus();
				}
			});
			Player.StorePreviousLevelData();
			new GetFriendList().Send();
			new GetDungeons(true, null).Send();
			gameStarted = true;
		};
		message.Send();
	}

	/// <summary>
	/// Ends the session view. HideCurrentScreen must run first, while currentScreen still names the
	/// screen to close; resetting currentScreen before it would make the hide switch take the NONE
	/// branch and leave that screen visible. currentScreen then becomes NONE at once, even though
	/// the hide animation is still running.
	/// </summary>
	public void StopGame(AutoHide.Callback callback=null, Screen nextScreen=Screen.NONE) {
		HideCurrentScreen(callback, nextScreen);
		tutorial.active = false;
		tutorial.gameObject.SetActive (false);
		currentScreen = Screen.NONE;
		topBar.gameObject.GetComponent<AutoHide>().Hide();
		bottomBar.GetComponent<AutoHide>().Hide();
		gameStarted = false;
	}
	#endregion
	#region Screen control

	/// <summary>
	/// Hint lines shown in the bottom scroller for each screen. Screens without an entry keep
	/// whatever hints were shown before.
	/// </summary>
	Dictionary<Screen, string[]> hints = new Dictionary<Screen, string[]> {
		{ Screen.QUESTS, new string[] {
			"This screen shows your progress in game",
			"Tap a dungeon to enter",
			"Entering a dungeon requires energy points",
			"Energy points are recovered over time"
		}},
		{ Screen.ZOMONS, new string[] {
			"Use this screen to edit and improve your team",
			"Enhance your Zomons to improve combat efectiveness!",
			"Tap TEAM to choose your active team components"
		}},
		{ Screen.TEAM_EDITOR, new string[] {
			"Combine the type of Zomons to build the best team",
			"Swap to explore the rest of your teams",
			"Configure different teams for all type of battles",
			"Consider Zomons affinity when building a team"
		}},
		{ Screen.INVENTORY, new string[] {
			"Explore the stats of Zomons by long tapping on them",
			"Check your Zomons level to improve their stats",
			"Evolve your Zomons to save space on inventory"
		}},
		{ Screen.RUNE_INVENTORY, new string[] {
			"Explore the stats of Runes by long tapping on them",
			"Add runes to your Zomons on the Engrave screen"
		}},
		{ Screen.DICE_INVENTORY, new string[] {
			"Discover different type of Dice on the icon",
			"Add Dice to a team on the Team Editor screen",
			"Higher Dice rarity implies more type sides",
		}},
		{ Screen.ITEM_INVENTORY, new string[] {
			"This inventory stores potions and dust",
			"Use objects by tapping on them",
			"Some objects can be used on one type of Zomons",
			"Using potions helps to improve Zomon stats"
		}},
		{ Screen.ENHANCE, new string[] {
			"Enhance your Zomons to improve combat efectiveness!",
			"Enhancing increases the stats of the Zomons",
			"You can enhance by using Gold",
			"Use Jewels to boost the enhancing to the max level",
			"When Zomon reaches max level it must be Evolved",
			"Use Evolution screen once the max level is reached"
		}},
		{ Screen.EVOLVE, new string[] {
			"Evolve your Zomons to unlock more Enhancing levels",
			"Use the same target Zomon to evolve the original",
			"Evolving allows Engraving more runes to a Zomon",
			"After Evolving the Zomon absorbs the rune stats"
		}},
		{ Screen.ENGRAVE, new string[] {
			"Use this screen to Engrave runes on your Zomons",
			"An engraved rune can be replaced, but not removed",
			"Engrave up to 4 runes per Zomon",
			"You can replace an engraved rune taping on it",
			"Evolving allows Zomons to get more runes engraved"
		}},
		{ Screen.CHARM, new string[] {
			"Improve your runes to increase their rarity",
			"Rare runes hold better stats than common ones"
		}},
		{ Screen.USER_LIST, new string[] {
			"Add friends to the list to earn more Pal Coins!",
			"Use this screen to add and accept friends",
			"Borrow your friends Leader when playing Dungeons"
		}},
		{ Screen.SHOP, new string[] {
			"Buy Jewels on the Shop screen",
			"Adquire different type of balls and slots here",
			"Tap Balls to explore all your capture options",
			"Refill your Energy on this screen"
		}},
		{ Screen.GIFTS, new string[] {
			"Claim all your gifts on this screen",
			"League prizes are claimed here"
		}},
		{ Screen.HELP_TOPICS, new string[] {
			"Find the answer to questions in this screen",
			"Tap on any view button for more information"
		}},
		{ Screen.HELP_CONTENTS, new string[] {
			"Find the answer to questions in this screen"
		}},
		{ Screen.GACHA, new string[] {
			"Use Gacha to earn more Zomons and objects",
			"Runes, Dice and Zomons appear on Gachas",
			"Use your Pal Coins here to get rare objects",
			"Discover event Gacha for exclusive Zomons"
		}},
		{ Screen.PVP, new string[] {
			"Play against other players in this screen",
			"Climb the ladder for incredible gifts",
			"Reach Legend for best prizes and Zomons",
			"You have limited free daily plays",
			"Improve your team to climb on the ladder",
			"Fight for daily and monthly prizes",
			"Each season lasts for a month",
			"Exchange League Coins for prizes on League's store"
		}},
		{ Screen.PVP_LEADERBOARDS, new string[] {
			"Climb the ladder for great gifts",
			"Climbing on Legend earns better rewards",
			"Win strong opponents to climb faster"
		}},
		{ Screen.PVP_REWARDS, new string[] {
			"Rewards list provides info on prizes",
			"Higher position provides better rewards",
			"Rewards are sent to your Gifts screen",
			"Reach legend rank for incredible prizes",
			"Improve daily position for better gifts"
		}}
	};


	/// <summary>
	/// Decides how a screen is framed: which background canvas HideCurrentScreen shows, whether the
	/// bars are shown (menu types) or hidden (INGAME and NONE), and whether onShow hides the
	/// background picture (MENU_NO_BACKGROUND).
	/// </summary>
	public enum ScreenType {
		MENU_2D_BACKGROUND,
		MENU_2D_BACKGROUND_2,
		MENU_NO_BACKGROUND,
		MENU_3D_BACKGROUND,
		INGAME,
		NONE
	}
	
	Screen currentScreen = Screen.NONE;
	Screen pendingScreen = Screen.NONE;
	int pendingScreenWait = 0;

	/// <summary>
	/// True from the start of HideCurrentScreen until its completion callback runs. ShowScreen
	/// refuses to navigate while it is set, so a transition cannot begin during another one.
	/// </summary>
	bool leavingCurrentScreen = false;

	public UnityEngine.UI.ToggleGroup mapModeToggle;
	public UnityEngine.UI.ToggleGroup mainMenuToggle;
	/// <summary>
	/// True while the special dungeons map is shown on QUESTS. It decides which map
	/// HideCurrentScreen hides and which map the QUESTS case returns to.
	/// </summary>
	public bool mapModeSpecials = false;
	
	/// <summary>
	/// A history entry: the screen plus any state that INVENTORY or USER_LIST saved when it was
	/// left, handed back to RestoreState when Back returns to it.
	/// </summary>
	private class Location {
		public Screen screen;
		public Dictionary<string, object> data = new Dictionary<string, object>();
	}

	/// <summary>
	/// Filled by ShowScreen with each screen left, cleared whenever a main menu tab is chosen, and
	/// unwound by Back.
	/// </summary>
	Stack<Location> screenHistory = new Stack<Location>();

	public static Screen CurrentScreen {
		get { return Zomon.Instance.currentScreen; }
	}

	public static Screen PreviousScreen {
		get { return Zomon.Instance.previousScreen; }
	}

	/// <summary>
	/// Reads only the first active map toggle; a name starting with "Special" selects the special
	/// map. Guests are stopped with the Facebook-or-guest dialog and both toggles are set back to
	/// normal, unless the specials hack is on.
	/// </summary>
	public void MapModeChange() {
		bool newMode = false;
		foreach (Toggle t in mapModeToggle.ActiveToggles()) {
			if (t.name.StartsWith("Special")) {
				newMode = true;
			}
			break;
		}
		if (mapModeSpecials != newMode) {
			if (newMode && Zomon.Instance.GuestUser && !GODModeSpecialsMapHack.isOn) {
				popup.ShowFacebookOrGuestDialog(false);
				newMode = false;

				// Set back the toggle
				mapOverlay.transform.Find ("Normal Dungeons Toggle").GetComponent<Toggle> ().isOn = true;
				mapOverlay.transform.Find ("Special Dungeons Toggle").GetComponent<Toggle> ().isOn = false;
			} else {
				mapModeSpecials = newMode;
				if (newMode) {
					mapRoot.GetComponentsInChildren<AutoHide>(true)[0].Hide();
					backgroundMapRoot.GetComponentsInChildren<AutoHide>(true)[0].Show();
				} else {
					// When returning to the normal map, the special map's root is deactivated only
					// after the normal map has finished showing, so the switch never shows an
					// empty frame.
					mapRoot.GetComponentsInChildren<AutoHide>(true)[0].Show(()=>{
						Zomon.Instance.backgroundMapRoot.SetActive(false);
					});
				}
			}
		}
	}

	/// <summary>
	/// Matches by name prefix, and the first match wins, so "Zomon" finds a toggle named "Zomons".
	/// Only active toggles are searched; an unknown name logs a warning and returns false.
	/// </summary>
	public bool IsMenuTabOn(string name) {
		Toggle[] tabs = mainMenuToggle.GetComponentsInChildren<Toggle>();
		for (uint i = 0; i < tabs.Count(); i++) {
			Toggle toggle = tabs [i];
			if (toggle.name.StartsWith (name)) {
				return toggle.isOn;
			}
		}
		Debug.LogWarning ("Unknown tab " + name);
		return false;
	}

	/// <summary>
	/// Turns on the first toggle whose name starts with the given text. When showScreen is true,
	/// MenuToggleChange is called directly so the screen follows at once; a name with no matching
	/// toggle does nothing.
	/// </summary>
	public void MenuActivateTab(string name, bool showScreen = true) {
		Toggle[] tabs = mainMenuToggle.GetComponentsInChildren<Toggle>();
		for (uint i = 0; i < tabs.Count(); i++) {
			Toggle toggle = tabs[i];
			if (toggle.name.StartsWith(name)) {
				toggle.isOn = true;
				if (showScreen)
					MenuToggleChange (true);
				break;
			}
		}
	}

	/// <summary>
	/// Raised by UpdateToggleStatus while it sets toggles from code, so the change events it causes
	/// do not start another screen change.
	/// </summary>
	bool updatingToggles = false;

	/// <summary>
	/// Handler for main menu toggle changes. Events for a toggle turning off are ignored, because
	/// the newly selected toggle sends its own event. The last recognised active toggle picks the
	/// screen; choosing the current screen does nothing.
	/// </summary>
	public void MenuToggleChange(bool enable) {
		if (!enable) {
			return;
		}
		if (updatingToggles) {
			return;
		}
		PlayFX(AudioPlayer.FX.MENU);
		Screen newScreen = Screen.NONE;
		foreach (Toggle current in mainMenuToggle.ActiveToggles()) {
			if (current.name.StartsWith("Quest")) {
				newScreen = Screen.QUESTS;
			} else if (current.name.StartsWith("Zomon")) {
				newScreen = Screen.ZOMONS;
			} else if (current.name.StartsWith("Gacha")) {
				newScreen = Screen.GACHA;
			} else if (current.name.StartsWith("League")) {
				newScreen = Screen.PVP;
			} else if (current.name.StartsWith("Friend")) {
				userListScreen.mode = UserListScreen.Mode.FRIENDS_LIST;
				if (!GetFriendList.inProcess) {
					// The friend list is refreshed only if no request is in progress and the last
					// update is more than 10 seconds old; one 4 seconds old is reused.
					if (GetFriendList.lastUpdateTime < DateTime.Now.AddSeconds (-10)) {
						new GetFriendList ().Send ();
					}
				}
				newScreen = Screen.USER_LIST;
			} else if (current.name.StartsWith("Shop")) {
				newScreen = Screen.SHOP;
			} else {
				Debug.LogWarning ("Unknown toggle " + current.name);
			}
		}
		if (newScreen == currentScreen) {
			// Avoid reentrance
			return;
		}
		// Menu tabs are top-level destinations, so history is cleared and Back cannot return past
		// them.
		screenHistory.Clear();
		if (newScreen != Screen.NONE || currentScreen != Screen.NONE) {
			ShowScreen(newScreen);
		}
	}

	/// <summary>
	/// Maps each screen to its framing. Screens not listed, such as ZOMONS, ENHANCE, EVOLVE,
	/// ENGRAVE and SPECIALIZED_SHOP, fall to MENU_3D_BACKGROUND, which gets neither 2D background
	/// but still gets the bars.
	/// </summary>
	ScreenType GetScreenType(Screen screen) {
		switch (screen) {
		case Screen.QUESTS:
			return ScreenType.MENU_2D_BACKGROUND_2;
		case Screen.TEAM_EDITOR:
		case Screen.CHARM:
		case Screen.PVP:
		case Screen.PVP_LEADERBOARDS:
		case Screen.PVP_REWARDS:
		case Screen.EVENT_LEADERBOARDS:
		case Screen.EVENT_REWARDS:
		case Screen.COLISEUM:
			return ScreenType.MENU_2D_BACKGROUND;
		case Screen.INVENTORY:
		case Screen.RUNE_INVENTORY:
		case Screen.DICE_INVENTORY:
		case Screen.ITEM_INVENTORY:
		case Screen.USER_LIST:
		case Screen.SHOP:
		case Screen.GIFTS:
		case Screen.HELP_TOPICS:
		case Screen.HELP_CONTENTS:
		case Screen.GACHA:
		case Screen.MAILBOX:
		case Screen.IM_CONVERSATIONS:
		case Screen.IM_MESSAGES:
			return ScreenType.MENU_NO_BACKGROUND;
		case Screen.DUNGEON:
		case Screen.BATTLE:
		case Screen.FIGURE_VIEWER:
		case Screen.CREDITS:
		case Screen.SELECT_STARTUP_TEAM:
			return ScreenType.INGAME;
		case Screen.NONE:
			return ScreenType.NONE;
		default:
			return ScreenType.MENU_3D_BACKGROUND;
		}
	}

	/// <summary>
	/// Starts the exit animation of currentScreen and runs onClose when it ends. onClose clears
	/// leavingCurrentScreen, shows the background the next screen needs, runs the caller's callback
	/// and then shows the bars for menu screens. Bars are hidden at once when the next screen is
	/// INGAME or NONE.
	/// </summary>
	void HideCurrentScreen(AutoHide.Callback callback=null, Screen nextScreen=Screen.NONE) {
		ScreenType nextScreenType = GetScreenType(nextScreen);
		leavingCurrentScreen = true;
		AutoHide.Callback onClose = () => {
			leavingCurrentScreen = false;
			if (nextScreenType == ScreenType.MENU_2D_BACKGROUND) {
				background.GetComponent<AutoHide>().Show();
			}
			if (nextScreenType == ScreenType.MENU_2D_BACKGROUND_2) {
				background2.GetComponent<AutoHide>().Show();
			}
			if (callback != null) {
				callback();
			}
			if (nextScreenType != ScreenType.INGAME && nextScreenType != ScreenType.NONE) {
				bottomBar.GetComponent<AutoHide>().Show();
				topBar.GetComponent<AutoHide>().Show();
			}
		};
		if (nextScreenType == ScreenType.INGAME || nextScreenType == ScreenType.NONE) {
			bottomBar.GetComponent<AutoHide>().Hide();
			topBar.GetComponent<AutoHide>().Hide();
		}
		// Each case hides its own UI and passes onClose to whichever animation finishes the exit.
		// A screen with no case here never calls onClose, which would leave leavingCurrentScreen
		// set.
		switch (currentScreen) {
			case Screen.QUESTS:
				// The special map fades out through its AutoHide; the normal map is hidden and the
				// special map's root is deactivated directly.
				if (mapModeSpecials) {
					backgroundMapRoot.GetComponentInChildren<AutoHide> ().Hide ();
				} else {
					mapRoot.GetComponentsInChildren<AutoHide> (true) [0].Hide ();
					backgroundMapRoot.SetActive (false);
				}
				mapOverlay.GetComponent<AutoHide> ().Hide (onClose);
				break;
			case Screen.ZOMONS:
				// The 3D team view fades in parallel, while the overlay's hide drives onClose. The
				// view is destroyed only afterwards, so it is rebuilt on the next ZOMONS visit.
				teamViewScreen.GetComponent<LightsFader>().FadeOut();
				zomonsMenuOverlay.GetComponentsInChildren<AutoHide>(true)[0].Hide(() => {
					onClose();
					DestroyTeamViewScreen ();
				});
				break;
			case Screen.TEAM_EDITOR:
				teamEditor.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.INVENTORY:
				inventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.RUNE_INVENTORY:
				runeInventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.DICE_INVENTORY:
				diceInventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.ITEM_INVENTORY:
				itemInventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.USER_LIST:
				userListScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.GACHA:
				// Here the 3D fade-out drives onClose and the overlay hides in parallel, the
				// reverse of ZOMONS; DUNGEON below works the same way.
				gachaScreen.GetComponent<LightsFader>().FadeOut(onClose);
				gachaOverlay.GetComponent<AutoHide>().Hide();
				break;
			case Screen.SPECIALIZED_SHOP:
				specializedShopScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.SHOP:
				shopScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.GIFTS:
				giftsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.HELP_TOPICS:
				helpTopicsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.HELP_CONTENTS:
				helpContentsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide (onClose);
				break;
			case Screen.PVP:
				pvpScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.PVP_LEADERBOARDS:
				Zomon.PVPLeaderboardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.EVENT_LEADERBOARDS:
				Zomon.EventLeaderboardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.PVP_REWARDS:
				Zomon.PVPRewardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.EVENT_REWARDS:
				Zomon.EventRewardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.COLISEUM:
				Zomon.ColiseumScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.CHARM:
				charmScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.ENHANCE:
				enhanceAltar.GetComponent<LightsFader>().FadeOut();
				// After the exit, the altar and every screen field that pointed into it are
				// cleared, so the next ENHANCE visit instantiates a fresh altar; EVOLVE and
				// ENGRAVE do the same with their own fields.
				enhanceScreen.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Hide(() => {
					onClose();
					Destroy(enhanceAltar.gameObject);
					enhanceScreen.altar = null;
					enhanceScreen.fx = null;
					enhanceScreen.fxLight = null;
					enhanceScreen.explosion = null;
					enhanceScreen.scenery = null;
					enhanceAltar = null;
				});
				break;
			case Screen.EVOLVE:
				evolveAltar.GetComponent<LightsFader>().FadeOut();
				evolveScreen.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Hide(() => {
					onClose();
					Destroy(evolveAltar.gameObject);
					evolveScreen.runes.Clear();
					evolveScreen.runeContainer = null;
					evolveScreen.altar = null;
					evolveScreen.fx = null;
					evolveScreen.explosion = null;
					evolveScreen.scenery = null;
					evolveAltar = null;
				});
				break;
			case Screen.ENGRAVE:
				engraveAltar.GetComponent<LightsFader>().FadeOut();
				engraveScreen.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Hide(() => {
					onClose();
					Destroy(engraveAltar.gameObject);
					engraveScreen.runes.Clear();
					engraveScreen.altar = null;
					engraveScreen.scenery = null;
					engraveAltar = null;
				});
				break;
			case Screen.DUNGEON:
				dungeonBoard.GetComponent<LightsFader>().FadeOut(onClose);
				dungeonOverlay.GetComponent<AutoHide>().Hide();
				break;
			case Screen.BATTLE:
				// The battle scene is switched off at once, and only the overlay animates out.
				battleScene.gameObject.SetActive(false);
				battleOverlay.GetComponent<AutoHide>().Hide(onClose);
				break;
			case Screen.FIGURE_VIEWER:
				figureViewer.overlay.GetComponent<AutoHide>().Hide();
				figureViewer.GetComponent<LightsFader>().FadeOut(() => {
					onClose();
					Destroy(figureViewer.gameObject);
					figureViewer = null;
				});
				break;
			case Screen.CREDITS:
				credits.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.SELECT_STARTUP_TEAM:
				selectStartupTeam.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.MAILBOX:
				mailboxScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.IM_CONVERSATIONS:
				imConversationsScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.IM_MESSAGES:
				imMessagesScreen.GetComponentsInChildren<AutoHide>(true)[0].Hide(onClose);
				break;
			case Screen.NONE:
				// With nothing to hide, onClose runs synchronously, so the caller's callback has
				// already run when this method returns.
				onClose();
				break;
		}

		// Hide background if needed
		if (background.gameObject.activeSelf) {
			if(GetScreenType(currentScreen) == ScreenType.MENU_NO_BACKGROUND) {
				// This is only hiding the picture, not the control
				background.transform.GetChild(0).gameObject.SetActive(true);
			} else if (nextScreenType != ScreenType.MENU_2D_BACKGROUND) {
				background.GetComponent<AutoHide>().Hide();
			}
		}
		if (background2.gameObject.activeSelf) {
			if(GetScreenType(currentScreen) == ScreenType.MENU_NO_BACKGROUND) {
				// This is only hiding the picture, not the control
				background2.transform.GetChild(0).gameObject.SetActive(true);
			} else if (nextScreenType != ScreenType.MENU_2D_BACKGROUND_2) {
				background2.GetComponent<AutoHide>().Hide();
			}
		}
	}

	/// <summary>
	/// The scroller is cleared and refilled only for screens in the hints table; other screens keep
	/// the previous screen's hints.
	/// </summary>
	void ShowHintsForScreen(Screen screen) {
		if (hints.ContainsKey (screen)) {
			hintsScroller.ClearHints();
			foreach (string hint in hints[screen]) {
				hintsScroller.AddHint(hint);
			}
		}
	}

	/// <summary>
	/// Destinations closed to the player while the creature inventory is over its limit: anything
	/// that can add creatures or spend resources. Inventory and upgrade screens stay open so space
	/// can be freed.
	/// </summary>
	bool BlockScreenIfInventoryIsFull(Screen screen) {
		switch (screen) {
			case Screen.DUNGEON:
			case Screen.BATTLE:
			case Screen.USER_LIST:
			case Screen.SHOP:
			case Screen.GIFTS:
			case Screen.GACHA:
			case Screen.PVP:
			case Screen.PVP_REWARDS:
			case Screen.EVENT_REWARDS:
			case Screen.QUESTS:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Sets exactly one main menu toggle on, or none, to match currentScreen. Names are compared
	/// exactly, unlike the prefix matching in MenuToggleChange and IsMenuTabOn. USER_LIST selects
	/// "Friends" only in friends-list mode. Inactive toggles are included, and updatingToggles
	/// keeps MenuToggleChange from reacting.
	/// </summary>
	void UpdateToggleStatus() {
		updatingToggles = true;
		string name = String.Empty;
		switch (currentScreen) {
		case Screen.ZOMONS:
			name = "Zomons";
			break;
		case Screen.QUESTS:
			name = "Quest";
			break;
		case Screen.GACHA:
			name = "Gacha";
			break;
		case Screen.PVP:
			name = "League";
			break;
		case Screen.SHOP:
			name = "Shop";
			break;
		case Screen.USER_LIST:
			if(userListScreen.mode == UserListScreen.Mode.FRIENDS_LIST) {
				name = "Friends";
			}
			break;
		default:
			break;
		}
		foreach (Toggle toggle in mainMenuToggle.GetComponentsInChildren<Toggle>(true)) {
			toggle.isOn = toggle.name == name;
		}
		updatingToggles = false;
	}

	/// <summary>
	/// NONE stands for no screen shown; it is never pushed to the history, and GetScreenType maps
	/// it to ScreenType.NONE, which hides the bars.
	/// </summary>
	public enum Screen {
		QUESTS,
		ZOMONS,
		TEAM_EDITOR,
		INVENTORY,
		RUNE_INVENTORY,
		DICE_INVENTORY,
		ITEM_INVENTORY,
		ENHANCE,
		EVOLVE,
		ENGRAVE,
		CHARM,
		DUNGEON,
		BATTLE,
		USER_LIST,
		SPECIALIZED_SHOP,
		SHOP,
		GIFTS, 
		HELP_TOPICS,
		HELP_CONTENTS,
		GACHA,
		PVP,
		PVP_LEADERBOARDS,
		PVP_REWARDS,
		EVENT_LEADERBOARDS,
		EVENT_REWARDS,
		COLISEUM,
		FIGURE_VIEWER,
		CREDITS,
		SELECT_STARTUP_TEAM,
		MAILBOX,
		IM_CONVERSATIONS,
		IM_MESSAGES,

		NONE
	}

	/// <summary>
	/// Before QUESTS, PVP or ZOMONS opens, the local data version is compared with the server's. If
	/// both are known and differ, for example "a" against "b", the game is stopped, a dialog
	/// explains the update, and confirming unloads all bundles and loads the "Loader" scene. The
	/// navigation is dropped.
	/// </summary>
	public void ShowScreen(Screen screen, AutoHide.Callback callback=null) {
		if (screen == Screen.QUESTS || screen == Screen.PVP || screen == Screen.ZOMONS) {
			if (!String.IsNullOrEmpty (Message.DataVersion) && !String.IsNullOrEmpty (Message.DataVersionInServer) && Message.DataVersion != Message.DataVersionInServer) {
				StopGame (() => {
					Popup.ShowErrorDialog ("New data available", "There is a data update available! Let's go to the download screen!", () => {
						GameManager.instance.assetManager.UnloadAllBundles ();
						Application.LoadLevel ("Loader");
					});
				});
				return;
			}
		}
		// A fresh Location carries no saved state, so INVENTORY and USER_LIST restore from an
		// empty dictionary on a normal visit.
		Location location = new Location ();
		location.screen = screen;
		ShowScreen (location, callback);
	}

	/// <summary>
	/// Navigates to a history entry after a series of guards: inventory limit, an ongoing exit
	/// animation, same screen, tutorial veto, expired league and unclaimed league rewards. It then
	/// records the current screen in history and asks HideCurrentScreen to show the new one when
	/// the old one has gone.
	/// </summary>
	void ShowScreen(Location where, AutoHide.Callback callback=null) {

		// Lock player to this Screen if inventory is full
		if (Player.MaxZomons < Player.Inventory.Count && BlockScreenIfInventoryIsFull(where.screen)) {
			Screen desiredLocation = where.screen;
			popup.ShowFullInventoryDialog (delegate() {
				ShowScreen (desiredLocation);
			});
			UpdateToggleStatus();
			return;
		}

		bool canReturnToSpecials = false;
		if (where.screen == Screen.QUESTS || where.screen == Screen.ZOMONS || where.screen == Screen.BATTLE) {
			// These screens restore the system sleep timeout; other screens keep whatever timeout
			// was last set.
			UnityEngine.Screen.sleepTimeout = SleepTimeout.SystemSetting;
		}
		// Wait until any screen leave animation is completed: the screen is queued, and Update shows it
		if (leavingCurrentScreen) {
			// The caller's callback still runs now, so code waiting on it continues.
			pendingScreen = where.screen;
			if (callback != null) {
				callback();
			}
			return;
		}
		// Navigating to the screen already shown only runs the callback and adds no history entry.
		if (currentScreen == where.screen) {
			if (callback != null) {
				callback();
			}
			return;
		}
		// A tutorial veto drops the navigation without running the callback.
		if (Tutorial.Active && !Tutorial.Instance.ScreenTransition(currentScreen, where.screen)) {
			Debug.LogWarning ("Screen transition from " + currentScreen + " to " + where.screen + " disabled by tutorial");
			return;
		}

		// Get back to root if the event has finished
		if (where.screen == Screen.PVP && Player.PVPSeasonExpirationTime < DateTime.Now) {
			// When the league season has ended, the player is sent to ZOMONS instead. The tab is
			// switched without calling MenuToggleChange, and ZOMONS is shown directly unless an
			// exit is already in progress.
			popup.ShowMessageDialog("League under construction", "The current league has just finished! Please return in a few minutes to claim your rewards and start the next one!");
			MenuActivateTab("Zomons", false);
			if (!leavingCurrentScreen) {
				ShowScreen(Screen.ZOMONS);
			}
			return;
		}

		// Do not open pvp till pending rewards are claimed
		if (where.screen == Screen.PVP && Player.IsFlagActive(Player.Flag.ALERT_PVP_REWARDS)) {
			// League screens wait until pending final rewards are claimed: the claim request is
			// sent and this navigation is dropped.
			new GetFinalPVPRewards().Send ();
			return;
		}

		// The screen being left is recorded with any state it saves, so Back can restore the
		// inventory mode or user list position. NONE is never recorded.
		Location previousLocation = new Location ();
		previousLocation.screen = currentScreen;
		previousLocation.data = new Dictionary<string, object>();
		switch(currentScreen) {
		case Screen.INVENTORY:
			inventoryScreen.SaveState(previousLocation.data);
			break;
		case Screen.USER_LIST:
			userListScreen.SaveState(previousLocation.data);
			break;
		default:
			break;
		}
		if (previousLocation.screen != Screen.NONE) {
			screenHistory.Push (previousLocation);
		}

		// Coming back to QUESTS from one of these screens keeps the special map if it was in use;
		// arriving from anywhere else resets the map to normal.
		switch (previousLocation.screen) {
		case Screen.BATTLE:
		case Screen.GIFTS:
		case Screen.HELP_TOPICS:
		case Screen.HELP_CONTENTS:
		case Screen.EVENT_LEADERBOARDS:
		case Screen.EVENT_REWARDS:
		case Screen.COLISEUM:
		case Screen.FIGURE_VIEWER:
		case Screen.TEAM_EDITOR:
		case Screen.ITEM_INVENTORY:
			canReturnToSpecials = true;
			break;
		}

		// Runs when the new screen has finished appearing. It hides only the background picture
		// for screens without a background, keeping the canvas, then runs the caller's callback
		// and tells an active tutorial that the screen is ready for input.
		AutoHide.Callback onShow = () => {
			if (GetScreenType(where.screen) == ScreenType.MENU_NO_BACKGROUND && background.gameObject.activeSelf) {
				// This is only hiding the picture, not the control
				background.transform.GetChild(0).gameObject.SetActive(false);
			}
			if (callback != null) {
				callback ();
			}
			// If tutorial is active, we must be sure not to cause input tap problems
			if (Tutorial.Active) {
				Tutorial.Instance.ScreenAppears();
			}
		};

		// Hints switch as soon as navigation starts, before the old screen has finished hiding.
		ShowHintsForScreen (where.screen);
		// In every case the new screen is built inside the HideCurrentScreen callback and
		// currentScreen is assigned there, so currentScreen still names the old screen while it
		// animates out. Requests and music changes placed after the HideCurrentScreen call start
		// at once.
		switch (where.screen) {
			case Screen.QUESTS:
				HideCurrentScreen(() => {
					mapOverlay.GetComponentsInChildren<AutoHide>(true)[0].Show();
					if(mapModeSpecials && canReturnToSpecials) {
						backgroundMapRoot.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
						mapOverlay.transform.Find ("Special Dungeons Toggle").GetComponent<Toggle> ().isOn = true;
					} else {
						mapModeSpecials = false;
						mapRoot.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
						mapOverlay.transform.Find ("Normal Dungeons Toggle").GetComponent<Toggle> ().isOn = true;
					}
					Debug.Log("Showing quests screen, tutorial " + Tutorial.Active);
					// Every map overlay child is visible outside the tutorial; during the
					// tutorial, ShowSpecialsButton decides for all of them at once.
					for (int i = 0; i < mapOverlay.transform.childCount; i++) {
						mapOverlay.transform.GetChild(i).gameObject.SetActive(
							Tutorial.Active? Tutorial.Instance.ShowSpecialsButton() : true);
					}


					currentScreen = Screen.QUESTS;
					UpdateToggleStatus();
				}, where.screen);
				// Dungeon progress is requested on every QUESTS visit, in parallel with the exit
				// animation.
				new GetDungeons(false, null).Send();
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.ZOMONS:
				HideCurrentScreen(() => {
					// The first ZOMONS visit waits for the team view prefab to load from its
					// bundle; later visits reuse the instance, which HideCurrentScreen destroys
					// again when ZOMONS is left.
					LoadTeamViewScreen((TeamViewScreen teamViewScreen) => {
						teamViewScreen.LoadFigures();
						teamViewScreen.GetComponent<LightsFader>().FadeIn();
						zomonsMenuOverlay.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
						currentScreen = Screen.ZOMONS;
						UpdateToggleStatus();
					});
				}, where.screen);
				new GetEventInfo().Send();
				break;
			case Screen.INVENTORY:
				HideCurrentScreen(() => {
					// where.data is empty on normal navigation and holds the saved state when Back
					// returns here.
					inventoryScreen.RestoreState(where.data);
					inventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.INVENTORY;
				}, where.screen);
				break;
			case Screen.RUNE_INVENTORY:
				HideCurrentScreen(() => {
					runeInventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.RUNE_INVENTORY;
				}, where.screen);
				break;
			case Screen.DICE_INVENTORY:
				HideCurrentScreen(() => {
					diceInventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.DICE_INVENTORY;
				}, where.screen);
				break;
			case Screen.ITEM_INVENTORY:
				HideCurrentScreen(() => {
					itemInventoryScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.ITEM_INVENTORY;
				}, where.screen);
				break;
			case Screen.CHARM:
				HideCurrentScreen(() => {
					charmScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.CHARM;
				}, where.screen);
				break;
			case Screen.USER_LIST:
				HideCurrentScreen(()=> {
					userListScreen.RestoreState(where.data);
					userListScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.USER_LIST;
					// The menu highlight is synced only in friends-list mode; other user list
					// modes leave the toggles as they are.
					if (userListScreen.mode == UserListScreen.Mode.FRIENDS_LIST) {
						UpdateToggleStatus();
					}
				}, where.screen);
				break;
			case Screen.GACHA:
				HideCurrentScreen(()=> {
					gachaScreen.GetComponent<LightsFader>().FadeIn();
					gachaOverlay.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.GACHA;
					UpdateToggleStatus();
				}, where.screen);
				break;
			case Screen.SPECIALIZED_SHOP:
				HideCurrentScreen(()=> {
					specializedShopScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.SPECIALIZED_SHOP;
				}, where.screen);
				break;
			case Screen.SHOP:
				// Player-specific goodies are requested before the hide starts, so the data can
				// arrive while the old screen animates out.
				new GetUserSpecificGoodies().Send();
				HideCurrentScreen(()=> {
					shopScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.SHOP;
				}, where.screen);
				break;
			case Screen.GIFTS:
				HideCurrentScreen(()=> {
					giftsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.GIFTS;
				}, where.screen);
				break;
			case Screen.HELP_TOPICS:
				HideCurrentScreen(()=> {
					helpTopicsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.HELP_TOPICS;
				}, where.screen);
				break;
			case Screen.HELP_CONTENTS:
				HideCurrentScreen(()=> {
					helpContentsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.HELP_CONTENTS;
				}, where.screen);
				break;
			case Screen.PVP:
				HideCurrentScreen(()=> {
					pvpScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.PVP;
					UpdateToggleStatus();
					// Level-up dialogs queued elsewhere are shown once the league screen is up;
					// COLISEUM does the same.
					popup.ShowPendingLevelUpDialogs();
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.PVP_LEADERBOARDS:
				HideCurrentScreen(()=> {
					pvpLeaderboardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.PVP_LEADERBOARDS;
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.EVENT_LEADERBOARDS:
				HideCurrentScreen(()=> {
					eventLeaderboardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.EVENT_LEADERBOARDS;
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.PVP_REWARDS:
				HideCurrentScreen(()=> {
					pvpRewardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.PVP_REWARDS;
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.EVENT_REWARDS:
				HideCurrentScreen(()=> {
					eventRewardsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.EVENT_REWARDS;
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.COLISEUM:
				HideCurrentScreen(()=> {
					coliseumScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.COLISEUM;
					popup.ShowPendingLevelUpDialogs();
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.MAIN_MENU);
				break;
			case Screen.TEAM_EDITOR:
				HideCurrentScreen(()=> {
					teamEditor.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.TEAM_EDITOR;
				}, where.screen);
				break;
			case Screen.ENHANCE:
				// The figure starts loading before the hide so it can proceed during the exit
				// animation. The altar prefab then comes from the "scenes" bundle; it is
				// instantiated inactive with its lights fading in, and its parts are wired into
				// the screen. If instantiation fails, the method returns and currentScreen keeps
				// its previous value.
				string model = enhanceScreen.CreatureInstance.Creature.model;
				string bundle = enhanceScreen.CreatureInstance.Creature.bundle;
				FigureManager.LoadFigure (model, bundle, enhanceScreen.CreatureInstance.evolution);
				HideCurrentScreen(()=> {
					AssetManager.GetAssetFromBundleAsync<GameObject>("scenes", "Enhance Altar", (GameObject prefab) => {
						GameObject enhanceAltarObject = GameObject.Instantiate(prefab) as GameObject;
						if (enhanceAltarObject == null) {
							Debug.LogError("No Enhance Altar root object found in evolve scene");
							return;
						}
						enhanceAltar = enhanceAltarObject.transform;
						enhanceAltar.gameObject.SetActive(false);
						enhanceAltar.GetComponent<LightsFader>().FadeIn();
						enhanceScreen.altar = enhanceAltar.Find("Altar/").gameObject;
						enhanceScreen.fx = enhanceAltar.Find("FX").gameObject;
						enhanceScreen.fxLight = enhanceAltar.Find("FX Point light").GetComponent<Light> ();
						enhanceScreen.explosion = enhanceAltar.Find ("Explosion").gameObject;
						enhanceScreen.scenery = enhanceAltar.Find("Altar").gameObject;
						enhanceScreen.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
						FigureManager.ShowFigure(model, bundle, enhanceScreen.CreatureInstance.evolution, enhanceAltar.Find("Altar"));
						// The enhance bar loop starts muted, and its AudioSource is stored on the
						// screen so the screen can raise the volume itself.
						AudioPlayer.PlayLoopingSound(enhanceAltar, "Enhance_barra_loop", null, delegate(AudioSource audioSource) {
							audioSource.volume = 0;
							enhanceScreen.sound = audioSource;
						});
						AudioPlayer.PlayLoopingSound(enhanceAltar.Find("Altar/Flame 1"), "Fire");
						AudioPlayer.PlayLoopingSound(enhanceAltar.Find("Altar/Flame 2"), "Fire");
						currentScreen = Screen.ENHANCE;
					});
				}, where.screen);
				break;
			case Screen.EVOLVE:
				// model and bundle reuse the locals declared in the ENHANCE case, because all
				// sections of a C# switch share one scope.
				model = evolveScreen.CreatureInstance.Creature.model;
				bundle = evolveScreen.CreatureInstance.Creature.bundle;
				FigureManager.LoadFigure (model, bundle, evolveScreen.CreatureInstance.evolution);
				HideCurrentScreen(()=> {
					AssetManager.GetAssetFromBundleAsync<GameObject>("scenes", "Evolve Altar", (GameObject prefab) => {
						GameObject evolveAltarObject = GameObject.Instantiate(prefab) as GameObject;
						if (evolveAltarObject == null) {
							Debug.LogError("No Evolve Altar root object found in evolve scene");
							return;
						}
						evolveAltar = evolveAltarObject.transform;
						evolveAltar.gameObject.SetActive(false);
						evolveAltar.GetComponent<LightsFader>().FadeIn();
						evolveScreen.runes.Clear();
						// The four rune slots are added in the fixed order Rune1 to Rune4, so list
						// index 0 is the altar's first slot; ENGRAVE fills its list the same way.
						evolveScreen.runes.Add(evolveAltar.Find("Altar/Rotation/RuneContainer/Runes/Rune1").gameObject);
						evolveScreen.runes.Add(evolveAltar.Find("Altar/Rotation/RuneContainer/Runes/Rune2").gameObject);
						evolveScreen.runes.Add(evolveAltar.Find("Altar/Rotation/RuneContainer/Runes/Rune3").gameObject);
						evolveScreen.runes.Add(evolveAltar.Find("Altar/Rotation/RuneContainer/Runes/Rune4").gameObject);
						evolveScreen.runeContainer = evolveAltar.Find("Altar/Rotation/RuneContainer/Runes").gameObject;
						evolveScreen.altar = evolveAltar.Find("Altar/").gameObject;
						evolveScreen.fx = evolveAltar.Find("FX").gameObject;
						evolveScreen.fxLight = evolveAltar.Find("FX Light").GetComponent<Light> ();
						evolveScreen.explosion = evolveAltar.Find ("Explosion").gameObject;
						evolveScreen.scenery = evolveAltar.Find("Altar").gameObject;
						evolveScreen.figureContainer = evolveAltar.Find("Altar/Rotation/Scene/Figures").gameObject;
						evolveScreen.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
						AudioPlayer.PlayLoopingSound(evolveAltar, "Evolve_barra_loop", null, delegate(AudioSource audioSource) {
							audioSource.volume = 0;
							evolveScreen.sound = audioSource;
						});
						AudioPlayer.PlayLoopingSound(evolveAltar.Find("Altar/Flame 1"), "Magic_Fire");
						AudioPlayer.PlayLoopingSound(evolveAltar.Find("Altar/Flame 2"), "Magic_Fire");
						FigureManager.ShowFigure(model, bundle, evolveScreen.CreatureInstance.evolution, evolveAltar.Find("Altar/Rotation/Scene/Figures"));
						currentScreen = Screen.EVOLVE;
					});
				}, where.screen);
				break;
			case Screen.ENGRAVE:
				model = engraveScreen.CreatureInstance.Creature.model;
				bundle = engraveScreen.CreatureInstance.Creature.bundle;
				FigureManager.LoadFigure (model, bundle, engraveScreen.CreatureInstance.evolution);
				HideCurrentScreen(()=> {
					AssetManager.GetAssetFromBundleAsync<GameObject>("scenes", "Engrave Screen", (GameObject prefab) => {
						GameObject engraveAltarObject = GameObject.Instantiate(prefab) as GameObject;
						if (engraveAltarObject == null) {
							Debug.LogError("No Engrave Screen root object found in team view screen scene");
							return;
						}
						engraveAltar = engraveAltarObject.transform;
						engraveAltar.gameObject.SetActive(false);
						engraveAltar.GetComponent<LightsFader>().FadeIn();
						engraveScreen.runes.Clear();
						engraveScreen.altar = engraveAltarObject;
						engraveScreen.scenery = engraveAltar.Find("Altar").gameObject;
						engraveScreen.runes.Add(engraveAltar.Find("Altar/Rotation/Scene/Rune1").gameObject);
						engraveScreen.runes.Add(engraveAltar.Find("Altar/Rotation/Scene/Rune2").gameObject);
						engraveScreen.runes.Add(engraveAltar.Find("Altar/Rotation/Scene/Rune3").gameObject);
						engraveScreen.runes.Add(engraveAltar.Find("Altar/Rotation/Scene/Rune4").gameObject);
						engraveScreen.gameObject.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
						AudioPlayer.PlayLoopingSound(engraveAltar.Find("Altar/Flame 1"), "Magic_Fire");
						AudioPlayer.PlayLoopingSound(engraveAltar.Find("Altar/Flame 2"), "Magic_Fire");
						FigureManager.ShowFigure(model, bundle, engraveScreen.CreatureInstance.evolution, engraveAltar.Find("Altar/Rotation/Scene/Figures"));
						currentScreen = Screen.ENGRAVE;
					});
				}, where.screen);
				break;
			case Screen.DUNGEON:
				HideCurrentScreen(()=> {
					dungeonBoard.GetComponent<LightsFader>().FadeIn();
					dungeonOverlay.GetComponent<AutoHide>().Show(onShow);
					currentScreen = Screen.DUNGEON;
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.BOARD);
				break;
			case Screen.BATTLE:
				HideCurrentScreen(()=> {
					// The battle scene uses Show rather than FadeIn, and the battle overlay's show
					// drives onShow.
					battleScene.GetComponent<LightsFader>().Show();
					battleOverlay.GetComponent<AutoHide>().Show(onShow);
					currentScreen = Screen.BATTLE;
				}, where.screen);
				GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.BATTLE);
				break;
			case Screen.FIGURE_VIEWER:
				HideCurrentScreen(()=> {
					figureViewer.GetComponent<LightsFader>().FadeIn();
					figureViewer.overlay.GetComponent<AutoHide>().Show(onShow);
					currentScreen = Screen.FIGURE_VIEWER;
				}, where.screen);
				break;
			case Screen.CREDITS:
				HideCurrentScreen(()=> {
					credits.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.CREDITS;
					GetComponent<AudioPlayer>().PlayMusic(AudioPlayer.Music.BOARD);
				}, where.screen);
				break;
			case Screen.SELECT_STARTUP_TEAM:
				HideCurrentScreen(()=> {
					selectStartupTeam.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.SELECT_STARTUP_TEAM;
				}, where.screen);
				break;
			case Screen.MAILBOX:
				HideCurrentScreen(()=> {
					mailboxScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.MAILBOX;
				}, where.screen);
				break;
			case Screen.IM_CONVERSATIONS:
				// Conversations are fetched only while the screen has no loaded data.
				// IMConversationsUpdated sets that flag and IMConversationsNeedsUpdate clears it.
				if (!imConversationsScreen.LoadedData) {
					new GetIMConversations().Send();
				}
				HideCurrentScreen(()=>{
					imConversationsScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.IM_CONVERSATIONS;
				},where.screen);
				break;
			case Screen.IM_MESSAGES:
				HideCurrentScreen(()=>{
					imMessagesScreen.GetComponentsInChildren<AutoHide>(true)[0].Show(onShow);
					currentScreen = Screen.IM_MESSAGES;
				},where.screen);
				break;
			case Screen.NONE:
				// Hides the current screen and leaves none shown; currentScreen becomes NONE
				// inside the callback, after the exit animation.
				HideCurrentScreen(()=> {
					currentScreen = Screen.NONE;
					onShow();
				}, where.screen);
				break;
		}
	}

	/// <summary>
	/// The shop type is a static on SpecializedShopScreen and is set before navigation, so the
	/// screen reads it when it appears.
	/// </summary>
	void ShowSpecializedShop(SpecializedShopScreen.Type type)
	{
		SpecializedShopScreen.type = type;
		ShowScreen(Screen.SPECIALIZED_SHOP);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowColiseumShop()
	{
		ShowSpecializedShop(SpecializedShopScreen.Type.COLISEUM);
	}

	public void ShowPvpShop()
	{
		ShowSpecializedShop(SpecializedShopScreen.Type.PVP);
	}

	public void ShowBlackMarketShop()
	{
		ShowSpecializedShop(SpecializedShopScreen.Type.BLACK_MARKET);
	}

	/// <summary>
	/// The tab is preselected before the Shop menu tab is switched on; MenuActivateTab is told not
	/// to call MenuToggleChange itself.
	/// </summary>
	public void ShowShop(ShopScreen.ShopTab shopTab) {
		ShopScreen.SelectTab (shopTab);
		MenuActivateTab ("Shop", false);
	}

	public void ShowJewelsShop() {
		ShowShop (ShopScreen.ShopTab.JEWELS);
	}
	
	public void ShowOthersShop() {
		ShowShop (ShopScreen.ShopTab.OTHERS);
	}
	
	public void ShowTeamEditor() {
		teamEditor.SetMode (TeamEditorScreen.Mode.TEAM_EDITOR);
		ShowScreen (Screen.TEAM_EDITOR);
		PlayFX(AudioPlayer.FX.BUTTON);
	}
	
	/// <summary>
	/// The inventory opens in TEAM mode with the team and slot to fill stored on it beforehand;
	/// SelectTeamDice does the same for dice.
	/// </summary>
	public void SelectTeamMember(int teamIndex, int slotIndex) {
		inventoryScreen.mode = InventoryScreen.Mode.TEAM;
		inventoryScreen.teamIndex = teamIndex;
		inventoryScreen.teamSlotIndex = slotIndex;
		ShowScreen (Screen.INVENTORY);
		PlayFX(AudioPlayer.FX.TEAM_SLOT);
	}
	
	public void SelectTeamDice(int teamIndex, int diceSlotIndex) {
		diceInventoryScreen.teamIndex = teamIndex;
		diceInventoryScreen.teamDiceSlotIndex = diceSlotIndex;
		ShowScreen (Screen.DICE_INVENTORY);
		PlayFX(AudioPlayer.FX.TEAM_SLOT);
	}

	public void ShowEnhance() {
		inventoryScreen.mode = InventoryScreen.Mode.ENHANCE;
		ShowScreen (Screen.INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowEnhance(CreatureInstance instance) {
		enhanceScreen.CreatureInstance = instance;
		ShowScreen(Screen.ENHANCE);
		PlayFX(AudioPlayer.FX.TEAM_SLOT);
	}

	public void ShowEvolve() {
		inventoryScreen.mode = InventoryScreen.Mode.EVOLVE;
		ShowScreen (Screen.INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowEvolve(CreatureInstance instance) {
		evolveScreen.CreatureInstance = instance;
		ShowScreen(Screen.EVOLVE);
		PlayFX(AudioPlayer.FX.TEAM_SLOT);
	}

	/// <summary>
	/// Opens the inventory to pick sacrifices only if another creature of the same kind exists at
	/// the same or a lower evolution. The pick limit is the required count minus the count already
	/// added: with 3 required and 1 added, up to 2 can be chosen.
	/// </summary>
	public void ShowEvolveAddZomons() {
		CreatureInstance target = evolveScreen.CreatureInstance;
		bool found = false;
		foreach (CreatureInstance instance in Player.Inventory.Values) {
			if (instance.zomonId == target.zomonId && instance.id != target.id && instance.evolution <= target.evolution) {
				found = true;
				break;
			}
		}
		if (!found) {
			popup.ShowMessageDialog ("No Zomons to add!", "Find more zomons like this one, and sacrifice them to unlock its next evolution!");
			return;
		}
		inventoryScreen.mode = InventoryScreen.Mode.EVOLVE_ADD;
		inventoryScreen.target = target;
		inventoryScreen.maxSelectionCount = evolveScreen.CreatureInstance.requiredEvolutionZomonCount - evolveScreen.CreatureInstance.evolutionZomonCount;
		inventoryScreen.SelectNone ();
		ShowScreen (Screen.INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowEngrave() {
		inventoryScreen.mode = InventoryScreen.Mode.ENGRAVE;
		ShowScreen (Screen.INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowEngrave(CreatureInstance instance) {
		engraveScreen.CreatureInstance = instance;
		ShowScreen(Screen.ENGRAVE);
		PlayFX(AudioPlayer.FX.TEAM_SLOT);
	}

	public void ShowEngraveRuneInventoryForTarget(int slotIndex) {
		runeInventoryScreen.mode = RuneInventoryScreen.Mode.ENGRAVE;
		runeInventoryScreen.runeSlotIndex = slotIndex;
		runeInventoryScreen.targetCreature = engraveScreen.CreatureInstance;
		ShowScreen (Screen.RUNE_INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowCharm() {
		charmScreen.mode = CharmScreen.Mode.SELECT_TARGET;
		charmScreen.Target = null;
		ShowScreen (Screen.CHARM);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	/// <summary>
	/// Searches for any creature with at least one engraved rune and stops at the first one found;
	/// without any, a message is shown instead of the inventory.
	/// </summary>
	public void ShowCharmCreatureInventoryForTarget () {
		bool found = false;
		foreach (CreatureInstance creature in Player.Inventory.Values) {
			foreach (RuneInstance rune in creature.EngravedRunes) {
				if (rune != null) found = true;
			}
			if (found) break;
		}
		if (!found) {
			popup.ShowMessageDialog("No engraved runes!", "You can charm your runes even after you engrave them to a Zomon!");
			return;
		}
		inventoryScreen.mode = InventoryScreen.Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM;
		ShowScreen (Screen.INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowCharmRuneInventoryForTarget () {
		runeInventoryScreen.mode = RuneInventoryScreen.Mode.CHARM;
		ShowScreen (Screen.RUNE_INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	/// <summary>
	/// Receives the rune chosen in an inventory and returns to CHARM with it as the target.
	/// </summary>
	public void CharmTargetSelected(RuneInstance runeInstance) {
		charmScreen.Target = runeInstance;
		popup.Hide ();
		ShowScreen (Screen.CHARM);
		PlayFX(AudioPlayer.FX.TEAM_SLOT);
	}

	public void ShowUsePotion(ItemInstance instance) {
		inventoryScreen.mode = InventoryScreen.Mode.USE_POTION;
		inventoryScreen.targetItem = instance;
		ShowScreen (Screen.INVENTORY);
	}
	
	public void ShowUseDust(ItemInstance instance) {
		inventoryScreen.mode = InventoryScreen.Mode.USE_DUST;
		inventoryScreen.targetItem = instance;
		ShowScreen (Screen.INVENTORY);
	}
	
	public void SellButtonPressed() {
		AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		popup.ShowSellModeSelectorDialog();
	}
	
	public void SellZomonsButtonPressed() {
		AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		inventoryScreen.mode = InventoryScreen.Mode.SELL;
		ShowScreen (Screen.INVENTORY);
	}

	public void SellRunesButtonPressed() {
		AudioPlayer.PlayFX(AudioPlayer.FX.BUTTON);
		runeInventoryScreen.mode = RuneInventoryScreen.Mode.SELL;
		ShowScreen (Screen.RUNE_INVENTORY);
	}

	/// <summary>
	/// Three cases: during the tutorial, the id is replaced by the tutorial's training dungeon;
	/// event dungeons with a boss fight open the boss dialog; otherwise the dungeon info is
	/// requested, and its arrival calls DungeonInfoReceived.
	/// </summary>
	public void PlayDungeon(Dungeon d) {
		if (Tutorial.Active) {
			new GetDungeonInfo(Tutorial.Instance.TrainingDungeon(d.id)).Send();
		} else if (d.section == Dungeon.Section.EVENT && Dungeon.Event.bossFight != null) {
			popup.ShowEventBossFight(Dungeon.Event.bossFight);
		} else {
			new GetDungeonInfo(d.id).Send();
		}
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void EventRanksButtonPressed() {
		ShowScreen (Screen.EVENT_LEADERBOARDS);
	}

	/// <summary>
	/// The tutorial takes over dungeon info handling while active; otherwise the info popup is
	/// shown.
	/// </summary>
	public void DungeonInfoReceived() {
		if (tutorial.active) {
			tutorial.DungeonInfoReceived();
		} else {
			popup.ShowDungeonInfo();
		}
	}

	/// <summary>
	/// A dungeon costing more than the player's maximum energy can never be entered, so a fixed
	/// error is shown. With cost 10 and maximum 8 the error appears; with maximum 20 and 6 energy,
	/// the refill popup opens and retries this method.
	/// </summary>
	public void EnterDungeonRequested() {
		// Check prerequisites
		if (Player.EnergyMax < Dungeon.Info.energy) {
			popup.ShowErrorDialog("Not enough energy", "Level up as you play the game to increase your maximum energy!");
			return;
		}
		if (Player.Energy < Dungeon.Info.energy) {
			popup.NotEnoughEnergy(()=>{
				EnterDungeonRequested();
			});
			return;
		}
		popup.Hide ();
		teamEditor.SetMode (TeamEditorScreen.Mode.TEAM_CHOOSER);
		ShowScreen (Screen.TEAM_EDITOR);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	/// <summary>
	/// The team chosen in DungeonTeamChoosed, kept for DungeonHelperChoosed, which sends
	/// EnterDungeon after the helper is picked.
	/// </summary>
	private int dungeonTeamIndex = 0;

	/// <summary>
	/// A team without dice cannot enter. With a boss fight targeted, the battle is sent and the
	/// target cleared. Event dungeons enter at once without a helper; other dungeons fetch helpers,
	/// whose list arrives in DungeonHelpersListReceived and leads to DungeonHelperChoosed.
	/// </summary>
	public void DungeonTeamChoosed(int index) {
		if (Player.Teams[index].DiceCount == 0) {
			popup.ShowMessageDialog("No dice!", "Please assign some die to your team before entering a dungeon!");
			return;
		}
		dungeonTeamIndex = index;
		if (teamEditor.GetTargetBossFight() != null) {
			new BattleEventBoss(teamEditor.GetTargetBossFight(), index).Send();
			teamEditor.SetTargetBossFight(null);
		} else {
			Debug.Log("Entering dungeon: " + Dungeon.Current.name); 
			if (Dungeon.Current.section == Dungeon.Section.EVENT) {
				new EnterDungeon(null, dungeonTeamIndex).Send();
			} else {
				new GetDungeonHelpers ().Send ();
			}
			PlayFX(AudioPlayer.FX.BUTTON);
		}
	}

	public void DungeonHelpersListReceived() {
		// During the tutorial, DungeonHelpersListReceived may consume the list, and then no helper
		// screen is shown.
		if (tutorial.active && !tutorial.DungeonHelpersListReceived()) {
			return;
		}
		popup.Hide ();
		userListScreen.mode = UserListScreen.Mode.CHOOSE_HELPER;
		ShowScreen (Screen.USER_LIST);
	}

	public void DungeonHelperChoosed(User u) {
		new EnterDungeon(u, dungeonTeamIndex).Send();
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void DungeonEntered() {
		ShowScreen (Screen.DUNGEON);
	}
	
	/// <summary>
	/// The GUI stays locked while the board fades out. The board counter is incremented only in the
	/// fade callback, before the board fades in again, so the board never redraws mid-transition.
	/// </summary>
	public void NextDungeonBoard() {
		loadingOverlay.LockGUI ("", true);
		dungeonBoard.GetComponent<LightsFader>().FadeOut (()=> {
			loadingOverlay.UnlockGUI ();
			Dungeon.Info.currentBoard++;
			Debug.Log("Advancing to board " + Dungeon.Info.currentBoard);
			dungeonBoard.GetComponent<LightsFader>().FadeIn();
			dungeonOverlay.GetComponent<AutoHide>().Show();
		});
		dungeonOverlay.GetComponent<AutoHide>().Hide();
	}

	public void PVPBattleStarted() {
		ShowScreen (Screen.BATTLE);
	}

	/// <summary>
	/// A battle that follows another one cannot use ShowScreen, which ignores a change to the
	/// screen already shown. HideCurrentScreen is called directly with BATTLE to cycle the battle
	/// scene, leaving currentScreen and history untouched; DungeonBattleStarted does the same.
	/// </summary>
	public void ColiseumBattleStarted() {
		if (currentScreen == Screen.BATTLE) {
			HideCurrentScreen(() => {
				battleScene.GetComponent<LightsFader>().Show();
				battleOverlay.GetComponent<AutoHide>().Show();
			}, Screen.BATTLE);
		} else {
			ShowScreen (Screen.BATTLE);
		}
	}

	public void EventBattleStarted() {
		popup.Hide ();
		ShowScreen(Screen.BATTLE);
	}

	public void DungeonBattleStarted() {
		Debug.Log ("Dungeon battle started (boss=" + Dungeon.Info.battleIsBoss + ")");
		if (currentScreen == Screen.BATTLE) {
			HideCurrentScreen(() => {
				battleScene.GetComponent<LightsFader>().Show();
				battleOverlay.GetComponent<AutoHide>().Show();
			}, Screen.BATTLE);
		} else {
			ShowScreen (Screen.BATTLE);
		}
	}

	public void ChooseTeamForEventBattle(EventBossFight fight) {
		popup.Hide ();
		teamEditor.SetMode (TeamEditorScreen.Mode.TEAM_CHOOSER);
		teamEditor.SetTargetBossFight (fight);
		ShowScreen (Screen.TEAM_EDITOR);
		// The battle background is loaded for the fight's first type while the team is still being
		// chosen.
		battleScene.LoadBackground(fight.firstType.ToString());
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void PVPBattleWon() {
		ShowScreen (Screen.PVP);
	}

	public void PVPBattleLost() {
		ShowScreen (Screen.PVP);
	}

	public void ColiseumBattleWon() {
		ShowScreen (Screen.COLISEUM);
	}

	public void ColiseumBattleLost() {
		popup.ShowBattleLostMessage (true);
	}

	/// <summary>
	/// The board records the result first. A boss win returns to QUESTS and shows the dungeon
	/// rewards after it appears; other wins go back to the board. Event boss battles also refresh
	/// event info.
	/// </summary>
	public void DungeonBattleWon(DungeonBoard.Block block, Prize prize, bool isDungeonBoss) {
		Debug.Log("Battle won, prize is " + (prize != null? prize.ToString() : "null"));
		dungeonBoard.BattleWon (block, prize);
		if (isDungeonBoss) {
			ShowScreen (Screen.QUESTS, () => {
				DungeonFinished ();
			});
		} else {
			ShowScreen (Screen.DUNGEON);
		}
		if (Dungeon.Info.battleIsEventBoss) {
			new GetEventInfo().Send();
		}
	}
	
	/// <summary>
	/// Event boss losses leave through the dungeon leave confirmation; other losses show the
	/// battle-lost message.
	/// </summary>
	public void DungeonBattleLost(DungeonBoard.Block block) {
		dungeonBoard.BattleLost (block);
		if (Dungeon.Info.battleIsEventBoss) {
			BattleFinished(false);
			new GetEventInfo().Send();
		} else {
			popup.ShowBattleLostMessage (false);
		}
	}
	
	public void BattleFinished(bool coliseum=false) {
		if (coliseum) {
			Instance.ShowScreen (Screen.COLISEUM);
		} else {
			Popup.ShowDungeonLeaveConfirmation(true);
		}
	}

	public void EventBattleFinished() {
		new GetEventInfo().Send ();
		ShowScreen (Screen.QUESTS, () => {
			popup.ShowEventBossFight(Dungeon.Event.GetBossFight(BattleEventBoss.LastBossFight().id));
		});
	}

	/// <summary>
	/// The inventory is reloaded and the rewards collected during the run are shown. A friend who
	/// helped is offered an invite only once the player is above level 2, and the dungeon list is
	/// refreshed.
	/// </summary>
	public void DungeonFinished() {
		// Refresh items
		new GetInventory().Send();
		// The prizes gathered during the battle have to be shown
		Dungeon.Info.Prizes = Dungeon.Info.collectedPrizes;
		popup.ShowDungeonRewards ();
		if (Dungeon.Info.helper != null && Dungeon.Info.helper.playerType == User.Type.FRIEND && Player.Level > 2) {
			popup.ShowInviteAfterDungeon (Dungeon.Info.helper);
		}
		new GetDungeons (false, null).Send ();
	}

	public void DungeonInvite(User ally) {
		new SendAllyRequest(ally, delegate{
			Popup.Hide();
		}).Send();
	}

	public void DungeonRewardsClosed() {
		ShowScreen (Screen.QUESTS);
	}

	/// <summary>
	/// The multiple-purchase dialog is offered when the balance in the goodie's currency covers at
	/// least two units. With price 100 and 250 hard coins a rune qualifies; with 150 it does not.
	/// Goodies other than runes and creatures always use the single confirmation.
	/// </summary>
	public void ShopGoodieChoosed(Goodie goodie, System.Action callback=null) {
		bool buyMultiple = false;
		if(goodie.currency == Goodie.GoodieCurrency.HARD_COINS && Player.HardCoins >= goodie.price * 2) {
			buyMultiple = true;
		} else if(goodie.currency == Goodie.GoodieCurrency.COLISEUM_COINS && Player.ColiseumCoins >= goodie.price * 2) {
			buyMultiple = true;
		} else if(goodie.currency == Goodie.GoodieCurrency.PVP_COINS && Player.PVPCoins >= goodie.price * 2) {
			buyMultiple = true;
		} else if(goodie.currency == Goodie.GoodieCurrency.SOFT_COINS && Player.SoftCoins >= goodie.price * 2) {
			buyMultiple = true;
		}
		if(buyMultiple && (goodie.IsRune() || goodie.IsCreature())) {
			popup.ShowBuyMultiple(goodie, callback);
		} else {
			popup.ShowConfirmGoodiePurchase(goodie, callback);
		}
	}

	public void ShowGifts() {
		new GetGifts ().Send ();
		ShowScreen (Screen.GIFTS);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void GiftsReceived() {
		giftsScreen.DataUpdated ();
	}

	public void GiftChoosed(Gift gift) {
		new ClaimGift (gift).Send ();
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void GiftsClaimAll() {
		new ClaimGift (null).Send ();
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	/// <summary>
	/// Runs after gifts are claimed. Once the popup is hidden, the list is refreshed, and Back
	/// leaves the screen if no gift remains.
	/// </summary>
	public void GiftsUpdated() {
		giftsButton.gameObject.SetActive(Player.IsFlagActive(Player.Flag.ALERT_GIFTS));
		Popup.Hide (() => {
			giftsScreen.DataUpdated ();
			if (Gift.List.Count == 0) {
				Back ();
			}
		});
	}

	public void ShowHelpTopics() {
		ShowScreen (Screen.HELP_TOPICS);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowHelpContents(string topicTitle) {
		helpContentsScreen.topicSelected = topicTitle;
		ShowScreen (Screen.HELP_CONTENTS);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowItemInventory() {
		ShowScreen (Screen.ITEM_INVENTORY);
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowSettings() {
		GetSettings getSettings = new GetSettings ();
		getSettings.Send ();
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void SettingsChanged() {
		Popup.Hide ();
	}

	public void ShowMailbox() {
		new GetMailbox().Send();
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	/// <summary>
	/// The conversations screen opens only after the request succeeds, so it always shows fresh
	/// data.
	/// </summary>
	public void ShowInstantMessaging() {
		Message message = new GetIMConversations();
		message.MessageSent += delegate {
			Instance.ShowScreen (Screen.IM_CONVERSATIONS);
		};
		message.Send ();
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowDailyRewardsWithSound() {
		PlayFX(AudioPlayer.FX.BUTTON);
		ShowDailyRewards (true);
	}

	public void ShowDailyRewards(bool playFX=false) {
		new GetDailyRewards().Send();
	}

	public void ReopenDailyRewards() {
		Instance.DailyRewardsReceived ();
	}

	public void ShowDailyMissions() {
		PlayFX(AudioPlayer.FX.BUTTON);
		new GetDailyMissions((List<DailyMission> list) => {
			popup.ShowDailyMissions(list);
		}).Send();
	}

	/// <summary>
	/// Players below the level stored in GameVar see a locked message instead of the request;
	/// ShowColiseum applies the same check with its own level.
	/// </summary>
	public void ShowAncientRuins() {
		if (Player.Level < GameVar.Instance.ancientRuinsLevel) {
			Popup.ShowMessageDialog("Access locked!", string.Format("You need to reach level {0:n0} to enter.", GameVar.Instance.ancientRuinsLevel));
		} else {
			GetDungeonsAncientRuins message = new GetDungeonsAncientRuins ();
			message.Send ();
		}
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	public void ShowColiseum() {
		if (Player.Level < GameVar.Instance.coliseumLevel) {
			Popup.ShowMessageDialog("Access locked!", string.Format("You need to reach level {0:n0} to enter.", GameVar.Instance.coliseumLevel));
		} else {
			ShowScreen (Screen.COLISEUM);
		}
		PlayFX(AudioPlayer.FX.BUTTON);
	}

	#endregion
	#region Screen 3D controller

	public delegate void TeamViewScreenLoaded (TeamViewScreen viewer);

	/// <summary>
	/// Returns the cached team view, or loads and instantiates it from the "scenes" bundle on first
	/// use. If the prefab has no TeamViewScreen, an error is logged and the callback is never
	/// called.
	/// </summary>
	public void LoadTeamViewScreen(TeamViewScreenLoaded callback=null) {
		if (teamViewScreen == null) {
			AssetManager.GetAssetFromBundleAsync<GameObject>("scenes", "Team View Screen", (GameObject prefab) => {
				GameObject teamViewScreenObject = GameObject.Instantiate(prefab) as GameObject;
				if (teamViewScreenObject == null || teamViewScreenObject.GetComponent<TeamViewScreen>() == null) {
					Debug.LogError("No Team View Screen root object found in team view screen scene");
					return;
				}
				teamViewScreen = teamViewScreenObject.GetComponent<TeamViewScreen>();
				teamViewScreen.gameObject.SetActive(false);
				// The two flame children get looping fire sounds once per instance, since the
				// instance is destroyed when ZOMONS is left.
				AudioPlayer.PlayLoopingSound(teamViewScreenObject.transform.Find("Scene/Flame 1"), "Fire");
				AudioPlayer.PlayLoopingSound(teamViewScreenObject.transform.Find("Scene/Flame 2"), "Fire");
				if (callback != null) {
					callback(teamViewScreen);
				}
			});
		} else {
			if (callback != null) {
				callback(teamViewScreen);
			}
		}
	}

	/// <summary>
	/// Figures can finish loading after the view has been destroyed, so late arrivals are dropped.
	/// </summary>
	public void TeamViewFigureLoaded(GameObject figure, int figureIndex) {
		if (teamViewScreen != null) {
			teamViewScreen.FigureLoaded(figure, figureIndex);
		}
	}

	public void DestroyTeamViewScreen() {
		if (teamViewScreen != null) {
			Destroy(teamViewScreen.gameObject);
			teamViewScreen = null;
		}
	}

	/// <summary>
	/// These drag forwarders pass UI events to the 3D team view and assume it is loaded, which
	/// holds while ZOMONS is showing.
	/// </summary>
	public void TeamViewOnBeginDrag(UnityEngine.EventSystems.BaseEventData e) {
		teamViewScreen.OnBeginDrag(e);
	}
	
	public void TeamViewOnDrag(UnityEngine.EventSystems.BaseEventData e) {
		teamViewScreen.OnDrag(e);
	}

	public void TeamViewOnEndDrag(UnityEngine.EventSystems.BaseEventData e) {
		teamViewScreen.OnEndDrag(e);
	}

	/// <summary>
	/// Same load-or-reuse pattern as LoadTeamViewScreen. The viewer also receives this scene's
	/// overlays and starts inactive until FIGURE_VIEWER is shown.
	/// </summary>
	public void LoadFigureViewer(Action<FigureViewer> callback=null) {
		if (figureViewer == null) {
			AssetManager.GetAssetFromBundleAsync<GameObject>("scenes", "Figure Viewer", (GameObject prefab) => {
				GameObject figureViewerObject = GameObject.Instantiate(prefab) as GameObject;
				if (figureViewerObject == null || figureViewerObject.GetComponent<FigureViewer>() == null) {
					Debug.LogError("No Figure Viewer root object found in figure viewer scene");
					return;
				}
				figureViewer = figureViewerObject.GetComponent<FigureViewer>();
				figureViewer.overlay = figureViewerOverlay;
				figureViewer.overlayHidden = figureViewerOverlayHidden;
				figureViewer.gameObject.SetActive(false);
				if (callback != null) {
					callback(figureViewer);
				}
			});
		} else {
			if (callback != null) {
				callback(figureViewer);
			}
		}
	}

	public void DestroyFigureViewer() {
		if (figureViewer != null) {
			Destroy (figureViewer.gameObject);
			figureViewer = null;
		}
	}

	/// <summary>
	/// Both overloads configure the viewer and then load the figure. Given an instance, it is kept
	/// so the viewer can show that creature's own data; given only a definition, the instance is
	/// set to null.
	/// </summary>
	public void ShowCreatureViewer(CreatureInstance instance, bool teamSelectionMode=false, bool capturedInEventBattle=false) {
		LoadFigureViewer((FigureViewer figureViewer) => {
			figureViewer.teamSelectionMode = teamSelectionMode;
			figureViewer.figureCapturedInEventBattle = capturedInEventBattle;
			figureViewer.creature = instance.Creature;
			figureViewer.instance = instance;
			ShowCreatureViewer();
		});
	}

	public void ShowCreatureViewer(Creature creature, bool teamSelectionMode=false) {
		LoadFigureViewer((FigureViewer figureViewer) => {
			figureViewer.teamSelectionMode = teamSelectionMode;
			figureViewer.creature = creature;
			figureViewer.instance = null;
			ShowCreatureViewer();
		});
	}

	public bool FigureViewerLoaded() {
		return figureViewer != null;
	}

	/// <summary>
	/// The GUI stays locked until the figure has loaded, and only then is FIGURE_VIEWER shown.
	/// </summary>
	private void ShowCreatureViewer() {
		loadingOverlay.LockGUI (null, true);
		figureViewer.LoadFigure(delegate (GameObject figure) {
			loadingOverlay.UnlockGUI ();
			ShowScreen(Screen.FIGURE_VIEWER);
		});
	}

	public void FigureViewerBackButtonPressed() {
		figureViewer.BackButtonPressed ();
	}

	public void FigureViewerOnBeginDrag(UnityEngine.EventSystems.BaseEventData e) {
		figureViewer.OnBeginDrag (e);
	}
	
	public void FigureViewerOnDrag(UnityEngine.EventSystems.BaseEventData e) {
		figureViewer.OnDrag (e);
	}

	public void FigureViewerOnEndDrag(UnityEngine.EventSystems.BaseEventData e) {
		figureViewer.OnEndDrag (e);
	}

	public void FigureViewerOnTouch(UnityEngine.EventSystems.BaseEventData e) {
		figureViewer.OnTouch (e);
	}	
	#endregion
	#region Back button

	/// <summary>
	/// Pops history until it finds an entry that is neither the current screen nor BATTLE, and
	/// shows it. From history [A, B] on C, popping B and showing it pushes C, and the second Pop
	/// removes C, leaving [A].
	/// </summary>
	public void Back() {
		while (screenHistory.Count > 0) {
			Location l = screenHistory.Pop();
			if (l.screen == currentScreen || l.screen == Screen.BATTLE) {
				continue;
			}
			int historyCountBefore = screenHistory.Count;
			ShowScreen (l);
			if (screenHistory.Count > historyCountBefore) {
				screenHistory.Pop();
			}
			PlayFX(AudioPlayer.FX.BACK);
			break;
		}
	}

	/// <summary>
	/// Peeks at the newest history entry without removing it; returns NONE when the history is
	/// empty.
	/// </summary>
	public Screen previousScreen {
		get {
			if (screenHistory.Count > 0) {
				return screenHistory.Peek().screen;
			}
			return Screen.NONE;
		}
	}

	#endregion

	#region GOD Mode hacks

	[Header("GOD Mode hacks")]
	public ToggleGroup GODModeCoinsToggleGroup;
	public InputField GODModeCoins;
	public ToggleGroup GODModeStuffToggleGroup;
	public InputField GODModeMultiplier;
	public HoldButton GODModeHoldButton;
	public Toggle GODModeSkillBarHack;
	public Toggle GODModeSpecialsMapHack;
	public InputField GODModeLevel;

	/// <summary>
	/// Toggles the debug panel in the editor only, refreshing the shown user id, access token and
	/// level each time.
	/// </summary>
	public void ShowGODModeDialog() {
		// This will only work in Editor mode
		if (Application.isEditor) {
			debugTitle.text = "<b>User " + Player.ID + "</b>\n";
			if (oauth2Client != null && !String.IsNullOrEmpty(oauth2Client.AccessToken)) {
				debugUser.text = oauth2Client.AccessToken;
			} else {
				debugUser.text = String.Empty;
			}
			GODModeLevel.text = Player.Level.ToString();
			debugHelp.SetActive(!debugHelp.activeSelf);
		}
	}

	/// <summary>
	/// Uses the first active coin toggle; text that does not parse as an integer sends 0 coins,
	/// because TryParse leaves 0 on failure.
	/// </summary>
	public void GODModeGiveMeCoins() {
		var activeToggles = GODModeCoinsToggleGroup.ActiveToggles().GetEnumerator();
		activeToggles.MoveNext();
		var toggle = activeToggles.Current;
		int coins = 0;
		Int32.TryParse(GODModeCoins.text, out coins);

		switch(toggle.name) {
		case "Soft":
			new GodMode(GodMode.Type.SOFT_COINS, coins).Send();
			break;
		case "Hard":
			new GodMode(GodMode.Type.HARD_COINS, coins).Send();
			break;
		case "PVP":
			new GodMode(GodMode.Type.PVP_COINS, coins).Send();
			break;
		case "Coliseum":
			new GodMode(GodMode.Type.COLISEUM_COINS, coins).Send();
			break;
		case "Pal":
			new GodMode(GodMode.Type.PAL_COINS, coins).Send();
			break;
		default:
			Debug.LogError("Unknown coin " + toggle.name);
			break;
		}
	}

	/// <summary>
	/// The error dialog comes first, and its retry calls Connect. The preferences are then replaced
	/// so that retry signs in as a guest with the given token, valid for one day.
	/// </summary>
	public void GODModeChangeUser(string newToken) {
		Instance.ConnectionError ("User changed, all settings deleted");
		PlayerPrefs.DeleteAll ();
		PlayerPrefs.SetString ("access_token", newToken);
		PlayerPrefs.SetString ("connection", "guest");
		PlayerPrefs.SetString ("token_expires", DateTime.Now.AddDays (1).ToString ());
	}

	public void GODModeChangeLevel() {
		int level = 0;
		if (Int32.TryParse (GODModeLevel.text, out level)) {
			new GodMode(GodMode.Type.PLAYER_LEVEL, level).Send();
		}
	}

	/// <summary>
	/// Same pattern as the coin grant: the first active toggle picks the kind, and an unparsable
	/// multiplier becomes 0.
	/// </summary>
	public void GODModeGiveMeStuff() {
		var activeToggles = GODModeStuffToggleGroup.ActiveToggles().GetEnumerator();
		activeToggles.MoveNext();
		var toggle = activeToggles.Current;
		int multiplier = 0;
		Int32.TryParse(GODModeMultiplier.text, out multiplier);
		
		switch(toggle.name) {
		case "Zomons":
			new GodMode(GodMode.Type.ZOMONS, multiplier).Send();
			break;
		case "Leader Zomon":
			new GodMode(GodMode.Type.LEADER_ZOMON, multiplier).Send();
			break;
		case "Dice":
			new GodMode(GodMode.Type.DICE, multiplier).Send();
			break;
		case "Runes0":
			new GodMode(GodMode.Type.RUNES0, multiplier).Send();
			break;
		case "Runes1":
			new GodMode(GodMode.Type.RUNES1, multiplier).Send();
			break;
		case "Runes2":
			new GodMode(GodMode.Type.RUNES2, multiplier).Send();
			break;
		case "Runes3":
			new GodMode(GodMode.Type.RUNES3, multiplier).Send();
			break;
		default:
			Debug.LogError("Unknown stuff " + toggle.name);
			break;
		}
	}

	/// <summary>
	/// The hack is saved and sent to the server only while a token exists, so changes made before
	/// sign-in are not stored.
	/// </summary>
	public void GODModeSkillBarHackChanged() {
		if (!String.IsNullOrEmpty (oauth2Client.AccessToken)) {
			bool skill_bar_hack = GODModeSkillBarHack.isOn;
			PlayerPrefs.SetInt("skill_bar_hack", skill_bar_hack ? 1 : 0);
			new GodMode(GodMode.Type.SKILL_BAR_FULL, skill_bar_hack ? 1 : 0).Send();
		}
	}
	#endregion
	#region Screen update
	/// <summary>
	/// Reference time for the local energy regeneration in Update; PlayerDataUpdated resets it to
	/// now on every player data update.
	/// </summary>
	DateTime lastPlayerEnergyUpdate = DateTime.Now;

	/// <summary>
	/// Runs when server player data arrives. It refreshes the name and icons, reschedules local
	/// notifications from the new energy values and restarts the regeneration timer.
	/// </summary>
	public void PlayerDataUpdated() {
		topBar.UpdatePlayerName ();
		giftsButton.gameObject.SetActive(Player.IsFlagActive(Player.Flag.ALERT_GIFTS));
		mailboxButton.gameObject.SetActive(Player.IsFlagActive(Player.Flag.FLAG_SHOW_MAILBOX));
		dailyRewardsAlertIcon.gameObject.SetActive (Player.IsFlagActive (Player.Flag.ALERT_DAILY_REWARDS));
		mailboxAlert.gameObject.SetActive (Player.IsFlagActive (Player.Flag.ALERT_MAILBOX));
		imAlert.gameObject.SetActive (Player.IsFlagActive (Player.Flag.ALERT_IM));
		UpdateLocalNotifications ();
		lastPlayerEnergyUpdate = DateTime.Now;
	}

	/// <summary>
	/// Inventory screens are marked dirty so they rebuild when next shown, while shops already
	/// showing are updated at once.
	/// </summary>
	public void PlayerInventoryUpdated() {
		Debug.Log ("Player inventory updated");
		inventoryScreen.Dirty = true;
		runeInventoryScreen.Dirty = true;
		diceInventoryScreen.Dirty = true;
		itemInventoryScreen.Dirty = true;
		if (specializedShopScreen.gameObject.activeInHierarchy) {
			specializedShopScreen.UpdateContents(false);
		}
		if (shopScreen.gameObject.activeInHierarchy) {
			shopScreen.UpdateContents(false);
		}
	}

	public void PlayerRuneInventoryUpdated() {
		Debug.Log ("Player rune inventory updated");
		runeInventoryScreen.Dirty = true;
		// The creature inventory is marked dirty only in the engraved-rune mode, the only mode
		// that lists runes.
		if (inventoryScreen.gameObject.activeInHierarchy && inventoryScreen.mode == InventoryScreen.Mode.SELECT_ENGRAVED_RUNE_FOR_CHARM) {
			inventoryScreen.Dirty = true;
		}
		if (shopScreen.gameObject.activeInHierarchy && shopScreen.shopTab == ShopScreen.ShopTab.RUNES) {
			shopScreen.UpdateContents(false);
		}
	}

	public void PlayerDiceInventoryUpdated() {
		Debug.Log ("Player dice inventory updated");
		diceInventoryScreen.Dirty = true;
	}

	public void PlayerItemInventoryUpdated() {
		Debug.Log ("Player item inventory updated");
		itemInventoryScreen.Dirty = true;
		specializedShopScreen.Dirty = true;
		shopScreen.Dirty = true;
	}
	
	public void PlayerEnergyUpdated() {
		shopScreen.Dirty = true;
	}

	public void PlayerFriendListUpdated() {
		UserListScreen.UpdateContents();
	}

	public void IMConversationsUpdated() {
		imConversationsScreen.LoadedData = true;
		imConversationsScreen.Dirty = true;
	}

	public void IMConversationsNeedsUpdate() {
		imConversationsScreen.LoadedData = false;
	}

	/// <summary>
	/// A "ui" option of "CaptureBall" opens the capture dialog for the creature passed in
	/// "creature" instead of refreshing the shop.
	/// </summary>
	public void ShopGoodiesUpdated(Dictionary<string, object> options) {
		if (options.ContainsKey ("ui") && options ["ui"] as string == "CaptureBall") {
			Creature creature = options["creature"] as Creature;
			Zomon.Popup.ShowCaptureDialog(creature);
			return;
		}
		ShopScreen.DataUpdated ();
	}

	public void ShopStoreProductsUpdated() {
		ShopScreen.DataUpdated ();
	}

	public void DungeonDataReceived() {
		mapRoot.GetComponent<Map>().DungeonDataReceived();
	}

	public void DungeonAssaultSucceded() {
		Popup.ShowDungeonRewards ();
	}

	public void DailyRewardsReceived() {
		Popup.ShowDailyRewards ();
	}

	/// <summary>
	/// A number switches to that user id through the server. Exactly 36 characters are taken as an
	/// access token and handled by GODModeChangeUser. Anything else clears the field.
	/// </summary>
	public void DebugChangeUser() {
		int newIndex = 0;
		if (Int32.TryParse (debugUser.text, out newIndex)) {
			new GodMode (GodMode.Type.USER_ID, newIndex).Send();
			debugHelp.gameObject.SetActive (false);
		} else if (debugUser.text.Length == 36) {
			GODModeChangeUser(debugUser.text);
			debugHelp.SetActive (false);
		} else {
			debugUser.text = String.Empty;
		}
	}

	/// <summary>
	/// Only the special map is refreshed, and only while it is showing; an open popup refreshes its
	/// boss fight data.
	/// </summary>
	public void EventInfoUpdated() {
		if (currentScreen == Screen.QUESTS && mapModeSpecials) {
			backgroundMapRoot.GetComponent<Map>().UpdateContent(true);
		}
		if (popup.IsVisible ()) {
			popup.UpdateEventBossFight ();
		}
	}

	private static void CancelAllLocalNotifications() {
		EtceteraAndroid.cancelAllNotifications ();
	}

	/// <summary>
	/// The delay is given in seconds from now, and the code identifies each notification.
	/// </summary>
	private static void ScheduleLocalNotification(string title, string userMessage, int seconds, int code) {
		EtceteraAndroid.scheduleNotification (seconds, title, userMessage, title, String.Empty, code);
	}

	/// <summary>
	/// Cancels every local notification and schedules them again from the current values, so each
	/// player data update pushes all reminders forward. With maximum energy 50, energy 30 and 0.01
	/// energy per second, the energy reminder fires (50 - 30) / 0.01 = 2000 seconds from now.
	/// Nothing is scheduled before GameVar has loaded.
	/// </summary>
	private static void UpdateLocalNotifications() {
		if (GameVar.Instance == null) {
			return;
		}
		CancelAllLocalNotifications ();
		if (Player.Energy < Player.EnergyMax && Settings.localNotificationEnergyRefill) {
			float secondsFromNow = (Player.EnergyMax - Player.Energy) / GameVar.Instance.energyPerSecond;
			ScheduleLocalNotification ("Your energy is full!", "New dungeon adventures await!", (int)secondsFromNow, 1);
		}
		if (Player.PVPEnergy < Player.PVPEnergyMax && Settings.localNotificationPvPEnergyRefill) {
			float secondsFromNow = (Player.PVPEnergyMax - Player.PVPEnergy) / GameVar.Instance.pvpEnergyPerSecond;
			ScheduleLocalNotification ("You got your lifes back!", "New league battles await!", (int)secondsFromNow, 2);
		}
		// Codes 1 to 6 are fixed per reminder type; these three inactivity reminders are always
		// rescheduled and move forward with every update.
		ScheduleLocalNotification ("Your Zomons are growing unsteady!", "Your adventures await!", 172800, 3); // 2 days
		ScheduleLocalNotification ("Have you checked your Zomons today?", "Amazing rewards may be pending!", 345600, 4); // 4 days
		ScheduleLocalNotification ("New special adventures are available!", "Don't miss this opportunity!", 864000, 5); // 10 days

		// Coliseum restart notification
		{
			// The coliseum date is stored in the round-trip "O" format and read back as local
			// time. Only dates in the future are scheduled; text that does not parse is logged.
			if (PlayerPrefs.HasKey ("coliseum-notification-date")) {
				DateTime restart;
				if(DateTime.TryParseExact(
					PlayerPrefs.GetString ("coliseum-notification-date"), "O",
					CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out restart)) {
					if (restart > DateTime.Now) {
						Debug.Log ("Scheduling coliseum notification for " + 
						           restart.ToString () + " (" + (restart - DateTime.Now).TotalHours + " hours from now)");
						ScheduleLocalNotification ("The coliseum restart is now available!", "Test your might for amazing prizes!", (int)((restart - DateTime.Now).TotalSeconds), 6);
					}
				} else {
					Debug.LogError ("Unable to parse coliseum date: " + PlayerPrefs.GetString ("coliseum-notification-date"));
				}
			}
		}
	}

	/// <summary>
	/// On resume, the inventory is reloaded if a game is running and no request is pending.
	/// Facebook is told the app is active, and FB.Init is requested first if it never was.
	/// </summary>
	private void OnApplicationPause(bool pauseStatus) {
		if (!pauseStatus) {
			if (gameStarted && !GetInventory.Pending) {
				new GetInventory().Send();
			}

			if (FacebookIsInitialized) {
				FB.ActivateApp ();
			} else {
				if (!FacebookIsInitialized) {
					Debug.Log("[FB] Initializing Facebook");
					FacebookIsInitialized = true;
					Debug.Log ("Initializing facebook from Zomon.OnApplicationPause...");
					FB.Init (() => FB.ActivateApp ());
				}
			}
		}
	}

	/// <summary>
	/// After linking, future sign-ins use the Facebook assertion and the stored connection type
	/// becomes "facebook". A tutorial completion event is logged when the player is past the
	/// tutorial, and the inventory is reloaded.
	/// </summary>
	public void FacebookAccountLinked() {
		GuestUser = false;
		Dictionary<string, object> assertion = new Dictionary<string, object>();
		assertion ["fb_access_token"] = FB.AccessToken;
		assertion ["expiration_date"] = FB.AccessTokenExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ");
		AddClientVersionToAssertion (assertion);
		oauth2Client.AssertionTypeURI = "urn:fbaccesstoken";
		oauth2Client.AssertionData = assertion;
		oauth2Client.Flow = OAuth2Client.FlowType.AssertionGrant;
		PlayerPrefs.SetString ("connection", "facebook");

		Debug.Log ("Facebook account linked");
		popup.Hide ();
		if (!Player.InTutorial) {
			FB.AppEvents.LogEvent ("fb_mobile_tutorial_completion");
		}
		new GetInventory().Send();
	}

	/// <summary>
	/// The tutorial is ended before the conflict dialog, so the player can choose between the
	/// accounts.
	/// </summary>
	public void FacebookAccountInConflict(List<UserAccountInfo> accounts) {
		Tutorial.Finish ();
		popup.ShowFacebookConflictDialog(accounts);
	}
	#endregion
}
