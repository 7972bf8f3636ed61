// Stand-in for the Unity engine: asset types (textures, sprites, materials, shaders, fonts, meshes, text assets).
// They keep the values set on them and draw nothing; missing art is a blank placeholder named after the asset.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Texture : Object
	{
		internal int m_Width = 2;
		internal int m_Height = 2;

		public virtual int width { get { return m_Width; } set { m_Width = value; } }
		public virtual int height { get { return m_Height; } set { m_Height = value; } }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
	}

	public sealed class Texture2D : Texture
	{
		Color[] m_Pixels;

		public Texture2D(int width, int height) { m_Width = width; m_Height = height; m_Pixels = new Color[width * height]; }

		// Coordinates are clamped to the texture, as with TextureWrapMode.Clamp.
		public Color GetPixel(int x, int y)
		{
			if (m_Pixels.Length == 0) return Color.clear;
			// The wrapMode property is never read here, so coordinates are always clamped; Unity
			// wraps them when the mode is Repeat, which is the default on this class.
			x = Mathf.Clamp(x, 0, m_Width - 1);
			y = Mathf.Clamp(y, 0, m_Height - 1);
			return m_Pixels[y * m_Width + x];
		}

		public Color[] GetPixels() { return (Color[])m_Pixels.Clone(); }
		public void SetPixels(Color[] colors) { m_Pixels = (Color[])colors.Clone(); }
		public void Apply() { }
	}

	public sealed class Sprite : Object
	{
		internal Texture2D m_Texture;
		internal Rect m_Rect;
		internal Vector2 m_Pivot;

		internal Sprite() { }

		public Texture2D texture { get { return m_Texture; } }
		public Rect rect { get { return m_Rect; } }
		public Rect textureRect { get { return m_Rect; } }
		public Vector4 border { get { return Vector4.zero; } }
		/// <summary>
		/// The bounds are in pixels and centred on the origin, and the pivot is ignored. Unity
		/// divides the rect by pixelsPerUnit (100 for this Create overload) and shifts the centre
		/// by the pivot, so a 2x2 sprite is 0.02 units wide there.
		/// </summary>
		public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(m_Rect.width, m_Rect.height, 0f)); } }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
		{
			Sprite s = new Sprite();
			s.m_Texture = texture;
			s.m_Rect = rect;
			s.m_Pivot = pivot;
			return s;
		}
	}

	public sealed class Shader : Object
	{
		internal Shader() { }

		public static Shader Find(string name)
		{
			// Any name gives a new shader here. Unity returns null for a name it does not know.
			Shader s = new Shader();
			s.name = name;
			return s;
		}

		public static void SetGlobalFloat(string name, float value) { } // nothing is drawn
		public static void SetGlobalVector(string name, Vector4 vec) { } // nothing is drawn
	}

	public class Material : Object
	{
		Shader m_Shader;
		Dictionary<string, object> m_Properties = new Dictionary<string, object>();

		// A material always has a shader, as in Unity: without one it gets the default ("Standard").
		public Material(Shader shader) { m_Shader = shader ?? Shader.Find("Standard"); }
		public Material(Material source)
		{
			m_Shader = source.m_Shader;
			m_Properties = new Dictionary<string, object>(source.m_Properties);
			name = source.name;
		}

		public Shader shader { get { return m_Shader; } set { m_Shader = value; } }

		public Texture mainTexture { get { return m_Properties.TryGetValue("_MainTex", out object v) ? v as Texture : null; } set { m_Properties["_MainTex"] = value; } }

		public void SetFloat(string name, float value) { m_Properties[name] = value; }
		public float GetFloat(string name) { object v; return m_Properties.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
		public void SetColor(string name, Color value) { m_Properties[name] = value; }
		public Color GetColor(string name) { object v; return m_Properties.TryGetValue(name, out v) && v is Color ? (Color)v : Color.white; }
		public void SetVector(string name, Vector4 value) { m_Properties[name] = value; }
		/// <summary>
		/// This is true only for properties set on this material or on its source. Unity asks the
		/// shader, so a property the shader declares is found even before it is set.
		/// </summary>
		public bool HasProperty(string name) { return m_Properties.ContainsKey(name); }
	}

	public sealed class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }
	}

	public sealed class Mesh : Object
	{
		Vector2[] m_UV = new Vector2[0];

		public Mesh() { }

		public Vector2[] uv
		{
			get { return (Vector2[])m_UV.Clone(); }
			set { m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}
	}

	public class TextAsset : Object
	{
		internal byte[] m_Bytes = new byte[0];

		public TextAsset() { }

		public string text { get { return System.Text.Encoding.UTF8.GetString(m_Bytes); } }
		public byte[] bytes { get { return m_Bytes; } }
	}

	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}

	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1
	}

	public enum TextureFormat
	{
		Alpha8 = 1,
		ARGB4444 = 2,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5
	}
}
