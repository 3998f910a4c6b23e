/*
 * Resolves the host through DNS and pings its first address, showing the elapsed seconds and a
 * state colour, then repeats the whole cycle a second later.
 */
using UnityEngine;
using U=UnityEngine.UI;
using PN = UnityEngine.Ping;
using System.Collections;
using System.Net;
using System;

public class Pinger: MonoBehaviour
{
	public string host;
	public U.Text pingText;
	public Color pingingColor;
	public Color pingedColor;
	public Color notPingedColor;

	void Start()
	{
		StartCoroutine(Ping());
	}
	
	IEnumerator Ping()
	{
		pingText.color = pingingColor;
		IPHostEntry hostEntry = null;
		try
		{
			// This DNS lookup is synchronous and holds up the frame until it returns; any failure
			// shows "exc".
			hostEntry = Dns.GetHostEntry(host);
		}
		catch (Exception)
		{
			pingText.text = "exc";
			pingText.color = notPingedColor;
		}

		if (hostEntry != null)
		{
			pingText.color = pingingColor;
			IPAddress ip = hostEntry.AddressList[0];
			var ping = new PN(ip.ToString());
			// give up waiting after this many seconds
			var thresholt = 9f;
			var t = 0f;
			// Elapsed time is summed from frame deltaTime; waiting stops after 9 seconds and the
			// label then reads ">>9".
			while (!ping.isDone && t < thresholt)
			{
				t += Time.deltaTime;
				pingText.text = string.Format("{0,5:0.000}", t);
				yield return null;
			}
			
			if (!ping.isDone)
			{
				pingText.text = string.Format(">>{0}", thresholt);
			}
			pingText.color = ping.isDone ? pingedColor : notPingedColor;
		}
		
		yield return new WaitForSeconds(1f);
		// Each pass starts a fresh coroutine after its one-second pause and then ends, so only one
		// loop runs at a time.
		StartCoroutine(Ping());
	}
}
