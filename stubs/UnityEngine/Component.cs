// Stand-in for UnityEngine's Component and Behaviour (the engine can't be had here): parts attached to a
// GameObject; a Behaviour can be enabled and disabled.
namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject go;

		public GameObject gameObject => go;
		public Transform transform => go.transform;
		public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

		public T GetComponent<T>() => go.GetComponent<T>();
		public Component GetComponent(System.Type type) => go.GetComponent(type);
		public T[] GetComponents<T>() => go.GetComponents<T>();
		public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
	}

	public class Behaviour : Component
	{
		internal bool on = true;

		public bool enabled
		{
			get => on;
			set
			{
				if (on == value) return;
				on = value;
				if (this is MonoBehaviour m) Lifecycle.EnabledChanged(m);
			}
		}

		public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
	}
}
