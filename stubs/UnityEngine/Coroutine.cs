// Stand-in for UnityEngine's yield instructions and coroutine scheduler (the engine can't be had here):
// coroutines resume after Update each frame, on what they yield.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public void Reset() { }
	}

	public sealed class WaitForSecondsRealtime : CustomYieldInstruction
	{
		readonly float until;
		public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
		public override bool keepWaiting => Time.realtimeSinceStartup < until;
	}

	public class AsyncOperation : YieldInstruction
	{
		internal int doneFrame;
		public bool isDone => EngineLoop.FrameCount >= doneFrame;
		/// <summary>
		/// Progress is fixed at 0.9 until the operation is done, whereas Unity reports progress
		/// that rises as the operation runs.
		/// </summary>
		public float progress => isDone ? 1f : 0.9f;
	}

	public class ResourceRequest : AsyncOperation
	{
		internal Object loaded;
		public Object asset => loaded;
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator root;
		internal string method;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object wait;
		internal float resumeAt;
		internal int frame;
		internal bool done;
	}

	static class Coroutines
	{
		static readonly List<Coroutine> running = new List<Coroutine>();
		static readonly List<(MonoBehaviour owner, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
		{
			if (!owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var c = new Coroutine { owner = owner, root = routine, method = method };
			c.stack.Push(routine);
			running.Add(c);
			Step(c);
			return c;
		}

		internal static void Stop(Func<Coroutine, bool> match)
		{
			foreach (var c in running.Where(match).ToList()) { c.done = true; running.Remove(c); }
		}

		internal static void Invoke(MonoBehaviour owner, string method, float delay) => invokes.Add((owner, method, Time.time + delay));

		static void Step(Coroutine c)
		{
			while (!c.done)
			{
				var top = c.stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); more = false; c.stack.Clear(); }
				if (c.done) return;
				if (!more)
				{
					if (c.stack.Count > 0) c.stack.Pop();
					if (c.stack.Count == 0) { c.done = true; running.Remove(c); return; }
					continue;
				}
				var y = top.Current;
				if (y is IEnumerator e2 && !(y is CustomYieldInstruction)) { c.stack.Push(e2); continue; }
				c.wait = y;
				c.frame = EngineLoop.FrameCount;
				if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
				return;
			}
		}

		static bool Ready(Coroutine c)
		{
			switch (c.wait)
			{
				case WaitForSeconds _: return Time.time >= c.resumeAt && EngineLoop.FrameCount > c.frame;
				case CustomYieldInstruction y: return !y.keepWaiting;
				case Coroutine inner: return inner.done;
				case AsyncOperation op: return op.isDone;
				case null: return EngineLoop.FrameCount > c.frame;
			}
			var p = c.wait.GetType().GetProperty("isDone");
			return p == null ? EngineLoop.FrameCount > c.frame : (bool)p.GetValue(c.wait);
		}

		internal static void Tick()
		{
			foreach (var c in running.ToList())
			{
				if (c.done) continue;
				if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; running.Remove(c); continue; }
				if (Ready(c)) Step(c);
			}
			foreach (var i in invokes.Where(i => Time.time >= i.at).ToList())
			{
				invokes.Remove(i);
				if (i.owner != null) Messages.Send(i.owner, i.method);
			}
		}
	}
}
