// Stand-in for UnityEngine.Events' UnityEvent family (the engine can't be had here): plain listener lists.
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEventBase { }

	public class UnityEvent : UnityEventBase
	{
		readonly List<UnityAction> calls = new List<UnityAction>();
		public void AddListener(UnityAction call) => calls.Add(call);
		public void Invoke() { foreach (var c in calls.ToArray()) c(); }
	}

	public abstract class UnityEvent<T0> : UnityEventBase
	{
		readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
		public void AddListener(UnityAction<T0> call) => calls.Add(call);
		public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
	}
}
