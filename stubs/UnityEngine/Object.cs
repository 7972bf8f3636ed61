// Stand-in for the Unity engine: UnityEngine.Object, the base of every engine object (name, identity,
// Unity's "destroyed equals null" comparison, Instantiate, Destroy, Find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Instance IDs count up from 1, and a destroyed object compares equal to null through ==, !=,
	/// Equals and the bool conversion.
	/// </summary>
	public class Object
	{
		static int s_NextInstanceID = 1;

		[NonSerialized] internal int m_InstanceID;
		[NonSerialized] internal bool m_Destroyed;
		[NonSerialized] internal bool m_DestroyPending;
		string m_Name = "";

		public Object()
		{
			m_InstanceID = s_NextInstanceID++;
		}

		public string name
		{
			get { return GetNameInternal(); }
			set { SetNameInternal(value); }
		}

		internal virtual string GetNameInternal() { return m_Name; }
		internal virtual void SetNameInternal(string value) { m_Name = value; }

		public override int GetHashCode() { return m_InstanceID; }

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object)) return false;
			return CompareObjects(this, (Object)other);
		}

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		internal Object CloneShallow()
		{
			Object o = (Object)MemberwiseClone();
			o.m_InstanceID = s_NextInstanceID++;
			o.m_Destroyed = false;
			o.m_DestroyPending = false;
			return o;
		}

		static bool CompareObjects(Object a, Object b)
		{
			bool aNull = (object)a == null || a.m_Destroyed;
			bool bNull = (object)b == null || b.m_Destroyed;
			if (aNull && bNull) return true;
			if (aNull || bNull) return false;
			return ReferenceEquals(a, b);
		}

		public static bool operator ==(Object x, Object y) { return CompareObjects(x, y); }
		public static bool operator !=(Object x, Object y) { return !CompareObjects(x, y); }
		public static implicit operator bool(Object exists) { return !CompareObjects(exists, null); }

		// Instantiate

		public static Object Instantiate(Object original) { return Cloner.Clone(original); }

		public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original); }

		// Destroy

		public static void Destroy(Object obj)
		{
			Destroy(obj, 0f);
		}

		public static void Destroy(Object obj, float t)
		{
			if (obj == null) return;
			Engine.ScheduleDestroy(obj, t);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			if (target == null) return;
			GameObject go = target as GameObject;
			if (go == null)
			{
				Component c = target as Component;
				if (c != null) go = c.gameObject;
			}
			// A target below the root marks its whole root as kept here, whereas Unity only warns
			// and keeps nothing for an object that is not a root.
			if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
		}

		// Find

		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> result = new List<Object>();
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (!go.activeInHierarchy) continue;
				if (type.IsAssignableFrom(typeof(GameObject))) result.Add(go);
				foreach (Component c in go.m_Components)
				{
					if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
				}
			}
			return result.ToArray();
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			Object[] all = FindObjectsOfType(typeof(T));
			T[] result = new T[all.Length];
			for (int i = 0; i < all.Length; i++) result[i] = (T)all[i];
			return result;
		}
	}
}
