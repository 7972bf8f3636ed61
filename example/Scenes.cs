using UnityEngine;

namespace Example
{
	/// <summary>
	/// The two scenes a Unity build holds, built with the game's own classes: only the values a scene
	/// file would hold and the engine stand-in cannot guess are set here. This is the only place in the
	/// example that names game classes.
	/// </summary>
	public static class Scenes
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

		// Boot scene: the persistent GameManager (with its AssetManager, and its Configuration as a child) and LoadScene,
		// which downloads the bundles and then loads the main scene.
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
			loader.SetActive(true);
		}

		// Main scene: one object holding the game's controller; its screens come from the stand-in's
		// field-filling rule.
		static void BuildMain()
		{
			GameObject main = new GameObject("Zomon");
			main.SetActive(false);
			Zomon zomon = main.AddComponent<Zomon>();
			zomon.FacebookScope = "public_profile,email,user_friends";
			main.SetActive(true);
		}
	}
}
