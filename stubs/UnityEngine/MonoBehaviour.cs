// Stand-in for the Unity engine: MonoBehaviour (the script base class: coroutines) and the yield instructions.
using System;
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool m_Awoken;
		[NonSerialized] internal bool m_Started;
		[NonSerialized] internal bool m_StartQueued;
		[NonSerialized] internal bool m_EnableSent;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			return Engine.StartCoroutine(this, routine);
		}

		public void StopAllCoroutines() { Engine.StopAllCoroutines(this); }
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour m_Owner;
		internal IEnumerator m_Routine;
		internal bool m_Done;
		internal object m_Waiting;
		internal float m_WaitUntil;
		internal int m_ResumeFrame;
		internal bool m_EndOfFrame;
		internal Coroutine m_Child;

		internal Coroutine() { }
	}

	public sealed class WaitForSeconds
	{
		internal float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame
	{
		public WaitForEndOfFrame() { }
	}

	public class AsyncOperation
	{
		internal bool m_IsDone;

		public bool isDone { get { return m_IsDone; } }
		/// <summary>
		/// Progress here is only ever 0 or 1, unlike Unity, which reports values in between while
		/// the operation runs.
		/// </summary>
		public float progress { get { return m_IsDone ? 1f : 0f; } }
	}
}
