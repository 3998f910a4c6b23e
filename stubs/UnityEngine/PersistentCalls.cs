// Stand-in for the listeners a Unity inspector wires into UnityEvents (the engine can't be had here): set from
// the settings file as "Class.Method" or "Class.Method(arg)", bound on Awake to the nearest such component.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;

namespace UnityEngine
{
	sealed class PersistentCalls : MonoBehaviour
	{
		internal class Call
		{
			public Component source;
			public string member, target;
		}

		internal List<Call> calls = new List<Call>();

		void Awake()
		{
			foreach (var c in calls) Bind(c);
		}

		void Bind(Call c)
		{
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var type = c.source.GetType();
			var ev = (UnityEventBase)(type.GetField(c.member, all)?.GetValue(c.source) ?? type.GetProperty(c.member, all).GetValue(c.source));
			int open = c.target.IndexOf('('), dot = c.target.LastIndexOf('.', open < 0 ? c.target.Length - 1 : open);
			string className = c.target.Substring(0, dot), methodName = open < 0 ? c.target.Substring(dot + 1) : c.target.Substring(dot + 1, open - dot - 1);
			string arg = open < 0 ? null : c.target.Substring(open + 1).TrimEnd(')').Trim('"');
			var targetType = PrefabBuilder.FindType(className);
			Component target = null;
			// Unity's persistent listeners point at one object chosen in the inspector. Here the
			// target is the first component of the class on this object or one of its ancestors,
			// and failing that, any such component under the root, inactive ones included.
			for (var t = transform; t != null && target == null; t = t.parent) target = t.GetComponent(targetType);
			var root = transform;
			while (root.parent != null) root = root.parent;
			target ??= root.gameObject.GetComponentsInChildren<Component>(true).FirstOrDefault(targetType.IsInstanceOfType)
				?? throw new ArgumentException("no " + className + " for " + c.target);
			// The first method with that name and at most one parameter is taken, so Unity's
			// matching of a stored overload by its argument type does not happen here.
			var method = target.GetType().GetMethods(all).First(m => m.Name == methodName && m.GetParameters().Length <= 1);
			var ps = method.GetParameters();
			Action<object[]> invoke = args =>
			{
				try { method.Invoke(target, ps.Length == 0 ? null : new[] { arg == null ? args.FirstOrDefault() : ps[0].ParameterType.IsEnum ? Enum.Parse(ps[0].ParameterType, arg) : Convert.ChangeType(arg, ps[0].ParameterType) }); }
				catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); }
			};
			var add = ev.GetType().GetMethod("AddListener");
			var listenerType = add.GetParameters()[0].ParameterType;
			object listener = listenerType == typeof(UnityAction) ? (UnityAction)(() => invoke(new object[0]))
				: GetType().GetMethod(nameof(Listener), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(listenerType.GetGenericArguments()).Invoke(null, new object[] { invoke });
			add.Invoke(ev, new[] { listener });
		}

		static UnityAction<T> Listener<T>(Action<object[]> invoke) => x => invoke(new object[] { x });
	}
}
