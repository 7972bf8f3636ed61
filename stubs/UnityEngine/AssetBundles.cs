// Stand-in for the Unity engine: AssetBundle, Resources, their async requests and Caching. No art ships with
// the project, so every asset asked for is a blank placeholder of the asked type, named after the asset; only a data
// file shipped under Resources/ loads as a TextAsset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	internal static class Placeholders
	{
		// A blank asset of the given type; a GameObject is a prefab asset: outside the scene, running nothing,
		// Instantiate gives a live copy.
		internal static Object Create(Type type, string name)
		{
			if (type == null || type == typeof(Object) || type == typeof(GameObject)) return new GameObject(name, true, true);
			if (typeof(Component).IsAssignableFrom(type))
			{
				GameObject prefab = new GameObject(name, true, true);
				return prefab.GetComponent(type);
			}
			Object o;
			if (type == typeof(Texture) || type == typeof(Texture2D)) o = BlankTexture();
			else if (type == typeof(Sprite)) o = Sprite.Create(BlankTexture(), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
			else if (type == typeof(Material)) o = new Material((Shader)null);
			else if (type == typeof(Shader)) o = Shader.Find(name);
			else if (type.IsAbstract) return null;
			else o = (Object)Activator.CreateInstance(type, true);
			o.name = name;
			return o;
		}

		// Opaque white, so that what tests a sprite's pixels sees it as solid.
		static Texture2D BlankTexture()
		{
			Texture2D t = new Texture2D(2, 2);
			t.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
			return t;
		}

		// The asset name of a path: its last segment.
		internal static string NameOf(string path)
		{
			int i = path.LastIndexOf('/');
			return i >= 0 ? path.Substring(i + 1) : path;
		}
	}

	public sealed class AssetBundle : Object
	{
		// The same asset is returned for the same name and type, as Unity does.
		readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>();

		internal AssetBundle() { }

		internal static AssetBundle FromBytes(string name, byte[] bytes)
		{
			AssetBundle b = new AssetBundle();
			b.name = name;
			return b;
		}

		internal Object Load(string name, Type type)
		{
			string key = type.FullName + ":" + name;
			Object o;
			if (!m_Loaded.TryGetValue(key, out o) || o == null)
			{
				o = Placeholders.Create(type, Placeholders.NameOf(name));
				m_Loaded[key] = o;
			}
			return o;
		}

		public T LoadAsset<T>(string name) where T : Object { return (T)Load(name, typeof(T)); }

		public AssetBundleRequest LoadAssetAsync(string name, Type type)
		{
			AssetBundleRequest r = new AssetBundleRequest();
			r.m_Bundle = this;
			r.m_Name = name;
			r.m_Type = type;
			r.m_IsDone = true;
			return r;
		}

		public void Unload(bool unloadAllLoadedObjects) { }
	}

	public sealed class AssetBundleRequest : AsyncOperation
	{
		internal AssetBundle m_Bundle;
		internal string m_Name;
		internal Type m_Type;

		public Object asset { get { return m_Bundle.Load(m_Name, m_Type); } }
	}

	public sealed class ResourceRequest : AsyncOperation
	{
		internal string m_Path;
		internal Type m_Type;
		Object m_Asset;

		public Object asset
		{
			get
			{
				if (m_Asset == null) m_Asset = Resources.Load(m_Path, m_Type);
				return m_Asset;
			}
		}
	}

	public static class Resources
	{
		static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

		// The same asset is returned for the same path and type, as Unity does.
		internal static Object Load(string path, Type type)
		{
			string key = type.FullName + ":" + path;
			Object o;
			if (s_Loaded.TryGetValue(key, out o) && o != null) return o;
			o = (type == typeof(TextAsset) ? LoadFile(path) : null) ?? Placeholders.Create(type, Placeholders.NameOf(path));
			s_Loaded[key] = o;
			return o;
		}

		// A data file that the project ships under Resources/ beside the program (src/Resources/, as Unity's
		// Assets/Resources), found by its path without the extension.
		static TextAsset LoadFile(string path)
		{
			string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
			string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*") : new string[0];
			if (files.Length == 0) return null;
			TextAsset asset = new TextAsset();
			asset.m_Bytes = File.ReadAllBytes(files[0]);
			asset.name = Placeholders.NameOf(path);
			return asset;
		}

		// Untyped: a path inside a folder is taken as a prefab (board/...), a top-level name as a data file.
		public static Object Load(string path)
		{
			return Load(path, path.IndexOf('/') >= 0 ? typeof(GameObject) : typeof(TextAsset));
		}

		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

		public static ResourceRequest LoadAsync<T>(string path) where T : Object
		{
			ResourceRequest r = new ResourceRequest();
			r.m_Path = path;
			r.m_Type = typeof(T);
			r.m_IsDone = true;
			return r;
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			AsyncOperation op = new AsyncOperation();
			op.m_IsDone = true;
			return op;
		}

		internal static void Reset() { s_Loaded.Clear(); }
	}

	// Keeps url+version of what LoadFromCacheOrDownload fetched, in memory.
	public static class Caching
	{
		static readonly Dictionary<string, long> s_Cached = new Dictionary<string, long>();

		static string Key(string url, int version) { return version + "@" + url; }

		internal static void Add(string url, int version, long size) { s_Cached[Key(url, version)] = size; }

		public static bool ready { get { return true; } }

		public static bool IsVersionCached(string url, int version) { return s_Cached.ContainsKey(Key(url, version)); }

		public static bool MarkAsUsed(string url, int version) { return IsVersionCached(url, version); }

		public static long spaceOccupied
		{
			get
			{
				long total = 0;
				foreach (long size in s_Cached.Values) total += size;
				return total;
			}
		}

		internal static void Reset() { s_Cached.Clear(); }
	}
}
