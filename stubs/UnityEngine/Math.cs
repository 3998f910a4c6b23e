// Stand-in for UnityEngine's Mathf and Random (the engine can't be had here): plain System.Math.
using System;

namespace UnityEngine
{
	public struct Mathf
	{
		public const float Infinity = float.PositiveInfinity;
		public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
		public static float Abs(float f) => Math.Abs(f);
		public static int Abs(int v) => Math.Abs(v);
		public static float Ceil(float f) => (float)Math.Ceiling(f);
		public static int CeilToInt(float f) => (int)Math.Ceiling(f);
		public static int FloorToInt(float f) => (int)Math.Floor(f);
		public static float Round(float f) => (float)Math.Round(f);
		public static int RoundToInt(float f) => (int)Math.Round(f);
		public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
		public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
		public static float Clamp01(float v) => Clamp(v, 0f, 1f);
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
		public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
		public static float Max(float a, float b) => Math.Max(a, b);
		public static int Max(int a, int b) => Math.Max(a, b);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static float Pow(float f, float p) => (float)Math.Pow(f, p);
		public static float Sqrt(float f) => (float)Math.Sqrt(f);
		public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime)
		{
			smoothTime = Math.Max(0.0001f, smoothTime);
			float dt = Time.deltaTime, omega = 2f / smoothTime, x = omega * dt;
			float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
			float change = current - target, temp = (currentVelocity + omega * change) * dt;
			currentVelocity = (currentVelocity - omega * temp) * exp;
			float output = target + (change + temp) * exp;
			if (target - current > 0f == output > target) { output = target; currentVelocity = 0f; }
			return output;
		}
	}

	public static class Random
	{
		static readonly System.Random rng = new System.Random();
		/// <summary>
		/// Unity's Random.value can also return 1.0, but System.Random.NextDouble stays below 1, so
		/// this gives a value in [0, 1).
		/// </summary>
		public static float value => (float)rng.NextDouble();
		public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
		/// <summary>
		/// Unity's float Range can return max itself, but NextDouble is below 1, so this never
		/// returns max.
		/// </summary>
		public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();
		public static Vector2 insideUnitCircle
		{
			get { double a = rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(rng.NextDouble()); return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a))); }
		}
	}
}
