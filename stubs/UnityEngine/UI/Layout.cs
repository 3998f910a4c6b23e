// Stand-in for UnityEngine.UI's layout and scaling components (ScrollRect, CanvasScaler, ContentSizeFitter, LayoutGroups, LayoutRebuilder): stored settings, no layout pass.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{
		public float verticalNormalizedPosition { get; set; } = 1f;
	}

	public class CanvasScaler : UIBehaviour
	{
		public Vector2 referenceResolution { get; set; } = new Vector2(1080, 1920);
	}

	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, PreferredSize }
		public FitMode horizontalFit { get; set; }
	}

	public abstract class LayoutGroup : UIBehaviour { }
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

	public static class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
	}
}
