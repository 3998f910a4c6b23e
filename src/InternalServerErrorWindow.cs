using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The server failed with an internal error (500, 501); the back key is ignored, so the only way
/// out is Quit.
/// </summary>
public class InternalServerErrorWindow : Window {
	public Button quitGameButton;

	void Awake() {
		quitGameButton.onClick.AddListener(OnQuitGame);
	}

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
	}

	public void OnQuitGame() {
		Application.Quit();
	}
}
