// Stand-in for UnityEngine.UI's mesh effects (BaseMeshEffect, Shadow, Outline): stored settings, no drawing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class BaseMeshEffect : UIBehaviour { }

	public class Shadow : BaseMeshEffect
	{
		public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
		public bool useGraphicAlpha { get; set; } = true;
	}

	public class Outline : Shadow { }
}
