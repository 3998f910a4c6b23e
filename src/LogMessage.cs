/*
 * Holds one log line's text together with its Unity LogType.
 */
using UnityEngine;

public class LogMessage {

	public string text;
	public LogType type;

	public LogMessage(string text, LogType type) {		
		this.text = text;
		this.type = type;
	}
}
