/*
 * Inspector attribute that stores a play method name and a stop method name as strings.
 */
using UnityEngine;

public class PlayButtonInspectorAttribute : PropertyAttribute
{
	public string playMethod, stopMethod;
	
	public PlayButtonInspectorAttribute (string playMethod, string stopMethod)
	{
		this.playMethod = playMethod;
		this.stopMethod = stopMethod;
	}
}
