// Stand-in for the Unity engine's UI events (UnityEngine.Events): UnityAction delegates and
// UnityEvent with runtime listeners. Invoke calls the listeners in the order they were added, on a
// snapshot of the list; a listener that throws is logged through Debug.LogException and the next
// one still runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	// A copy made by Object.Instantiate is to get a new event of the same type with no runtime
	// listeners, as in Unity, where only the serialized (persistent) calls are copied.
	public abstract class UnityEventBase
	{
	}

	public class UnityEvent : UnityEventBase
	{
		readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) { listeners.Add(call); }

		public void RemoveListener(UnityAction call) { listeners.Remove(call); }

		public void RemoveAllListeners() { listeners.Clear(); }

		public void Invoke()
		{
			foreach (UnityAction call in listeners.ToArray()) {
				try {
					call();
				} catch (Exception e) {
					Debug.LogException(e);
				}
			}
		}
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) { listeners.Add(call); }

		public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }

		public void RemoveAllListeners() { listeners.Clear(); }

		public void Invoke(T0 arg0)
		{
			foreach (UnityAction<T0> call in listeners.ToArray()) {
				try {
					call(arg0);
				} catch (Exception e) {
					Debug.LogException(e);
				}
			}
		}
	}
}
