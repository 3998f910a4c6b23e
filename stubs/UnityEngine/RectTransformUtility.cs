// Stand-in for UnityEngine's RectTransformUtility (the engine can't be had here): screen pixels are taken as canvas world units (a screen-space overlay canvas).
namespace UnityEngine
{
	public sealed class RectTransformUtility
	{
		/// <summary>
		/// cam is ignored and the result is always true. Unity projects through cam when one is
		/// given and returns false when the screen ray misses the rectangle's plane.
		/// </summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
			return true;
		}

		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
		{
			ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p);
			return rect.rect.Contains(p);
		}

		public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
		{
			if (!(child is RectTransform rt)) return new Bounds(root.InverseTransformPoint(child.position), Vector3.zero);
			var r = rt.rect;
			Vector3 a = root.InverseTransformPoint(child.TransformPoint(new Vector3(r.x, r.y))), b = root.InverseTransformPoint(child.TransformPoint(new Vector3(r.x + r.width, r.y + r.height)));
			Vector3 min = new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z)), max = new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
			return new Bounds((min + max) * 0.5f, max - min);
		}
	}
}
