// Stand-in for the Unity engine's UI event dispatch (UnityEngine.EventSystems.ExecuteEvents) and
// the pointer handler interfaces. Execute calls the handler on every component of the target
// object that implements it (a Behaviour only when active and enabled); a handler that throws is
// logged through Debug.LogException.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }

	public interface IPointerDownHandler : IEventSystemHandler
	{
		void OnPointerDown(PointerEventData eventData);
	}

	public interface IPointerUpHandler : IEventSystemHandler
	{
		void OnPointerUp(PointerEventData eventData);
	}

	public interface IPointerClickHandler : IEventSystemHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		public static EventFunction<IPointerDownHandler> pointerDownHandler {
			get { return (handler, eventData) => handler.OnPointerDown((PointerEventData)eventData); }
		}

		public static EventFunction<IPointerUpHandler> pointerUpHandler {
			get { return (handler, eventData) => handler.OnPointerUp((PointerEventData)eventData); }
		}

		public static EventFunction<IPointerClickHandler> pointerClickHandler {
			get { return (handler, eventData) => handler.OnPointerClick((PointerEventData)eventData); }
		}

		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			if (target == null) {
				return false;
			}
			List<T> handlers = new List<T>();
			foreach (Component component in target.GetComponents<Component>()) {
				if (!(component is T)) {
					continue;
				}
				Behaviour behaviour = component as Behaviour;
				if (behaviour != null && !behaviour.isActiveAndEnabled) {
					continue;
				}
				handlers.Add((T)(object)component);
			}
			foreach (T handler in handlers) {
				try {
					functor(handler, eventData);
				} catch (Exception e) {
					Debug.LogException(e);
				}
			}
			return handlers.Count > 0;
		}
	}
}
