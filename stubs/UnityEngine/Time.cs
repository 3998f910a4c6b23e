// Stand-in for UnityEngine's Time (the engine can't be had here): frame times measured by EngineLoop.
using System.Diagnostics;

namespace UnityEngine
{
	public class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double lastFrame;

		public static float deltaTime { get; private set; }
		public static float time { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

		internal static void NextFrame()
		{
			double now = clock.Elapsed.TotalSeconds;
			float unscaled = lastFrame == 0 ? 0.02f : (float)System.Math.Min(now - lastFrame, 1.0 / 3);
			lastFrame = now;
			deltaTime = unscaled * timeScale;
			time += deltaTime;
		}
	}
}
