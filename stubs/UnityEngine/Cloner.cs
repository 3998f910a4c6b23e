// Stand-in for Unity's serialization as Instantiate uses it (the engine can't be had here): deep copies
// of GameObject trees and their components' serialized fields, references inside the copy re-pointed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
	static class Cloner
	{
		static readonly object Skip = new object();
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static GameObject[] Instantiate(IList<GameObject> roots, bool cloneNames, Dictionary<Object, Object> map = null)
		{
			map ??= new Dictionary<Object, Object>();
			var copies = roots.Select(r => CopyTree(r, null, map)).ToArray();
			foreach (var pair in map.ToList())
				if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map);
			for (int i = 0; i < copies.Length; i++) if (cloneNames) copies[i].name = roots[i].name + "(Clone)";
			foreach (var g in map.Values.OfType<GameObject>()) g.isPrefab = false;
			foreach (var g in copies) if (g.activeInHierarchy) Lifecycle.ActiveChanged(g, true);
			return copies;
		}

		static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
		{
			var g = new GameObject(src.name) { isPrefab = true, tag = src.tag, hideFlags = src.hideFlags, active = src.activeSelf };
			map[src] = g;
			map[src.transform] = g.transform;
			g.transform.CopyFrom(src.transform);
			foreach (var c in src.components.Where(c => !(c is Transform)))
			{
				var d = g.AddComponent(c.GetType());
				if (c is Behaviour b) ((Behaviour)d).on = b.on;
				d.hideFlags = c.hideFlags;
				map[c] = d;
			}
			if (parent != null) g.transform.SetParent(parent, false);
			foreach (var child in src.transform.children) CopyTree(child.gameObject, g.transform, map);
			return g;
		}

		static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly;
		static bool IsBase(Type t) => t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object) || t == typeof(object);

		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (var t = type; t != null && !IsBase(t); t = t.BaseType)
				foreach (var f in t.GetFields(Fields))
					if (IsEngine(t) || IsSerialized(f)) yield return f;
		}

		static bool IsSerialized(FieldInfo f) => !f.IsInitOnly && !f.Attributes.HasFlag(FieldAttributes.NotSerialized) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && IsSerializable(f.FieldType);

		internal static bool IsSerializable(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
			return IsPlain(t);
		}

		internal static bool IsPlain(Type t)
		{
			string asm = t.Assembly.GetName().Name;
			return !t.IsAbstract && !t.IsInterface && !t.IsPrimitive && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t)
				&& (IsEngine(t) || t.Attributes.HasFlag(TypeAttributes.Serializable) && t.Assembly != typeof(object).Assembly && !asm.StartsWith("System") && !asm.StartsWith("Newtonsoft"));
		}

		static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth = 0)
		{
			foreach (var f in SerializedFields(type))
			{
				var v = Copy(f.GetValue(src), map, depth);
				if (v != Skip) f.SetValue(dst, v);
			}
		}

		static object Copy(object v, Dictionary<Object, Object> map, int depth)
		{
			switch (v)
			{
				case null: return null;
				case Object o: return map.TryGetValue(o, out var m) ? m : o;
				case string _: return v;
				case Delegate _: return Skip;
				case Array a:
					var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) { var e = Copy(a.GetValue(i), map, depth); if (e != Skip) arr.SetValue(e, i); }
					return arr;
			}
			var t = v.GetType();
			if (t.IsPrimitive || t.IsEnum || depth > 8) return v;
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(t);
				foreach (var e in (IList)v) { var c = Copy(e, map, depth); if (c != Skip) list.Add(c); }
				return list;
			}
			if (!IsPlain(t)) return t.IsValueType ? v : Skip;
			var copy = t.IsValueType ? v : New(t);
			CopyFields(v, copy, t, map, depth + 1);
			return copy;
		}

		internal static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
			? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

		internal static void FillDefaults(object target, int depth = 0)
		{
			if (depth > 6 || IsEngine(target.GetType())) return;
			foreach (var f in SerializedFields(target.GetType()))
			{
				if (f.GetValue(target) != null || typeof(Object).IsAssignableFrom(f.FieldType) || f.FieldType.IsValueType) continue;
				var t = f.FieldType;
				object v = t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : New(t);
				f.SetValue(target, v);
				if (IsPlain(t)) FillDefaults(v, depth + 1);
			}
		}
	}
}
