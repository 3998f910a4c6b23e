// Stand-in for UnityEngine's Renderer family and ParticleSystem (the engine can't be had here): stored settings, no drawing.
namespace UnityEngine
{
	public class Renderer : Component
	{
		public Material material { get; set; }
		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
	}

	public sealed class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }
		public Color color { get; set; } = Color.white;
		public override Bounds bounds
		{
			get
			{
				if (sprite == null) return new Bounds(transform.position, Vector3.zero);
				var b = sprite.bounds;
				var s = transform.localScale;
				return new Bounds(transform.position + new Vector3(b.center.x * s.x, b.center.y * s.y, 0), new Vector3(b.size.x * s.x, b.size.y * s.y, b.size.z));
			}
		}
	}

	public class MeshRenderer : Renderer { }
	public sealed class TrailRenderer : Renderer { }
	public sealed class ParticleSystemRenderer : Renderer { }

	public sealed class ParticleSystem : Component
	{
		bool playing;
		public bool enableEmission { get; set; } = true;
		/// <summary>
		/// particleCount is only 0 or 1 here and Clear has no effect, unlike Unity, which counts
		/// live particles.
		/// </summary>
		public int particleCount => playing && enableEmission ? 1 : 0;
		public void Play() => playing = true;
		public void Stop() => playing = false;
		public void Clear() { }
	}
}
