// Stand-in for UnityEngine's Animator (the engine can't be had here): keeps the current state (a trigger starts the state of its name); each state lasts one second of animation time; no curves, so parameters read 0.
// The clips' animation events are the setting `events` ("State:Method"), sent to the object's scripts when that state's second ends.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Animator : Behaviour
	{
		int stateHash;
		float stateTime0, startTime = Time.time, _speed = 1f;
		public List<string> events = new List<string>();
		List<string> pending;
		static readonly List<Animator> playing = new List<Animator>();

		public float speed { get => _speed; set { stateTime0 = StateTime; startTime = Time.time; _speed = value; } }
		float StateTime => stateTime0 + (Time.time - startTime) * _speed;

		public static int StringToHash(string name)
		{
			unchecked
			{
				int h = (int)2166136261;
				foreach (char c in name ?? "") h = (h ^ c) * 16777619;
				return h;
			}
		}

		public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
		public void Play(string stateName, int layer, float normalizedTime)
		{
			Play(StringToHash(stateName), layer, normalizedTime);
			pending = events.Where(e => e.StartsWith(stateName + ":")).Select(e => e.Substring(stateName.Length + 1)).ToList();
			if (pending.Count > 0 && !playing.Contains(this)) playing.Add(this);
		}

		internal static void Tick()
		{
			foreach (var a in playing.ToList())
			{
				if (a.destroyed || a.pending.Count == 0) { playing.Remove(a); continue; }
				if (!a.isActiveAndEnabled || a.StateTime < 1f) continue;
				var methods = a.pending;
				a.pending = new List<string>();
				playing.Remove(a);
				foreach (var m in methods)
					foreach (var script in a.gameObject.components.OfType<MonoBehaviour>().ToList()) Messages.Send(script, m);
			}
		}
		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			stateHash = stateNameHash;
			pending?.Clear();
			stateTime0 = normalizedTime;
			startTime = Time.time;
		}

		public void SetTrigger(string name) => Play(name, 0, 0f);
		public float GetFloat(string name) => 0f;
		public void Stop() => speed = 0f;

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(stateHash, StateTime);
	}

	public struct AnimatorStateInfo
	{
		readonly int hash;
		public AnimatorStateInfo(int hash, float normalizedTime) { this.hash = hash; this.normalizedTime = normalizedTime; }
		public float normalizedTime { get; }
		public bool loop => false;
		public bool IsName(string name) => Animator.StringToHash(name) == hash;
	}
}
