// Stand-in for UnityEngine's Animator (the engine can't be had here): keeps the current state (a trigger starts the state of its name); each state lasts one second of animation time; no curves, so parameters read 0.
namespace UnityEngine
{
	public class Animator : Behaviour
	{
		int stateHash;
		float stateTime0, startTime = Time.time, _speed = 1f;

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
		public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			stateHash = stateNameHash;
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
