// Stand-in for the Unity engine's UI graphics (UnityEngine.UI): Graphic, CanvasUpdate,
// GraphicRegistry, ICanvasRaycastFilter and GraphicRaycaster. Nothing is drawn. The graphics of a
// canvas are its active and enabled Graphic components in hierarchy order (a nested Canvas keeps
// its own), and a graphic's depth is its place in that order (-1 when the canvas does not list it).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public enum CanvasUpdate
	{
		Prelayout = 0,
		Layout = 1,
		PostLayout = 2,
		PreRender = 3,
		LatePreRender = 4,
		MaxUpdateValue = 5
	}

	[RequireComponent(typeof(RectTransform))]
	public abstract class Graphic : UIBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;

		public virtual Material material { get; set; }

		public RectTransform rectTransform {
			get { return GetComponent<RectTransform>(); }
		}

		// The nearest enabled Canvas on this object or above it.
		public Canvas canvas {
			get { return UIHierarchy.FindInParents<Canvas>(transform, true); }
		}

		public int depth {
			get {
				Canvas c = canvas;
				if (c == null) {
					return -1;
				}
				return GraphicRegistry.GetGraphicsForCanvas(c).IndexOf(this);
			}
		}

		public virtual void Rebuild(CanvasUpdate update) { }

		// False when an ICanvasRaycastFilter on this object or above it (CanvasGroup included,
		// up to one that ignores its parent groups) turns the point down.
		public virtual bool Raycast(Vector2 sp, Camera eventCamera)
		{
			if (!isActiveAndEnabled) {
				return false;
			}
			bool ignoreParentGroups = false;
			for (Transform t = transform; t != null; t = t.parent) {
				foreach (Component component in t.GetComponents<Component>()) {
					ICanvasRaycastFilter filter = component as ICanvasRaycastFilter;
					if (filter == null) {
						continue;
					}
					Behaviour behaviour = component as Behaviour;
					if (behaviour != null && !behaviour.enabled) {
						continue;
					}
					CanvasGroup group = component as CanvasGroup;
					if (group != null) {
						if (ignoreParentGroups) {
							continue;
						}
						ignoreParentGroups = group.ignoreParentGroups;
					}
					if (!filter.IsRaycastLocationValid(sp, eventCamera)) {
						return false;
					}
				}
			}
			return true;
		}
	}

	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}

	public static class GraphicRegistry
	{
		public static IList<Graphic> GetGraphicsForCanvas(Canvas canvas)
		{
			List<Graphic> graphics = new List<Graphic>();
			if (canvas != null) {
				Collect(canvas.transform, true, graphics);
			}
			return graphics;
		}

		static void Collect(Transform t, bool root, List<Graphic> graphics)
		{
			if (!t.gameObject.activeInHierarchy) {
				return;
			}
			if (!root && UIHierarchy.Has<Canvas>(t)) {
				return;
			}
			foreach (Graphic graphic in t.GetComponents<Graphic>()) {
				if (graphic.enabled) {
					graphics.Add(graphic);
				}
			}
			for (int i = 0; i < t.childCount; i++) {
				Collect(t.GetChild(i), false, graphics);
			}
		}
	}

	[RequireComponent(typeof(Canvas))]
	public class GraphicRaycaster : BaseRaycaster
	{
		Canvas canvas {
			get { return GetComponent<Canvas>(); }
		}

		public override Camera eventCamera {
			get { return canvas.worldCamera; }
		}

		// Appends the raycast-target graphics of this canvas whose rectangle holds the pointer
		// position (screen space, through eventCamera when there is one), topmost first.
		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			Camera cam = eventCamera;
			IList<Graphic> graphics = GraphicRegistry.GetGraphicsForCanvas(canvas);
			List<int> hits = new List<int>();
			Vector3[] corners = new Vector3[4];
			Vector2 p = eventData.position;
			for (int depth = 0; depth < graphics.Count; depth++) {
				Graphic graphic = graphics[depth];
				if (!graphic.raycastTarget) {
					continue;
				}
				graphic.rectTransform.GetWorldCorners(corners);
				if (cam != null) {
					for (int i = 0; i < 4; i++) {
						corners[i] = cam.WorldToScreenPoint(corners[i]);
					}
				}
				float x1 = Mathf.Min(corners[0].x, corners[2].x), x2 = Mathf.Max(corners[0].x, corners[2].x);
				float y1 = Mathf.Min(corners[0].y, corners[2].y), y2 = Mathf.Max(corners[0].y, corners[2].y);
				if (p.x < x1 || p.x > x2 || p.y < y1 || p.y > y2) {
					continue;
				}
				if (graphic.Raycast(p, cam)) {
					hits.Add(depth);
				}
			}
			for (int i = hits.Count - 1; i >= 0; i--) {
				resultAppendList.Add(new RaycastResult {
					gameObject = graphics[hits[i]].gameObject,
					module = this,
					distance = 0,
					index = resultAppendList.Count,
					depth = hits[i]
				});
			}
		}
	}

	// Looks up components without adding any (GetComponent adds a missing one in this stand-in).
	static class UIHierarchy
	{
		public static bool Has<T>(Transform t) where T : Component
		{
			return t.GetComponents<T>().Length > 0;
		}

		public static T FindInParents<T>(Transform t, bool enabledOnly) where T : Component
		{
			for (; t != null; t = t.parent) {
				foreach (T component in t.GetComponents<T>()) {
					Behaviour behaviour = component as Behaviour;
					if (!enabledOnly || behaviour == null || behaviour.enabled) {
						return component;
					}
				}
			}
			return null;
		}
	}
}
