using System.Collections;
using UnityEngine;

/// <summary>
/// Scales the object up to maxScale and back once, e.g. a currency icon when a reward lands on it.
/// </summary>
public class PingPongScaler : MonoBehaviour
{
	public float maxScale = 1.3f;
	public float duration = 0.3f;

	private Vector3 initialScale = Vector3.one;
	private bool running;

	public void RunScaleEffect()
	{
		if (!running)
			initialScale = transform.localScale;
		StopAllCoroutines();
		StartCoroutine(Scale());
	}

	IEnumerator Scale()
	{
		running = true;
		float timePassed = 0f;
		while (timePassed < duration)
		{
			timePassed += Time.deltaTime;
			// 0 -> 1 -> 0 over the duration
			float t = 1f - Mathf.Abs(2f * Mathf.Clamp01(timePassed / duration) - 1f);
			transform.localScale = initialScale * Mathf.Lerp(1f, maxScale, t);
			yield return null;
		}
		transform.localScale = initialScale;
		running = false;
	}
}
