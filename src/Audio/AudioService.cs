/*
 * Singleton front end for the audio system. On Awake it instantiates the AudioManager prefab as a
 * child, initialises it, and afterwards forwards each public call to it unchanged.
 */
using UnityEngine;
using Audio;

namespace Audio
{
	class AudioService : SingletonMonoBehaviour<AudioService>
	{
		[SerializeField]private AudioManager audioPrefab;

		private AudioManager audioMnager;

		protected override void Awake()
		{
				base.Awake();
				// Init runs during this object's Awake, so the lookup table exists before any
				// forwarded call made after it.
				var instance = GameObject.Instantiate(audioPrefab);
				instance.transform.SetParent(this.transform);
				instance.transform.localPosition = Vector3.zero;
				audioMnager = instance.GetComponent<AudioManager>();
				audioMnager.Init();
		}
        
		void OnEnable()
		{	
			// Requires a camera tagged MainCamera when enabled.
			transform.position = Camera.main.transform.position;
        }

		public void LoadSettings()
		{
				audioMnager.LoadSettings();
		}

		public void SwitchSnapshot(string name)
		{
				audioMnager.SwitchSnapshot(name);
		}

		public void Play(string type)
		{
				audioMnager.Play(type);
		}

		public bool IsPlaying(string type)
		{
				return audioMnager.IsPlaying(type);
		}

		public void Pause(string type)
		{
				audioMnager.Pause(type);
		}

		public void Resume(string type)
		{
				audioMnager.Resume(type);
		}

		/// <summary>
		/// Always a non-forced stop, so configured fade-outs run.
		/// </summary>
		public void Stop(string type)
		{
				audioMnager.Stop(type);
		}

		public void StopAll()
		{
				audioMnager.StopAll();
		}
	}
}
