/*
 * Shows loading progress as a filled image and a whole-number percent label.
 */
using UnityEngine;
using UnityEngine.UI;

public class MetaGameLoader : MonoBehaviour
{
	private const string percentage = " %";


	public Image progressImage;
	public Text progressValue;

	void Start ()
	{
		progressImage.fillAmount = 0;
		progressValue.text = 0 + percentage;
	}

	public void UpdateProgress(float value)
	{
		progressImage.fillAmount = value;
		// The label clamps to 0–1 before scaling. For example, 0.456 shows "46 %" and 1.3 shows
		// "100 %".
		progressValue.text = Mathf.RoundToInt(100 * Mathf.Clamp(value, 0, 1)) + percentage;
	}
}
