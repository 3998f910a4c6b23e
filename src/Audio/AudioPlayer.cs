/*
 * Playback engine for a single AudioItem. Each AudioPlayer keeps a pool of AudioSource copies, one
 * per allowed simultaneous play, and wraps each in an AudioSourceState. The state advances start
 * delay, fade-in, fade-out, loop counting and deferred stop or pause on every frame tick. Play
 * chooses a sub item using the item's sub-item behaviour, takes a free voice or steals a busy one,
 * chooses a clip, and then starts that state. Stop, Pause and Resume are sent to every pooled
 * state. Init must run before Play, and the component's Update drives all fades.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Audio
{
    public class AudioSourceState
    {
        public bool isPlaying = false;

        public bool isPaused = false;

        public AudioSource audioSource;

        /// <summary>
        /// Remaining passes, counted down at the end of each pass. While it still equals the sub
        /// item's LoopsCount, playback is on its first pass.
        /// </summary>
        int loopsCount;

        /// <summary>
        /// True for endless play (LoopsCount 0); disables the end-of-clip fade-out and keeps the
        /// source looping.
        /// </summary>
        bool looped = false;

        /// <summary>
        /// Seconds since Play, start delay included; resynced to the source position on every loop.
        /// </summary>
        float playingTimer = 0.0f;

        float fadeInTimer = 0.0f;

        float fadeOutTimer = 0.0f;

        /// <summary>
        /// Countdown of a fade that ends in a stop or a pause; greater than 0 means such a fade is
        /// in progress.
        /// </summary>
        float stoppingTimer = 0.0f;

        /// <summary>
        /// Countdown of the fade back in after Resume.
        /// </summary>
        float startingTimer = 0.0f;

        AudioClip audioClip;

        SubItem subItem;

        AudioItem audioItem;

        /// <summary>
        /// Randomised once per Play; every fade interpolates between 0 and this value.
        /// </summary>
        float targetVolume;

        /// <summary>
        /// Scaled by pitch so fades last real seconds: a 1 s fade at pitch 2 becomes 0.5 s.
        /// </summary>
        public float FadeOutTime { get { return subItem.FadeOutTime / audioSource.pitch; } }

        public float FadeInTime { get { return subItem.FadeInTime / audioSource.pitch; } }

        /// <summary>
        /// Real playback length: a 3 s clip at pitch 1.5 lasts 2 s.
        /// </summary>
        public float ClipLenth { get { return audioClip.length / audioSource.pitch; } }

        public float StartDelay { get { return audioItem.StartDelay; } }

        /// <summary>
        /// Resets all timers, picks a randomised pitch and volume, then schedules the clip. With
        /// Pitch 1 and RandomPitch 0.2, the pitch lands in [0.8, 1.2].
        /// </summary>
        public void Play(AudioItem audioItem,SubItem subItem, AudioClip clip)
        {
            this.audioClip = clip;
            this.subItem = subItem;
            this.audioItem = audioItem;
            loopsCount = subItem.LoopsCount;
            looped = (loopsCount == 0);

            // Native looping stays on while more than one pass remains, so the source does not
            // stop between passes.
            audioSource.loop = looped || loopsCount > 1;

            playingTimer = 0.0f;
            fadeInTimer = 0.0f;
            fadeOutTimer = 0.0f;
            stoppingTimer = 0.0f;
            startingTimer = 0.0f;

            audioSource.clip = clip;
            audioSource.pitch = subItem.Pitch + UnityEngine.Random.Range(-subItem.RandomPitch, subItem.RandomPitch);
            targetVolume = subItem.Volume + UnityEngine.Random.Range(-subItem.RandomVolume, subItem.RandomVolume);

            // Starts at the full target; when fade-in is set, the first Update after the delay
            // overwrites this with a low lerp value.
            audioSource.volume = targetVolume;
            isPlaying = true;
            isPaused = false;
            audioSource.PlayDelayed(StartDelay);
            // A negative delay skips into the clip instead: -0.5 starts playback 0.5 s in.
            if(StartDelay<0)
            {
                audioSource.time = -StartDelay;
            }
        }

        /// <summary>
        /// Does nothing unless playing. force stops at once; otherwise a positive fade-out arms
        /// stoppingTimer so Update fades to silence before stopping. isPaused is cleared so the
        /// fade's end stops rather than pauses.
        /// </summary>
        public void Stop(bool force = false)
        {
            if (isPlaying)
            {
                if (force)
                {
                    isPlaying = false;
                    audioSource.Stop();
                    return;
                }
                if ( (FadeOutTime)>0.0f)
                {
                    isPaused = false;
                    stoppingTimer = (FadeOutTime) ;
                }
                else
                {
                    isPlaying = false;
                    audioSource.Stop();
                }
            }
        }

        /// <summary>
        /// With a fade-out, isPlaying stays true and Update fades down and then pauses the source.
        /// Without one, the source pauses at once.
        /// </summary>
        public void Pause()
        {
            if (isPlaying)
            {
                if (FadeOutTime > 0.0f)
                {
                    isPaused = true;
                    stoppingTimer = FadeOutTime;
                }
                else
                {
                    isPaused = true;
                    audioSource.Pause();
                }
            }
        }

        /// <summary>
        /// Acts only when paused. Cancels any pending pause fade, then either fades in from 0 over
        /// FadeInTime or restores the target volume at once.
        /// </summary>
        public void Resume()
        {
            if (isPaused)
            {
                isPaused = false;
                audioSource.UnPause();
                stoppingTimer = 0.0f;
                if (FadeInTime > 0.0f)
                {
                    startingTimer = FadeInTime;
                }
                else
                {
                    audioSource.volume = targetVolume;
                }
            }
        }

        /// <summary>
        /// Runs in this order: early exits, start-delay wait, resume fade-in, first-pass fade-in,
        /// last-pass fade-out, then either the deferred stop or pause, or end-of-pass handling.
        /// </summary>
        public void Update(float dt)
        {
            if (!isPlaying)
            {
                return;
            }
            // Fully paused with no fade pending: timers freeze until Resume.
            if (isPaused && stoppingTimer<=0)
            {
                return;
            }

            playingTimer += dt;
           
            // Nothing changes while the start delay runs.
            if(playingTimer < StartDelay)
            {
                return;
            }
           
            if (startingTimer>0)
            {
                startingTimer -= dt;
                // Example: FadeInTime 2 and startingTimer 1.5 give (2-1.5)/2 = 0.25, which is 25%
                // of the target volume.
                audioSource.volume = Mathf.Lerp(0, targetVolume, (FadeInTime - startingTimer) / FadeInTime);
            }

            // Only the first pass fades in, because loopsCount has not been decremented yet.
            if (loopsCount == subItem.LoopsCount)
            {
                //Fade in 
                if ((FadeInTime > 0.0f) && (fadeInTimer < FadeInTime))
                {
                    fadeInTimer += dt;

                    audioSource.volume = Mathf.Lerp(0, targetVolume, fadeInTimer / FadeInTime);
                }
            }

            //Fade out
            if ((!looped) && (loopsCount == 1) && (FadeOutTime) > 0.0f)
            {
                // Fade-out begins once elapsed playback reaches the clip length minus the fade
                // time: a 3 s clip with a 1 s fade starts fading at 2 s.
                if ((fadeOutTimer < (FadeOutTime)) && (playingTimer-StartDelay >= (ClipLenth - FadeOutTime)))
                {
                    fadeOutTimer += dt;

                    audioSource.volume = Mathf.Lerp(targetVolume, 0, fadeOutTimer / FadeOutTime);

                }
            }

            //Stop deffered
            if(stoppingTimer>0.0f)
            {
                stoppingTimer -= dt;
                // Progress is (FadeOutTime - stoppingTimer) / FadeOutTime, so volume goes linearly
                // from the target to 0.
                audioSource.volume = Mathf.Lerp( targetVolume, 0, (FadeOutTime - stoppingTimer) / FadeOutTime);
              
                if(stoppingTimer<=0)
                {
                    // On pause, isPlaying stays true so Resume can pick the voice up again.
                    if (isPaused)
                    {
                        audioSource.Pause();
                    }
                    else
                    {
                        isPlaying = false;
                        audioSource.Stop();
                    }
                    stoppingTimer = 0.0f;
                }
            }
            else if (playingTimer >= StartDelay+ClipLenth)
            {
                // The loop flag is recomputed from the count before the decrement: with 3 passes,
                // the checks at 3 and 2 keep looping, and the check at 1 stops.
                audioSource.loop = looped || loopsCount > 1;
                if (audioSource.loop)
                {
                    // Resyncing the timer to the source's actual position keeps later fade and end
                    // checks aligned with the audio.
                    playingTimer = StartDelay+audioSource.time;
                    fadeInTimer = 0.0f;
                    fadeOutTimer = 0.0f;
                    audioSource.volume = targetVolume;
                }
                else
                {
                    // Playback complete
                    isPlaying = false;
                    audioSource.Stop();
                }
                // With endless play the count goes below zero, but looped keeps the loop on.
                loopsCount--;
            }
        }
    }

    public class AudioPlayer : MonoBehaviour
    {
        AudioItem audioItem;

        /// <summary>
        /// Set by UpdatePlayBehaviour just before each play.
        /// </summary>
        SubItem currSubItem;

        /// <summary>
        /// Next index in Sequence mode; last chosen index in the random modes.
        /// </summary>
        int currSubItemIndex = 0;

        /// <summary>
        /// Pool of MaxPlayback voices; its size does not change after Init.
        /// </summary>
        List<AudioSourceState> sourceStates = new List<AudioSourceState>();

        /// <summary>
        /// Adds MaxPlayback AudioSource components to this GameObject, each set up like the item's
        /// template.
        /// </summary>
        public void Init(AudioItem item)
        {
            audioItem = item;
            for (int i = 0; i < audioItem.MaxPlayback; i++)
            {
                sourceStates.Add(new AudioSourceState()
                {
                    audioSource = CopyAudioSource(audioItem, gameObject)
                });
            }
        }

        /// <summary>
        /// Copies the template's playback, routing and 3D settings field by field. The item's
        /// Output then takes priority over the template's mixer group.
        /// </summary>
        AudioSource CopyAudioSource(AudioItem audioItem, GameObject destination)
        {
            AudioSource source = audioItem.Source;
            AudioSource cpySource = destination.AddComponent<AudioSource>();
            cpySource.clip = source.clip;
            cpySource.outputAudioMixerGroup = source.outputAudioMixerGroup;
            cpySource.mute = source.mute;
            cpySource.bypassEffects = source.bypassEffects;
            cpySource.bypassListenerEffects = source.bypassListenerEffects;
            cpySource.bypassReverbZones = source.bypassReverbZones;
            cpySource.playOnAwake = source.playOnAwake;
            cpySource.loop = source.loop;
            cpySource.priority = source.priority;
            cpySource.volume = source.volume;
            cpySource.pitch = source.pitch;
            cpySource.panStereo = source.panStereo;
            cpySource.spatialBlend = source.spatialBlend;
            cpySource.reverbZoneMix = source.reverbZoneMix;
            cpySource.dopplerLevel = source.dopplerLevel;
            cpySource.spread = source.spread;
            cpySource.rolloffMode = source.rolloffMode;
            cpySource.minDistance = source.minDistance;
            cpySource.maxDistance = source.maxDistance;
            if (audioItem.Output != null && audioItem.Output.ToString() != "null")
            {
                cpySource.outputAudioMixerGroup = audioItem.Output;
            }

            return cpySource;
        }

        /// <summary>
        /// The order is sub item, then voice, then clip. GetSource can already stop a stolen voice
        /// before the null checks below run.
        /// </summary>
        public void Play()
        {
            UpdatePlayBehaviour();

            AudioSourceState state = GetSource();
            AudioClip clip = GetClip(currSubItem);
            if(state==null)
            {
                Debug.Log("NO_FREE_AUDIOSOIURCE");
                return;
            }

            if (clip == null)
            {
                Debug.Log("CLIP_NOT_FOUND");
                return;
            }

            PlaySource(state,clip);

        }

        public bool IsPlaying()
        {
            // True if any pooled AudioSource reports playing by Unity's own flag, including voices
            // in a fade-out.
            var isPlayer = sourceStates.FirstOrDefault((t) => { return t.audioSource.isPlaying; });
            return isPlayer != null;
        }

        private void PlaySource(AudioSourceState state , AudioClip clip)
        {
            state.Play(audioItem, currSubItem, clip);
        }

        public void Stop(bool force = false)
        {
        sourceStates.ForEach((i) => { i.Stop(force); });
        }

        public void Pause()
        {
            sourceStates.ForEach((i) => { i.Pause(); });
        }

        public void Resume()
        {
            sourceStates.ForEach((i) => { i.Resume(); });
        }

        /// <summary>
        /// Sequence: with 3 sub items and index 2, picks [2] and wraps the index to 0. Random: any
        /// index, because the int Random.Range excludes its upper bound. RandomNoRepeat: rerolls
        /// until the index differs from the previous one, except with a single sub item.
        /// </summary>
        void UpdatePlayBehaviour()
        {
            currSubItem = null;
            switch (audioItem.SubItemPlayBehaviour)
            {
                case SubItemPlayBehaviour.Sequence:
                    if (currSubItemIndex < audioItem.SubItems.Length)
                    {
                        currSubItem = audioItem.SubItems[currSubItemIndex];
                    }
                    
                    currSubItemIndex = (currSubItemIndex + 1) % audioItem.SubItems.Length;
                    break;
                case SubItemPlayBehaviour.Random:
                    currSubItemIndex = UnityEngine.Random.Range(0, audioItem.SubItems.Length);
                    currSubItem = audioItem.SubItems[currSubItemIndex];
                    break;
                case SubItemPlayBehaviour.RandomNoRepeat:
                    int tmpIndex = currSubItemIndex;
                    while (currSubItemIndex == tmpIndex && audioItem.SubItems.Length > 1)
                    {
                        currSubItemIndex = UnityEngine.Random.Range(0, audioItem.SubItems.Length);
                    }
                    currSubItem = audioItem.SubItems[currSubItemIndex];
                    break;
            }
        }

        /// <summary>
        /// Returns the first voice whose source is not playing. When all are busy, a voice is
        /// stolen: StealOldest takes the largest playback time, StealNewest the smallest, and
        /// StealQuetest the lowest volume. Any other behaviour returns null, and Play only logs.
        /// </summary>
        private AudioSourceState GetSource()
        {
            var freeSource = sourceStates.FirstOrDefault((t) => { return !t.audioSource.isPlaying; });
            if (freeSource == null && sourceStates.Count > 0)
            {
                switch (audioItem.PlayBackBehaviour)
                {
                    case PlayBackBehaviour.StealOldest://oldest stop and use
                        freeSource = sourceStates.OrderByDescending((i) => { return i.audioSource.time; }).First();
                        freeSource.Stop(false);
                        break;
                    case PlayBackBehaviour.StealNewest://newest stop and use
                        freeSource = sourceStates.OrderBy((i) => { return i.audioSource.time; }).First();
                        freeSource.Stop(false);
                        break;
                    case PlayBackBehaviour.StealQuetest://quietes stop and use
                        freeSource = sourceStates.OrderBy((i) => { return i.audioSource.volume; }).First();
                        freeSource.Stop(false);
                        break;
                }
            }
            return freeSource;
        }

        /// <summary>
        /// Random mode rerolls until the index differs from the last one (when there is more than
        /// one clip). Sequential mode advances and wraps: with 3 clips, index 2 goes to 3, which is
        /// ≥ 3, so it becomes 0.
        /// </summary>
        AudioClip GetClip(SubItem subItem)
        {
            AudioClip clip = null;
            if (subItem.IsRandomPlay)
            {
                int tmpRandomIndex = subItem.LastPlayIndex;
                while (tmpRandomIndex == subItem.LastPlayIndex && subItem.Clips.Length > 1)
                {
                    subItem.LastPlayIndex = UnityEngine.Random.Range(0, subItem.Clips.Length);
                }
                clip = subItem.Clips[subItem.LastPlayIndex];
            }
            else
            {
                subItem.LastPlayIndex++;
                if (subItem.LastPlayIndex >= subItem.Clips.Length)
                {
                    subItem.LastPlayIndex = 0;
                }
                clip = subItem.Clips[subItem.LastPlayIndex];
            }
            return clip;
        }

        void Update()
        {

            // Fades and pass ends advance only while this component is enabled and receiving
            // Update.
            sourceStates.ForEach((i) => { i.Update(Time.deltaTime); });

        }
    }
}
