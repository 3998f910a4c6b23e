// Stand-in for UnityEngine's AudioSource (the engine can't be had here): stored settings; "playing" from Play until Stop/Pause, no sound.
using UnityEngine.Audio;

namespace UnityEngine
{
	public sealed class AudioSource : Behaviour
	{
		bool playing;
		public AudioClip clip { get; set; }
		public AudioMixerGroup outputAudioMixerGroup { get; set; }
		public AudioRolloffMode rolloffMode { get; set; }
		public bool bypassEffects { get; set; }
		public bool bypassListenerEffects { get; set; }
		public bool bypassReverbZones { get; set; }
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float dopplerLevel { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public float minDistance { get; set; } = 1f;
		public float panStereo { get; set; }
		public float pitch { get; set; } = 1f;
		public float reverbZoneMix { get; set; } = 1f;
		public float spatialBlend { get; set; }
		public float spread { get; set; }
		public float time { get; set; }
		public float volume { get; set; } = 1f;
		public int priority { get; set; } = 128;
		public bool isPlaying => playing;
		public void Play() { playing = true; time = 0f; }
		public void PlayDelayed(float delay) => Play();
		public void Stop() { playing = false; time = 0f; }
		public void Pause() => playing = false;
		public void UnPause() => playing = true;
	}
}
