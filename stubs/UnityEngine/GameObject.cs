// Stand-in for the Unity engine: GameObject (active state, components, lookup). Components asked for by
// GetComponent* and not present are added, since scenes and prefabs are not written (see Engine.AutoAdd for
// the exceptions).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		[NonSerialized] internal List<Component> m_Components = new List<Component>();
		[NonSerialized] internal Transform m_Transform;
		[NonSerialized] internal bool m_DontDestroyOnLoad;
		// A prefab/asset placeholder: not part of the scene, runs no messages; Instantiate gives a live copy.
		[NonSerialized] internal bool m_IsAsset;
		// A copy of a prefab asset made by Instantiate.
		[NonSerialized] internal bool m_PrefabCopy;
		// How many field fills deep this object was created (see FieldFiller).
		[NonSerialized] internal int m_FilledDepth;
		bool m_ActiveSelf = true;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name) : this(name, false, false) { }

		public GameObject(string name, params Type[] components) : this(name, false, false)
		{
			foreach (Type t in components) AddComponent(t);
		}

		// The objects the stand-in makes (path lookups, field fills, placeholders) hold a RectTransform, which
		// serves both UI and 3D callers; "new GameObject()" gets a plain Transform, as in Unity.
		internal GameObject(string name, bool asset, bool rect)
		{
			this.name = name;
			m_IsAsset = asset;
			Transform t = rect ? new RectTransform() : new Transform();
			t.m_GameObject = this;
			m_Transform = t;
			m_Components.Add(t);
			Engine.RegisterGameObject(this);
		}

		public Transform transform { get { return m_Transform; } }
		public GameObject gameObject { get { return this; } }

		public string tag { get; set; } = "Untagged";

		public bool activeSelf { get { return m_ActiveSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				if (m_Destroyed || m_IsAsset) return false;
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
				{
					GameObject go = t.m_GameObject;
					if (!go.m_ActiveSelf || go.m_IsAsset) return false;
				}
				return true;
			}
		}

		internal bool InScene
		{
			get
			{
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
					if (t.m_GameObject.m_IsAsset) return false;
				return true;
			}
		}

		internal bool InPrefabCopy
		{
			get
			{
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
					if (t.m_GameObject.m_PrefabCopy) return true;
				return false;
			}
		}

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value) return;
			bool was = activeInHierarchy;
			m_ActiveSelf = value;
			bool now = activeInHierarchy;
			if (was != now) Engine.OnHierarchyActiveChanged(this, now);
		}

		internal void SetActiveQuiet(bool value) { m_ActiveSelf = value; }


		// Components

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType) { return Engine.AddComponent(this, componentType, true); }

		internal Component FindComponent(Type type)
		{
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}

		public Component GetComponent(Type type)
		{
			Component c = FindComponent(type);
			if (c == null) c = Engine.AutoAdd(this, type);
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		// As GetComponent: when the object holds none, one is added.
		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && c is T) list.Add((T)(object)c);
			if (list.Count == 0)
			{
				Component c = Engine.AutoAdd(this, typeof(T));
				if (c != null) list.Add((T)(object)c);
			}
			return list.ToArray();
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			Component c = FindInChildren(typeof(T), includeInactive);
			// Not found among active ones: an inactive one stands in rather than adding a second.
			if (c == null && !includeInactive) c = FindInChildren(typeof(T), true);
			if (c == null) c = Engine.AutoAdd(this, typeof(T));
			return (T)(object)c;
		}

		// Active for a search: this object and its ancestors are active (a prefab asset counts as active).
		internal bool ActiveForSearch
		{
			get
			{
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
					if (!t.m_GameObject.m_ActiveSelf) return false;
				return true;
			}
		}

		internal Component FindInChildren(Type type, bool includeInactive)
		{
			if (!includeInactive && !ActiveForSearch) return null;
			return FindInChildrenBelow(type, includeInactive);
		}

		Component FindInChildrenBelow(Type type, bool includeInactive)
		{
			if (!includeInactive && !m_ActiveSelf) return null;
			Component c = FindComponent(type);
			if (c != null) return c;
			foreach (Transform child in m_Transform.m_Children)
			{
				c = child.m_GameObject.FindInChildrenBelow(type, includeInactive);
				if (c != null) return c;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			bool active = includeInactive || ActiveForSearch;
			if (active) CollectInChildren(list, includeInactive);
			if (list.Count == 0 && FindInChildren(typeof(T), true) == null)
			{
				Component c = Engine.AutoAdd(this, typeof(T));
				if (c != null && active) list.Add((T)(object)c);
			}
			return list.ToArray();
		}

		void CollectInChildren<T>(List<T> list, bool includeInactive)
		{
			if (!includeInactive && !m_ActiveSelf) return;
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && c is T) list.Add((T)(object)c);
			foreach (Transform child in m_Transform.m_Children)
				child.m_GameObject.CollectInChildren(list, includeInactive);
		}

		public T GetComponentInParent<T>()
		{
			for (Transform t = m_Transform; t != null; t = t.m_Parent)
			{
				Component c = t.m_GameObject.FindComponent(typeof(T));
				if (c != null) return (T)(object)c;
			}
			return (T)(object)Engine.AutoAdd(this, typeof(T));
		}

		// Global lookup by name or path ("Canvas/Panel/Button", "/Root/Child"), active objects only, as Unity.
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			bool rooted = name.StartsWith("/");
			string path = rooted ? name.Substring(1) : name;
			string[] parts = path.Split('/');
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
				Transform t = go.m_Transform;
				bool ok = true;
				for (int i = parts.Length - 2; i >= 0; i--)
				{
					t = t.m_Parent;
					if (t == null || t.m_GameObject.name != parts[i]) { ok = false; break; }
				}
				if (ok && rooted && t.m_Parent != null) ok = false;
				if (ok) return go;
			}
			return null;
		}
	}
}
