/*
 * On-screen request timer. Ping adds a journal record in Pinging state, and Pong marks matching
 * records Pinged or PingingFailed, which freezes their time. Update writes the newest records into
 * the monitor's Text children, newest in the last text, coloured by state. Ping and Pong both do
 * nothing while the monitor object is inactive.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class DevMonitor: SingletonMonoBehaviour<DevMonitor>, IService
{
	public bool IsLoaded { get { return true; } }
	public GameObject monitor;
	public Canvas canvas;
	public Color notPingedColor;
	public Color pingingColor;
	public Color pingingFailedColor;
	public Color pingedColor;
	//
	private class PingState
	{
		public State state;
		public float timeStamp;
		public float t;
	}
	enum State
	{
		NotPinged 		= 0,
		Pinging 		= 1,
		PingingFailed 	= 2,
		Pinged 			= 3,
	}
	Dictionary<State, Color>stateColors;
	//
	Text[] pingTexts;
	//
	class PingObjectRecord
	{
		public string strKey = null;
		public object objKey = null;
		public PingState pingState;
	}
	List<PingObjectRecord>pingJournal = new List<PingObjectRecord>();

	protected override void Awake()
	{
		base.Awake();
	
	}

	/// <summary>
	/// After a scene load the main camera can be a new object, so the canvas is pointed at it
	/// again.
	/// </summary>
	void OnLevelWasLoaded(int level)
	{
		canvas.worldCamera = Camera.main;
	}

	// Use this for initialization
	void Start()
	{
		pingTexts = monitor.GetComponentsInChildren<Text>();
		foreach (var t in pingTexts)
		{
			t.text = string.Empty;
		}
		stateColors = new Dictionary<State, Color>
		{
			{ State.NotPinged, notPingedColor},
			{ State.Pinging, pingingColor},
			{ State.PingingFailed, pingingFailedColor},
			{ State.Pinged, pingedColor}
		};
	}
	
	public void Ping(string strKey, object objKey)
	{
		if (!gameObject.activeSelf)
			return;
		
		var pingState = new PingState();
		pingState.state = State.Pinging;
		pingState.timeStamp = Time.realtimeSinceStartup;
		//
		var record = new PingObjectRecord();
		record.strKey = strKey;
		record.objKey = objKey;
		record.pingState = pingState;
		pingJournal.Add(record);
	}
	
	void Update()
	{
		// only the last records that fit into the texts are visible
		int ct = 0;
		// Example: with 10 records and 4 texts, from is 6; record 9 goes to the last text and
		// record 6 to the first.
		int from = Mathf.Max(0, pingJournal.Count - pingTexts.Length);
		int to = pingJournal.Count - 1;
		for (int i = to; i >= from; i--)
		{
			var pingState = pingJournal[i].pingState;
			if (pingState.state == State.Pinging)
			{
				// Only requests still pending keep counting; a finished one shows the time it had
				// when Pong arrived.
				pingState.t = Time.realtimeSinceStartup - pingState.timeStamp;
			}
			var index = pingTexts.Length - 1 - ct;
			// Seconds with three decimals, padded to at least five characters, for example
			// "1.234".
			pingTexts[index].text = string.Format("{0,5:0.000}", pingState.t);
			pingTexts[index].color = stateColors[pingState.state];
			ct++;
		}
		
	}
	
	public void Pong(string strKey, object objKey, bool success)
	{
		if (!gameObject.activeSelf)
			return;
	
		// find in data
		int from = Mathf.Max(0, pingJournal.Count - pingTexts.Length);
		int to = pingJournal.Count - 1;
		for (int i = to; i >= from; i--)
		{
			if (pingJournal[i].strKey == strKey)
			{
				// A null objKey matches every visible record with the key; otherwise the objects
				// must be the same reference, since == on object compares references.
				if (objKey != null && objKey == pingJournal[i].objKey || objKey == null)
				{
					pingJournal[i].pingState.state = success ? State.Pinged : State.PingingFailed;
				}
			}
		}
	}

}
