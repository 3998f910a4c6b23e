using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Audio;

/// <summary>
/// Collects failed HTTP requests and WebSocket actions while the connection is down and resends
/// them all when the player presses Try Again; the window closes once every pending entry has
/// reported success.
/// </summary>
public class NoInternetConnectionWindow : Window {
	public Text noInternetMessage;
	public Animator waitingIndicator;
	public Button tryAgainButton;

	private enum State { Message, Try, Finished };
	private State state;

	/// <summary>
	/// Keyed by the request's original URI string, so a second failure of the same URI replaces the
	/// earlier request instead of queueing a duplicate.
	/// </summary>
	private Dictionary <string, HttpRequest> httpRequestsToRepeat= new Dictionary<string, HttpRequest> ();
	private Dictionary<WebSocketPipe, System.Action<WebSocketPipe>> webSocketActionsToRepeat = new Dictionary<WebSocketPipe, System.Action<WebSocketPipe>> ();

	private void SetState(State state) {
		noInternetMessage.gameObject.SetActive (true);
		tryAgainButton.gameObject.SetActive (state == State.Message);
		waitingIndicator.gameObject.SetActive (state == State.Try);
		this.state = state;
	}

	public void Init() {
		httpRequestsToRepeat.Clear();
		webSocketActionsToRepeat.Clear ();
		SetState (State.Message);
	}

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<AudioService>.Instance.Play("show_popup");

		SetState(State.Message);
		httpRequestsToRepeat.Clear ();
		webSocketActionsToRepeat.Clear ();
	}

	public void ClearRepeatableHttpRequests () {
		httpRequestsToRepeat.Clear ();
	}

	public void ClearRepeatableWebSocketActions () {
		webSocketActionsToRepeat.Clear ();
	}

	public void RegisterHttpRequestForRepeat(HttpRequest requestForRepeat) {
		// Print repeat list
		string repeatList = string.Empty;
		foreach (var item in httpRequestsToRepeat) {
			repeatList += item.Key;
			repeatList += "\n";
		}
		Debug.Log ("Repeat list : \n" + repeatList);
		// END print repeat list

		string key = requestForRepeat.bestRequest.Uri.OriginalString;

		if (httpRequestsToRepeat.ContainsKey(key)) {
			Debug.Log ("Replace " + key);
			httpRequestsToRepeat[key] = requestForRepeat;
		} else {
			Debug.Log ("Add " + key);
			httpRequestsToRepeat.Add(key, requestForRepeat);
		}

		// Return button 'TryAgain' if window is active.
		SetState(State.Message);
	}

	public void RegisterActionForWebSocket(WebSocketPipe wsp, System.Action<WebSocketPipe> wspAction) {
		Debug.Log ("Replace web socket action");

		if (webSocketActionsToRepeat.ContainsKey (wsp)) {
			webSocketActionsToRepeat[wsp] = wspAction;
		} else {
			webSocketActionsToRepeat.Add (wsp, wspAction);
		}

		// Return button 'TryAgain' if window is active.
		SetState(State.Message);
	}

	public void CheckFinishedRequest(HttpRequest finishedRequest) {
		string key = finishedRequest.bestRequest.Uri.OriginalString;
	
		// Requests that were never registered are ignored, so unrelated successes never close the
		// window.
		if (httpRequestsToRepeat.ContainsKey(key)) {
			httpRequestsToRepeat.Remove(key);
			if (httpRequestsToRepeat.Count == 0 && webSocketActionsToRepeat.Count == 0) {
				SetState(State.Finished);	
				Close ();
			}
		}
	}

	public void CheckFinishedWebSocketAction (WebSocketPipe wsp) {
		if (webSocketActionsToRepeat.ContainsKey (wsp)) {
			webSocketActionsToRepeat.Remove (wsp);
			if (webSocketActionsToRepeat.Count == 0 && httpRequestsToRepeat.Count == 0) {
				SetState(State.Finished);	
				Close ();
			}
		}
	}

	public void TryAgain () {
		Debug.Log ("TryAgain button pressed");
		SetState (State.Try);

		Debug.Log (string.Format("HttpRequests to repeat : {0}", httpRequestsToRepeat.Count));
		Debug.Log (string.Format("WebSocket actions to repeat : {0}", webSocketActionsToRepeat.Count));

		// Send http requests to repeat.
		foreach (var item in httpRequestsToRepeat) {
			item.Value.Send();
		}

		// Send WebSocket actions to repeat.
		if (webSocketActionsToRepeat.Count > 0) {
			foreach (var item in webSocketActionsToRepeat) {
				if (item.Value != null) {
					item.Value.Invoke (item.Key);
				}
			}
		}
	} 
}
