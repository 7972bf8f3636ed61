// Stand-in for the Unity engine: UnityEngine.Random, seeded from EngineHost.Seed (System.Random underneath).
namespace UnityEngine
{
	public static class Random
	{
		static System.Random s_Rng;

		static System.Random Rng
		{
			get
			{
				if (s_Rng == null) s_Rng = new System.Random(EngineHost.Seed);
				return s_Rng;
			}
		}

		internal static void Reseed() { s_Rng = null; }

		// Max exclusive; returns min when max <= min, as Unity.
		public static int Range(int min, int max)
		{
			if (max <= min) return min;
			return Rng.Next(min, max);
		}

		// Both ends inclusive.
		public static float Range(float min, float max)
		{
			float t = Rng.Next(0, 16777217) / 16777216f;
			return min + (max - min) * t;
		}

		public static Vector3 insideUnitSphere
		{
			get
			{
				while (true)
				{
					Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
					if (v.sqrMagnitude <= 1f) return v;
				}
			}
		}
	}
}
