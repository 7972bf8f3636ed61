// Stand-in for the Unity engine: the player loop (object registry, component messages, coroutines, destroy
// queue, scene loading). Internal; the host drives it through EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Engine
	{
		static readonly List<GameObject> s_GameObjects = new List<GameObject>();
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<Object> s_DestroyQueue = new List<Object>();
		static readonly List<KeyValuePair<Object, float>> s_DelayedDestroys = new List<KeyValuePair<Object, float>>();
		internal static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
		static string s_PendingScene;
		static AsyncOperation s_PendingSceneOp;

		// Registry

		internal static void RegisterGameObject(GameObject go) { s_GameObjects.Add(go); }

		internal static List<GameObject> SceneObjects()
		{
			List<GameObject> list = new List<GameObject>();
			foreach (GameObject go in s_GameObjects)
				if (!go.m_Destroyed && go.InScene) list.Add(go);
			return list;
		}

		internal static int RootIndex(Transform t)
		{
			int i = 0;
			foreach (GameObject go in s_GameObjects)
			{
				if (go.m_Destroyed || go.m_Transform.m_Parent != null) continue;
				if (go.m_Transform == t) return i;
				i++;
			}
			return 0;
		}

		// Message lookup, cached per type: private or public, declared on the type or a base script class.

		sealed class Messages
		{
			public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
		}

		static readonly Dictionary<Type, Messages> s_MessageCache = new Dictionary<Type, Messages>();

		static Messages GetMessages(Type type)
		{
			Messages m;
			if (s_MessageCache.TryGetValue(type, out m)) return m;
			m = new Messages();
			m.Awake = FindMessage(type, "Awake");
			m.OnEnable = FindMessage(type, "OnEnable");
			m.Start = FindMessage(type, "Start");
			m.Update = FindMessage(type, "Update");
			m.FixedUpdate = FindMessage(type, "FixedUpdate");
			m.LateUpdate = FindMessage(type, "LateUpdate");
			m.OnDisable = FindMessage(type, "OnDisable");
			m.OnDestroy = FindMessage(type, "OnDestroy");
			s_MessageCache[type] = m;
			return m;
		}

		static MethodInfo FindMessage(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (mi != null) return mi;
			}
			return null;
		}

		static object Call(MonoBehaviour b, MethodInfo mi)
		{
			if (mi == null) return null;
			try
			{
				return mi.Invoke(b, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
			return null;
		}

		static void SendAwake(MonoBehaviour b)
		{
			if (b.m_Awoken) return;
			b.m_Awoken = true;
			Call(b, GetMessages(b.GetType()).Awake);
		}

		// OnEnable and OnDisable alternate: each is sent only when the other was the last one sent.
		static void SendEnable(MonoBehaviour b)
		{
			if (b.m_EnableSent) return;
			b.m_EnableSent = true;
			Call(b, GetMessages(b.GetType()).OnEnable);
			QueueStart(b);
		}

		static void SendDisable(MonoBehaviour b)
		{
			if (!b.m_EnableSent) return;
			b.m_EnableSent = false;
			Call(b, GetMessages(b.GetType()).OnDisable);
		}

		static void QueueStart(MonoBehaviour b)
		{
			if (b.m_Started || b.m_StartQueued) return;
			b.m_StartQueued = true;
			s_StartQueue.Add(b);
		}

		// Components

		internal static Component AddComponent(GameObject go, Type type, bool fill, HashSet<string> callerSets = null)
		{
			if (go == null || go.m_Destroyed) return null;
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
			{
				Debug.LogError("AddComponent asking for invalid type " + (type == null ? "null" : type.Name));
				return null;
			}
			if (type == typeof(Transform)) return go.m_Transform;
			if (type == typeof(RectTransform)) return MakeRect(go);
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type req in new Type[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (req != null && go.FindComponent(req) == null) AddComponent(go, req, true);
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.m_GameObject = go;
			go.m_Components.Add(c);
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null) s_Behaviours.Add(b);
			// Unity leaves a component added at run time with null object references, but here its
			// unset serialized fields are filled first (see FieldFiller). So Awake and OnEnable
			// already see the generated child objects and placeholders.
			if (fill) FieldFiller.Fill(c, callerSets);
			if (b != null && go.activeInHierarchy && !c.m_Destroyed)
			{
				SendAwake(b);
				if (b.enabled && go.activeInHierarchy && !c.m_Destroyed) SendEnable(b);
			}
			return c;
		}

		internal static void Register(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null) s_Behaviours.Add(b);
		}

		// What GetComponent* add when the object has none of the type asked for: not abstract types or
		// interfaces, and not where the calling code only tests whether the object holds one (see CallSites).
		internal static Component AutoAdd(GameObject go, Type type)
		{
			if (go == null || go.m_Destroyed) return null;
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface) return null;
			// Through this path, GetComponent and its kin add a missing component and return it.
			// Unity returns null, or an empty array, instead.
			if (CallSites.OnlyTested(type)) return null;
			// A prefab can't hold the scene's objects: on a copy of one, what the calling code sets itself stays unset.
			return AddComponent(go, type, true, go.InPrefabCopy ? CallSites.SetByCaller(type) : null);
		}

		// Replaces a GameObject's Transform by a RectTransform keeping its place and values (as Unity does
		// when a UI component is added); the old Transform counts as destroyed.
		static RectTransform MakeRect(GameObject go)
		{
			Transform old = go.m_Transform;
			RectTransform rt = old as RectTransform;
			if (rt != null) return rt;
			rt = new RectTransform();
			rt.m_GameObject = go;
			rt.m_LocalPosition = old.m_LocalPosition;
			rt.m_LocalRotation = old.m_LocalRotation;
			rt.m_LocalScale = old.m_LocalScale;
			rt.m_Parent = old.m_Parent;
			if (old.m_Parent != null)
			{
				int i = old.m_Parent.m_Children.IndexOf(old);
				old.m_Parent.m_Children[i] = rt;
			}
			rt.m_Children = old.m_Children;
			foreach (Transform child in rt.m_Children) child.m_Parent = rt;
			old.m_Children = new List<Transform>();
			old.m_Parent = null;
			go.m_Components[go.m_Components.IndexOf(old)] = rt;
			go.m_Transform = rt;
			old.m_Destroyed = true;
			return rt;
		}

		// Activation

		static void CollectActiveSubtree(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.m_Transform.m_Children)
				if (child.m_GameObject.activeSelf) CollectActiveSubtree(child.m_GameObject, list);
		}

		internal static void OnHierarchyActiveChanged(GameObject go, bool active)
		{
			List<GameObject> objects = new List<GameObject>();
			CollectActiveSubtree(go, objects);
			foreach (GameObject o in objects)
			{
				foreach (Component c in o.m_Components.ToArray())
				{
					// As Unity, a deactivated Animator forgets its parameters and state.
					if (!active && c is Animator) ((Animator)c).ResetState();
					MonoBehaviour b = c as MonoBehaviour;
					if (b == null || b.m_Destroyed) continue;
					if (active)
					{
						if (!o.activeInHierarchy) break;
						SendAwake(b);
						if (b.enabled && o.activeInHierarchy && !b.m_Destroyed) SendEnable(b);
					}
					else
					{
						SendDisable(b);
						StopAllCoroutines(b);
					}
				}
			}
		}

		internal static void OnBehaviourEnabledChanged(Behaviour behaviour)
		{
			MonoBehaviour b = behaviour as MonoBehaviour;
			if (b == null || b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
			if (b.enabled)
			{
				SendAwake(b);
				SendEnable(b);
			}
			else SendDisable(b);
		}

		// Destroy

		internal static void ScheduleDestroy(Object obj, float t)
		{
			if (t > 0f)
			{
				s_DelayedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.s_Time + t));
				return;
			}
			if (obj.m_DestroyPending) return;
			obj.m_DestroyPending = true;
			s_DestroyQueue.Add(obj);
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj == null || obj.m_Destroyed) return;
			GameObject go = obj as GameObject;
			if (go != null)
			{
				DestroyGameObject(go);
				return;
			}
			Component c = obj as Component;
			if (c != null)
			{
				if (c is Transform)
				{
					Debug.LogError("Destroying the transform component is not allowed.");
					return;
				}
				DestroyComponent(c);
				c.m_GameObject.m_Components.Remove(c);
				return;
			}
			obj.m_Destroyed = true;
		}

		static void DestroyComponent(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null)
			{
				SendDisable(b);
				StopAllCoroutines(b);
				if (b.m_Awoken) Call(b, GetMessages(b.GetType()).OnDestroy);
			}
			c.m_Destroyed = true;
		}

		static void DestroyGameObject(GameObject go)
		{
			if (go.activeInHierarchy) go.SetActive(false);
			List<GameObject> all = new List<GameObject>();
			CollectSubtree(go, all);
			foreach (GameObject o in all)
			{
				foreach (Component c in o.m_Components.ToArray())
					if (!c.m_Destroyed) DestroyComponent(c);
				o.m_Destroyed = true;
			}
			Transform t = go.m_Transform;
			if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
		}

		// Drops destroyed entries from the registries (once a frame, not per destroy).
		static void Compact()
		{
			s_GameObjects.RemoveAll(o => o.m_Destroyed);
			s_Behaviours.RemoveAll(b => b.m_Destroyed);
		}

		static void CollectSubtree(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.m_Transform.m_Children) CollectSubtree(child.m_GameObject, list);
		}

		static void ProcessDestroys()
		{
			for (int i = 0; i < s_DelayedDestroys.Count; i++)
			{
				if (s_DelayedDestroys[i].Value <= Time.s_Time)
				{
					ScheduleDestroy(s_DelayedDestroys[i].Key, 0f);
					s_DelayedDestroys.RemoveAt(i);
					i--;
				}
			}
			while (s_DestroyQueue.Count > 0)
			{
				Object[] queue = s_DestroyQueue.ToArray();
				s_DestroyQueue.Clear();
				foreach (Object o in queue) DestroyNow(o);
			}
			Compact();
		}

		// Coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine c = new Coroutine();
			c.m_Owner = owner;
			c.m_Routine = routine;
			s_Coroutines.Add(c);
			Step(c);
			return c;
		}

		static void Step(Coroutine c)
		{
			if (c.m_Done) return;
			bool moved;
			try
			{
				moved = c.m_Routine.MoveNext();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				moved = false;
			}
			if (c.m_Done) return;
			if (!moved)
			{
				Finish(c);
				return;
			}
			object y = c.m_Routine.Current;
			c.m_Waiting = null;
			c.m_WaitUntil = 0f;
			c.m_EndOfFrame = false;
			// Any other yielded value, WaitForFixedUpdate included, resumes like null after the
			// next frame's Update. Unity resumes WaitForFixedUpdate after the next fixed step.
			c.m_ResumeFrame = Time.s_FrameCount + 1;
			if (y is WaitForSeconds) c.m_WaitUntil = Time.s_Time + ((WaitForSeconds)y).m_Seconds;
			else if (y is WaitForEndOfFrame) c.m_EndOfFrame = true;
			else if (y is Coroutine || y is IEnumerator)
			{
				Coroutine child = y as Coroutine;
				if (child == null) child = StartCoroutine(c.m_Owner, (IEnumerator)y);
				if (!child.m_Done) c.m_Child = child;
			}
			else if (y is WWW || y is AsyncOperation) c.m_Waiting = y;
		}

		static void Finish(Coroutine c)
		{
			c.m_Done = true;
			s_Coroutines.Remove(c);
			foreach (Coroutine parent in s_Coroutines.ToArray())
			{
				if (parent.m_Child != c) continue;
				parent.m_Child = null;
				if (!parent.m_Done) Step(parent);
			}
		}

		static void Stop(Coroutine c)
		{
			c.m_Done = true;
			s_Coroutines.Remove(c);
		}

		internal static void StopAllCoroutines(MonoBehaviour owner)
		{
			foreach (Coroutine c in s_Coroutines.ToArray())
				if (c.m_Owner == owner) Stop(c);
		}

		static bool Ready(Coroutine c)
		{
			if (c.m_Child != null || c.m_EndOfFrame) return false;
			if (c.m_ResumeFrame > Time.s_FrameCount) return false;
			if (c.m_WaitUntil > Time.s_Time) return false;
			WWW www = c.m_Waiting as WWW;
			if (www != null && !www.isDone) return false;
			AsyncOperation op = c.m_Waiting as AsyncOperation;
			if (op != null && !op.isDone) return false;
			return true;
		}

		static void RunCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in s_Coroutines.ToArray())
			{
				if (c.m_Done) continue;
				if (c.m_Owner.m_Destroyed || !c.m_Owner.m_GameObject.activeInHierarchy)
				{
					Stop(c);
					continue;
				}
				if (endOfFrame)
				{
					if (!c.m_EndOfFrame) continue;
					c.m_EndOfFrame = false;
					Step(c);
				}
				else if (Ready(c)) Step(c);
			}
		}

		// Scenes

		internal static void RequestLoad(string name, AsyncOperation op)
		{
			s_PendingScene = name;
			s_PendingSceneOp = op;
		}

		internal static void LoadSceneNow(string name)
		{
			Action build;
			// A scene here is a build action registered by name through EngineHost.RegisterScene.
			// Unity loads the scene's data instead.
			if (!s_Scenes.TryGetValue(name, out build))
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
				return;
			}
			foreach (GameObject go in SceneObjects())
				if (go.m_Transform.m_Parent == null && !go.m_DontDestroyOnLoad && !go.m_Destroyed) DestroyNow(go);
			Compact();
			try
			{
				build();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		// The frame

		static void RunStarts()
		{
			bool any = true;
			while (any)
			{
				any = false;
				// In creation order: a controller starts before the objects made for its fields.
				MonoBehaviour[] queue = s_StartQueue.ToArray();
				Array.Sort(queue, (x, y) => x.m_InstanceID.CompareTo(y.m_InstanceID));
				foreach (MonoBehaviour b in queue)
				{
					if (b.m_Destroyed)
					{
						s_StartQueue.Remove(b);
						b.m_StartQueued = false;
						continue;
					}
					if (!b.m_Awoken || !b.isActiveAndEnabled || b.m_Started) continue;
					s_StartQueue.Remove(b);
					b.m_StartQueued = false;
					b.m_Started = true;
					any = true;
					IEnumerator routine = Call(b, GetMessages(b.GetType()).Start) as IEnumerator;
					if (routine != null && b.isActiveAndEnabled) StartCoroutine(b, routine);
				}
			}
		}

		static void RunMessage(Func<Messages, MethodInfo> pick)
		{
			foreach (MonoBehaviour b in s_Behaviours.ToArray())
			{
				if (b.m_Destroyed || !b.m_Started || !b.isActiveAndEnabled) continue;
				MethodInfo mi = pick(GetMessages(b.GetType()));
				if (mi != null) Call(b, mi);
			}
		}

		internal static void Frame()
		{
			WWW.WaitForPending(TimeSpan.FromSeconds(30));
			Time.s_FrameCount++;
			// deltaTime is a fixed 1/30 s on every frame, so 30 frames always make one second of
			// game time. Unity measures it from real time.
			Time.s_DeltaTime = EngineHost.FrameStep;
			Time.s_Time += Time.s_DeltaTime;

			if (s_PendingScene != null)
			{
				string name = s_PendingScene;
				AsyncOperation op = s_PendingSceneOp;
				s_PendingScene = null;
				s_PendingSceneOp = null;
				LoadSceneNow(name);
				// The load happens at the start of the frame after the request, and the
				// AsyncOperation turns done at once. It gives none of the progress Unity reports
				// over several frames.
				if (op != null) op.m_IsDone = true;
			}

			RunStarts();
			while (Time.s_FixedTime + Time.FixedStep <= Time.s_Time)
			{
				Time.s_FixedTime += Time.FixedStep;
				Time.s_InFixedStep = true;
				try { RunMessage(m => m.FixedUpdate); }
				finally { Time.s_InFixedStep = false; }
			}
			RunMessage(m => m.Update);
			RunCoroutines(false);
			RunMessage(m => m.LateUpdate);
			RunCoroutines(true);
			ProcessDestroys();
		}

		internal static void Reset()
		{
			foreach (GameObject go in s_GameObjects.ToArray())
				if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyNow(go);
			s_GameObjects.Clear();
			s_Behaviours.Clear();
			s_StartQueue.Clear();
			s_Coroutines.Clear();
			s_DestroyQueue.Clear();
			s_DelayedDestroys.Clear();
			s_Scenes.Clear();
			s_PendingScene = null;
			s_PendingSceneOp = null;
			Time.Reset();
			WWW.Reset();
			Caching.Reset();
			Resources.Reset();
			Application.Reset();
			Screen.Reset();
		}
	}
}
