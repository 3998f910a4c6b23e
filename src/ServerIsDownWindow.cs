using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using Audio;

/// <summary>
/// Retries the login up to tryingMaxCount times with a ten-second countdown before each attempt,
/// then offers only Quit.
/// </summary>
public class ServerIsDownWindow : Window {
	private const int tryingMaxCount = 3;

	public Localizator messageLocalizator;
	public Button quitGameButton;
	public Animator waitingIndicator;
	public Text tryingCountText;
	public Text timerText;

	private int tryingCount;
	public Color failColor;
	public Color inProgressColor;

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<AudioService>.Instance.Play("show_popup");

		tryingCount = 0;
		tryingCountText.text = string.Format ("Tryings : {0}", tryingCount);
		tryingCountText.color = failColor;
		
		messageLocalizator.key = "bad_gateway_reload";
		messageLocalizator.Localize();

		quitGameButton.gameObject.SetActive (false);
		waitingIndicator.gameObject.SetActive (true);
	}

	/// <summary>
	/// Called after each failed attempt as well; tryingCount is reset only in OnOpen, so the count
	/// carries over between attempts.
	/// </summary>
	public void Init() {
		tryingCountText.color = failColor;
	
		if (tryingCount >= tryingMaxCount) {
			// Out of count, inform that the client will be closed.
			
			messageLocalizator.key = "bad_gateway";
			messageLocalizator.Localize();
			quitGameButton.gameObject.SetActive (true);
			waitingIndicator.gameObject.SetActive (false);
		} else {
			StartCoroutine (DelayedLogin ());
		}
	}

	IEnumerator DelayedLogin () {
		float thresholt = 10f;
		float t = 0f;
		while (t < thresholt) {
			t += Time.deltaTime;
			timerText.text = string.Format ("{0,4:0.0}", t);
			yield return null;
		}

		// The count is increased before the login call, so after the third failed attempt Init
		// sees 3 and stops retrying.
		tryingCount++;
		tryingCountText.text = string.Format ("Tryings : {0}", tryingCount);
		tryingCountText.color = inProgressColor;
		LoginService.Instance.LoginPlayer (SingletonMonoBehaviour<Cache>.Instance.state.accessId, SingletonMonoBehaviour<Cache>.Instance.state.accessType, OnLogin);
	}

	public void OnQuitGame() {
		Application.Quit ();
	}

	private void OnLogin(HttpRequest httpRequest, Newtonsoft.Json.Linq.JObject jResponse) {
		SingletonMonoBehaviour<App>.Instance.OnLogin (httpRequest, jResponse);
		Close ();
	}
}
