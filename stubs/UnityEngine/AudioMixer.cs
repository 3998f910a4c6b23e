// Stand-in for UnityEngine.Audio's mixer types (no audio output here): parameters are accepted and dropped.
namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		public AudioMixerSnapshot FindSnapshot(string name) => new AudioMixerSnapshot { name = name };
		public bool SetFloat(string name, float value) => true;
	}

	public class AudioMixerGroup : Object { }

	public class AudioMixerSnapshot : Object
	{
		public void TransitionTo(float timeToReach) { }
	}
}
