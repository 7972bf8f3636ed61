// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): UIBehaviour, the
// EventSystem, event data and raycast results, and the raycaster base. No input is read: the
// host makes the event data and hands it to ExecuteEvents.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }

		protected virtual void OnEnable() { }

		protected virtual void Start() { }

		protected virtual void OnDisable() { }

		protected virtual void OnDestroy() { }

		public virtual bool IsActive() { return isActiveAndEnabled; }
	}

	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> systems = new List<EventSystem>();

		// The first enabled EventSystem, as in Unity; null while there is none.
		public static EventSystem current {
			get { return systems.Count > 0 ? systems[0] : null; }
		}

		protected override void OnEnable() { systems.Add(this); }

		protected override void OnDisable() { systems.Remove(this); }
	}

	public class BaseEventData
	{
		protected readonly EventSystem m_EventSystem;

		public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 pressPosition { get; set; }
		public InputButton button { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }

		public Camera pressEventCamera {
			get { return pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera; }
		}
	}

	public struct RaycastResult
	{
		public GameObject gameObject;
		public BaseRaycaster module;
		public float distance;
		public float index;
		public int depth;
	}

	public abstract class BaseRaycaster : UIBehaviour
	{
		public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

		public abstract Camera eventCamera { get; }
	}

	// Sits on a camera and reports it as the press camera of the pointer events it raises; hits no colliders here.
	public class PhysicsRaycaster : BaseRaycaster
	{
		public override Camera eventCamera { get { return GetComponent<Camera>(); } }

		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
	}
}
