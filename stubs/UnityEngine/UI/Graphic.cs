// Stand-in for UnityEngine.UI's Graphic family (Graphic, Image, RawImage, Text): stored visual settings, no drawing.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		public virtual Color color { get; set; } = Color.white;
		static Material defaultMaterial;
		Material mat;
		public virtual Material material { get => mat ?? (defaultMaterial ??= new Material { name = "Default UI Material" }); set => mat = value; }
		public virtual bool raycastTarget { get; set; } = true;
	}

	public class Image : Graphic
	{
		public enum Type { Simple, Sliced }
		public Sprite sprite { get; set; }
		public Type type { get; set; }
		public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
		float fill = 1f;
	}

	public class RawImage : Graphic { }

	public class Text : Graphic
	{
		int size = 14;
		public virtual string text { get; set; } = "";
		public Font font { get; set; } = new Font { name = "Arial" };
		public FontStyle fontStyle { get; set; }
		public HorizontalWrapMode horizontalOverflow { get; set; }
		public VerticalWrapMode verticalOverflow { get; set; }
		public int fontSize { get => size; set => size = Mathf.Clamp(value, 0, 300); }

		float PixelSize => size > 0 ? size : font != null && font.fontSize > 0 ? font.fontSize : 14;
		string[] Lines => (text ?? "").Split('\n');

		public virtual float preferredWidth
		{
			// Estimates width as the longest line's character count times half the font size,
			// whereas Unity measures the font's glyphs.
			get { int n = 1; foreach (var l in Lines) n = Math.Max(n, l.Length); return n * PixelSize * 0.5f; }
		}
		public virtual float preferredHeight => Lines.Length * PixelSize * 1.15f;
	}
}
