/*
 * Shows the screen's reported DPI in a text label once, on start.
 */
using UnityEngine;
using U=UnityEngine.UI;

public class DPI : MonoBehaviour
{
	public U.Text dpiText;
	void Start()
	{
		dpiText.text = string.Format("DPI:{0}", Screen.dpi.ToString());
	}
}
