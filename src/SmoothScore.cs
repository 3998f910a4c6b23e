using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a number in a Text; SetValue(value, true) counts the shown number toward the value over changeTime.
/// </summary>
public class SmoothScore : MonoBehaviour
{
	public Text text;
	public float changeTime = 0.5f;

	private int value;

	public void SetValue(int newValue, bool smoothly)
	{
		StopAllCoroutines();
		if (smoothly && gameObject.activeInHierarchy)
			StartCoroutine(ChangeValue(value, newValue));
		else
			text.text = newValue.ToString();
		value = newValue;
	}

	IEnumerator ChangeValue(int from, int to)
	{
		float timePassed = 0f;
		while (timePassed < changeTime)
		{
			timePassed += Time.deltaTime;
			text.text = Mathf.RoundToInt(Mathf.Lerp(from, to, timePassed / changeTime)).ToString();
			yield return null;
		}
		text.text = to.ToString();
	}
}
