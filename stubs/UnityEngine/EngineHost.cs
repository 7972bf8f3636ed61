// Stand-in for the Unity engine: the small host-facing API that Unity itself does not have (run frames,
// register scene builders, settings).
using System;
using System.IO;

namespace UnityEngine
{
	/// <summary>
	/// Advances frames by a fixed 1/30 s step, unlike Unity's variable frame time; changing the
	/// data folder or seed drops saved preferences or the random generator.
	/// </summary>
	public static class EngineHost
	{
		static string s_DataFolder = "./.data";
		static int s_Seed;

		public static float FrameStep { get { return 1f / 30f; } }

		public static string DataFolder
		{
			get { return s_DataFolder; }
			set { s_DataFolder = value; PlayerPrefs.Unload(); }
		}

		public static int Seed
		{
			get { return s_Seed; }
			set { s_Seed = value; Random.Reseed(); }
		}

		public static Action<LogType, string> LogSink = DefaultSink;

		static void DefaultSink(LogType type, string message)
		{
			string prefix;
			switch (type)
			{
				case LogType.Log: prefix = "[Log] "; break;
				case LogType.Warning: prefix = "[Warning] "; break;
				default: prefix = "[Error] "; break;
			}
			Console.Out.WriteLine(prefix + message);
		}

		public static void RegisterScene(string name, Action build) { Engine.s_Scenes[name] = build; }

		public static void LoadScene(string name) { Engine.LoadSceneNow(name); }

		public static void Frame() { Engine.Frame(); }

		public static void RunFrames(int n)
		{
			for (int i = 0; i < n; i++) Engine.Frame();
		}

		public static void RunSeconds(float seconds) { RunFrames((int)Math.Ceiling(seconds / FrameStep - 1e-4)); }

		public static void Reset()
		{
			Engine.Reset();
			PlayerPrefs.Unload();
			Random.Reseed();
		}
	}
}
