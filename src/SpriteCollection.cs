/*
 * Looks up sprites by name from an inspector-filled list and unloads unused assets on Start.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class SpriteCollection : SingletonMonoBehaviour <SpriteCollection>
{
	[Serializable]
	public struct SpriteInfo
	{
		public string name;
		public Sprite sprite;
	}
	
	public List<SpriteInfo> sprites = new List<SpriteInfo>();

	public Sprite GetSprite(string name) 
	{
		// A name that is not in the list yields the default SpriteInfo, so the result is null
		// instead of an exception.
		Sprite res = sprites.Find(si => si.name == name).sprite;

		return res;
	}

	void Start() 
	{
		Resources.UnloadUnusedAssets();
	}
}
