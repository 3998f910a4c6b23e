// Stand-in for UnityEngine.EventSystems' EventSystem, event data and RaycastResult (the engine can't be had here): RaycastAll hit-tests the active UI Graphics by their RectTransform rects.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		public virtual bool IsActive() => isActiveAndEnabled;
	}

	public class PointerEventData
	{
		public PointerEventData(EventSystem eventSystem) { }
		public Vector2 position { get; set; }
	}

	public struct RaycastResult
	{
		public GameObject gameObject { get; set; }
	}

	public class EventSystem : UIBehaviour
	{
		static EventSystem current_;
		public static EventSystem current
		{
			get
			{
				if (current_ == null) current_ = FindObjectOfType<EventSystem>() ?? new GameObject("EventSystem").AddComponent<EventSystem>();
				return current_;
			}
			set => current_ = value;
		}

		public GameObject currentSelectedGameObject { get; private set; }
		public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			var hits = new List<RaycastResult>();
			foreach (var g in FindObjectsOfType<Graphic>())
			{
				if (!g.IsActive() || !g.raycastTarget || !(g.transform is RectTransform rt)) continue;
				if (!RectTransformUtility.RectangleContainsScreenPoint(rt, eventData.position, null)) continue;
				bool valid = true;
				foreach (var f in g.GetComponents<ICanvasRaycastFilter>())
					if ((!(f is Behaviour b) || b.enabled) && !f.IsRaycastLocationValid(eventData.position, null)) valid = false;
				if (valid) hits.Add(new RaycastResult { gameObject = g.gameObject });
			}
			// Hits are ordered only by reversing the found list, whereas Unity sorts raycast
			// results by canvas sorting and depth.
			hits.Reverse();
			raycastResults.AddRange(hits);
		}
	}
}
