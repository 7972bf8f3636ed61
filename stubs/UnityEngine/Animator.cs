// Stand-in for the Unity engine: Animator, its state info and StateMachineBehaviour. No controllers are
// loaded, so the parameters are kept while the object is active (a deactivated one forgets them and its
// state, as Unity's does) and every state asked for counts as the current one, played through. What a
// state's clip switches on or off (its m_IsActive curves) is the scene's to give (host-facing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		// Every state asked about is taken to be the current one.
		public bool IsName(string name) { return true; }
		public float normalizedTime { get { return 1f; } }
		public float length { get { return 0f; } }
	}

	public sealed class Animator : Behaviour
	{
		[NonSerialized] readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();
		[NonSerialized] string m_State = "";

		public float speed { get; set; } = 1f;
		public bool logWarnings { get; set; } = true;

		public void SetBool(string name, bool value) { m_Parameters[name] = value; }
		public bool GetBool(string name) { object v; return m_Parameters.TryGetValue(name, out v) && v is bool && (bool)v; }
		public void SetFloat(string name, float value) { m_Parameters[name] = value; }
		public float GetFloat(string name) { object v; return m_Parameters.TryGetValue(name, out v) && v is float ? (float)v : 0f; }

		/// <summary>Host-facing: the child objects (by path) each state's clip shows or hides, given by the scene.</summary>
		public List<StateActivation> activations = new List<StateActivation>();

		public void Play(string stateName) { Play(stateName, 0); }
		public void Play(string stateName, int layer) { Play(stateName, layer, 0f); }
		public void Play(string stateName, int layer, float normalizedTime)
		{
			m_State = stateName;
			if (!gameObject.activeInHierarchy) return;
			foreach (StateActivation a in activations)
				if (a.state == stateName) transform.Find(a.path).gameObject.SetActive(a.active);
		}

		internal void ResetState()
		{
			m_Parameters.Clear();
			m_State = "";
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(); }
	}

	[Serializable]
	public class StateActivation
	{
		public string state, path;
		public bool active;
	}

	public abstract class StateMachineBehaviour : Object
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
	}
}
