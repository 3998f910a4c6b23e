using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The experience counter: value out of maxValue in a Text and a progress bar, the level in LevelText.
/// SmoothChangeValues eases toward the new values; when the level grows the bar fills up first and
/// OnHitMaxValue is called.
/// </summary>
public class SmoothScoreAndProgress : MonoBehaviour
{
	public Text ScoreText;
	public Text LevelText;
	public Image progress;
	public PingPongScaler iconScaler;
	public float changeTime = 0.5f;

	public Action OnHitMaxValue;

	private int value;
	private int maxValue;
	private int level;

	public void InitValues(int value, int maxValue, int level)
	{
		StopAllCoroutines();
		this.value = value;
		this.maxValue = maxValue;
		this.level = level;
		Show(value);
	}

	public void SmoothChangeValues(int value, int maxValue, int level)
	{
		StopAllCoroutines();
		if (gameObject.activeInHierarchy)
			StartCoroutine(ChangeValues(value, maxValue, level));
		else
		{
			if (level > this.level && OnHitMaxValue != null)
				OnHitMaxValue();
			InitValues(value, maxValue, level);
		}
	}

	IEnumerator ChangeValues(int newValue, int newMaxValue, int newLevel)
	{
		if (newLevel > level)
		{
			yield return StartCoroutine(Animate(value, maxValue));
			value = 0;
			maxValue = newMaxValue;
			level = newLevel;
			if (OnHitMaxValue != null)
				OnHitMaxValue();
		}
		maxValue = newMaxValue;
		level = newLevel;
		yield return StartCoroutine(Animate(value, newValue));
		value = newValue;
	}

	IEnumerator Animate(int from, int to)
	{
		float timePassed = 0f;
		while (timePassed < changeTime)
		{
			timePassed += Time.deltaTime;
			Show(Mathf.RoundToInt(Mathf.Lerp(from, to, timePassed / changeTime)));
			yield return null;
		}
		Show(to);
	}

	void Show(int shownValue)
	{
		ScoreText.text = string.Format("{0}/{1}", shownValue, maxValue);
		LevelText.text = level.ToString();
		progress.fillAmount = maxValue > 0 ? Mathf.Clamp01((float)shownValue / maxValue) : 0f;
	}
}
