/*
 * Estimates server time from one server timestamp plus the local real time elapsed since it was
 * given, and logs how long the app spent unfocused.
 */
using UnityEngine;
using System;

public class ServerTimer : SingletonMonoBehaviour<ServerTimer>
{
	private DateTime currentTime;
	private float initialLocalStamp;

	public int millisecondsDelta;
	private float timeSinceStartupBeforeUnfocus;

	public bool IsInitialized
	{
		get { return initialLocalStamp > 0; }
	}

	public DateTime CurrentTime
	{
		get {
			// Example: Init at realtime 10 s with 12:00:00 gives 12:01:00 when realtime reads 70
			// s.
			float timeSinceLocalStamp = Time.realtimeSinceStartup - initialLocalStamp;
			DateTime serverTimeNow = currentTime.AddSeconds(timeSinceLocalStamp);
			return serverTimeNow;
		}
	}

	public void Init(DateTime serverTime) 
	{
		currentTime = serverTime;
		initialLocalStamp = Time.realtimeSinceStartup;
	}

	void OnApplicationFocus(bool focus) 
	{
		if (focus) 
		{
			float timeSpentInBackgroundInSeconds = Time.realtimeSinceStartup - timeSinceStartupBeforeUnfocus;
					
			Debug.Log (string.Format ("Time spent in background : {0,5:0.000}", timeSpentInBackgroundInSeconds));
		}
		else 
		{
			timeSinceStartupBeforeUnfocus = Time.realtimeSinceStartup;
		}
	}
}
