/*
 * Shows frames per second, averaged over each updateInterval.
 */
using UnityEngine;
using U=UnityEngine.UI;

public class FPSCounter: MonoBehaviour
{
	public U.Text fpsValueText;
	public float updateInterval = 0.5f;
	private float t = 0;
	private int frames = 0;
	
	void Update()
	{
		t += Time.deltaTime;
		if(t > updateInterval)
		{
			// Frames counted since the last reset divided by elapsed seconds; for example, 30
			// frames over 0.51 s shows 58.
			float fps = frames / t;
			fpsValueText.text = string.Format("FPS:{0}", (int)fps);
			t = 0;
			frames = 0;
		}
		frames++;
	}
}
