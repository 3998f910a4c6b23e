// Stand-in for UnityEngine's Color and Color32 (the engine can't be had here): plain RGBA structs.
using System;

namespace UnityEngine
{
	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public Color(float r, float g, float b) : this(r, g, b, 1f) { }
		public static Color black => new Color(0, 0, 0);
		public static Color white => new Color(1, 1, 1);
		public static Color green => new Color(0, 1, 0);
		public static Color gray => new Color(0.5f, 0.5f, 0.5f);
		public static Color magenta => new Color(1, 0, 1);
		public static Color yellow => new Color(1, 0.92156863f, 0.015686275f);
		public static Color red => new Color(1, 0, 0);
		public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
		/// <summary>
		/// Components are compared exactly here, whereas Unity compares two colors as Vector4s,
		/// which counts tiny differences as equal.
		/// </summary>
		public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
		public static bool operator !=(Color x, Color y) => !(x == y);
		public override bool Equals(object o) => o is Color c && this == c;
		public override int GetHashCode() => HashCode.Combine(r, g, b, a);
	}

	public struct Color32
	{
		public byte r, g, b, a;
	}
}
