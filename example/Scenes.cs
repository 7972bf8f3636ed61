using UnityEngine;

namespace Example
{
	/// <summary>
	/// The two scenes a Unity build holds, built with the game's own classes: only the values a scene
	/// file would hold and the engine stand-in cannot guess are set here. This is the only place in the
	/// example that names game classes. What a scene holds for one area of the game (its screens'
	/// lists, templates, toggles, sizes) lives in a file of its own, Scenes.Area.cs.
	/// </summary>
	public static partial class Scenes
	{
		public const string Loader = "Loader";
		public const string Main = "Main";

		public static void Register(Settings settings)
		{
			EngineHost.DataFolder = settings.DataFolder;
			EngineHost.Seed = settings.Seed;
			EngineHost.RegisterScene(Loader, () => BuildLoader(settings.ServerUrl));
			EngineHost.RegisterScene(Main, BuildMain);
		}

		// Boot scene: the persistent GameManager (its AssetManager beside it, its Configuration as a
		// child) and LoadScene, which downloads the bundles and then loads the main scene.
		static void BuildLoader(string server)
		{
			GameObject manager = new GameObject("GameManager");
			manager.SetActive(false);
			GameObject configurationObject = new GameObject("Configuration");
			configurationObject.transform.SetParent(manager.transform);
			Configuration configuration = configurationObject.AddComponent<Configuration>();
			configuration.BootstrapURL = server + "/bootstrap";
			configuration.AuthorizationURL = server + "/oauth/authorize";
			configuration.AccessTokenURL = server + "/oauth/token";
			configuration.APIURL = server + "/api";
			manager.AddComponent<AssetManager>();
			manager.AddComponent<GameManager>().configuration = configuration;
			manager.SetActive(true);

			GameObject loader = new GameObject("LoadScene");
			loader.SetActive(false);
			LoadScene loadScene = loader.AddComponent<LoadScene>();
			loadScene.sceneBundle = "scenes";
			loadScene.sceneName = Main;
			// The error text is part of the message popup that Retry hides.
			loadScene.messageLabel.transform.SetParent(loadScene.messagePopup.transform, false);
			loader.SetActive(true);
		}

		// Main scene: one object holding the game's controller, the scene-wide parts beside it (icon
		// builders, billing, push listener, tracking) and the sprite libraries of the folders the code
		// asks for; the screens come from the stand-in's field-filling rule.
		static void BuildMain()
		{
			GameObject main = new GameObject("Zomon");
			main.SetActive(false);
			Zomon zomon = main.AddComponent<Zomon>();
			zomon.FacebookScope = "public_profile,email,user_friends";
			foreach (string folder in new[] { "daily_missions", "daily_rewards", "difficulties", "dungeonicon", "goodies", "items", "runes", "store_products" })
				zomon.spriteLibraries.AddComponent<SpriteLibrary>().folder = folder;
			main.AddComponent<CreatureIconBuilder>();
			main.AddComponent<DiceIconBuilder>();
			main.AddComponent<ItemIconBuilder>();
			main.AddComponent<RuneIconBuilder>();
			main.AddComponent<RewardsListBuilder>();
			main.AddComponent<ZomonIAP>();
			main.AddComponent<GCMEventListener>();
			main.AddComponent<MATScript>();
			// The main menu's tabs, wired to MenuToggleChange as the scene's toggles are.
			foreach (string tab in new[] { "Quest", "Zomons", "Gacha", "League", "Friends", "Shop" }) {
				UnityEngine.UI.Toggle toggle = zomon.mainMenuToggle.transform.Find(tab).gameObject.AddComponent<UnityEngine.UI.Toggle>();
				toggle.group = zomon.mainMenuToggle;
				toggle.onValueChanged.AddListener(zomon.MenuToggleChange);
			}
			// The tutorial points at the scene's main map, not a map of its own.
			Object.Destroy(zomon.tutorial.mainMap.gameObject);
			zomon.tutorial.mainMap = zomon.mapRoot.GetComponent<Map>();
			// Saved inactive in the scene: their OnEnable reads Zomon.Instance or the tables, which
			// exist only after Zomon.Start.
			zomon.specializedShopScreen.gameObject.SetActive(false);
			zomon.pvpLeaderboardsScreen.gameObject.SetActive(false);
			zomon.pvpRewardsScreen.gameObject.SetActive(false);
			zomon.eventLeaderboardsScreen.gameObject.SetActive(false);
			BuildScreens(zomon);
			BuildAccount(zomon);
			BuildDungeons(zomon);
			BuildBattle(zomon);
			BuildShop(zomon);
			BuildTeams(zomon);
			BuildLeague(zomon);
			BuildTutorial(zomon);
			main.SetActive(true);
		}

		// What each area's scene content holds (Scenes.Area.cs), set before the main scene wakes.
		static partial void BuildScreens(Zomon zomon);
		static partial void BuildAccount(Zomon zomon);
		static partial void BuildDungeons(Zomon zomon);
		static partial void BuildBattle(Zomon zomon);
		static partial void BuildShop(Zomon zomon);
		static partial void BuildTeams(Zomon zomon);
		static partial void BuildLeague(Zomon zomon);
		static partial void BuildTutorial(Zomon zomon);
	}
}
