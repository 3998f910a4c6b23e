using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Allows to align UI objects in a row
/// </summary>
public class Formatter : MonoBehaviour {

	public enum Direction
	{
		Vertical,
		Horizontal
	}
	public Direction direction;

	[System.Serializable]
	public class ObjectConfig
	{
		public string name;
		public RectTransform rt;
	}
	public List<ObjectConfig> objects = new List<ObjectConfig>();
	//
	public float spacing;

	public GameObject GetGameObject( string name)
	{
		// Returns the first entry with that name, or null if none matches.
		ObjectConfig oc = objects.Find((ObjectConfig ic) => { return ic.name == name; });
		return oc == null ? null : oc.rt.gameObject;
	}
	
	/// <summary>
	/// Inactive objects are skipped entirely. Text objects are first resized to their preferred
	/// size. The container length is the sizes plus the spacing between them, and its cross size is
	/// the largest one.
	/// </summary>
	public void Format()
	{
		RectTransform art = transform as RectTransform;
		float totalSize = 0;
		float maxSize = 0;
		foreach (var o in objects)
		{
			if (!o.rt.gameObject.activeSelf)
				continue;
			// list all dimensions on direction to calculate total width
			
			// autoset for Huge Multiplicator is here
			Text t = o.rt.GetComponent<Text>();
			if (t != null)
			{
				o.rt.sizeDelta = new Vector2(t.preferredWidth, t.preferredHeight);
			}
			var w = o.rt.sizeDelta.x;
			var h = o.rt.sizeDelta.y;
			totalSize += direction == Direction.Horizontal ? w : h; 
			totalSize += spacing;
			var maxDim = direction == Direction.Horizontal ? h : w;
			if (maxSize < maxDim)
				maxSize = maxDim;
		}

		// extend form to the total size
		art.sizeDelta = direction == Direction.Horizontal ? new Vector2(totalSize - spacing, maxSize) : new Vector2(maxSize, totalSize - spacing);
		// then locate each object from father.position.x - totalWidth / 2
		// need this in different dirs
		float dirStartPos = direction == Direction.Horizontal ? - art.sizeDelta.x * 0.5f : art.sizeDelta.y * 0.5f;
		foreach (var o in objects)
		{
			if (!o.rt.gameObject.activeSelf)
				continue;
			var dimSize = direction == Direction.Horizontal ? o.rt.sizeDelta.x : o.rt.sizeDelta.y;
			o.rt.anchoredPosition = direction == Direction.Horizontal ? new Vector2(dirStartPos + dimSize * 0.5f, 0f) : new Vector2(0f, dirStartPos - dimSize * 0.5f);
			dirStartPos += direction == Direction.Horizontal ? dimSize + spacing : (- dimSize - spacing);
		}
	}
}
