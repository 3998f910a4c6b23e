using System;
using UnityEngine;
using UnityEngine.UI;
using Audio;

/// <summary>
/// Counts down the turn by the server clock. In auto show mode the timer appears by itself when
/// autoShowSeconds are left; onTimeWasted fires once when the turn runs out.
/// </summary>
public class TurnTimeout : MonoBehaviour
{
	public delegate void OnTimeWasted();
	public OnTimeWasted onTimeWasted;

	public GameObject body;
	public Image bar;
	public Text secondsText;
	public float autoShowSeconds = 10f;

	DateTime turnEnd;
	int period;
	bool isInitialized;
	bool autoShow;
	bool timeWasted;

	public bool IsInitialized
	{
		get { return isInitialized; }
	}

	/// <summary>
	/// Without a start time or a period the timer stops counting.
	/// </summary>
	public void Init(DateTime? turnStart, int periodSeconds)
	{
		isInitialized = turnStart.HasValue && periodSeconds > 0;
		if (isInitialized)
		{
			turnEnd = turnStart.Value.AddSeconds(periodSeconds);
			period = periodSeconds;
			timeWasted = false;
		}
	}

	public TimeSpan GetRemainingTime()
	{
		return turnEnd - SingletonMonoBehaviour<ServerTimer>.Instance.CurrentTime;
	}

	public void SetAutoShowMode()
	{
		autoShow = true;
	}

	public void SetMaxSliderValueAsCurrentValue()
	{
		bar.fillAmount = 1f;
	}

	public void SetVisible(bool visible)
	{
		autoShow = false;
		body.SetActive(visible);
		if (!visible)
		{
			AudioService.Instance.Stop("turn_timer");
		}
	}

	void Update()
	{
		if (!isInitialized)
		{
			return;
		}

		float seconds = Mathf.Max(0f, (float)GetRemainingTime().TotalSeconds);
		bar.fillAmount = seconds / period;
		secondsText.text = Mathf.CeilToInt(seconds).ToString();

		if (autoShow && seconds <= autoShowSeconds)
		{
			SetVisible(true);
			AudioService.Instance.Play("turn_timer");
		}

		if (seconds <= 0f && !timeWasted)
		{
			timeWasted = true;
			if (onTimeWasted != null)
			{
				onTimeWasted();
			}
		}
	}
}
