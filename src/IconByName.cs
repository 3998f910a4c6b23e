/*
 * A serializable pair of a name and a sprite, used to look up icons by name in the inspector.
 */
using UnityEngine;

[System.Serializable]
public class IconByName
{
	public string          name;
	public Sprite		   sprite;

}
