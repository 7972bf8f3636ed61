// Stand-in for the Unity engine: cameras, renderers, lights and the graphics entry points. They keep the values
// set on them and draw nothing; a camera's projection math is kept so screen/world conversions give numbers.
using System;

namespace UnityEngine
{
	public enum TransparencySortMode
	{
		Default = 0,
		Perspective = 1,
		Orthographic = 2
	}

	public sealed class Camera : Behaviour
	{
		// The first active and enabled camera whose object is tagged "MainCamera".
		public static Camera main
		{
			get
			{
				foreach (Camera c in FindObjectsOfType<Camera>())
					if (c.enabled && c.gameObject.tag == "MainCamera") return c;
				return null;
			}
		}

		public float fieldOfView { get; set; } = 60f;
		public TransparencySortMode transparencySortMode { get; set; }
		public int pixelWidth { get { return Screen.width; } }
		public int pixelHeight { get { return Screen.height; } }
		float aspect { get { return (float)pixelWidth / pixelHeight; } }

		// Camera space: x right, y up, looking down +z (Unity's view direction).
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = transform.InverseTransformPoint(position);
			float halfH = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
			float halfW = halfH * aspect;
			float nx = halfW != 0f ? v.x / halfW : 0f;
			float ny = halfH != 0f ? v.y / halfH : 0f;
			return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, v.z);
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			float nx = position.x / pixelWidth * 2f - 1f;
			float ny = position.y / pixelHeight * 2f - 1f;
			float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			Vector3 dir = new Vector3(nx * t * aspect, ny * t, 1f);
			return new Ray(transform.position, transform.TransformDirection(dir));
		}
	}

	public class Renderer : Component
	{
		bool m_Enabled = true;
		Material[] m_Materials = new Material[] { new Material((Shader)null) };

		public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";

		public Material material
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
		}

		public Material[] materials
		{
			get { return (Material[])m_Materials.Clone(); }
			set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
		}

		// Nothing is drawn: the bounds are a unit box at the object's position.
		public Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
	}

	public sealed class MeshRenderer : Renderer { }

	public sealed class MeshFilter : Component
	{
		Mesh m_Mesh;

		// Made on first access, as Unity gives each filter its own instance.
		public Mesh mesh { get { return m_Mesh ?? (m_Mesh = new Mesh()); } set { m_Mesh = value; } }
	}

	public sealed class Light : Behaviour
	{
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public Color color { get; set; } = Color.white;
	}

	public sealed class ParticleSystem : Component
	{
		public struct Particle
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
		}

		bool m_Playing;

		public Color startColor { get; set; } = Color.white;
		public float startSize { get; set; } = 1f;
		public bool enableEmission { get; set; } = true;
		public bool isPlaying { get { return m_Playing; } }

		// Nothing is emitted.
		public int particleCount { get { return 0; } }

		public void Play() { m_Playing = true; }
		public void Stop() { m_Playing = false; }
		public int GetParticles(Particle[] particles) { return 0; }
		public void SetParticles(Particle[] particles, int size) { }
	}

	public sealed class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; }
	}

	public sealed class Texture3D : Texture
	{
		readonly int m_Depth;
		Color[] m_Pixels;

		public Texture3D(int width, int height, int depth, TextureFormat format, bool mipmap)
		{
			m_Width = width;
			m_Height = height;
			m_Depth = depth;
			m_Pixels = new Color[width * height * depth];
		}

		public int depth { get { return m_Depth; } }
		public void SetPixels(Color[] colors) { m_Pixels = (Color[])colors.Clone(); }
		public Color[] GetPixels() { return (Color[])m_Pixels.Clone(); }
		public void Apply() { }
	}

	public static class Graphics
	{
		// Nothing is drawn.
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
	}
}

namespace UnityEngine.Rendering
{
	// src imports this namespace; nothing of it is drawn here.
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1
	}
}
