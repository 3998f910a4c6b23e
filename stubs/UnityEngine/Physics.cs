// Stand-in for UnityEngine's 3D physics queries (the engine can't be had here): no colliders exist, so rays hit nothing.
namespace UnityEngine
{
	public struct Ray
	{
		public Vector3 origin { get; }
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; }
	}

	public struct RaycastHit
	{
		public Collider collider { get; }
		public Vector3 point { get; }
	}

	public class Physics
	{
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
	}

	public struct LayerMask
	{
		static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Cell" };
		public static int NameToLayer(string layerName) => System.Array.IndexOf(layers, layerName);
	}

	public class Collider : Component { }
	public class Collider2D : Behaviour { }
	public sealed class BoxCollider2D : Collider2D { }
}
