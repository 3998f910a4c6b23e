// Stand-in for UnityEngine's Transform and RectTransform (the engine can't be had here): the parent/child
// tree, sibling order and plain positions (rotation is kept, not applied; nothing is drawn).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		Transform parentT;

		public Vector3 localPosition { get; set; }
		public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
		public Quaternion rotation { get; set; } = Quaternion.Euler(0f, 0f, 0f);

		public Transform parent { get => parentT; set => SetParent(value); }
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

		Vector3 lossyScale => parentT == null ? localScale : Mul(parentT.lossyScale, localScale);
		static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

		public Vector3 position
		{
			get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
			set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
		}

		/// <summary>
		/// Adds the inherited scale times p to the world position; unlike Unity, rotation plays no
		/// part, so a rotated parent moves its children as if it were unrotated.
		/// </summary>
		public Vector3 TransformPoint(Vector3 p) => position + Mul(lossyScale, p);
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 s = lossyScale, d = p - position;
			return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
		}

		public void Translate(float x, float y, float z) => localPosition += new Vector3(x, y, z);
		public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 d = worldPosition - position;
			// Sets only a z-axis angle from the 2D direction and ignores z and worldUp, whereas
			// Unity turns the forward axis toward the target in 3D.
			rotation = Quaternion.Euler(0f, 0f, System.MathF.Atan2(d.y, d.x) * 57.29578f);
		}

		public void SetParent(Transform parent) => SetParent(parent, true);
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == parentT) return;
			bool was = gameObject.activeInHierarchy;
			Vector3 world = position;
			parentT?.children.Remove(this);
			parentT = parent;
			parent?.children.Add(this);
			// Only world position is restored; Unity also keeps world rotation and scale.
			if (worldPositionStays) position = world;
			if (was != gameObject.activeInHierarchy) Lifecycle.ActiveChanged(gameObject, !was);
		}

		internal void Detach() { parentT?.children.Remove(this); parentT = null; }

		public void DetachChildren() { foreach (var c in children.ToList()) c.SetParent(null); }
		public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
		public void SetSiblingIndex(int index)
		{
			if (parentT == null) return;
			var list = parentT.children;
			list.Remove(this);
			list.Insert(System.Math.Clamp(index, 0, list.Count), this);
		}
		public void SetAsFirstSibling() => SetSiblingIndex(0);
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		public Transform Find(string n)
		{
			Transform t = this;
			foreach (var part in n.Split('/'))
			{
				t = t.children.FirstOrDefault(c => c.name == part);
				if (t == null) return null;
			}
			return t;
		}

		internal virtual void CopyFrom(Transform o)
		{
			localPosition = o.localPosition;
			localScale = o.localScale;
			rotation = o.rotation;
		}
	}

	public sealed class RectTransform : Transform
	{
		public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

		public Vector2 anchoredPosition
		{
			get => new Vector2(localPosition.x, localPosition.y);
			set => localPosition = new Vector3(value.x, value.y, localPosition.z);
		}

		public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

		internal override void CopyFrom(Transform o)
		{
			base.CopyFrom(o);
			var r = (RectTransform)o;
			sizeDelta = r.sizeDelta; pivot = r.pivot; anchorMin = r.anchorMin; anchorMax = r.anchorMax;
		}
	}
}
