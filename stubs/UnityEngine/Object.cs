// Stand-in for UnityEngine's Object (the engine can't be had here): names, "fake null" for destroyed
// objects, Instantiate/Destroy and the object lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum HideFlags { None = 0, HideInHierarchy = 1 }

	public class Object
	{
		static int nextId;
		readonly int id = ++nextId;
		string objName = "";
		internal bool destroyed;

		public virtual string name { get => objName; set => objName = value; }
		public HideFlags hideFlags { get; set; }

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
		public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
		public static bool operator !=(Object x, Object y) => !(x == y);
		public static implicit operator bool(Object exists) => !IsNull(exists);
		public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
		public override int GetHashCode() => id;
		public override string ToString() => name + " (" + GetType().FullName + ")";

		public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

		public static Object Instantiate(Object original)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			if (original is GameObject go) return Cloner.Instantiate(new[] { go }, true)[0];
			if (original is Component c)
			{
				var map = new Dictionary<Object, Object>();
				Cloner.Instantiate(new[] { c.gameObject }, true, map);
				return map[c];
			}
			var o = (Object)original.MemberwiseClone();
			o.name = original.name + "(Clone)";
			return o;
		}

		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (obj == null) return;
			Lifecycle.QueueDestroy(obj, t);
		}

		/// <summary>
		/// This does nothing, unlike Unity, which keeps target (for a GameObject, the whole object)
		/// alive when another scene is loaded.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
		public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false);

		internal static T[] Find<T>(bool all)
		{
			var result = new List<T>();
			foreach (var go in GameObject.all.ToArray())
			{
				if (go.destroyed || !all && !go.activeInHierarchy) continue;
				if (go is T g) result.Add(g);
				foreach (var c in go.components)
					if (c is T t) result.Add(t);
			}
			return result.ToArray();
		}
	}
}
