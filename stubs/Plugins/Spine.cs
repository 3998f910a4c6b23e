// Stand-in for the Spine runtime and its Unity component (no skeletal animation here): named animations whose end the owner raises.
namespace Spine
{
	public class Animation
	{
		public Animation(string name) { Name = name; }
		public string Name { get; }
	}

	public class AnimationState { }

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

	public delegate void StartEndDelegate(AnimationState state, int trackIndex);

	public class TrackEntry
	{
		public Animation animation;
		public Animation Animation => animation;
		public event StartEndDelegate End;

		readonly AnimationState state;
		readonly int trackIndex;
		bool ended;

		public TrackEntry(AnimationState state, int trackIndex, Animation animation)
		{
			this.state = state;
			this.trackIndex = trackIndex;
			this.animation = animation;
		}

		// Raises End once; the owner calls it when the animation's time is up or it is replaced.
		public void Complete()
		{
			if (ended)
				return;
			ended = true;
			End?.Invoke(state, trackIndex);
		}
	}
}

namespace Spine.Unity
{
	public class SkeletonAnimation : UnityEngine.MonoBehaviour { }
}
