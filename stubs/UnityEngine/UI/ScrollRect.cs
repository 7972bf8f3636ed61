// Stand-in for the Unity engine's UI scroll view (UnityEngine.UI.ScrollRect): keeps its settings,
// velocity and normalized scroll position (starting at the top left); nothing moves by itself.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform))]
	public class ScrollRect : UIBehaviour
	{
		public RectTransform content;

		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public bool inertia { get; set; } = true;
		public Vector2 velocity { get; set; }
		public float horizontalNormalizedPosition { get; set; } = 0f;
		public float verticalNormalizedPosition { get; set; } = 1f;

		public virtual void StopMovement()
		{
			velocity = Vector2.zero;
		}
	}
}
