// Stand-in for the Unity engine: what a scene or prefab would have deserialized into a component. Scenes and
// prefabs are not written, so a component the stand-in creates gets its unset serialized fields filled:
// GameObject/Component fields with a child object named after the field, asset fields with a blank
// placeholder, strings with "", arrays and lists empty, [Serializable] classes with a new instance.
// On a copy of a prefab, the fields that the code asking for the component sets itself are left to it (see Engine.AutoAdd).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class FieldFiller
	{
		// Nested fills deeper than this leave the field null (guards types that contain their own type).
		const int MaxDepth = 6;

		static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

		static bool IsEngineBase(Type t)
		{
			return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(object);
		}

		// Unity's serialized fields: public non-static non-readonly fields not [NonSerialized], and
		// [SerializeField] non-public ones, inherited ones included.
		internal static FieldInfo[] SerializedFields(Type type)
		{
			FieldInfo[] result;
			if (s_FieldCache.TryGetValue(type, out result)) return result;
			List<FieldInfo> list = new List<FieldInfo>();
			List<Type> chain = new List<Type>();
			for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType) chain.Insert(0, t);
			foreach (Type t in chain)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
					if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
					list.Add(f);
				}
			}
			result = list.ToArray();
			s_FieldCache[type] = result;
			return result;
		}

		static int Depth(Transform t)
		{
			int d = 0;
			for (; t != null; t = t.m_Parent)
				if (t.m_GameObject.m_FilledDepth > d) d = t.m_GameObject.m_FilledDepth;
			return d;
		}

		// Fields named in leftUnset (those the caller gives) stay as they are.
		internal static void Fill(Component c, HashSet<string> leftUnset = null)
		{
			Transform t = c.transform;
			FillObject(c, c.GetType(), () => t, Depth(t), leftUnset);
		}

		static void FillObject(object target, Type type, Func<Transform> owner, int depth, HashSet<string> leftUnset = null)
		{
			foreach (FieldInfo f in SerializedFields(type))
			{
				if (leftUnset != null && leftUnset.Contains(f.Name)) continue;
				object current = f.GetValue(target);
				if (current != null)
				{
					Object o = current as Object;
					if ((object)o == null || !o.m_Destroyed) continue;
				}
				object value = ValueFor(f.FieldType, f.Name, owner, depth);
				if (value != null) f.SetValue(target, value);
			}
		}

		static object ValueFor(Type ft, string name, Func<Transform> ownerOf, int depth)
		{
			if (ft == typeof(string)) return "";
			if (ft.IsArray) return Array.CreateInstance(ft.GetElementType(), 0);
			if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(ft);
			if (typeof(Object).IsAssignableFrom(ft))
			{
				if (ft != typeof(GameObject) && !typeof(Component).IsAssignableFrom(ft)) return Placeholders.Create(ft, name);
				if (ft.IsAbstract) return null;
				Transform owner = ownerOf();
				if (ft != typeof(GameObject))
				{
					Component near = NearestAncestor(owner, ft);
					if (near != null) return near;
				}
				if (depth >= MaxDepth) return null;
				Transform child = Child(owner, name, depth);
				if (ft == typeof(GameObject)) return child.gameObject;
				if (ft == typeof(Transform)) return child;
				return child.gameObject.FindComponent(ft) ?? Engine.AddComponent(child.gameObject, ft, true);
			}
			if (!ft.IsPrimitive && !ft.IsEnum && !ft.IsAbstract && !ft.IsInterface && ft.IsClass
				&& ft.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(ft)
				&& ft.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
			{
				if (depth >= MaxDepth) return null;
				object inst = Activator.CreateInstance(ft, true);
				Transform sub = null;
				FillObject(inst, ft, () => sub ?? (sub = Child(ownerOf(), name, depth)), depth + 1);
				return inst;
			}
			return null;
		}

		// A component of the type on the owner's object or the nearest of its ancestors (a back reference
		// to the controller that holds this object), for the game's own types.
		static Component NearestAncestor(Transform owner, Type ft)
		{
			if (ft.Assembly == typeof(Object).Assembly) return null;
			for (Transform t = owner; t != null; t = t.m_Parent)
			{
				Component c = t.m_GameObject.FindComponent(ft);
				if (c != null) return c;
			}
			return null;
		}

		// The child named after the field: an existing one (e.g. made by a scene builder) or a new one.
		static Transform Child(Transform owner, string name, int depth)
		{
			foreach (Transform t in owner.m_Children)
				if (!t.m_Destroyed && t.m_GameObject.name == name) return t;
			GameObject go = new GameObject(name, false, true);
			go.m_FilledDepth = depth + 1;
			go.m_Transform.SetParent(owner, false);
			return go.m_Transform;
		}
	}
}
