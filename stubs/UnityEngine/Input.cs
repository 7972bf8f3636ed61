// Stand-in for the Unity engine: Input. Headless: no keys, no touches, no motion; taps reach the code
// through the UI events the host sends.
namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0,
		F1 = 282,
		F2 = 283,
		F3 = 284,
		F4 = 285,
		F5 = 286,
		F6 = 287,
		F7 = 288,
		F8 = 289,
		F9 = 290,
		F10 = 291,
		F11 = 292,
		F12 = 293
	}

	public struct Touch
	{
		public Vector2 position { get; set; }
	}

	public static class Input
	{
		public static bool GetKeyDown(KeyCode key) { return false; }
		public static int touchCount { get { return 0; } }
		public static Vector3 acceleration { get { return Vector3.zero; } }

		public static Touch GetTouch(int index)
		{
			throw new UnityException("Index out of bounds.");
		}
	}
}
