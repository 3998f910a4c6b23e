/*
 * Resolves a host name once in Init, then on each Check pings the first resolved address and
 * reports true only if the ping finishes within timeThresholt seconds of accumulated frame time.
 */
using System;
using System.Net;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

public class InternetChecker : SingletonMonoBehaviour<InternetChecker>
{
	private IPHostEntry hostEntry;

	public Single timeThresholt = 1F;

	public void Init (string hostname)
	{
		hostEntry = Dns.GetHostEntry(hostname);
	}

	public void Check (Action<bool> OnInternetChecked)
	{
		StartCoroutine(StartPinging(OnInternetChecked));
	}
	
	private IEnumerator StartPinging (Action<bool> OnInternetChecked)
	{
		Ping ping = null;
		if (hostEntry.AddressList.Length > 0) {
			IPAddress ip = hostEntry.AddressList[0];
			ping = new Ping (ip.ToString());
			Single t = 0;
			while (ping != null && !ping.isDone && t < timeThresholt) {
				t += Time.deltaTime;
				yield return null;
			}
		}
		// False when the host resolved to no addresses or the ping was still running at the
		// threshold.
		OnInternetChecked (ping != null && ping.isDone);
	}
}
