/*
 * Serializable configuration for one named sound. An AudioItem sets how many voices may play at
 * once, what happens when all are busy, how the next sub item is chosen, the template AudioSource
 * and an optional mixer output. Each SubItem holds a set of clips with fade, pitch, volume,
 * randomisation and loop settings. At play time these values are read by the audio player code;
 * the only runtime state kept here is the last played clip index.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using Core;

namespace Audio
{
    // plays all clips within sub item,  you can control loops count for each sub item
    [Serializable]
    public class SubItem
    {
        [SerializeField]
        bool isRandomPlay = false;
        [SerializeField]
        AudioClip[] clips;
        [SerializeField]
        float fadeInTime = 0.0f;
        [SerializeField]
        float fadeOutTime = 0.0f;
        [SerializeField]
        float pitch = 1.0f;
        /// <summary>
        /// Pitch is offset by a random value in [-randomPitch, randomPitch] on each play;
        /// randomVolume works the same way for volume.
        /// </summary>
        [SerializeField]
        float randomPitch = 0.0f;
        [SerializeField]
        float volume = 1.0f;
        [SerializeField]
        float randomVolume = 0.0f;
        /// <summary>
        /// 0 repeats the clip endlessly, 1 plays it once and n plays it n times in a row. Fade-in
        /// is applied only to the first pass and fade-out only to the last.
        /// </summary>
        [SerializeField]
        int loopsCount = 1;
        /// <summary>
        /// Changed by the player each time a clip is picked, so it persists between plays of this
        /// sub item.
        /// </summary>
        int lastPlayIndex = 0;

        public bool IsRandomPlay { get { return isRandomPlay; } }
        public AudioClip[] Clips { get { return clips; } }
        public float FadeInTime { get { return fadeInTime; } }
        public float FadeOutTime { get { return fadeOutTime; } }
        public float Pitch { get { return pitch; } }
        public float RandomPitch { get { return randomPitch; } }
        public float Volume { get { return volume; } }
        public float RandomVolume { get { return randomVolume; } }
        public int LoopsCount { get { return loopsCount; } }
        public int LastPlayIndex { get { return lastPlayIndex; } set { lastPlayIndex = value; } }
    }

    [Serializable]
	public class AudioItem {
        /// <summary>
        /// Key for the manager's lookup table, so it must be unique across items: a duplicate makes
        /// the dictionary add throw during Init.
        /// </summary>
        [SerializeField]
        string itemType;
        [SerializeField]
        string comment;
        [SerializeField]
	    float startDelay = 0;
        /// <summary>
        /// Number of AudioSource copies created for this item, which caps how many plays can
        /// overlap; with 0 no play ever finds a voice.
        /// </summary>
        [SerializeField]
        int maxPlayback;
        [SerializeField]
        PlayBackBehaviour palyBackBehaviour;
        [SerializeField]
        SubItemPlayBehaviour subItemPlayBehaviour;
        /// <summary>
        /// Template whose settings are copied to each voice; the player component is also attached
        /// to this source's GameObject.
        /// </summary>
        [SerializeField]
        AudioSource source = null;
        /// <summary>
        /// When set, replaces the template's mixer group on every copied voice.
        /// </summary>
        [SerializeField]
        AudioMixerGroup output = null;
        [SerializeField]
        SubItem[] subItems;

        public string ItemType { get { return itemType; } }
        public AudioSource Source { get { return source; } }
        public AudioMixerGroup Output { get { return output; } }
        public int MaxPlayback { get { return maxPlayback; } }
        public float StartDelay { get { return startDelay; } }
        public SubItemPlayBehaviour SubItemPlayBehaviour { get { return subItemPlayBehaviour; } }
        public SubItem[] SubItems { get { return subItems; } }
        public PlayBackBehaviour PlayBackBehaviour { get { return palyBackBehaviour; } }
    }
}
