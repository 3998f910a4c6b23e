// Stand-in for UnityEngine's Input (the engine can't be had here): keys and the mouse as the console
// device sets them for a frame; there are no touches.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode { None = 0, Escape = 27, BackQuote = 96, Mouse0 = 323 }

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public TouchPhase phase { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
	}

	public class Input
	{
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

		public static Vector3 mousePosition { get; internal set; }
		public static bool multiTouchEnabled { get; set; }
		public static int touchCount => 0;
		public static Touch GetTouch(int index) => throw new System.ArgumentException("Index out of bounds.");

		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
		public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

		internal static void NextFrame()
		{
			held.UnionWith(down);
			down.Clear();
			up.Clear();
		}

		internal static void Press(KeyCode key) => down.Add(key);
		internal static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
	}
}
