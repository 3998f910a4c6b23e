// Stand-in for UnityEngine's GameObject (the engine can't be had here): a named, tagged holder of
// components with its own and inherited active state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		internal bool isPrefab;
		internal bool active = true;
		Transform trans;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name)
		{
			this.name = name;
			all.Add(this);
			// Every object gets a RectTransform here, whereas Unity gives a new GameObject a plain
			// Transform.
			trans = AddComponent<RectTransform>();
		}

		/// <summary>
		/// Any string is accepted as a tag here, whereas Unity rejects a tag that is not defined in
		/// its tag list.
		/// </summary>
		public string tag { get; set; } = "Untagged";
		public GameObject gameObject => this;
		public Transform transform => trans;
		public bool activeSelf => active;
		internal string path => trans.parent == null ? name : trans.parent.gameObject.path + "/" + name;
		public bool activeInHierarchy => active && !isPrefab && !destroyed && (trans.parent == null || trans.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (active == value) return;
			bool was = activeInHierarchy;
			active = value;
			if (was != activeInHierarchy) Lifecycle.ActiveChanged(this, !was);
		}

		public static GameObject FindWithTag(string tag) => all.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			foreach (var r in type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
				foreach (var t in new[] { r.m_Type0, r.m_Type1 })
					if (t != null && GetComponent(t) == null) AddComponent(t);
			var c = (Component)Activator.CreateInstance(type, true);
			c.go = this;
			components.Add(c);
			Cloner.FillDefaults(c);
			Lifecycle.Added(c);
			return c;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			Collect(this, list, includeInactive);
			return list.ToArray();
		}
		static void Collect<T>(GameObject g, List<T> list, bool includeInactive)
		{
			if (!includeInactive && !g.activeInHierarchy) return;
			list.AddRange(g.components.OfType<T>());
			foreach (var child in g.trans.children) Collect(child.gameObject, list, includeInactive);
		}
		public T GetComponentInParent<T>()
		{
			for (var t = trans; t != null; t = t.parent)
			{
				var c = t.gameObject.GetComponent<T>();
				if (c != null) return c;
			}
			return default;
		}
	}
}
