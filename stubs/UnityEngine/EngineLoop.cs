// Stand-in for the Unity player loop (the engine can't be had here): runs posted work, the engine messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), coroutines and destruction, frame by frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class EngineLoop
	{
		static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
		internal static int mainThread;
		internal static volatile bool quit;

		public static int FrameCount { get; private set; }

		public static void Post(Action a) => posted.Enqueue(a);

		public static void RunFrame()
		{
			mainThread = Environment.CurrentManagedThreadId;
			FrameCount++;
			Time.NextFrame();
			Input.NextFrame();
			ConsoleDevice.Tick();
			while (posted.TryDequeue(out var a))
			{
				try { a(); } catch (Exception e) { Debug.LogException(e); }
			}
			foreach (var m in Lifecycle.live.ToList())
				if (!m.started && m.isActiveAndEnabled && !m.destroyed) { m.started = true; Messages.Send(m, "Start"); }
			// FixedUpdate runs once per frame here, whereas Unity runs it on a fixed timestep,
			// which can mean zero or several calls in one frame.
			Lifecycle.Each("FixedUpdate");
			Lifecycle.Each("Update");
			Coroutines.Tick();
			Animator.Tick();
			Lifecycle.Each("LateUpdate");
			Lifecycle.EndOfFrame();
		}

		public static void Run()
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!quit)
			{
				double start = clock.Elapsed.TotalSeconds;
				RunFrame();
				int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
				double rest = 1.0 / rate - (clock.Elapsed.TotalSeconds - start);
				if (rest > 0 && !quit) Thread.Sleep(TimeSpan.FromSeconds(rest));
			}
			foreach (var m in Lifecycle.live.ToList())
				if (!m.destroyed) Messages.Send(m, "OnApplicationQuit");
		}
	}

	static class Lifecycle
	{
		internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();

		internal static void Each(string message)
		{
			foreach (var m in live.ToList())
				if (m.started && !m.destroyed && m.isActiveAndEnabled) Messages.Send(m, message);
		}

		internal static void Added(Component c)
		{
			if (c is MonoBehaviour m && c.gameObject.activeInHierarchy) Activate(m);
		}

		static void Activate(MonoBehaviour m)
		{
			if (!m.awoken)
			{
				m.awoken = true;
				live.Add(m);
				Messages.Send(m, "Awake");
			}
			if (m.enabled && !m.onEnabled && !m.destroyed && m.gameObject.activeInHierarchy)
			{
				m.onEnabled = true;
				Messages.Send(m, "OnEnable");
			}
		}

		static void Deactivate(MonoBehaviour m)
		{
			if (!m.onEnabled) return;
			m.onEnabled = false;
			Messages.Send(m, "OnDisable");
		}

		internal static void EnabledChanged(MonoBehaviour m)
		{
			if (!m.awoken || !m.gameObject.activeInHierarchy) return;
			if (m.enabled) Activate(m); else Deactivate(m);
		}

		internal static void ActiveChanged(GameObject go, bool nowActive)
		{
			if (go.activeInHierarchy != nowActive) return;
			foreach (var c in go.components.ToList())
			{
				if (!(c is MonoBehaviour m) || m.destroyed) continue;
				if (nowActive) Activate(m);
				else { Deactivate(m); Coroutines.Stop(r => r.owner == m); }
			}
			foreach (var child in go.transform.children.ToList())
				if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
		}

		internal static void QueueDestroy(Object obj, float t) => doomed.Add((obj, Time.time + t));

		internal static void EndOfFrame()
		{
			foreach (var d in doomed.Where(d => d.at <= Time.time).ToList())
			{
				doomed.Remove(d);
				DestroyNow(d.obj);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed) return;
			// A Transform passed here is left as it is with no message, whereas Unity logs an
			// error when a Transform is destroyed.
			if (obj is GameObject go)
			{
				var tree = go.GetComponentsInChildren<Component>(true);
				foreach (var c in tree) if (c is MonoBehaviour m) Deactivate(m);
				foreach (var c in tree) if (c is MonoBehaviour m && m.awoken) Messages.Send(m, "OnDestroy");
				go.transform.Detach();
				foreach (var c in tree) Kill(c);
			}
			else if (obj is Component c && !(c is Transform))
			{
				if (c is MonoBehaviour m) { Deactivate(m); if (m.awoken) Messages.Send(m, "OnDestroy"); }
				c.gameObject.components.Remove(c);
				Kill(c);
			}
			else if (!(obj is Component)) obj.destroyed = true;
		}

		static void Kill(Component c)
		{
			c.destroyed = true;
			if (c is Transform t) { t.gameObject.destroyed = true; GameObject.all.Remove(t.gameObject); }
			if (c is MonoBehaviour m) { live.Remove(m); Coroutines.Stop(r => r.owner == m); }
		}
	}

	static class Messages
	{
		static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

		internal static MethodInfo Find(Type type, string name, int args = -1)
		{
			if (cache.TryGetValue((type, name, args), out var found)) return found;
			for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
				found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(mi => mi.Name == name && (args < 0 || mi.GetParameters().Length == args));
			return cache[(type, name, args)] = found;
		}

		internal static void Send(Object target, string name, params object[] args)
		{
			var m = Find(target.GetType(), name, args.Length);
			if (m == null) return;
			try { m.Invoke(target, args.Length == 0 ? null : args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}
	}
}
