using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Once the player has sent the logs, the Next button is replaced by Quit.
/// </summary>
public class NoSuchPlayerWindow : Window {
	public Button nextButton;
	public Button quitGameButton;

	public override void OnOpen() {
		base.OnOpen();

		nextButton.gameObject.SetActive (true);
		quitGameButton.gameObject.SetActive (false);
	}

	public void Next () {
		SingletonMonoBehaviour<WindowManager>.Instance.Open<SendReportWindow> ().Init (SendReportContent.CurrentLogs, SendReportSource.NoSuchPlayerWindow, () => {
			quitGameButton.gameObject.SetActive (true);
			nextButton.gameObject.SetActive (false);
		});
	}

	public void OnQuitGame() {
		Application.Quit ();
	}
}
