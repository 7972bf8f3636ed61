// Stand-in for the Unity engine's UI canvas (UnityEngine.Canvas, UnityEngine.CanvasGroup): they
// keep their values and draw nothing. A CanvasGroup's interactable and blocksRaycasts reach the
// selectables and graphics below it, as in Unity.
using UnityEngine.UI;

namespace UnityEngine
{
	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		public int sortingOrder { get; set; }
		public Camera worldCamera { get; set; }

		public static void ForceUpdateCanvases() { }
	}

	public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }

		public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) { return blocksRaycasts; }
	}
}
