/*
 * Central registry of configured sounds. Init creates one AudioPlayer per AudioItem on that item's
 * source GameObject and stores it under the item type. Play, IsPlaying, Pause, Resume and Stop
 * look up that player by type and forward the call. The manager also writes the two volume
 * parameters on the master mixer and switches mixer snapshots. Init must run before any other
 * member because the lookup table is only built there.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Audio
{
	public class AudioManager : MonoBehaviour  
	{	
		[SerializeField] private AudioMixer masterMixer;
		[SerializeField] private float soundVolume;
		[SerializeField] private float musicVolume;

		[SerializeField]private AudioItem[] audioItems;
				
		/// <summary>
		/// Null until Init runs; every type-based call depends on it.
		/// </summary>
		private Dictionary<string, AudioPlayer> itemsDictionary;

		public void Init()
		{
				itemsDictionary = new Dictionary<string, AudioPlayer>(audioItems.Length);
				foreach (var item in audioItems)
				{
						// Voices are added to the template's own object, so they share its
						// position in the scene.
						var itemPlayer = item.Source.gameObject.AddComponent<AudioPlayer>();
						itemPlayer.Init(item);
						itemsDictionary.Add(item.ItemType, itemPlayer);
				}
		}

		public void LoadSettings()
		{
				// When the cached on/off flag is false, -80 is written in place of the configured
				// level; both parameter names must be exposed on the mixer.
				masterMixer.SetFloat("SoundEffectsVolume", Player.Instance.cache.isSoundOn?soundVolume:-80);
				masterMixer.SetFloat("MusicVolume", Player.Instance.cache.isMusicOn?musicVolume:-80);
		}

		public void SwitchSnapshot(string name)
		{
				var snapshot = masterMixer.FindSnapshot(name);
				if(snapshot != null)
				{
						// A 0.01-second transition makes the switch practically immediate.
						snapshot.TransitionTo(0.01f);
				}
				else
				{
						Debug.LogError("SNAPSHOT_NOT_FOUND");
				}
		}

		public void Play(string type)
		{
				AudioPlayer player = null;
				// An unknown type only logs a warning and nothing plays; IsPlaying returns false
				// for it.
				if (itemsDictionary.TryGetValue(type, out player))
				{
						player.Play();
				}
				else
				{
						Debug.LogWarning("This AudioController not setup AudioItem type :"+type);
				}
		}

		public bool IsPlaying(string type)
		{
				AudioPlayer player = null;
				if (itemsDictionary.TryGetValue(type, out player))
				{
						return player.IsPlaying();
				}
				return false;
		}

		public void Pause(string type)
		{
				AudioPlayer player = null;
				if (itemsDictionary.TryGetValue(type, out player))
				{
						player.Pause();
				}
				else
				{
						Debug.Log("NOT_SETUP_" + type);
				}
		}

		public void Resume(string type)
		{
				AudioPlayer player = null;
				if (itemsDictionary.TryGetValue(type, out player))
				{
						player.Resume();
				}
				else
				{
						Debug.Log("NOT_SETUP_" + type);
				}
		}

		public void Stop(string type, bool force = false)
		{
				AudioPlayer player = null;
				if (itemsDictionary.TryGetValue(type, out player))
				{
						player.Stop(force);
				}
				else
				{
						Debug.Log("NOT_SETUP_" + type);
				}
		}

		public void StopAll(bool force = false)
		{
				foreach (var item in audioItems)
				{
						// Uses the indexer rather than TryGetValue, so every configured item must
						// have been registered by Init.
						var itemPlayer = itemsDictionary[item.ItemType];
						itemPlayer.Stop(force);
				}
		}
	}
}
