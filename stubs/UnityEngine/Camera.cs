// Stand-in for UnityEngine's Camera, Canvas and CanvasGroup (the engine can't be had here): an orthographic camera mapping screen pixels to world units, no drawing.
namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		float? _aspect;
		public float orthographicSize { get; set; } = 5f;
		public float aspect { get => _aspect ?? (float)Screen.width / Screen.height; set => _aspect = value; }

		public static Camera main
		{
			get
			{
				Camera any = null;
				foreach (var c in FindObjectsOfType<Camera>())
				{
					if (!c.isActiveAndEnabled) continue;
					if (c.gameObject.tag == "MainCamera") return c;
					if (any == null) any = c;
				}
				return any;
			}
		}

		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			var c = transform.position;
			return new Vector3(c.x + (p.x / Screen.width - 0.5f) * 2f * orthographicSize * aspect,
				c.y + (p.y / Screen.height - 0.5f) * 2f * orthographicSize, c.z + p.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			var c = transform.position;
			return new Vector3(((p.x - c.x) / (2f * orthographicSize * aspect) + 0.5f) * Screen.width,
				((p.y - c.y) / (2f * orthographicSize) + 0.5f) * Screen.height, p.z - c.z);
		}
	}

	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}

	public sealed class Canvas : Behaviour
	{
		public Camera worldCamera { get; set; }
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
	}
}
