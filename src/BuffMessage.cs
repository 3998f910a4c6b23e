/*
 * Holds a BuffIcon reference and a highlight colour as serialized fields.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuffMessage : MonoBehaviour
{
	public BuffIcon buffIcon;
    public Color highlightParameterColor;

	public void OnBuffIconHaveToFlyAway()
	{
	}
}
