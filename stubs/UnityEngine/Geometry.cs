// Stand-in for UnityEngine's Quaternion, Rect and Bounds (the engine can't be had here): plain value types.
using System;

namespace UnityEngine
{
	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion Euler(float x, float y, float z)
		{
			double d = Math.PI / 360.0;
			double cx = Math.Cos(x * d), sx = Math.Sin(x * d), cy = Math.Cos(y * d), sy = Math.Sin(y * d), cz = Math.Cos(z * d), sz = Math.Sin(z * d);
			return new Quaternion((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz),
				(float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
		}
	}

	public struct Rect
	{
		/// <summary>
		/// These are read-only here, whereas Unity's Rect lets x, y, width and height be set.
		/// </summary>
		public float x { get; }
		public float y { get; }
		public float width { get; }
		public float height { get; }
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public Vector2 size => new Vector2(width, height);
		public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
	}

	public struct Bounds
	{
		public Vector3 center { get; }
		public Vector3 extents { get; }
		public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
		public Vector3 size => extents * 2f;
		public Vector3 min => center - extents;
		public Vector3 max => center + extents;
	}
}
