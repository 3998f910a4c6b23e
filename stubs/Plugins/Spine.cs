// Stand-in for the Spine runtime and its Unity component (no skeletal animation here): each animation lasts half a
// second with a "UseItem" event at its middle, and SkeletonAnimation's Update plays the tracks by time: a looping one
// repeats until the next queued one follows, a finished one raises End and holds, a replaced one and those queued
// after it raise End.
using System.Collections.Generic;

namespace Spine
{
	public class Animation
	{
		internal Animation(string name) { Name = name; }
		public string Name { get; }
		public float Duration => 0.5f;
	}

	public class AnimationState
	{
		public delegate void StartEndDelegate(AnimationState state, int trackIndex);
		public delegate void EventDelegate(AnimationState state, int trackIndex, Event e);

		readonly List<TrackEntry> tracks = new List<TrackEntry>();

		public TrackEntry GetCurrent(int trackIndex) => trackIndex < tracks.Count ? tracks[trackIndex] : null;

		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			while (tracks.Count <= trackIndex)
				tracks.Add(null);
			TrackEntry replaced = tracks[trackIndex];
			tracks[trackIndex] = new TrackEntry(new Animation(animationName), loop);
			for (; replaced != null; replaced = replaced.next)
				replaced.OnEnd(this, trackIndex);
			return tracks[trackIndex];
		}

		// The entry follows the last one queued on the track when that one ends (the callers' delay is 0).
		public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
		{
			TrackEntry last = tracks[trackIndex];
			while (last.next != null)
				last = last.next;
			return last.next = new TrackEntry(new Animation(animationName), loop);
		}

		public void Update(float delta)
		{
			for (int i = 0; i < tracks.Count; i++)
			{
				TrackEntry current = tracks[i];
				if (current == null)
					continue;
				float before = current.time, duration = current.animation.Duration;
				current.time += delta;
				if (current.time >= duration && current.loop && current.next == null)
					current.time = 0;
				else if (current.time >= duration)
				{
					tracks[i] = current.next ?? current;
					current.OnEnd(this, i);
				}
				if (before < duration / 2 && before + delta >= duration / 2)
					current.OnEvent(this, i, new Event(new EventData("UseItem")));
			}
		}
	}

	public class EventData
	{
		public EventData(string name) { this.name = name; }
		public string name;
	}

	public class Event
	{
		public Event(EventData data) { Data = data; }
		public EventData Data { get; }
	}

	public class TrackEntry
	{
		public Animation animation;
		public Animation Animation => animation;
		public event AnimationState.StartEndDelegate End;
		public event AnimationState.EventDelegate Event;

		internal readonly bool loop;
		internal float time;
		internal TrackEntry next;
		bool ended;

		internal TrackEntry(Animation animation, bool loop)
		{
			this.animation = animation;
			this.loop = loop;
		}

		internal void OnEnd(AnimationState state, int trackIndex)
		{
			if (ended)
				return;
			ended = true;
			End?.Invoke(state, trackIndex);
		}

		internal void OnEvent(AnimationState state, int trackIndex, Event e) => Event?.Invoke(state, trackIndex, e);
	}

	public class Skeleton
	{
		public void SetSkin(string skinName) { }
	}
}

namespace Spine.Unity
{
	public class SkeletonAnimation : UnityEngine.MonoBehaviour
	{
		public Spine.AnimationState state = new Spine.AnimationState();
		public Spine.Skeleton skeleton = new Spine.Skeleton();

		void Update() => state.Update(UnityEngine.Time.deltaTime);
	}
}
