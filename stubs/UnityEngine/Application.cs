// Stand-in for the Unity engine: Application (level loading through EngineHost's scene registry, platform,
// frame rate), Screen, SleepTimeout, RuntimePlatform and SceneManager.
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13
	}

	public static class Application
	{
		static int s_TargetFrameRate = -1;

		public static bool isEditor { get { return false; } }
		public static bool isPlaying { get { return true; } }

		// The game's build target: the Android code paths run.
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }

		public static int targetFrameRate { get { return s_TargetFrameRate; } set { s_TargetFrameRate = value; } }

		// The level is loaded at the start of the next frame.
		public static void LoadLevel(string name)
		{
			Engine.RequestLoad(name, null);
		}

		public static AsyncOperation LoadLevelAsync(string levelName)
		{
			if (!Engine.s_Scenes.ContainsKey(levelName))
			{
				Debug.LogError("Scene '" + levelName + "' couldn't be loaded because it has not been added to the build settings.");
				return null;
			}
			AsyncOperation op = new AsyncOperation();
			Engine.RequestLoad(levelName, op);
			return op;
		}

		internal static void Reset() { s_TargetFrameRate = -1; }
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class Screen
	{
		static int s_SleepTimeout = SleepTimeout.SystemSetting;

		public static int width { get { return 1080; } }
		public static int height { get { return 1920; } }
		public static int sleepTimeout { get { return s_SleepTimeout; } set { s_SleepTimeout = value; } }

		internal static void Reset() { s_SleepTimeout = SleepTimeout.SystemSetting; }
	}
}

namespace UnityEngine.SceneManagement
{
	// src imports this namespace; loading goes through the same scene registry as Application.LoadLevel.
	public static class SceneManager
	{
		public static void LoadScene(string sceneName) { Application.LoadLevel(sceneName); }
	}
}
