// Stand-in for UnityEngine.Audio's mixer types (no audio output here): stored parameters only.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> values = new Dictionary<string, float>();
		public AudioMixerSnapshot FindSnapshot(string name) => new AudioMixerSnapshot { name = name };
		public bool SetFloat(string name, float value) { values[name] = value; return true; }
		public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
	}

	public class AudioMixerGroup : Object { }

	public class AudioMixerSnapshot : Object
	{
		public void TransitionTo(float timeToReach) { }
	}
}
