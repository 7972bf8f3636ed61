// Stand-in for the Unity engine: Time (advanced by the host's fixed frame step, so runs repeat).
namespace UnityEngine
{
	public static class Time
	{
		internal static float s_Time;
		internal static float s_DeltaTime;
		internal static float s_FixedTime;
		internal const float FixedStep = 0.02f;
		internal static int s_FrameCount;
		internal static bool s_InFixedStep;

		// Inside FixedUpdate, time and deltaTime are the fixed step's, as Unity.
		public static float time { get { return s_InFixedStep ? s_FixedTime : s_Time; } }
		public static float deltaTime { get { return s_InFixedStep ? FixedStep : s_DeltaTime; } }
		public static float fixedDeltaTime { get { return FixedStep; } }
		public static int frameCount { get { return s_FrameCount; } }

		internal static void Reset()
		{
			s_Time = s_DeltaTime = s_FixedTime = 0f;
			s_FrameCount = 0;
			s_InFixedStep = false;
		}
	}
}
