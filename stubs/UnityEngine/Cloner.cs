// Stand-in for the Unity engine: what Object.Instantiate does. A GameObject tree is deep-copied with its
// components; serialized values are copied as Unity's serializer would (references into the copied tree
// re-pointed to the copy, lists/arrays/[Serializable] objects copied, the rest left to the new instance).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Cloner
	{
		internal static Object Clone(Object original)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject srcGo = original as GameObject;
			if (srcGo == null && original is Component) srcGo = ((Component)original).gameObject;
			if (srcGo == null)
			{
				Object copy = original is Material ? new Material((Material)original) : original.CloneShallow();
				copy.name = original.name + "(Clone)";
				return copy;
			}

			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
			GameObject root = CopyTree(srcGo, map, pairs);
			root.m_IsAsset = true; // keeps the copy quiet while it is put together
			root.m_PrefabCopy = !srcGo.InScene;
			foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, p.Key.GetType(), map);
			root.name = srcGo.name + "(Clone)";

			// The copy is a root object placed where the original is in the world.
			Transform rt = root.m_Transform;
			if (srcGo.m_Transform.m_Parent != null)
			{
				rt.m_LocalPosition = srcGo.m_Transform.position;
				rt.m_LocalRotation = srcGo.m_Transform.rotation;
				rt.m_LocalScale = srcGo.m_Transform.lossyScale;
			}
			root.m_IsAsset = false;
			if (root.activeInHierarchy) Engine.OnHierarchyActiveChanged(root, true);
			return (Object)map[original];
		}

		static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			GameObject dst = new GameObject(src.name, true, src.m_Transform is RectTransform);
			dst.m_IsAsset = false;
			dst.SetActiveQuiet(src.activeSelf);
			dst.m_FilledDepth = src.m_FilledDepth;
			dst.tag = src.tag;
			map[src] = dst;
			foreach (Component c in src.m_Components)
			{
				if (c.m_Destroyed) continue;
				Component n;
				if (c is Transform) n = dst.m_Transform;
				else
				{
					n = (Component)Activator.CreateInstance(c.GetType(), true);
					n.m_GameObject = dst;
					dst.m_Components.Add(n);
					Engine.Register(n);
				}
				map[c] = n;
				pairs.Add(new KeyValuePair<Component, Component>(c, n));
			}
			foreach (Transform child in src.m_Transform.m_Children)
			{
				if (child.m_Destroyed || child.m_GameObject.m_Destroyed) continue;
				GameObject dc = CopyTree(child.m_GameObject, map, pairs);
				dc.m_Transform.m_Parent = dst.m_Transform;
				dst.m_Transform.m_Children.Add(dc.m_Transform);
			}
			return dst;
		}

		static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

		// Copies what Unity serializes: for the engine's own classes every field not [NonSerialized]; for the
		// game's classes public non-readonly fields and [SerializeField] ones.
		static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
					if (!IsEngineType(t) && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
					object v;
					if (TryCloneValue(f.GetValue(src), map, out v)) f.SetValue(dst, v);
				}
			}
		}

		static bool TryCloneValue(object v, Dictionary<object, object> map, out object result)
		{
			result = null;
			// A null value stays null here. Unity's serializer turns a null array, List or
			// [Serializable] class field into an empty or newly made one.
			if (v == null) return true;
			Type vt = v.GetType();
			Object o = v as Object;
			if ((object)o != null)
			{
				object mapped;
				result = map.TryGetValue(o, out mapped) ? mapped : o;
				return true;
			}
			if (vt.IsValueType || v is string) { result = v; return true; }
			if (v is Delegate) return false;
			object done;
			if (map.TryGetValue(v, out done)) { result = done; return true; }
			if (vt.IsArray)
			{
				Array a = (Array)v;
				Array copy = Array.CreateInstance(vt.GetElementType(), a.Length);
				map[v] = copy;
				for (int i = 0; i < a.Length; i++)
				{
					object e;
					if (TryCloneValue(a.GetValue(i), map, out e)) copy.SetValue(e, i);
				}
				result = copy;
				return true;
			}
			if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(vt);
				map[v] = list;
				foreach (object item in (IList)v)
				{
					object e;
					if (TryCloneValue(item, map, out e)) list.Add(e);
				}
				result = list;
				return true;
			}
			if (vt.Assembly == typeof(object).Assembly || !vt.IsDefined(typeof(SerializableAttribute), false)) return false;
			if (vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return false;
			object inst = Activator.CreateInstance(vt, true);
			// Entering the instance in map means two fields that held one object end up sharing
			// one copy. Unity's serializer gives each field its own copy of a plain [Serializable]
			// object.
			map[v] = inst;
			CopyFields(v, inst, vt, map);
			result = inst;
			return true;
		}
	}
}
