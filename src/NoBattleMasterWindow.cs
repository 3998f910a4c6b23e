using System;
using UnityEngine.UI;

/// <summary>
/// The master or the opponent of a PvP battle is gone; OK runs doOnOk, which asks for the last
/// battle's result and may turn the button off while it waits.
/// </summary>
public class NoBattleMasterWindow : Window {
	public Action doOnOk;
	public Button okButton;

	void Awake() {
		okButton.onClick.AddListener(OkClicked);
	}

	public override void OnOpen() {
		base.OnOpen();
		okButton.interactable = true;
	}

	public void OkClicked() {
		if (doOnOk != null) {
			doOnOk();
		}
	}
}
