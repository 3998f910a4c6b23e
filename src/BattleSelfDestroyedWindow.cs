using System;
using UnityEngine.UI;

/// <summary>
/// The battle was closed by the server itself;
/// OK runs doOnOk, which closes the window and leaves.
/// </summary>
public class BattleSelfDestroyedWindow : Window {
	public Action doOnOk;
	public Button okButton;

	void Awake() {
		okButton.onClick.AddListener(OkClicked);
	}

	public void OkClicked() {
		if (doOnOk != null) {
			doOnOk();
		}
	}
}
