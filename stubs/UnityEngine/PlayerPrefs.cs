// Stand-in for the Unity engine: PlayerPrefs, kept in a JSON file (playerprefs.json) in EngineHost.DataFolder,
// written on Save() and on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		// Each value is stored with its kind so that GetInt/GetFloat/GetString read what was set.
		sealed class Entry
		{
			public string kind { get; set; }
			public string value { get; set; }
		}

		static Dictionary<string, Entry> s_Prefs;

		static string FilePath { get { return Path.Combine(EngineHost.DataFolder, "playerprefs.json"); } }

		static Dictionary<string, Entry> Prefs
		{
			get
			{
				if (s_Prefs == null)
				{
					s_Prefs = new Dictionary<string, Entry>();
					if (File.Exists(FilePath))
					{
						Dictionary<string, Entry> loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath));
						if (loaded != null) s_Prefs = loaded;
					}
				}
				return s_Prefs;
			}
		}

		internal static void Unload() { s_Prefs = null; }

		static void Set(string key, string kind, string value)
		{
			Prefs[key] = new Entry { kind = kind, value = value };
			// Every change goes to disk at once in this stub, whereas Unity keeps changes in
			// memory until Save is called or the application quits.
			Save();
		}

		static Entry Get(string key, string kind)
		{
			Entry e;
			if (key != null && Prefs.TryGetValue(key, out e) && e.kind == kind) return e;
			return null;
		}

		public static void SetInt(string key, int value) { Set(key, "int", value.ToString(CultureInfo.InvariantCulture)); }
		public static void SetFloat(string key, float value) { Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture)); }
		public static void SetString(string key, string value) { Set(key, "string", value); }

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue)
		{
			Entry e = Get(key, "int");
			return e != null ? int.Parse(e.value, CultureInfo.InvariantCulture) : defaultValue;
		}

		public static float GetFloat(string key) { return GetFloat(key, 0f); }
		public static float GetFloat(string key, float defaultValue)
		{
			Entry e = Get(key, "float");
			return e != null ? float.Parse(e.value, CultureInfo.InvariantCulture) : defaultValue;
		}

		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue)
		{
			Entry e = Get(key, "string");
			return e != null ? e.value : defaultValue;
		}

		public static bool HasKey(string key) { return key != null && Prefs.ContainsKey(key); }

		public static void DeleteKey(string key)
		{
			if (key != null && Prefs.Remove(key)) Save();
		}

		public static void DeleteAll()
		{
			Prefs.Clear();
			Save();
		}

		public static void Save()
		{
			Directory.CreateDirectory(EngineHost.DataFolder);
			string tmp = FilePath + ".tmp";
			File.WriteAllText(tmp, JsonSerializer.Serialize(Prefs, new JsonSerializerOptions { WriteIndented = true }));
			File.Move(tmp, FilePath, true);
		}
	}
}
