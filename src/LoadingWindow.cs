using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Loading screen that shows the scene load progress and rotates through localized tips.
/// </summary>
public class LoadingWindow : SingletonMonoBehaviour<LoadingWindow> {

	private const string BATTLE = "Battle";
	[SerializeField]
	private GameObject window;

	[SerializeField]
	private Text message;
	[SerializeField]
	private Text percents;
	[SerializeField]
	private Image progress;

	private AsyncOperation async;
	private string sceneName;

	private float startFillAmount;
	/// <summary>
	/// Progress is shown as startFillAmount + async.progress * normalAmount, e.g. a start of 0.2
	/// and a scale of 0.8 at async.progress 0.5 gives 60%.
	/// </summary>
	private float normalAmount = 1f;

	[SerializeField]
	private float minIndexChangeTime = .5f;
	private int messageIndex = 1;
	private float indexChangedTime;
	public int MessageIndex {
		get { 
			return messageIndex;
		} 

		set { 
			// Changes are ignored until minIndexChangeTime has passed since the last one, so the
			// increment in Update turns the tip no faster than that.
			if (LocalizedStrings.DoesInstanceExist() && Time.time - indexChangedTime > minIndexChangeTime) {
				// Wraps the index into 1..9 for the battle scene and 1..7 otherwise, e.g. 10 in
				// battle becomes 1.
				messageIndex = ((value - 1) % ((sceneName == BATTLE)? 9 : 7)) + 1;
				string key = string.Format ("ServerMessages_loading_{0}_{1}", (sceneName == BATTLE) ? "battle" : "lobby", messageIndex);
				message.text = LocalizedStrings.Instance.GetLocalizedString (key, Localizator.language);
				indexChangedTime = Time.time;
			}
		}
	}

	public float Progress {
		get { 
			return progress.fillAmount;
		}

		set { 
			progress.fillAmount = value;
		}
	}

	public string Percents {
		get { 
			return percents.text;
		}

		set { 
			percents.text = value;
		}
	}

	public string Message {
		set { 
			message.text = value;
		}
	}

	/// <summary>
	/// Set while the loader has no measurable progress; cleared by the next frame with no async operation running.
	/// </summary>
	public bool IndeterminateProgress { get; set; }

	void OnEnable () {
		sceneName = SceneManager.GetActiveScene ().name;
		// 7 phrases for login, 9 for battle
		MessageIndex = UnityEngine.Random.Range(0, (sceneName == BATTLE)? 9 : 7) + 1;
	}

	private void Update () {
		if (async != null) {
			if (!async.isDone) {
				progress.fillAmount = startFillAmount + async.progress * normalAmount;
				percents.text = string.Format ("{0:0}%", (startFillAmount + async.progress * normalAmount) * 100f);
				MessageIndex ++;
			} else {
				async = null;
				startFillAmount = 0; //Next frame assign always zero if we need to use same loading window
				normalAmount = 1f;
				MessageIndex ++;
			}
		} else {
			IndeterminateProgress = false;
		}
	}
		
	public void ManuallyUpdateLoadingProgressInfo (float value) {
		progress.fillAmount = value;
		percents.text = string.Format ("{0:0}%", (value) * 100f);
		Debug.Log (string.Format("Manually updated progress: {0:0}%", (value) * 100f));
	}

	public void Open () {
		Debug.Log ("LoadingWindow.Open");
		if (!window.activeSelf) {
			window.SetActive (true);
		}
		percents.text = "0%";
		progress.fillAmount = 0;
		MessageIndex ++;
	}

	public void Close () {
		Debug.Log ("LoadingWindow.Close");
		window.SetActive (false);
		async = null;
	}

	public bool IsOpened {
		get {
			return window.activeSelf;
		}
	}
}
